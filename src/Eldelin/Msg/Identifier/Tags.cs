/*
 * Holds a record of optional strings, nullable ints, a Toc int list, a nested ReleaseDate object
 * and one required bool, and exchanges it with the Messaging library one field at a time. A reader
 * feeds named values to SetField. SetField routes them to properties, appends each repeated Toc
 * entry to the list, and keeps unrecognized names in a DynamicMessage created on first need.
 * MakeObjectField hands out the ReleaseDate object for the reader to fill. Serialize writes the
 * fields in a fixed order, with Toc as an array and ReleaseDate as a nested object. Validate
 * requires IsMusic and then checks ReleaseDate; Clone and Clear copy or reset all of this state.
 */
using System;
using System.Collections.Generic;
using Messaging;

#pragma warning disable 1591

namespace Eldelin.Msg.Identifier
{
    public class Tags
    : IMessage
    , ICloneable
    {
        #region Default Instance

        /// <summary>
        /// Returns one shared instance; its properties and its Toc list are mutable, so changes
        /// made through Empty are seen by every later caller.
        /// </summary>
        public static Tags Empty { get { return Singleton.Instance; } }

        internal class Singleton
        {
	        private Singleton() {}
	        public static Tags Instance = new Tags();
        }

        #endregion

        #region Messaging.IMessage interface

        public string MessageTypeName { get { return this.GetType().FullName; } }

        #endregion

        /// <summary>
        /// Receives fields with unrecognized names and every nested object other than ReleaseDate;
        /// it stays null until first needed.
        /// </summary>
        private Messaging.DynamicMessage _dynamicmessage;

        /// <summary>
        /// Only bit 0 is used. It records that IsMusic was assigned through its setter, since an
        /// unset field's default false looks the same as an assigned false.
        /// </summary>
        private uint _setFlag0;

        public Tags()
        {
        }

        private string _AlbumArtist;
        public string AlbumArtist
        {
            get { return _AlbumArtist; }
            set { _AlbumArtist = value; }
        }

        private int? _TrackNumber;
        public int? TrackNumber
        {
            get { return _TrackNumber; }
            set { _TrackNumber = value; }
        }

        private string _OriginalPath;
        public string OriginalPath
        {
            get { return _OriginalPath; }
            set { _OriginalPath = value; }
        }

        private int? _LengthMs;
        public int? LengthMs
        {
            get { return _LengthMs; }
            set { _LengthMs = value; }
        }

        private int? _Length;
        public int? Length
        {
            get { return _Length; }
            set { _Length = value; }
        }

        private int? _CdSectorLength;
        public int? CdSectorLength
        {
            get { return _CdSectorLength; }
            set { _CdSectorLength = value; }
        }

        private string _Album;
        public string Album
        {
            get { return _Album; }
            set { _Album = value; }
        }

        private string _Artist;
        public string Artist
        {
            get { return _Artist; }
            set { _Artist = value; }
        }

        private string _Title;
        public string Title
        {
            get { return _Title; }
            set { _Title = value; }
        }

        private int? _MediaNumber;
        public int? MediaNumber
        {
            get { return _MediaNumber; }
            set { _MediaNumber = value; }
        }

        private string _AlbumUid;
        public string AlbumUid
        {
            get { return _AlbumUid; }
            set { _AlbumUid = value; }
        }

        private bool _IsMusic;
        public bool IsMusic
        {
            get { return _IsMusic; }
            set { _IsMusic = value; _setFlag0 |= (1u << 0); }
        }

        /// <summary>
        /// Starts as an empty list and never becomes null through the property, because the setter
        /// always builds a new list.
        /// </summary>
        private List<int> _Toc = new List<int>();
        public IList<int> Toc
        {
            get { return _Toc; }
            // The getter returns the live list, so callers can add to it directly. The setter
            // copies the items into a new list, so later changes to the argument are not seen
            // here, and a null argument makes the List constructor throw ArgumentNullException.
            set { _Toc = new List<int>(value); }
        }

        private int? _TocIndex;
        public int? TocIndex
        {
            get { return _TocIndex; }
            set { _TocIndex = value; }
        }

        /// <summary>
        /// Sooid is used with ?, so it is a value type, and the field holds and copies it by value.
        /// </summary>
        private Sooid? _TrackId;
        public Sooid? TrackId
        {
            get { return _TrackId; }
            set { _TrackId = value; }
        }

        /// <summary>
        /// MakeObjectField replaces this with a fresh instance; Clone, Serialize and Validate act
        /// on it only when it is non-null.
        /// </summary>
        private Eldelin.Msg.Common.DateTime _ReleaseDate;
        public Eldelin.Msg.Common.DateTime ReleaseDate
        {
            get { return _ReleaseDate; }
            set { _ReleaseDate = value; }
        }

        private string _ProductCode;
        public string ProductCode
        {
            get { return _ProductCode; }
            set { _ProductCode = value; }
        }

        private string _Label;
        public string Label
        {
            get { return _Label; }
            set { _Label = value; }
        }

        private string _CatalogNumber;
        public string CatalogNumber
        {
            get { return _CatalogNumber; }
            set { _CatalogNumber = value; }
        }

        public override string ToString() { return Messaging.StringMessageWriter.MessageToStringForLog(this); }

        /// <summary>
        /// The lookup is case-sensitive: the first character narrows the candidates, then an exact
        /// comparison picks the property. An empty name throws at name[0]. Value-typed fields
        /// unbox: an int field needs a boxed int, TrackId a boxed Sooid and IsMusic a boxed bool,
        /// and null for any of them throws NullReferenceException.
        /// </summary>
        public void SetField(string name, object value)
        {
            switch (name[0]) {
            case 'A':
                if (name == "AlbumArtist") {
                    { var actualvalue = (string)value; AlbumArtist = actualvalue; }
                    return;
                }
                if (name == "Album") {
                    { var actualvalue = (string)value; Album = actualvalue; }
                    return;
                }
                if (name == "Artist") {
                    { var actualvalue = (string)value; Artist = actualvalue; }
                    return;
                }
                if (name == "AlbumUid") {
                    { var actualvalue = (string)value; AlbumUid = actualvalue; }
                    return;
                }
                break;
            case 'T':
                if (name == "TrackNumber") {
                    { var actualvalue = (int)value; TrackNumber = actualvalue; }
                    return;
                }
                if (name == "Title") {
                    { var actualvalue = (string)value; Title = actualvalue; }
                    return;
                }
                if (name == "Toc") {
                    { var actualvalue = (int)value; _Toc.Add(actualvalue); }
                    return;
                }
                if (name == "TocIndex") {
                    { var actualvalue = (int)value; TocIndex = actualvalue; }
                    return;
                }
                if (name == "TrackId") {
                    { var actualvalue = (Sooid)value; TrackId = actualvalue; }
                    return;
                }
                break;
            case 'O':
                if (name == "OriginalPath") {
                    { var actualvalue = (string)value; OriginalPath = actualvalue; }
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
                if (name == "Label") {
                    { var actualvalue = (string)value; Label = actualvalue; }
                    return;
                }
                break;
            case 'C':
                if (name == "CdSectorLength") {
                    { var actualvalue = (int)value; CdSectorLength = actualvalue; }
                    return;
                }
                if (name == "CatalogNumber") {
                    { var actualvalue = (string)value; CatalogNumber = actualvalue; }
                    return;
                }
                break;
            case 'M':
                if (name == "MediaNumber") {
                    { var actualvalue = (int)value; MediaNumber = actualvalue; }
                    return;
                }
                break;
            case 'I':
                if (name == "IsMusic") {
                    { var actualvalue = (bool)value; IsMusic = actualvalue; }
                    return;
                }
                break;
            case 'R':
                if (name == "ReleaseDate") {
                    { var actualvalue = (Eldelin.Msg.Common.DateTime)value; ReleaseDate = actualvalue; }
                    return;
                }
                break;
            case 'P':
                if (name == "ProductCode") {
                    { var actualvalue = (string)value; ProductCode = actualvalue; }
                    return;
                }
                break;
            }

            // Unmatched names, including wrong-case spellings, are kept in the DynamicMessage, and
            // Serialize writes them back out.
            if (_dynamicmessage == null) { _dynamicmessage = new Messaging.DynamicMessage(); }
            _dynamicmessage.SetField(name, value);
        }

        /// <summary>
        /// IsMusic is copied through its setter, so the clone's presence bit is set even when the
        /// source's was not. Toc elements go into the clone's own list, so adding to one list does
        /// not affect the other. ReleaseDate and the unknown-field store are copied through their
        /// own Clone methods, and strings are shared.
        /// </summary>
        public object Clone()
        {
            var clone = new Tags();
            clone.AlbumArtist = AlbumArtist;
            clone.TrackNumber = TrackNumber;
            clone.OriginalPath = OriginalPath;
            clone.LengthMs = LengthMs;
            clone.Length = Length;
            clone.CdSectorLength = CdSectorLength;
            clone.Album = Album;
            clone.Artist = Artist;
            clone.Title = Title;
            clone.MediaNumber = MediaNumber;
            clone.AlbumUid = AlbumUid;
            clone.IsMusic = IsMusic;
            foreach (var e in _Toc) { clone.Toc.Add(e); }
            clone.TocIndex = TocIndex;
            clone.TrackId = TrackId;
            if (_ReleaseDate != null) {
                clone.ReleaseDate = (Eldelin.Msg.Common.DateTime)ReleaseDate.Clone();
            }
            clone.ProductCode = ProductCode;
            clone.Label = Label;
            clone.CatalogNumber = CatalogNumber;
            if (_dynamicmessage != null) { clone._dynamicmessage = (Messaging.DynamicMessage)_dynamicmessage.Clone(); }
            return clone;
        }

        /// <summary>
        /// Optional fields are skipped when null or without a value, but IsMusic is always written,
        /// as false if it was never set.
        /// </summary>
        public void Serialize(IMessageWriter writer)
        {
            if (_AlbumArtist != null) {
                writer.WriteField("AlbumArtist", _AlbumArtist);
            }
            if (_TrackNumber.HasValue) {
                writer.WriteField("TrackNumber", _TrackNumber.Value);
            }
            if (_OriginalPath != null) {
                writer.WriteField("OriginalPath", _OriginalPath);
            }
            if (_LengthMs.HasValue) {
                writer.WriteField("LengthMs", _LengthMs.Value);
            }
            if (_Length.HasValue) {
                writer.WriteField("Length", _Length.Value);
            }
            if (_CdSectorLength.HasValue) {
                writer.WriteField("CdSectorLength", _CdSectorLength.Value);
            }
            if (_Album != null) {
                writer.WriteField("Album", _Album);
            }
            if (_Artist != null) {
                writer.WriteField("Artist", _Artist);
            }
            if (_Title != null) {
                writer.WriteField("Title", _Title);
            }
            if (_MediaNumber.HasValue) {
                writer.WriteField("MediaNumber", _MediaNumber.Value);
            }
            if (_AlbumUid != null) {
                writer.WriteField("AlbumUid", _AlbumUid);
            }
            writer.WriteField("IsMusic", _IsMusic);
            // Toc is always bracketed by BeginArray and EndArray, even when empty, and each
            // element is written under the same name, which SetField reads back as a series of
            // appends.
            writer.BeginArray("Toc");
            foreach (var e in _Toc) {
                writer.WriteField("Toc", e);
            }
            writer.EndArray("Toc");
            if (_TocIndex.HasValue) {
                writer.WriteField("TocIndex", _TocIndex.Value);
            }
            if (_TrackId.HasValue) {
                writer.WriteField("TrackId", _TrackId.Value);
            }
            if (_ReleaseDate != null) {
                // ReleaseDate goes through WriteObject as a nested message rather than through
                // WriteField as a scalar.
                writer.WriteObject("ReleaseDate", _ReleaseDate);
            }
            if (_ProductCode != null) {
                writer.WriteField("ProductCode", _ProductCode);
            }
            if (_Label != null) {
                writer.WriteField("Label", _Label);
            }
            if (_CatalogNumber != null) {
                writer.WriteField("CatalogNumber", _CatalogNumber);
            }
            if (_dynamicmessage != null) { _dynamicmessage.Serialize(writer); }
        }

        /// <summary>
        /// For "ReleaseDate", a new empty object replaces any existing one and is returned for the
        /// reader to fill. Every other name gets its nested object from the DynamicMessage.
        /// </summary>
        public IMessage MakeObjectField(string name)
        {
            switch(name) {
            case "ReleaseDate":
                _ReleaseDate = new Eldelin.Msg.Common.DateTime();
                return _ReleaseDate;
            default:
                if (_dynamicmessage == null) { _dynamicmessage = new Messaging.DynamicMessage(); }
                return _dynamicmessage.MakeObjectField(name);
            }
        }

        /// <summary>
        /// Throws FormatException if IsMusic was never assigned, then validates ReleaseDate with an
        /// extended prefix: with prefix "/Tags" the nested check uses "/Tags/ReleaseDate". The
        /// other optional fields are not checked.
        /// </summary>
        public void Validate(string prefix)
        {
            if (0 == (_setFlag0 & (1u << 0))) {
                throw new FormatException(String.Format("Non-nullable field {0}/IsMusic is missing", prefix));
            }
            if (_ReleaseDate != null) {
                _ReleaseDate.Validate(prefix + "/ReleaseDate");
            }
        }

        public void Clear()
        {
            _AlbumArtist = null;
            _TrackNumber = null;
            _OriginalPath = null;
            _LengthMs = null;
            _Length = null;
            _CdSectorLength = null;
            _Album = null;
            _Artist = null;
            _Title = null;
            _MediaNumber = null;
            _AlbumUid = null;
            _IsMusic = false;
            // Empties the existing list rather than replacing it, so a list reference obtained
            // earlier from Toc is emptied too.
            _Toc.Clear();
            _TocIndex = null;
            _TrackId = null;
            _ReleaseDate = null;
            _ProductCode = null;
            _Label = null;
            _CatalogNumber = null;
            // Setting _IsMusic directly above left the mask alone, so zeroing it here is what
            // removes the IsMusic presence bit.
            _setFlag0 = 0;
            _dynamicmessage = null;
        }
    }
}
