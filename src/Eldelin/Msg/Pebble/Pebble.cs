/*
 * Defines message types for named attributes, timers, hit counters and string logs, with
 * PebbleContext holding one list of each. Each type follows one IMessage pattern: a reader fills
 * it through SetField for values and MakeObjectField for nested objects, Validate checks required
 * fields under a path prefix, Serialize hands fields to an IMessageWriter in a fixed order, and
 * Clone copies it. Names a type does not know go to a DynamicMessage created on first need, which
 * later calls clone, serialize after the known fields, or drop. Timer and HitCounter track
 * assigned numeric fields in a bit mask that Validate reads.
 */
using System;
using Messaging;
using System.Collections.Generic;

namespace Eldelin.Msg.Pebble
{

    /// <summary>
    /// A name and value pair of strings; both must be non-null to pass Validate.
    /// </summary>
    public class Attribute : IMessage, ICloneable  {
        /// <summary>
        /// Holds fields whose names SetField does not recognise; stays null until the first such
        /// field or MakeObjectField call, and while null adds nothing to Clone or Serialize.
        /// </summary>
        private DynamicMessage _dynamicmessage = null;
        private string _Name;
        private string _Value;

        public Attribute() {
        }
        /// <summary>
        /// Returns the same instance on every call, so setting a field on it changes what every
        /// other caller of Empty sees.
        /// </summary>
        public static Eldelin.Msg.Pebble.Attribute Empty {
            get {
                return Attribute.Singleton.Instance;
            }
        }

        /// <summary>
        /// Reports the runtime type's full name, e.g. "Eldelin.Msg.Pebble.Attribute", so a subclass
        /// would report its own name rather than this one.
        /// </summary>
        public string MessageTypeName  {
            get {
                return this.GetType().FullName;
            }
        }

        public string Name  {
            get {
                return this._Name;
            }
            set {
                this._Name = value;
            }
        }

        public string Value  {
            get {
                return this._Value;
            }
            set {
                this._Value = value;
            }
        }

        /// <summary>
        /// Formatting is handed to StringMessageWriter, which receives this message as an IMessage.
        /// </summary>
        public override string ToString() {
            return Messaging.StringMessageWriter.MessageToStringForLog(this);
        }

        /// <summary>
        /// Dispatch on the first character narrows the check to one exact comparison before falling
        /// through. A null name throws NullReferenceException and an empty one
        /// IndexOutOfRangeException at name[0]. A known name with a value of another type throws
        /// InvalidCastException, while a null value stores null.
        /// </summary>
        public void SetField(string name, object value) {
            switch (name[0])  {

                case 'N':
                    if (name == "Name") {
                        System.String v1 = (System.String) value;
                        Name = v1;
                        return;
                    }
                    // A name starting with N that is not exactly "Name", such as "Notes", breaks
                    // out here and is kept in the dynamic message.
                    break;
         
                case 'V':
                    if (name == "Value") {
                        System.String v1 = (System.String) value;
                        Value = v1;
                        return;
                    }
                    break;
         
             }
            // Created on demand so that messages holding only known fields carry no extra object.
            if (_dynamicmessage == null) {
                _dynamicmessage = new DynamicMessage();
            }
            _dynamicmessage.SetField(name,value);
        }

