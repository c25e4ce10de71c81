/*
 * Holds one tag entry as a message object with a required Type and Timestamp and a set of optional
 * flags, identifiers and a genre string. Data arrives through SetField, which maps names onto the
 * property setters and parses Type through EnumHelper. Unknown names and any nested objects go to
 * a DynamicMessage created on first use. The Type and Timestamp setters record presence bits that
 * Validate checks, Serialize writes the set values, and Clear resets the object for reuse.
 */
using System;
using Messaging;
namespace MusicDb {
  public class TagItem : IMessage, ICloneable {
    private DynamicMessage _dynamicmessage;
    /// <summary>
    /// Bit 1 marks Type and bit 2 marks Timestamp. The other fields are nullable, so a null stands
    /// for "not set".
    /// </summary>
    private uint _setFlag0 = 0u;
    private TagItemType _Type;
    private Nullable<bool> _IsDeleted;
    private System.Int64 _Timestamp;
    private Nullable<bool> _IsUserTagItem;
    /// <summary>
    /// Ids come in two forms: TinyItemId and TinyFileKey are Int64, while ItemId and FileKey are
    /// Sooid, so SetField unboxes them to different types.
    /// </summary>
    private Nullable<System.Int64> _TinyItemId;
    private Nullable<System.Sooid> _ItemId;
    private Nullable<System.Guid> _StorageBackendId;
    private Nullable<System.Sooid> _FileKey;
    private Nullable<System.Int64> _TinyFileKey;
    private string _Genre;

    private class Singleton {
      public static TagItem Instance = new TagItem();
    }

    /// <summary>
    /// Returns one shared instance, so anything set on it is visible to every other caller of
    /// Empty.
    /// </summary>
    public static TagItem Empty {
      get {
        return Singleton.Instance;
      }
    }

    public TagItem() {}

    public string MessageTypeName { get { return GetType().FullName; } }
    #region accessors

    public TagItemType Type {
      set {
        _Type = value;
        _setFlag0 |= 0x00000001u;
      }
      get {
        return _Type;
      }
    }
    public Nullable<bool> IsDeleted {
      set {
        _IsDeleted = value;
      }
      get {
        return _IsDeleted;
      }
    }
    public System.Int64 Timestamp {
      set {
        _Timestamp = value;
        _setFlag0 |= 0x00000002u;
      }
      get {
        return _Timestamp;
      }
    }
    public Nullable<bool> IsUserTagItem {
      set {
        _IsUserTagItem = value;
      }
      get {
        return _IsUserTagItem;
      }
    }
    public Nullable<System.Int64> TinyItemId {
      set {
        _TinyItemId = value;
      }
      get {
        return _TinyItemId;
      }
    }
    public Nullable<System.Sooid> ItemId {
      set {
        _ItemId = value;
      }
      get {
        return _ItemId;
      }
    }
    public Nullable<System.Guid> StorageBackendId {
      set {
        _StorageBackendId = value;
      }
      get {
        return _StorageBackendId;
      }
    }
    public Nullable<System.Sooid> FileKey {
      set {
        _FileKey = value;
      }
      get {
        return _FileKey;
      }
    }
    public Nullable<System.Int64> TinyFileKey {
      set {
        _TinyFileKey = value;
      }
      get {
        return _TinyFileKey;
      }
    }
    public string Genre {
      set {
        _Genre = value;
      }
      get {
        return _Genre;
      }
    }
    #endregion
    public override string ToString() { return StringMessageWriter.MessageToStringForLog(this); }

