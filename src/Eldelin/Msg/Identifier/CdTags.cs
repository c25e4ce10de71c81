/*
 * Holds a fixed record of five required ints, optional strings and optional nullable ints, and
 * exchanges it with the Messaging library one field at a time. A reader pushes values in by name
 * through SetField, which routes known names to typed properties and keeps unknown names in a
 * DynamicMessage created on first need. Serialize writes the known fields in a fixed order, then
 * any unknown ones. Each required int records in a shared bit mask whether it was ever assigned,
 * and Validate uses that mask to reject a record that lacks one. Clone and Clear copy or reset all
 * of this state, including the bits and the unknown fields.
 */
using System;
using Messaging;

#pragma warning disable 1591

namespace Eldelin.Msg.Identifier
{
    public class CdTags
    : IMessage
    , ICloneable
    {
        #region Default Instance

        /// <summary>
        /// Returns the same instance on every call, held in a static field of the nested Singleton
        /// type; the object is mutable, so setting a property through Empty changes what every
        /// later caller sees.
        /// </summary>
        public static CdTags Empty { get { return Singleton.Instance; } }

        internal class Singleton
        {
	        private Singleton() {}
	        public static CdTags Instance = new CdTags();
        }

        #endregion

        #region Messaging.IMessage interface

        /// <summary>
        /// Uses the runtime type, so this class reports Eldelin.Msg.Identifier.CdTags and a
        /// subclass would report its own name.
        /// </summary>
        public string MessageTypeName { get { return this.GetType().FullName; } }

        #endregion

        /// <summary>
        /// Stores fields whose names SetField does not recognize and nested objects requested
        /// through MakeObjectField; it stays null until one arrives, and Serialize and Clone skip
        /// it while null.
        /// </summary>
        private Messaging.DynamicMessage _dynamicmessage;

        /// <summary>
        /// Holds one presence bit per required int: bit 0 CdSectorLength, 1 CdTrackNumber, 2
        /// CdTrackCount, 3 LengthMs, 4 Length. Only the property setters set a bit, so writing a
        /// backing field directly does not mark it present.
        /// </summary>
        private uint _setFlag0;

        public CdTags()
        {
        }

        private int _CdSectorLength;
        public int CdSectorLength
        {
            get { return _CdSectorLength; }
            // Any assigned value, 0 included, marks the field present; setting CdSectorLength and
            // then CdTrackNumber leaves the mask at 0b11 = 3.
            set { _CdSectorLength = value; _setFlag0 |= (1u << 0); }
        }

        private int _CdTrackNumber;
        public int CdTrackNumber
        {
            get { return _CdTrackNumber; }
            set { _CdTrackNumber = value; _setFlag0 |= (1u << 1); }
        }

        private int _CdTrackCount;
        public int CdTrackCount
        {
            get { return _CdTrackCount; }
            set { _CdTrackCount = value; _setFlag0 |= (1u << 2); }
        }

        private int _LengthMs;
        public int LengthMs
        {
            get { return _LengthMs; }
            set { _LengthMs = value; _setFlag0 |= (1u << 3); }
        }

        private int _Length;
        public int Length
        {
            get { return _Length; }
            set { _Length = value; _setFlag0 |= (1u << 4); }
        }

        private string _Title;
        public string Title
        {
            get { return _Title; }
            set { _Title = value; }
        }

        private string _Artist;
        public string Artist
        {
            get { return _Artist; }
            set { _Artist = value; }
        }

        private string _Album;
        public string Album
        {
            get { return _Album; }
            set { _Album = value; }
        }

        private int? _MediaNumber;
        public int? MediaNumber
        {
            get { return _MediaNumber; }
            set { _MediaNumber = value; }
        }

        private int? _MediaCount;
        public int? MediaCount
        {
            get { return _MediaCount; }
            set { _MediaCount = value; }
        }

        private int? _TrackNumber;
        public int? TrackNumber
        {
            get { return _TrackNumber; }
            set { _TrackNumber = value; }
        }

        private int? _TrackCount;
        public int? TrackCount
        {
            get { return _TrackCount; }
            set { _TrackCount = value; }
        }

        public override string ToString() { return Messaging.StringMessageWriter.MessageToStringForLog(this); }

        /// <summary>
        /// Matching is case-sensitive: the first character selects a group of candidate names, then
        /// an exact comparison picks the property. An empty name throws IndexOutOfRangeException at
        /// name[0]. Int fields unbox the value, so it must be a boxed int: a boxed long throws
        /// InvalidCastException, and null throws NullReferenceException, so SetField cannot reset a
        /// nullable int to null.
        /// </summary>
        public void SetField(string name, object value)
        {
            switch (name[0]) {
            case 'C':
                if (name == "CdSectorLength") {
                    { var actualvalue = (int)value; CdSectorLength = actualvalue; }
                    return;
                }
                if (name == "CdTrackNumber") {
                    { var actualvalue = (int)value; CdTrackNumber = actualvalue; }
                    return;
                }
                if (name == "CdTrackCount") {
                    { var actualvalue = (int)value; CdTrackCount = actualvalue; }
                    return;
                }
                break;
            case 'L':
                if (name == "LengthMs") {
                    { var actualvalue = (int)value; LengthMs = actualvalue; }
                    return;
                }
                if (name == "Length") {
                    { var actualvalue = (int)value; Length = actualvalue; }
                    return;
                }
                break;
            case 'T':
                if (name == "Title") {
                    { var actualvalue = (string)value; Title = actualvalue; }
                    return;
                }
                if (name == "TrackNumber") {
                    { var actualvalue = (int)value; TrackNumber = actualvalue; }
                    return;
                }
                if (name == "TrackCount") {
                    { var actualvalue = (int)value; TrackCount = actualvalue; }
                    return;
                }
                break;
            case 'A':
                if (name == "Artist") {
                    { var actualvalue = (string)value; Artist = actualvalue; }
                    return;
                }
                if (name == "Album") {
                    { var actualvalue = (string)value; Album = actualvalue; }
                    return;
                }
                break;
            case 'M':
                if (name == "MediaNumber") {
                    { var actualvalue = (int)value; MediaNumber = actualvalue; }
                    return;
                }
                if (name == "MediaCount") {
                    { var actualvalue = (int)value; MediaCount = actualvalue; }
                    return;
                }
                break;
            }

            // Any unmatched name, including a wrong-case spelling such as "title", is kept rather
            // than dropped.
            if (_dynamicmessage == null) { _dynamicmessage = new Messaging.DynamicMessage(); }
            _dynamicmessage.SetField(name, value);
        }

        /// <summary>
        /// Copies through the property setters, so the clone gets all five presence bits even when
        /// the source never set those fields, and it therefore always passes Validate. Strings are
        /// shared, and the unknown-field store is cloned.
        /// </summary>
        public object Clone()
        {
            var clone = new CdTags();
            clone.CdSectorLength = CdSectorLength;
            clone.CdTrackNumber = CdTrackNumber;
            clone.CdTrackCount = CdTrackCount;
            clone.LengthMs = LengthMs;
            clone.Length = Length;
            clone.Title = Title;
            clone.Artist = Artist;
            clone.Album = Album;
            clone.MediaNumber = MediaNumber;
            clone.MediaCount = MediaCount;
            clone.TrackNumber = TrackNumber;
            clone.TrackCount = TrackCount;
            if (_dynamicmessage != null) { clone._dynamicmessage = (Messaging.DynamicMessage)_dynamicmessage.Clone(); }
            return clone;
        }

        /// <summary>
        /// The required ints are written every time, as 0 if never set; strings are skipped when
        /// null and nullable ints when empty. Unknown fields follow the known ones.
        /// </summary>
        public void Serialize(IMessageWriter writer)
        {
            writer.WriteField("CdSectorLength", _CdSectorLength);
            writer.WriteField("CdTrackNumber", _CdTrackNumber);
            writer.WriteField("CdTrackCount", _CdTrackCount);
            writer.WriteField("LengthMs", _LengthMs);
            writer.WriteField("Length", _Length);
            if (_Title != null) {
                writer.WriteField("Title", _Title);
            }
            if (_Artist != null) {
                writer.WriteField("Artist", _Artist);
            }
            if (_Album != null) {
                writer.WriteField("Album", _Album);
            }
            if (_MediaNumber.HasValue) {
                writer.WriteField("MediaNumber", _MediaNumber.Value);
            }
            if (_MediaCount.HasValue) {
                writer.WriteField("MediaCount", _MediaCount.Value);
            }
            if (_TrackNumber.HasValue) {
                writer.WriteField("TrackNumber", _TrackNumber.Value);
            }
            if (_TrackCount.HasValue) {
                writer.WriteField("TrackCount", _TrackCount.Value);
            }
            if (_dynamicmessage != null) { _dynamicmessage.Serialize(writer); }
        }

        /// <summary>
        /// No known field holds a nested message, so every name goes to the DynamicMessage, which
        /// is created if needed and returns the object for the caller to fill.
        /// </summary>
        public IMessage MakeObjectField(string name)
        {
            switch(name) {
            default:
                if (_dynamicmessage == null) { _dynamicmessage = new Messaging.DynamicMessage(); }
                return _dynamicmessage.MakeObjectField(name);
            }
        }

        /// <summary>
        /// Checks the bits in order and throws FormatException for the first missing field only.
        /// With prefix "/Track" and mask 3, bits 0 and 1 pass, then 3 &amp; 4 is 0, which gives
        /// "Non-nullable field /Track/CdTrackCount is missing". Optional fields are not checked.
        /// </summary>
        public void Validate(string prefix)
        {
            if (0 == (_setFlag0 & (1u << 0))) {
                throw new FormatException(String.Format("Non-nullable field {0}/CdSectorLength is missing", prefix));
            }
            if (0 == (_setFlag0 & (1u << 1))) {
                throw new FormatException(String.Format("Non-nullable field {0}/CdTrackNumber is missing", prefix));
            }
            if (0 == (_setFlag0 & (1u << 2))) {
                throw new FormatException(String.Format("Non-nullable field {0}/CdTrackCount is missing", prefix));
            }
            if (0 == (_setFlag0 & (1u << 3))) {
                throw new FormatException(String.Format("Non-nullable field {0}/LengthMs is missing", prefix));
            }
            if (0 == (_setFlag0 & (1u << 4))) {
                throw new FormatException(String.Format("Non-nullable field {0}/Length is missing", prefix));
            }
        }

        /// <summary>
        /// Writes the backing fields directly, so no presence bit is set, then zeroes the mask and
        /// drops any unknown fields, which matches a newly constructed object.
        /// </summary>
        public void Clear()
        {
            _CdSectorLength = 0;
            _CdTrackNumber = 0;
            _CdTrackCount = 0;
            _LengthMs = 0;
            _Length = 0;
            _Title = null;
            _Artist = null;
            _Album = null;
            _MediaNumber = null;
            _MediaCount = null;
            _TrackNumber = null;
            _TrackCount = null;
            _setFlag0 = 0;
            _dynamicmessage = null;
        }
    }
}