        /// <summary>
        /// Copies the two strings by reference, which is enough because strings are immutable, and
        /// clones the dynamic part so the copy does not share it.
        /// </summary>
        public object Clone() {
            Attribute clone = new Attribute();
            clone.Name = this.Name;
            clone.Value = this.Value;
            if ((_dynamicmessage != null)) {
                clone._dynamicmessage = (DynamicMessage)_dynamicmessage.Clone();
            }
            return clone;
        }
        /// <summary>
        /// Writes Name then Value even when null, leaving null handling to the writer; unknown
        /// fields follow last.
        /// </summary>
        public void Serialize(IMessageWriter writer) {
            writer.WriteField("Name",_Name);
            writer.WriteField("Value",_Value);
            if ((_dynamicmessage != null)) {
                _dynamicmessage.Serialize(writer);
            }
        }
        /// <summary>
        /// Attribute has no nested object fields of its own, so every request goes to the dynamic
        /// message, creating it if needed.
        /// </summary>
        public IMessage MakeObjectField(string name) {
            if (_dynamicmessage == null) {
                _dynamicmessage = new DynamicMessage();
            }
            return _dynamicmessage.MakeObjectField(name);
        }
        /// <summary>
        /// Checks Name before Value, so when both are missing only the Name error is thrown. The
        /// prefix places this object in the tree, e.g. "ctx[0]/Attributes" gives "Non-nullable
        /// field ctx[0]/Attributes/Name is missing".
        /// </summary>
        public void Validate(string prefix) {
            if ((this._Name == null))  {
                throw new System.FormatException(string.Format("Non-nullable field {0}/Name is missing", prefix));
            }
            if ((this._Value == null))  {
                throw new System.FormatException(string.Format("Non-nullable field {0}/Value is missing", prefix));
            }
        }
        /// <summary>
        /// Resets to the state of a new instance, discarding unknown fields as well.
        /// </summary>
        public void Clear() {
            this._Name = null;
            this._Value = null;
            this._dynamicmessage = null;
        }
        /// <summary>
        /// Holds the instance behind Empty; the private constructor keeps the holder itself from
        /// being created.
        /// </summary>
        internal class Singleton {
            private Singleton() {
            }
            public static Eldelin.Msg.Pebble.Attribute Instance = new Eldelin.Msg.Pebble.Attribute();
        }

    } // class Attribute
    /// <summary>
    /// Timing figures for one named timer: three doubles and three longs, all required by Validate
    /// along with Name.
    /// </summary>
    public class Timer : IMessage, ICloneable  {
        private DynamicMessage _dynamicmessage = null;
        /// <summary>
        /// Presence bits for the numeric fields, since a double or long cannot be null: 0x1
        /// WallTime, 0x2 SyncWallTime, 0x4 CPUTime, 0x8 PageFaults, 0x10 BlockInputs, 0x20
        /// BlockOutputs; all six set gives 0x3F.
        /// </summary>
        private uint _setFlag0;
        private string _Name;
        private double _WallTime;
        private double _SyncWallTime;
        private double _CPUTime;
        private long _PageFaults;
        private long _BlockInputs;
        private long _BlockOutputs;

        public Timer() {
        }
        public static Eldelin.Msg.Pebble.Timer Empty {
            get {
                return Timer.Singleton.Instance;
            }
        }

        public string MessageTypeName  {
            get {
                return this.GetType().FullName;
            }
        }

        public string Name  {
            get {
                return this._Name;
            }
            set {
                this._Name = value;
            }
        }

        public double WallTime  {
            get {
                return this._WallTime;
            }
            set {
                this._WallTime = value;
                // Setting any value, even 0, marks the field present; only Clear removes the mark.
                this._setFlag0 |= 0x1U;
            }
        }

        public double SyncWallTime  {
            get {
                return this._SyncWallTime;
            }
            set {
                this._SyncWallTime = value;
                this._setFlag0 |= 0x2U;
            }
        }

        public double CPUTime  {
            get {
                return this._CPUTime;
            }
            set {
                this._CPUTime = value;
                this._setFlag0 |= 0x4U;
            }
        }

        public long PageFaults  {
            get {
                return this._PageFaults;
            }
            set {
                this._PageFaults = value;
                this._setFlag0 |= 0x8U;
            }
        }

        public long BlockInputs  {
            get {
                return this._BlockInputs;
            }
            set {
                this._BlockInputs = value;
                this._setFlag0 |= 0x10U;
            }
        }

        public long BlockOutputs  {
            get {
                return this._BlockOutputs;
            }
            set {
                this._BlockOutputs = value;
                this._setFlag0 |= 0x20U;
            }
        }

        public override string ToString() {
            return Messaging.StringMessageWriter.MessageToStringForLog(this);
        }