    /// <summary>
    /// Four names share 'T' and three share 'I', so those cases test each name in turn. Bool and
    /// Int64 values are unboxed, so the boxed type must match exactly: a boxed string "true" for
    /// IsDeleted throws InvalidCastException. An empty name throws at name[0].
    /// </summary>
    public void SetField(String name, object value) {
      switch (name[0]) {
      case 'T':
        if ("Type" == name) {
          // Type is converted by EnumHelper, which receives _dynamicmessage by ref and so may
          // assign it.
          TagItemType result = (TagItemType)EnumHelper.SetFieldParse(name, typeof(TagItemType), value, ref _dynamicmessage);
          Type = result;
          return;
        }
        if ("Timestamp" == name) {
          System.Int64 result = (System.Int64)value;
          Timestamp = result;
          return;
        }
        if ("TinyItemId" == name) {
          System.Int64 result = (System.Int64)value;
          TinyItemId = result;
          return;
        }
        if ("TinyFileKey" == name) {
          System.Int64 result = (System.Int64)value;
          TinyFileKey = result;
          return;
        }
        break;
      case 'I':
        if ("IsDeleted" == name) {
          bool result = (bool)value;
          IsDeleted = result;
          return;
        }
        if ("IsUserTagItem" == name) {
          bool result = (bool)value;
          IsUserTagItem = result;
          return;
        }
        if ("ItemId" == name) {
          System.Sooid result = (System.Sooid)value;
          ItemId = result;
          return;
        }
        break;
      case 'S':
        if ("StorageBackendId" == name) {
          System.Guid result = (System.Guid)value;
          StorageBackendId = result;
          return;
        }
        break;
      case 'F':
        if ("FileKey" == name) {
          // FileKey here is unboxed as a Sooid, unlike the Int64 FileKey of Playlist and
          // PlaylistItem.
          System.Sooid result = (System.Sooid)value;
          FileKey = result;
          return;
        }
        break;
      case 'G':
        if ("Genre" == name) {
          string result = (string)value;
          Genre = result;
          return;
        }
        break;
      }
      // Any name not matched above, including one whose first letter matches but whose full name
      // does not, is kept here.
      if (_dynamicmessage == null) { _dynamicmessage = new DynamicMessage(); }
      _dynamicmessage.SetField(name, value);
    }
    #region ICloneable Members

    /// <summary>
    /// Every field is a value type or a string, so copying through the setters is enough. This also
    /// sets both presence bits on the clone.
    /// </summary>
    public object Clone() {
      TagItem m = new TagItem();
      m.Type = Type;
      m.IsDeleted = IsDeleted;
      m.Timestamp = Timestamp;
      m.IsUserTagItem = IsUserTagItem;
      m.TinyItemId = TinyItemId;
      m.ItemId = ItemId;
      m.StorageBackendId = StorageBackendId;
      m.FileKey = FileKey;
      m.TinyFileKey = TinyFileKey;
      m.Genre = Genre;
      if (_dynamicmessage != null) { m._dynamicmessage = (DynamicMessage)_dynamicmessage.Clone(); }

      return m;
    }
    #endregion

    #region IMessage Members

    public void Serialize(IMessageWriter writer) {
      // Type goes out as its enum name unless that name is Messaging_Unknown. Timestamp is always
      // written; the other fields are written only when they are set.
      if (_Type.ToString() != "Messaging_Unknown") { writer.WriteField("Type", _Type.ToString()); }
      if (_IsDeleted != null) writer.WriteField("IsDeleted", _IsDeleted.Value);
      writer.WriteField("Timestamp", _Timestamp);
      if (_IsUserTagItem != null) writer.WriteField("IsUserTagItem", _IsUserTagItem.Value);
      if (_TinyItemId != null) writer.WriteField("TinyItemId", _TinyItemId.Value);
      if (_ItemId != null) writer.WriteField("ItemId", _ItemId.Value);
      if (_StorageBackendId != null) writer.WriteField("StorageBackendId", _StorageBackendId.Value);
      if (_FileKey != null) writer.WriteField("FileKey", _FileKey.Value);
      if (_TinyFileKey != null) writer.WriteField("TinyFileKey", _TinyFileKey.Value);
      if (_Genre != null) writer.WriteField("Genre", _Genre);
      if (_dynamicmessage != null) { _dynamicmessage.Serialize(writer); }
    }

    /// <summary>
    /// Nested objects have no named field on this type, so each one is created inside the dynamic
    /// message.
    /// </summary>
    public IMessage MakeObjectField(string name) {
      if (_dynamicmessage == null) { _dynamicmessage = new DynamicMessage(); }
      return _dynamicmessage.MakeObjectField(name);
    }

    /// <summary>
    /// Type is checked before Timestamp, so when both are missing the error names Type.
    /// </summary>
    public void Validate(string prefix) {
      if ((_setFlag0 & 0x00000001u) == 0u) { throw new FormatException(String.Format("Non-nullable field {0}/Type is missing", prefix)); }
      if ((_setFlag0 & 0x00000002u) == 0u) { throw new FormatException(String.Format("Non-nullable field {0}/Timestamp is missing", prefix)); }
    }

    /// <summary>
    /// Sets _Type to TagItemType.Album and clears the presence bits, so Validate fails until Type
    /// and Timestamp are set again, even though _Type holds a value.
    /// </summary>
    public void Clear() {
      _Type = TagItemType.Album;
      _IsDeleted = null;
      _Timestamp = (long)0;
      _IsUserTagItem = null;
      _TinyItemId = null;
      _ItemId = null;
      _StorageBackendId = null;
      _FileKey = null;
      _TinyFileKey = null;
      _Genre = null;
      _setFlag0 = 0;
      _dynamicmessage = null;
    }

    #endregion
  }
}
