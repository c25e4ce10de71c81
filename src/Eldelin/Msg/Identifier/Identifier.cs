/*
 * Defines the message types for album and table-of-contents identification: two requests, their
 * two results, and the file, track and metadata records nested inside them. A reader fills an
 * instance by calling SetField for scalar values and MakeObjectField for nested messages, and then
 * fills each nested message the same way. Any name a class does not know is kept in a lazily
 * created DynamicMessage, so it survives Clone and Serialize. Property setters of required fields
 * set a bit in _setFlag0. Validate walks the tree and throws FormatException, with a
 * slash-separated path, for the first required field that was never assigned.
 */
using System;
using System.Diagnostics;
using System.Collections;
using System.Collections.Generic;
using Messaging;

public class Identifier_sooschema {
  public static void Register() {}
}

namespace Eldelin.Msg.Identifier {
  /// <summary>
  /// IdentifyAlbumResult.SetField parses this enum from its value, and Serialize writes it back as
  /// the member name. Messaging_Unknown is the first member, so it is the value of a field that was
  /// never assigned, and Serialize leaves it out.
  /// </summary>
  public enum IdentifyStatus {
    Messaging_Unknown,
    Identified,
    IdentificationFailed,
    MetadataFailed,
  }
  /// <summary>
  /// Request naming a set of files to identify together. RequestId is its one required field, and
  /// Validate checks each FileInfo in Files in turn.
  /// </summary>
  public class IdentifyAlbumRequest : IMessage, ICloneable {
    public IdentifyAlbumRequest() {}
    /// <summary>
    /// Holds fields whose names SetField and MakeObjectField do not recognise. It stays null until
    /// the first such name arrives, and Clear drops it.
    /// </summary>
    private DynamicMessage _dynamicmessage;
    /// <summary>
    /// Returns one shared instance created once for the type. Every call yields the same object, so
    /// changes made to it are seen by all callers of Empty.
    /// </summary>
    public static IdentifyAlbumRequest Empty { get { return Singleton.Instance; } }
    public string MessageTypeName {
      get {
        // Uses the runtime type, so a derived class reports its own full name rather than this
        // one.
        return GetType().FullName;
      }
    }
    /// <summary>
    /// Bit 0x1 records that RequestId was assigned through its property. A Guid has no null value,
    /// so this bit is the only record of that assignment.
    /// </summary>
    private uint _setFlag0;
    private System.Guid _RequestId;
    public System.Guid RequestId {
      get {
        return _RequestId;
      }
      set {
        _RequestId = value;
        _setFlag0 |= 0x1;
      }
    }
    private List<FileInfo> _Files = new List<FileInfo>();
    /// <summary>
    /// The getter hands out the live list, so adding to it changes this message. The setter copies
    /// the given sequence into a new list, so later changes to the caller's collection are not seen
    /// here.
    /// </summary>
    public IList<FileInfo> Files {
      get {
        return _Files;
      }
      set {
        _Files = new List<FileInfo>(value);
      }
    }
    /// <summary>
    /// Nullable, so an absent value can be told apart from false. Serialize writes it only when it
    /// has a value.
    /// </summary>
    private bool? _PebbleTrace;
    public bool? PebbleTrace {
      get {
        return _PebbleTrace;
      }
      set {
        _PebbleTrace = value;
      }
    }
    private bool? _WithTrace;
    public bool? WithTrace {
      get {
        return _WithTrace;
      }
      set {
        _WithTrace = value;
      }
    }
    private string _Collection;
    public string Collection {
      get {
        return _Collection;
      }
      set {
        _Collection = value;
      }
    }
    private bool? _ReturnTidal;
    public bool? ReturnTidal {
      get {
        return _ReturnTidal;
      }
      set {
        _ReturnTidal = value;
      }
    }
    /// <summary>
    /// Hands the whole message to the shared log formatter instead of building text here.
    /// </summary>
    public override string ToString() {
      return StringMessageWriter.MessageToStringForLog(this);
    }
    /// <summary>
    /// Switches on the first character, then compares the whole name, so each call needs at most
    /// two string comparisons. The casts unbox the value, so a wrong boxed type raises
    /// InvalidCastException. A null name throws NullReferenceException and an empty name throws
    /// IndexOutOfRangeException before any dispatch.
    /// </summary>
    public void SetField(string name, object value) {
      switch (name[0]) {
      case 'R':
        if (name == "RequestId") {
          // The flag bit is set only if this unboxing succeeds, because the property setter runs
          // afterwards.
          var casted_value = (System.Guid)value;
          RequestId = casted_value;
          return;
        } else if (name == "ReturnTidal") {
          var casted_value = (bool)value;
          ReturnTidal = casted_value;
          return;
        }
        break;
      case 'F':
        // Each call appends one element rather than replacing the list, so a reader delivering an
        // array calls this once per element, in order.
        if (name == "Files") {
          var casted_value = (FileInfo)value;
          _Files.Add(casted_value);
          return;
        }
        break;
      case 'P':
        if (name == "PebbleTrace") {
          var casted_value = (bool)value;
          PebbleTrace = casted_value;
          return;
        }
        break;
      case 'W':
        if (name == "WithTrace") {
          var casted_value = (bool)value;
          WithTrace = casted_value;
          return;
        }
        break;
      case 'C':
        if (name == "Collection") {
          var casted_value = (string)value;
          Collection = casted_value;
          return;
        }
        break;
      }
      // Names that match no known field fall through to the extra-field store. This includes names
      // with a known first letter but a different rest.
      if (_dynamicmessage == null) {
        _dynamicmessage = new DynamicMessage();
      }
      _dynamicmessage.SetField(name, value);
    }
    /// <summary>
    /// Makes a deep copy: each FileInfo is cloned, and the extra-field store is cloned when
    /// present. RequestId goes through its property, so the clone's flag bit is set even if this
    /// instance never had RequestId assigned.
    /// </summary>
    public object Clone() {
      var clone = new IdentifyAlbumRequest();
      clone.RequestId = RequestId;
      for(var itr = _Files.GetEnumerator(); itr.MoveNext();) {
        clone._Files.Add((FileInfo)itr.Current.Clone());
      }
      // The nullable and string fields are copied straight into the backing fields, which is all
      // their setters would do anyway.
      clone._PebbleTrace = PebbleTrace;
      clone._WithTrace = WithTrace;
      clone._Collection = Collection;
      clone._ReturnTidal = ReturnTidal;
      if (_dynamicmessage != null) {
        clone._dynamicmessage = (DynamicMessage)_dynamicmessage.Clone();
      }
      return clone;
    }
    /// <summary>
    /// Writes RequestId and the Files array unconditionally, even when the flag is clear or the
    /// list is empty. It then writes the optional fields only when non-null, and the extra fields
    /// last.
    /// </summary>
    public void Serialize(IMessageWriter writer) {
      writer.WriteField("RequestId", _RequestId);
      writer.BeginArray("Files");
      for(var itr = _Files.GetEnumerator(); itr.MoveNext();) {
        writer.WriteObject("Files", itr.Current);
      }
      writer.EndArray("Files");
      if (_PebbleTrace != null) writer.WriteField("PebbleTrace", _PebbleTrace.Value);
      if (_WithTrace != null) writer.WriteField("WithTrace", _WithTrace.Value);
      if (_Collection != null) writer.WriteField("Collection", _Collection);
      if (_ReturnTidal != null) writer.WriteField("ReturnTidal", _ReturnTidal.Value);
      if (_dynamicmessage != null) {
        _dynamicmessage.Serialize(writer);
      }
    }
    /// <summary>
    /// Creates a new FileInfo, appends it to Files before it is filled, and returns it so the
    /// reader can populate it with its own SetField calls. Any other name yields a nested object
    /// inside the extra-field store.
    /// </summary>
    public IMessage MakeObjectField(string name) {
      if (name == "Files") {
        FileInfo _FilesNewElem_ = new FileInfo();
        _Files.Add(_FilesNewElem_);
        return _FilesNewElem_;
      }
      if (_dynamicmessage == null) {
        _dynamicmessage = new DynamicMessage();
      }
      return _dynamicmessage.MakeObjectField(name);
    }
    /// <summary>
    /// Checks this message's required field before descending into the files. Example: with prefix
    /// "Req" and a second file lacking FileId, the path passed down is "Req[1]/Files", and the
    /// error reads "Non-nullable field Req[1]/Files/FileId is missing".
    /// </summary>
    public void Validate(string prefix) {
      if ((_setFlag0 & (uint)0x1) == 0) {
        throw new System.FormatException(String.Format("Non-nullable field {0}/RequestId is missing", prefix));
      }
      int _FilesArrayIndex = 0;
      for(var itr = _Files.GetEnumerator(); itr.MoveNext();) {
        itr.Current.Validate(prefix + "[" + _FilesArrayIndex.ToString() + "]" + "/Files");
        ++_FilesArrayIndex;
      }
    }
    /// <summary>
    /// Resets to the state of a new instance: flags are zeroed, so Validate fails until RequestId
    /// is assigned again, and extra fields are discarded. _Files is cleared in place, so a list
    /// obtained earlier from the Files getter is emptied too.
    /// </summary>
    public void Clear() {
      _RequestId = new System.Guid();
      _Files.Clear();
      _PebbleTrace = null;
      _WithTrace = null;
      _Collection = null;
      _ReturnTidal = null;
      _setFlag0 = 0;
      _dynamicmessage = null;
    }
    /// <summary>
    /// Nested holder for the shared Empty instance. Its private constructor prevents instances of
    /// the holder itself.
    /// </summary>
    internal class Singleton {
      private Singleton() {}
      public static IdentifyAlbumRequest Instance = new IdentifyAlbumRequest();
    }
  }
  /// <summary>
  /// Result of an album identification: the required status, track and metadata records, and an
  /// optional Pebble context.
  /// </summary>
  public class IdentifyAlbumResult : IMessage, ICloneable {
    public IdentifyAlbumResult() {}
    private DynamicMessage _dynamicmessage;
    public static IdentifyAlbumResult Empty { get { return Singleton.Instance; } }
    public string MessageTypeName {
      get {
        return GetType().FullName;
      }
    }
    private uint _setFlag0;
    /// <summary>
    /// Holds Messaging_Unknown until assigned. Bit 0x1 of _setFlag0 records an assignment through
    /// the property.
    /// </summary>
    private IdentifyStatus _IdentifyStatus;
    public IdentifyStatus IdentifyStatus {
      get {
        return _IdentifyStatus;
      }
      set {
        _IdentifyStatus = value;
        _setFlag0 |= 0x1;
      }
    }
    private List<TrackResult> _Tracks = new List<TrackResult>();
    public IList<TrackResult> Tracks {
      get {
        return _Tracks;
      }
      set {
        _Tracks = new List<TrackResult>(value);
      }
    }
    private List<MetadataResult> _Metadata = new List<MetadataResult>();
    public IList<MetadataResult> Metadata {
      get {
        return _Metadata;
      }
      set {
        _Metadata = new List<MetadataResult>(value);
      }
    }
    private Eldelin.Msg.Pebble.PebbleContext _Pebble;
    public Eldelin.Msg.Pebble.PebbleContext Pebble {
      get {
        return _Pebble;
      }
      set {
        _Pebble = value;
      }
    }
    private string _Trace;
    public string Trace {
      get {
        return _Trace;
      }
      set {
        _Trace = value;
      }
    }
    public override string ToString() {
      return StringMessageWriter.MessageToStringForLog(this);
    }
    public void SetField(string name, object value) {
      switch (name[0]) {
      case 'I':
        if (name == "IdentifyStatus") {
          // EnumHelper parses the raw value. It receives the extra-field store by reference, so
          // this call may assign _dynamicmessage.
          var casted_value = (IdentifyStatus)EnumHelper.SetFieldParse(name
              , typeof(IdentifyStatus)
              , value
              , ref _dynamicmessage
              );
          IdentifyStatus = casted_value;
          return;
        }
        break;
      // "Tracks" and "Trace" share a first letter, so both names are tested under this one case.
      case 'T':
        if (name == "Tracks") {
          var casted_value = (TrackResult)value;
          _Tracks.Add(casted_value);
          return;
        } else if (name == "Trace") {
          var casted_value = (string)value;
          Trace = casted_value;
          return;
        }
        break;
      case 'M':
        if (name == "Metadata") {
          var casted_value = (MetadataResult)value;
          _Metadata.Add(casted_value);
          return;
        }
        break;
      case 'P':
        if (name == "Pebble") {
          var casted_value = (Eldelin.Msg.Pebble.PebbleContext)value;
          Pebble = casted_value;
          return;
        }
        break;
      }
      if (_dynamicmessage == null) {
        _dynamicmessage = new DynamicMessage();
      }
      _dynamicmessage.SetField(name, value);
    }
    public object Clone() {
      var clone = new IdentifyAlbumResult();
      // The status is copied through the property, so the clone's flag is set whatever the
      // source's flag was.
      clone.IdentifyStatus = IdentifyStatus;
      for(var itr = _Tracks.GetEnumerator(); itr.MoveNext();) {
        clone.Tracks.Add((TrackResult)itr.Current.Clone());
      }
      for(var itr = _Metadata.GetEnumerator(); itr.MoveNext();) {
        clone.Metadata.Add((MetadataResult)itr.Current.Clone());
      }
      // Pebble is cloned only when present, so a null Pebble stays null in the copy.
      if (_Pebble != null) {
        clone.Pebble = (Eldelin.Msg.Pebble.PebbleContext)Pebble.Clone();
      }
      clone.Trace = Trace;
      if (_dynamicmessage != null) {
        clone._dynamicmessage = (DynamicMessage)_dynamicmessage.Clone();
      }
      return clone;
    }
    public void Serialize(IMessageWriter writer) {
      // Compares the enum's name rather than its value. A status that was never assigned, or was
      // set to Messaging_Unknown, is left out of the output.
      if (_IdentifyStatus.ToString() != "Messaging_Unknown") writer.WriteField("IdentifyStatus", _IdentifyStatus.ToString());
      writer.BeginArray("Tracks");
      for(var itr = _Tracks.GetEnumerator(); itr.MoveNext();) {
        writer.WriteObject("Tracks", itr.Current);
      }
      writer.EndArray("Tracks");
      writer.BeginArray("Metadata");
      for(var itr = _Metadata.GetEnumerator(); itr.MoveNext();) {
        writer.WriteObject("Metadata", itr.Current);
      }
      writer.EndArray("Metadata");
      // Optional nested object, skipped entirely when null rather than written as an empty object.
      if (_Pebble != null) {
        writer.WriteObject("Pebble", _Pebble);
      }
      if (_Trace != null) writer.WriteField("Trace", _Trace);
      if (_dynamicmessage != null) {
        _dynamicmessage.Serialize(writer);
      }
    }
    /// <summary>
    /// Tracks and Metadata get a fresh element appended. Pebble is a single field, so a new context
    /// replaces any existing one.
    /// </summary>
    public IMessage MakeObjectField(string name) {
      if (name == "Tracks") {
        TrackResult _TracksNewElem_ = new TrackResult();
        _Tracks.Add(_TracksNewElem_);
        return _TracksNewElem_;
      }
      if (name == "Metadata") {
        MetadataResult _MetadataNewElem_ = new MetadataResult();
        _Metadata.Add(_MetadataNewElem_);
        return _MetadataNewElem_;
      }
      if (name == "Pebble") {
        _Pebble = new Eldelin.Msg.Pebble.PebbleContext();
        return _Pebble;
      }
      if (_dynamicmessage == null) {
        _dynamicmessage = new DynamicMessage();
      }
      return _dynamicmessage.MakeObjectField(name);
    }
    /// <summary>
    /// Index counters give each element its own path; for example, the third track under prefix "R"
    /// reports as "R[2]/Tracks/...". Pebble is validated only when present.
    /// </summary>
    public void Validate(string prefix) {
      if ((_setFlag0 & (uint)0x1) == 0) {
        throw new System.FormatException(String.Format("Non-nullable field {0}/IdentifyStatus is missing", prefix));
      }
      int _TracksArrayIndex = 0;
      for(var itr = _Tracks.GetEnumerator(); itr.MoveNext();) {
        itr.Current.Validate(prefix + "[" + _TracksArrayIndex.ToString() + "]" + "/Tracks");
        ++_TracksArrayIndex;
      }
      int _MetadataArrayIndex = 0;
      for(var itr = _Metadata.GetEnumerator(); itr.MoveNext();) {
        itr.Current.Validate(prefix + "[" + _MetadataArrayIndex.ToString() + "]" + "/Metadata");
        ++_MetadataArrayIndex;
      }
      if (_Pebble != null) {
        _Pebble.Validate(prefix + "/Pebble");
      }
    }
    /// <summary>
    /// Clears the flag, so Validate reports IdentifyStatus missing until the property is set again,
    /// whatever value the backing field holds.
    /// </summary>
    public void Clear() {
      _IdentifyStatus = IdentifyStatus.Identified;
      _Tracks.Clear();
      _Metadata.Clear();
      _Pebble = null;
      _Trace = null;
      _setFlag0 = 0;
      _dynamicmessage = null;
    }
    internal class Singleton {
      private Singleton() {}
      public static IdentifyAlbumResult Instance = new IdentifyAlbumResult();
    }
  }
  /// <summary>
  /// Request that identifies a disc by its table of contents, a list of integers. RequestId is
  /// required.
  /// </summary>
  public class IdentifyTocRequest : IMessage, ICloneable {
    public IdentifyTocRequest() {}
    private DynamicMessage _dynamicmessage;
    public static IdentifyTocRequest Empty { get { return Singleton.Instance; } }
    public string MessageTypeName {
      get {
        return GetType().FullName;
      }
    }
    private uint _setFlag0;
    private System.Guid _RequestId;
    public System.Guid RequestId {
      get {
        return _RequestId;
      }
      set {
        _RequestId = value;
        _setFlag0 |= 0x1;
      }
    }
    /// <summary>
    /// Holds plain integers, so Clone copies values and Validate has nothing to descend into.
    /// </summary>
    private List<int> _Toc = new List<int>();
    public IList<int> Toc {
      get {
        return _Toc;
      }
      set {
        _Toc = new List<int>(value);
      }
    }
    private bool? _PebbleTrace;
    public bool? PebbleTrace {
      get {
        return _PebbleTrace;
      }
      set {
        _PebbleTrace = value;
      }
    }
    public override string ToString() {
      return StringMessageWriter.MessageToStringForLog(this);
    }
    public void SetField(string name, object value) {
      switch (name[0]) {
      case 'R':
        if (name == "RequestId") {
          var casted_value = (System.Guid)value;
          RequestId = casted_value;
          return;
        }
        break;
      case 'T':
        if (name == "Toc") {
          // Each call unboxes one int and appends it. A boxed long or short here throws
          // InvalidCastException.
          var casted_value = (int)value;
          _Toc.Add(casted_value);
          return;
        }
        break;
      case 'P':
        if (name == "PebbleTrace") {
          var casted_value = (bool)value;
          PebbleTrace = casted_value;
          return;
        }
        break;
      }
      if (_dynamicmessage == null) {
        _dynamicmessage = new DynamicMessage();
      }
      _dynamicmessage.SetField(name, value);
    }
    public object Clone() {
      var clone = new IdentifyTocRequest();
      clone.RequestId = RequestId;
      for(var itr = _Toc.GetEnumerator(); itr.MoveNext();) {
        clone._Toc.Add(itr.Current);
      }
      clone.PebbleTrace = PebbleTrace;
      if (_dynamicmessage != null) {
        clone._dynamicmessage = (DynamicMessage)_dynamicmessage.Clone();
      }
      return clone;
    }
    public void Serialize(IMessageWriter writer) {
      writer.WriteField("RequestId", _RequestId);
      writer.BeginArray("Toc");
      for(var itr = _Toc.GetEnumerator(); itr.MoveNext();) {
        // Each entry is written as a scalar field inside the array, not as an object.
        writer.WriteField("Toc", itr.Current);
      }
      writer.EndArray("Toc");
      if (_PebbleTrace != null) writer.WriteField("PebbleTrace", _PebbleTrace.Value);
      if (_dynamicmessage != null) {
        _dynamicmessage.Serialize(writer);
      }
    }
    /// <summary>
    /// This type has no nested message fields of its own, so every name goes to the extra-field
    /// store.
    /// </summary>
    public IMessage MakeObjectField(string name) {
      if (_dynamicmessage == null) {
        _dynamicmessage = new DynamicMessage();
      }
      return _dynamicmessage.MakeObjectField(name);
    }
    /// <summary>
    /// Checks only RequestId, so an empty Toc passes.
    /// </summary>
    public void Validate(string prefix) {
      if ((_setFlag0 & (uint)0x1) == 0) {
        throw new System.FormatException(String.Format("Non-nullable field {0}/RequestId is missing", prefix));
      }
    }
    public void Clear() {
      _RequestId = new System.Guid();
      _Toc.Clear();
      _PebbleTrace = null;
      _setFlag0 = 0;
      _dynamicmessage = null;
    }
    internal class Singleton {
      private Singleton() {}
      public static IdentifyTocRequest Instance = new IdentifyTocRequest();
    }
  }
  /// <summary>
  /// Result of a table-of-contents lookup: a required Success flag, per-track CdTags and an
  /// optional Pebble context.
  /// </summary>
  public class IdentifyTocResult : IMessage, ICloneable {
    public IdentifyTocResult() {}
    private DynamicMessage _dynamicmessage;
    public static IdentifyTocResult Empty { get { return Singleton.Instance; } }
    public string MessageTypeName {
      get {
        return GetType().FullName;
      }
    }
    private uint _setFlag0;
    /// <summary>
    /// Bit 0x1 separates an assigned false from a never-assigned field; both read as false here.
    /// </summary>
    private bool _Success;
    public bool Success {
      get {
        return _Success;
      }
      set {
        _Success = value;
        _setFlag0 |= 0x1;
      }
    }
    private List<CdTags> _TrackTags = new List<CdTags>();
    public IList<CdTags> TrackTags {
      get {
        return _TrackTags;
      }
      set {
        _TrackTags = new List<CdTags>(value);
      }
    }
    private Eldelin.Msg.Pebble.PebbleContext _Pebble;
    public Eldelin.Msg.Pebble.PebbleContext Pebble {
      get {
        return _Pebble;
      }
      set {
        _Pebble = value;
      }
    }
    public override string ToString() {
      return StringMessageWriter.MessageToStringForLog(this);
    }
    public void SetField(string name, object value) {
      switch (name[0]) {
      case 'S':
        if (name == "Success") {
          var casted_value = (bool)value;
          Success = casted_value;
          return;
        }
        break;
      case 'T':
        if (name == "TrackTags") {
          var casted_value = (CdTags)value;
          _TrackTags.Add(casted_value);
          return;
        }
        break;
      case 'P':
        if (name == "Pebble") {
          var casted_value = (Eldelin.Msg.Pebble.PebbleContext)value;
          Pebble = casted_value;
          return;
        }
        break;
      }
      if (_dynamicmessage == null) {
        _dynamicmessage = new DynamicMessage();
      }
      _dynamicmessage.SetField(name, value);
    }
    public object Clone() {
      var clone = new IdentifyTocResult();
      clone.Success = Success;
      // Each CdTags is cloned and added through the clone's TrackTags getter, which returns its
      // live list.
      for(var itr = _TrackTags.GetEnumerator(); itr.MoveNext();) {
        clone.TrackTags.Add((CdTags)itr.Current.Clone());
      }
      if (_Pebble != null) {
        clone.Pebble = (Eldelin.Msg.Pebble.PebbleContext)Pebble.Clone();
      }
      if (_dynamicmessage != null) {
        clone._dynamicmessage = (DynamicMessage)_dynamicmessage.Clone();
      }
      return clone;
    }
    public void Serialize(IMessageWriter writer) {
      // Success is written even if it was never assigned, in which case it appears as false.
      writer.WriteField("Success", _Success);
      writer.BeginArray("TrackTags");
      for(var itr = _TrackTags.GetEnumerator(); itr.MoveNext();) {
        writer.WriteObject("TrackTags", itr.Current);
      }
      writer.EndArray("TrackTags");
      if (_Pebble != null) {
        writer.WriteObject("Pebble", _Pebble);
      }
      if (_dynamicmessage != null) {
        _dynamicmessage.Serialize(writer);
      }
    }
    /// <summary>
    /// A TrackTags element is appended before it is filled. Pebble replaces any existing context.
    /// </summary>
    public IMessage MakeObjectField(string name) {
      if (name == "TrackTags") {
        CdTags _TrackTagsNewElem_ = new CdTags();
        _TrackTags.Add(_TrackTagsNewElem_);
        return _TrackTagsNewElem_;
      }
      if (name == "Pebble") {
        _Pebble = new Eldelin.Msg.Pebble.PebbleContext();
        return _Pebble;
      }
      if (_dynamicmessage == null) {
        _dynamicmessage = new DynamicMessage();
      }
      return _dynamicmessage.MakeObjectField(name);
    }
    public void Validate(string prefix) {
      if ((_setFlag0 & (uint)0x1) == 0) {
        throw new System.FormatException(String.Format("Non-nullable field {0}/Success is missing", prefix));
      }
      int _TrackTagsArrayIndex = 0;
      for(var itr = _TrackTags.GetEnumerator(); itr.MoveNext();) {
        itr.Current.Validate(prefix + "[" + _TrackTagsArrayIndex.ToString() + "]" + "/TrackTags");
        ++_TrackTagsArrayIndex;
      }
      if (_Pebble != null) {
        _Pebble.Validate(prefix + "/Pebble");
      }
    }
    /// <summary>
    /// Success goes back to false and its flag bit is cleared, so the next Validate fails until
    /// Success is set again.
    /// </summary>
    public void Clear() {
      _Success = false;
      _TrackTags.Clear();
      _Pebble = null;
      _setFlag0 = 0;
      _dynamicmessage = null;
    }
    internal class Singleton {
      private Singleton() {}
      public static IdentifyTocResult Instance = new IdentifyTocResult();
    }
  }
  /// <summary>
  /// One file in an album request: its required FileId and its Tags object.
  /// </summary>
  public class FileInfo : IMessage, ICloneable {
    public FileInfo() {}
    private DynamicMessage _dynamicmessage;
    public static FileInfo Empty { get { return Singleton.Instance; } }
    public string MessageTypeName {
      get {
        return GetType().FullName;
      }
    }
    private uint _setFlag0;
    private Sooid _FileId;
    public Sooid FileId {
      get {
        return _FileId;
      }
      set {
        _FileId = value;
        _setFlag0 |= 0x1;
      }
    }
    private Tags _Tags;
    public Tags Tags {
      get {
        return _Tags;
      }
      set {
        _Tags = value;
      }
    }
    public override string ToString() {
      return StringMessageWriter.MessageToStringForLog(this);
    }
    public void SetField(string name, object value) {
      switch (name[0]) {
      case 'F':
        if (name == "FileId") {
          var casted_value = (Sooid)value;
          FileId = casted_value;
          return;
        }
        break;
      case 'T':
        if (name == "Tags") {
          var casted_value = (Tags)value;
          Tags = casted_value;
          return;
        }
        break;
      }
      if (_dynamicmessage == null) {
        _dynamicmessage = new DynamicMessage();
      }
      _dynamicmessage.SetField(name, value);
    }
    public object Clone() {
      var clone = new FileInfo();
      clone.FileId = FileId;
      // Tags is cloned only when present. FileId goes through its setter, so the clone's bit 0x1
      // is always set.
      if (_Tags != null) {
        clone.Tags = (Tags)Tags.Clone();
      }
      if (_dynamicmessage != null) {
        clone._dynamicmessage = (DynamicMessage)_dynamicmessage.Clone();
      }
      return clone;
    }
    public void Serialize(IMessageWriter writer) {
      writer.WriteField("FileId", _FileId);
      // Tags is written unconditionally, unlike the optional objects in the other types. Validate
      // likewise treats it as required.
      writer.WriteObject("Tags", _Tags);
      if (_dynamicmessage != null) {
        _dynamicmessage.Serialize(writer);
      }
    }
    /// <summary>
    /// Replaces Tags with a new empty object, discarding any earlier one, and returns it for the
    /// reader to fill.
    /// </summary>
    public IMessage MakeObjectField(string name) {
      if (name == "Tags") {
        _Tags = new Tags();
        return _Tags;
      }
      if (_dynamicmessage == null) {
        _dynamicmessage = new DynamicMessage();
      }
      return _dynamicmessage.MakeObjectField(name);
    }
    public void Validate(string prefix) {
      if ((_setFlag0 & (uint)0x1) == 0) {
        throw new System.FormatException(String.Format("Non-nullable field {0}/FileId is missing", prefix));
      }
      // Tags has no flag bit, so only null marks it missing. A present Tags is validated under
      // "<prefix>/Tags".
      if (_Tags == null) {
        throw new System.FormatException(String.Format("Non-nullable field {0}/Tags is missing", prefix));
      } else {
        _Tags.Validate(prefix + "/Tags");
      }
    }
    public void Clear() {
      _FileId = new Sooid();
      _Tags = null;
      _setFlag0 = 0;
      _dynamicmessage = null;
    }
    internal class Singleton {
      private Singleton() {}
      public static FileInfo Instance = new FileInfo();
    }
  }
  /// <summary>
  /// Per-track outcome of an album identification. All three fields are required, each tracked by
  /// its own bit.
  /// </summary>
  public class TrackResult : IMessage, ICloneable {
    public TrackResult() {}
    private DynamicMessage _dynamicmessage;
    public static TrackResult Empty { get { return Singleton.Instance; } }
    public string MessageTypeName {
      get {
        return GetType().FullName;
      }
    }
    /// <summary>
    /// Bits are 0x1 FileId, 0x2 TrackId and 0x4 ContentHash. Example: if only TrackId and
    /// ContentHash were set, the value is 0x6 and Validate throws for FileId.
    /// </summary>
    private uint _setFlag0;
    private Sooid _FileId;
    public Sooid FileId {
      get {
        return _FileId;
      }
      set {
        _FileId = value;
        _setFlag0 |= 0x1;
      }
    }
    private Sooid _TrackId;
    public Sooid TrackId {
      get {
        return _TrackId;
      }
      set {
        _TrackId = value;
        _setFlag0 |= 0x2;
      }
    }
    private long _ContentHash;
    public long ContentHash {
      get {
        return _ContentHash;
      }
      set {
        _ContentHash = value;
        _setFlag0 |= 0x4;
      }
    }
    public override string ToString() {
      return StringMessageWriter.MessageToStringForLog(this);
    }
    public void SetField(string name, object value) {
      switch (name[0]) {
      case 'F':
        if (name == "FileId") {
          var casted_value = (Sooid)value;
          FileId = casted_value;
          return;
        }
        break;
      case 'T':
        if (name == "TrackId") {
          var casted_value = (Sooid)value;
          TrackId = casted_value;
          return;
        }
        break;
      case 'C':
        if (name == "ContentHash") {
          var casted_value = (long)value;
          ContentHash = casted_value;
          return;
        }
        break;
      }
      if (_dynamicmessage == null) {
        _dynamicmessage = new DynamicMessage();
      }
      _dynamicmessage.SetField(name, value);
    }
    public object Clone() {
      var clone = new TrackResult();
      clone.FileId = FileId;
      clone.TrackId = TrackId;
      // All three fields go through their setters, so the clone's flags read 0x7 whatever the
      // source's were.
      clone.ContentHash = ContentHash;
      if (_dynamicmessage != null) {
        clone._dynamicmessage = (DynamicMessage)_dynamicmessage.Clone();
      }
      return clone;
    }
    /// <summary>
    /// Writes all three fields unconditionally, in the same order Validate checks them.
    /// </summary>
    public void Serialize(IMessageWriter writer) {
      writer.WriteField("FileId", _FileId);
      writer.WriteField("TrackId", _TrackId);
      writer.WriteField("ContentHash", _ContentHash);
      if (_dynamicmessage != null) {
        _dynamicmessage.Serialize(writer);
      }
    }
    /// <summary>
    /// TrackResult holds no nested messages, so every name is delegated to the extra-field store.
    /// </summary>
    public IMessage MakeObjectField(string name) {
      if (_dynamicmessage == null) {
        _dynamicmessage = new DynamicMessage();
      }
      return _dynamicmessage.MakeObjectField(name);
    }
    /// <summary>
    /// Checks run in bit order and stop at the first missing field, so each call reports at most
    /// one missing field.
    /// </summary>
    public void Validate(string prefix) {
      if ((_setFlag0 & (uint)0x1) == 0) {
        throw new System.FormatException(String.Format("Non-nullable field {0}/FileId is missing", prefix));
      }
      if ((_setFlag0 & (uint)0x2) == 0) {
        throw new System.FormatException(String.Format("Non-nullable field {0}/TrackId is missing", prefix));
      }
      if ((_setFlag0 & (uint)0x4) == 0) {
        throw new System.FormatException(String.Format("Non-nullable field {0}/ContentHash is missing", prefix));
      }
    }
    /// <summary>
    /// Resets ContentHash and the flags to 0. A hash of 0 assigned later through the property still
    /// counts as set.
    /// </summary>
    public void Clear() {
      _FileId = new Sooid();
      _TrackId = new Sooid();
      _ContentHash = 0;
      _setFlag0 = 0;
      _dynamicmessage = null;
    }
    internal class Singleton {
      private Singleton() {}
      public static TrackResult Instance = new TrackResult();
    }
  }
  /// <summary>
  /// Metadata reference returned with an album result: required ObjectId and ContentHash, and an
  /// optional object type.
  /// </summary>
  public class MetadataResult : IMessage, ICloneable {
    public MetadataResult() {}
    private DynamicMessage _dynamicmessage;
    public static MetadataResult Empty { get { return Singleton.Instance; } }
    public string MessageTypeName {
      get {
        return GetType().FullName;
      }
    }
    /// <summary>
    /// Bit 0x1 is ObjectId and bit 0x2 is ContentHash. ObjectType is nullable and has no bit.
    /// </summary>
    private uint _setFlag0;
    private Sooid _ObjectId;
    public Sooid ObjectId {
      get {
        return _ObjectId;
      }
      set {
        _ObjectId = value;
        _setFlag0 |= 0x1;
      }
    }
    private long _ContentHash;
    public long ContentHash {
      get {
        return _ContentHash;
      }
      set {
        _ContentHash = value;
        _setFlag0 |= 0x2;
      }
    }
    private Eldelin.Msg.Metadata.MetadataObjectType? _ObjectType;
    public Eldelin.Msg.Metadata.MetadataObjectType? ObjectType {
      get {
        return _ObjectType;
      }
      set {
        _ObjectType = value;
      }
    }
    public override string ToString() {
      return StringMessageWriter.MessageToStringForLog(this);
    }
    public void SetField(string name, object value) {
      switch (name[0]) {
      case 'O':
        if (name == "ObjectId") {
          var casted_value = (Sooid)value;
          ObjectId = casted_value;
          return;
        } else if (name == "ObjectType") {
          // Parsed through EnumHelper like IdentifyStatus; the nullable property then holds the
          // parsed value.
          var casted_value = (Eldelin.Msg.Metadata.MetadataObjectType)EnumHelper.SetFieldParse(name
              , typeof(Eldelin.Msg.Metadata.MetadataObjectType)
              , value
              , ref _dynamicmessage
              );
          ObjectType = casted_value;
          return;
        }
        break;
      case 'C':
        if (name == "ContentHash") {
          var casted_value = (long)value;
          ContentHash = casted_value;
          return;
        }
        break;
      }
      if (_dynamicmessage == null) {
        _dynamicmessage = new DynamicMessage();
      }
      _dynamicmessage.SetField(name, value);
    }
    public object Clone() {
      var clone = new MetadataResult();
      clone.ObjectId = ObjectId;
      clone.ContentHash = ContentHash;
      clone.ObjectType = ObjectType;
      if (_dynamicmessage != null) {
        clone._dynamicmessage = (DynamicMessage)_dynamicmessage.Clone();
      }
      return clone;
    }
    public void Serialize(IMessageWriter writer) {
      writer.WriteField("ObjectId", _ObjectId);
      writer.WriteField("ContentHash", _ContentHash);
      // Written only when present and not Messaging_Unknown, so both null and Messaging_Unknown
      // produce no field.
      if (_ObjectType != null) {
        if (_ObjectType.Value.ToString() != "Messaging_Unknown") writer.WriteField("ObjectType", _ObjectType.Value.ToString());
      }
      if (_dynamicmessage != null) {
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
    /// ObjectType is optional, so it is not checked here.
    /// </summary>
    public void Validate(string prefix) {
      if ((_setFlag0 & (uint)0x1) == 0) {
        throw new System.FormatException(String.Format("Non-nullable field {0}/ObjectId is missing", prefix));
      }
      if ((_setFlag0 & (uint)0x2) == 0) {
        throw new System.FormatException(String.Format("Non-nullable field {0}/ContentHash is missing", prefix));
      }
    }
    public void Clear() {
      _ObjectId = new Sooid();
      _ContentHash = 0;
      _ObjectType = null;
      _setFlag0 = 0;
      _dynamicmessage = null;
    }
    internal class Singleton {
      private Singleton() {}
      public static MetadataResult Instance = new MetadataResult();
    }
  }
}