        /// <summary>
        /// Unboxing casts need the exact boxed type: SetField("PageFaults", 5) boxes an int and
        /// throws InvalidCastException, where 5L works. A null value for a numeric field throws
        /// NullReferenceException. Assigning through the properties also sets each field's presence
        /// bit.
        /// </summary>
        public void SetField(string name, object value) {
            switch (name[0])  {

                case 'N':
                    if (name == "Name") {
                        System.String v1 = (System.String) value;
                        Name = v1;
                        return;
                    }
                    break;
         
                case 'W':
                    if (name == "WallTime") {
                        System.Double v1 = (System.Double) value;
                        WallTime = v1;
                        return;
                    }
                    break;
         
                case 'S':
                    if (name == "SyncWallTime") {
                        System.Double v1 = (System.Double) value;
                        SyncWallTime = v1;
                        return;
                    }
                    break;
         
                case 'C':
                    if (name == "CPUTime") {
                        System.Double v1 = (System.Double) value;
                        CPUTime = v1;
                        return;
                    }
                    break;
         
                case 'P':
                    if (name == "PageFaults") {
                        System.Int64 v1 = (System.Int64) value;
                        PageFaults = v1;
                        return;
                    }
                    break;
         
                // BlockInputs and BlockOutputs both start with B, so this case tries each name in
                // turn before falling through.
                case 'B':
                    if (name == "BlockInputs") {
                        System.Int64 v1 = (System.Int64) value;
                        BlockInputs = v1;
                        return;
                    }
                    if (name == "BlockOutputs") {
                        System.Int64 v1 = (System.Int64) value;
                        BlockOutputs = v1;
                        return;
                    }
                    break;
         
             }
            if (_dynamicmessage == null) {
                _dynamicmessage = new DynamicMessage();
            }
            _dynamicmessage.SetField(name,value);
        }

        /// <summary>
        /// Copies through the property setters, which set all six presence bits in the clone
        /// whatever the source's bits were, so the clone passes the numeric checks in Validate even
        /// when the source would not.
        /// </summary>
        public object Clone() {
            Timer clone = new Timer();
            clone.Name = this.Name;
            clone.WallTime = this.WallTime;
            clone.SyncWallTime = this.SyncWallTime;
            clone.CPUTime = this.CPUTime;
            clone.PageFaults = this.PageFaults;
            clone.BlockInputs = this.BlockInputs;
            clone.BlockOutputs = this.BlockOutputs;
            if ((_dynamicmessage != null)) {
                clone._dynamicmessage = (DynamicMessage)_dynamicmessage.Clone();
            }
            return clone;
        }
        /// <summary>
        /// Writes every numeric field whatever the presence bits say, so an unassigned field goes
        /// out as 0.
        /// </summary>
        public void Serialize(IMessageWriter writer) {
            writer.WriteField("Name",_Name);
            writer.WriteField("WallTime",_WallTime);
            writer.WriteField("SyncWallTime",_SyncWallTime);
            writer.WriteField("CPUTime",_CPUTime);
            writer.WriteField("PageFaults",_PageFaults);
            writer.WriteField("BlockInputs",_BlockInputs);
            writer.WriteField("BlockOutputs",_BlockOutputs);
            if ((_dynamicmessage != null)) {
                _dynamicmessage.Serialize(writer);
            }
        }
        public IMessage MakeObjectField(string name) {
            if (_dynamicmessage == null) {
                _dynamicmessage = new DynamicMessage();
            }
            return _dynamicmessage.MakeObjectField(name);
        }
        /// <summary>
        /// Checks run in declaration order and stop at the first missing field; e.g. with Name set
        /// and _setFlag0 at 0x1, the SyncWallTime check (0x2) throws first.
        /// </summary>
        public void Validate(string prefix) {
            if ((this._Name == null))  {
                throw new System.FormatException(string.Format("Non-nullable field {0}/Name is missing", prefix));
            }
            if (((this._setFlag0 & 0x1U) == 0))  {
                throw new System.FormatException(string.Format("Non-nullable field {0}/WallTime is missing", prefix));
            }
            if (((this._setFlag0 & 0x2U) == 0))  {
                throw new System.FormatException(string.Format("Non-nullable field {0}/SyncWallTime is missing", prefix));
            }
            if (((this._setFlag0 & 0x4U) == 0))  {
                throw new System.FormatException(string.Format("Non-nullable field {0}/CPUTime is missing", prefix));
            }
            if (((this._setFlag0 & 0x8U) == 0))  {
                throw new System.FormatException(string.Format("Non-nullable field {0}/PageFaults is missing", prefix));
            }
            if (((this._setFlag0 & 0x10U) == 0))  {
                throw new System.FormatException(string.Format("Non-nullable field {0}/BlockInputs is missing", prefix));
            }
            if (((this._setFlag0 & 0x20U) == 0))  {
                throw new System.FormatException(string.Format("Non-nullable field {0}/BlockOutputs is missing", prefix));
            }
        }
        /// <summary>
        /// Zeroes values and presence bits together, so a cleared timer fails Validate until its
        /// fields are assigned again.
        /// </summary>
        public void Clear() {
            this._Name = null;
            this._WallTime = 0;
            this._SyncWallTime = 0;
            this._CPUTime = 0;
            this._PageFaults = 0;
            this._BlockInputs = 0;
            this._BlockOutputs = 0;
            this._setFlag0 = 0;
            this._dynamicmessage = null;
        }
        internal class Singleton {
            private Singleton() {
            }
            public static Eldelin.Msg.Pebble.Timer Instance = new Eldelin.Msg.Pebble.Timer();
        }

    } // class Timer
    /// <summary>
    /// A named integer count, with Count tracked by presence bit 0x1.
    /// </summary>
    public class HitCounter : IMessage, ICloneable  {
        private DynamicMessage _dynamicmessage = null;
        private uint _setFlag0;
        private string _Name;
        private int _Count;

        public HitCounter() {
        }
        public static Eldelin.Msg.Pebble.HitCounter Empty {
            get {
                return HitCounter.Singleton.Instance;
            }
        }

        public string MessageTypeName  {
            get {
                return this.GetType().FullName;
            }
        }

        public string Name  {
            get {
                return this._Name;
            }
            set {
                this._Name = value;
            }
        }

        public int Count  {
            get {
                return this._Count;
            }
            set {
                this._Count = value;
                // Marks Count present even when set to 0, which lets Validate tell an assigned
                // zero from a never-assigned field.
                this._setFlag0 |= 0x1U;
            }
        }

        public override string ToString() {
            return Messaging.StringMessageWriter.MessageToStringForLog(this);
        }

        public void SetField(string name, object value) {
            switch (name[0])  {

                case 'N':
                    if (name == "Name") {
                        System.String v1 = (System.String) value;
                        Name = v1;
                        return;
                    }
                    break;
         
                case 'C':
                    // Needs a boxed int; a boxed long or short throws InvalidCastException on
                    // unboxing.
                    if (name == "Count") {
                        System.Int32 v1 = (System.Int32) value;
                        Count = v1;
                        return;
                    }
                    break;
         
             }
            if (_dynamicmessage == null) {
                _dynamicmessage = new DynamicMessage();
            }
            _dynamicmessage.SetField(name,value);
        }

        /// <summary>
        /// As in Timer, assigning through the Count setter marks Count present in the clone
        /// whatever the source's bit was.
        /// </summary>
        public object Clone() {
            HitCounter clone = new HitCounter();
            clone.Name = this.Name;
            clone.Count = this.Count;
            if ((_dynamicmessage != null)) {
                clone._dynamicmessage = (DynamicMessage)_dynamicmessage.Clone();
            }
            return clone;
        }
        public void Serialize(IMessageWriter writer) {
            writer.WriteField("Name",_Name);
            writer.WriteField("Count",_Count);
            if ((_dynamicmessage != null)) {
                _dynamicmessage.Serialize(writer);
            }
        }
        public IMessage MakeObjectField(string name) {
            if (_dynamicmessage == null) {
                _dynamicmessage = new DynamicMessage();
            }
            return _dynamicmessage.MakeObjectField(name);
        }
        public void Validate(string prefix) {
            if ((this._Name == null))  {
                throw new System.FormatException(string.Format("Non-nullable field {0}/Name is missing", prefix));
            }
            if (((this._setFlag0 & 0x1U) == 0))  {
                throw new System.FormatException(string.Format("Non-nullable field {0}/Count is missing", prefix));
            }
        }
        public void Clear() {
            this._Name = null;
            this._Count = 0;
            this._setFlag0 = 0;
            this._dynamicmessage = null;
        }
        internal class Singleton {
            private Singleton() {
            }
            public static Eldelin.Msg.Pebble.HitCounter Instance = new Eldelin.Msg.Pebble.HitCounter();
        }

    } // class HitCounter
    /// <summary>
    /// A name plus an ordered list of strings; only Name is required, and an empty list passes
    /// Validate.
    /// </summary>
    public class Logger : IMessage, ICloneable  {
        private DynamicMessage _dynamicmessage = null;
        private string _Name;
        /// <summary>
        /// Initialised here, replaced only by a copy in the Log setter, and emptied in place by
        /// Clear.
        /// </summary>
        private List<string> _Log = new List<string>();

        public Logger() {
        }
        public static Eldelin.Msg.Pebble.Logger Empty {
            get {
                return Logger.Singleton.Instance;
            }
        }

        public string MessageTypeName  {
            get {
                return this.GetType().FullName;
            }
        }

        public string Name  {
            get {
                return this._Name;
            }
            set {
                this._Name = value;
            }
        }

        /// <summary>
        /// The getter returns the live list, so callers can add to it directly; the setter copies
        /// the given sequence, so later changes to the caller's list are not seen here. A null
        /// argument throws ArgumentNullException from the List constructor.
        /// </summary>
        public IList<string> Log  {
            get {
                return this._Log;
            }
            set {
                this._Log = new List<string>(value);
            }
        }

        public override string ToString() {
            return Messaging.StringMessageWriter.MessageToStringForLog(this);
        }

        public void SetField(string name, object value) {
            switch (name[0])  {

                case 'N':
                    if (name == "Name") {
                        System.String v1 = (System.String) value;
                        Name = v1;
                        return;
                    }
                    break;
         
                case 'L':
                    if (name == "Log") {
                        var v1 = (System.String) value;
                        // Each call appends one element rather than replacing the list, so a
                        // reader builds the list by calling SetField("Log", s) once per item.
                        _Log.Add(v1);
                        return;
                    }
                    break;
         
             }
            if (_dynamicmessage == null) {
                _dynamicmessage = new DynamicMessage();
            }
            _dynamicmessage.SetField(name,value);
        }

        public object Clone() {
            Logger clone = new Logger();
            clone.Name = this.Name;
            // Adds to the clone's own new list, so the two Loggers do not share entries.
            foreach (var v in this._Log) {
                clone.Log.Add(v);
            }
            if ((_dynamicmessage != null)) {
                clone._dynamicmessage = (DynamicMessage)_dynamicmessage.Clone();
            }
            return clone;
        }
        public void Serialize(IMessageWriter writer) {
            writer.WriteField("Name",_Name);
            // An empty list still writes the BeginArray and EndArray pair; each element between
            // them is written under the same "Log" name.
            writer.BeginArray("Log");
            foreach (var v in _Log) {
                writer.WriteField("Log",v);
            }
            writer.EndArray("Log");
            if ((_dynamicmessage != null)) {
                _dynamicmessage.Serialize(writer);
            }
        }
        public IMessage MakeObjectField(string name) {
            if (_dynamicmessage == null) {
                _dynamicmessage = new DynamicMessage();
            }
            return _dynamicmessage.MakeObjectField(name);
        }
        public void Validate(string prefix) {
            if ((this._Name == null))  {
                throw new System.FormatException(string.Format("Non-nullable field {0}/Name is missing", prefix));
            }
        }
        public void Clear() {
            this._Name = null;
            // Clears the existing list rather than replacing it, so a reference taken earlier from
            // Log is emptied as well.
            this._Log.Clear();
            this._dynamicmessage = null;
        }
        internal class Singleton {
            private Singleton() {
            }
            public static Eldelin.Msg.Pebble.Logger Instance = new Eldelin.Msg.Pebble.Logger();
        }

    } // class Logger
    /// <summary>
    /// Root container holding lists of the other four message types; it has no value fields of its
    /// own.
    /// </summary>
    public class PebbleContext : IMessage, ICloneable  {
        private DynamicMessage _dynamicmessage = null;
        private List<Eldelin.Msg.Pebble.Attribute> _Attributes = new List<Eldelin.Msg.Pebble.Attribute>();
        private List<Eldelin.Msg.Pebble.Timer> _Timers = new List<Eldelin.Msg.Pebble.Timer>();
        private List<Eldelin.Msg.Pebble.HitCounter> _HitCounters = new List<Eldelin.Msg.Pebble.HitCounter>();
        private List<Eldelin.Msg.Pebble.Logger> _Loggers = new List<Eldelin.Msg.Pebble.Logger>();

        public PebbleContext() {
        }
        public static Eldelin.Msg.Pebble.PebbleContext Empty {
            get {
                return PebbleContext.Singleton.Instance;
            }
        }

        public string MessageTypeName  {
            get {
                return this.GetType().FullName;
            }
        }

        /// <summary>
        /// Same live getter and copying setter as Logger.Log; the setter copies references to the
        /// child messages, not the children themselves.
        /// </summary>
        public IList<Eldelin.Msg.Pebble.Attribute> Attributes  {
            get {
                return this._Attributes;
            }
            set {
                this._Attributes = new List<Eldelin.Msg.Pebble.Attribute>(value);
            }
        }

        public IList<Eldelin.Msg.Pebble.Timer> Timers  {
            get {
                return this._Timers;
            }
            set {
                this._Timers = new List<Eldelin.Msg.Pebble.Timer>(value);
            }
        }

        public IList<Eldelin.Msg.Pebble.HitCounter> HitCounters  {
            get {
                return this._HitCounters;
            }
            set {
                this._HitCounters = new List<Eldelin.Msg.Pebble.HitCounter>(value);
            }
        }

        public IList<Eldelin.Msg.Pebble.Logger> Loggers  {
            get {
                return this._Loggers;
            }
            set {
                this._Loggers = new List<Eldelin.Msg.Pebble.Logger>(value);
            }
        }

        public override string ToString() {
            return Messaging.StringMessageWriter.MessageToStringForLog(this);
        }

        /// <summary>
        /// Each call appends one already built child to the matching list; a value of another type
        /// throws InvalidCastException.
        /// </summary>
        public void SetField(string name, object value) {
            switch (name[0])  {

                case 'A':
                    if (name == "Attributes") {
                        var v1 = (Eldelin.Msg.Pebble.Attribute) value;
                        _Attributes.Add(v1);
                        return;
                    }
                    break;
         
                case 'T':
                    if (name == "Timers") {
                        var v1 = (Eldelin.Msg.Pebble.Timer) value;
                        _Timers.Add(v1);
                        return;
                    }
                    break;
         
                case 'H':
                    if (name == "HitCounters") {
                        var v1 = (Eldelin.Msg.Pebble.HitCounter) value;
                        _HitCounters.Add(v1);
                        return;
                    }
                    break;
         
                case 'L':
                    if (name == "Loggers") {
                        var v1 = (Eldelin.Msg.Pebble.Logger) value;
                        _Loggers.Add(v1);
                        return;
                    }
                    break;
         
             }
            if (_dynamicmessage == null) {
                _dynamicmessage = new DynamicMessage();
            }
            _dynamicmessage.SetField(name,value);
        }

        public object Clone() {
            PebbleContext clone = new PebbleContext();
            // Clones each child instead of copying references, so changes to the copy's children
            // do not reach the original.
            foreach (Eldelin.Msg.Pebble.Attribute v in this._Attributes) {
                clone.Attributes.Add((Eldelin.Msg.Pebble.Attribute) v.Clone());
            }
            foreach (Eldelin.Msg.Pebble.Timer v in this._Timers) {
                clone.Timers.Add((Eldelin.Msg.Pebble.Timer) v.Clone());
            }
            foreach (Eldelin.Msg.Pebble.HitCounter v in this._HitCounters) {
                clone.HitCounters.Add((Eldelin.Msg.Pebble.HitCounter) v.Clone());
            }
            foreach (Eldelin.Msg.Pebble.Logger v in this._Loggers) {
                clone.Loggers.Add((Eldelin.Msg.Pebble.Logger) v.Clone());
            }
            if ((_dynamicmessage != null)) {
                clone._dynamicmessage = (DynamicMessage)_dynamicmessage.Clone();
            }
            return clone;
        }
        /// <summary>
        /// Writes the four arrays in fixed order, Attributes, Timers, HitCounters, Loggers, each
        /// child through WriteObject, then any unknown fields.
        /// </summary>
        public void Serialize(IMessageWriter writer) {
            writer.BeginArray("Attributes");
            foreach (var v in _Attributes) {
                writer.WriteObject("Attributes",v);
            }
            writer.EndArray("Attributes");
            writer.BeginArray("Timers");
            foreach (var v in _Timers) {
                writer.WriteObject("Timers",v);
            }
            writer.EndArray("Timers");
            writer.BeginArray("HitCounters");
            foreach (var v in _HitCounters) {
                writer.WriteObject("HitCounters",v);
            }
            writer.EndArray("HitCounters");
            writer.BeginArray("Loggers");
            foreach (var v in _Loggers) {
                writer.WriteObject("Loggers",v);
            }
            writer.EndArray("Loggers");
            if ((_dynamicmessage != null)) {
                _dynamicmessage.Serialize(writer);
            }
        }
        /// <summary>
        /// Unlike the other types, this creates the child, appends it to its list and returns it,
        /// so the caller fills in an object that is already part of this context. A name matching
        /// none of the four goes to the dynamic message.
        /// </summary>
        public IMessage MakeObjectField(string name) {
            switch (name)  {

                case "Attributes":
                    var v1 = new Eldelin.Msg.Pebble.Attribute();
                    _Attributes.Add(v1);
                    return v1;
                case "Timers":
                    var v2 = new Eldelin.Msg.Pebble.Timer();
                    _Timers.Add(v2);
                    return v2;
                case "HitCounters":
                    var v3 = new Eldelin.Msg.Pebble.HitCounter();
                    _HitCounters.Add(v3);
                    return v3;
                case "Loggers":
                    var v4 = new Eldelin.Msg.Pebble.Logger();
                    _Loggers.Add(v4);
                    return v4;
            }
            if (_dynamicmessage == null) {
                _dynamicmessage = new DynamicMessage();
            }
            return _dynamicmessage.MakeObjectField(name);
        }
        /// <summary>
        /// Validates every child with a prefix built from this prefix, the child's position and the
        /// list name; e.g. prefix "ctx" and the second timer give "ctx[1]/Timers". The first
        /// invalid child throws and stops the rest. Unknown fields are not checked.
        /// </summary>
        public void Validate(string prefix) {
            {
                // Each list gets its own block, so every index counter starts again at 0.
                int index = 0;
                foreach (Eldelin.Msg.Pebble.Attribute v in _Attributes) {
                    v.Validate(string.Format("{0}[{1}]/Attributes",prefix,index));
                    index++;
                }
            }
            {
                int index = 0;
                foreach (Eldelin.Msg.Pebble.Timer v in _Timers) {
                    v.Validate(string.Format("{0}[{1}]/Timers",prefix,index));
                    index++;
                }
            }
            {
                int index = 0;
                foreach (Eldelin.Msg.Pebble.HitCounter v in _HitCounters) {
                    v.Validate(string.Format("{0}[{1}]/HitCounters",prefix,index));
                    index++;
                }
            }
            {
                int index = 0;
                foreach (Eldelin.Msg.Pebble.Logger v in _Loggers) {
                    v.Validate(string.Format("{0}[{1}]/Loggers",prefix,index));
                    index++;
                }
            }
        }
        /// <summary>
        /// Empties the lists in place, so references taken earlier from Attributes, Timers and the
        /// others see empty lists.
        /// </summary>
        public void Clear() {
            this._Attributes.Clear();
            this._Timers.Clear();
            this._HitCounters.Clear();
            this._Loggers.Clear();
            this._dynamicmessage = null;
        }
        internal class Singleton {
            private Singleton() {
            }
            public static Eldelin.Msg.Pebble.PebbleContext Instance = new Eldelin.Msg.Pebble.PebbleContext();
        }

    } // class PebbleContext

}
