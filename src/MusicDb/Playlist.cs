/*
 * Holds one playlist as a message object that a reader fills field by field and a writer emits
 * field by field. Scalar values arrive through SetField, and nested items and sync data arrive
 * through MakeObjectField. Any name this class does not recognise goes into a DynamicMessage that
 * is created on first use and then carried along by Clone and Serialize. The setters for
 * PlaylistId, Type and Timestamp record bits in _setFlag0, and Validate reads those bits, so
 * Validate belongs after all fields have been set. Clear puts the object back to an empty state so
 * it can be filled again.
 */
using System;
using Messaging;
using System.Collections.Generic;
namespace MusicDb {
  public class Playlist : IMessage, ICloneable {
    /// <summary>
    /// Catch-all for fields with unrecognised names. It is null until SetField or MakeObjectField
    /// first needs it, and Clear sets it back to null.
    /// </summary>
    private DynamicMessage _dynamicmessage;
    /// <summary>
    /// Presence bits for fields whose types cannot be null: 1 is PlaylistId, 2 is Type and 4 is
    /// Timestamp. Only the property setters set them and only Clear resets them. For example,
    /// setting PlaylistId and Timestamp but not Type leaves the value 5, and Validate then fails on
    /// Type.
    /// </summary>
    private uint _setFlag0 = 0u;
    private System.Sooid _PlaylistId;
    private PlaylistType _Type;
    private string _Name;
    private string _Description;
    private Nullable<System.Int64> _CreateTimestamp;
    private System.Int64 _Timestamp;
    private Nullable<System.Sooid> _ProfileId;
    private Nullable<System.Guid> _StorageBackendId;
    private Nullable<System.Int64> _FileKey;
    private Nullable<System.Int64> _ModificationTime;
    private Nullable<System.Int64> _CreationTime;
    /// <summary>
    /// Clear empties this list in place rather than replacing it; only the Items setter swaps in a
    /// new list.
    /// </summary>
    private List<PlaylistItem> _Items = new List<PlaylistItem>();
    private PlaylistSyncData _SyncData;

    /// <summary>
    /// Holds the single instance that Empty returns.
    /// </summary>
    private class Singleton {
      public static Playlist Instance = new Playlist();
    }

    /// <summary>
    /// Returns the same shared instance every time, so any value set on it is seen by every other
    /// caller of Empty.
    /// </summary>
    public static Playlist Empty {
      get {
        return Singleton.Instance;
      }
    }

    public Playlist() {}

    public string MessageTypeName { get { return GetType().FullName; } }
    #region accessors

    /// <summary>
    /// Setting this marks bit 1 even when the assigned value is the default; Validate tests that
    /// bit, not the value.
    /// </summary>
    public System.Sooid PlaylistId {
      set {
        _PlaylistId = value;
        _setFlag0 |= 0x00000001u;
      }
      get {
        return _PlaylistId;
      }
    }
    public PlaylistType Type {
      set {
        _Type = value;
        _setFlag0 |= 0x00000002u;
      }
      get {
        return _Type;
      }
    }
    /// <summary>
    /// Unlike PlaylistId, Type and Timestamp, Name has no presence bit, and Validate treats null as
    /// missing.
    /// </summary>
    public string Name {
      set {
        _Name = value;
      }
      get {
        return _Name;
      }
    }
    public string Description {
      set {
        _Description = value;
      }
      get {
        return _Description;
      }
    }
    public Nullable<System.Int64> CreateTimestamp {
      set {
        _CreateTimestamp = value;
      }
      get {
        return _CreateTimestamp;
      }
    }
    public System.Int64 Timestamp {
      set {
        _Timestamp = value;
        _setFlag0 |= 0x00000004u;
      }
      get {
        return _Timestamp;
      }
    }
    public Nullable<System.Sooid> ProfileId {
      set {
        _ProfileId = value;
      }
      get {
        return _ProfileId;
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
    public Nullable<System.Int64> FileKey {
      set {
        _FileKey = value;
      }
      get {
        return _FileKey;
      }
    }
    public Nullable<System.Int64> ModificationTime {
      set {
        _ModificationTime = value;
      }
      get {
        return _ModificationTime;
      }
    }
    public Nullable<System.Int64> CreationTime {
      set {
        _CreationTime = value;
      }
      get {
        return _CreationTime;
      }
    }
    /// <summary>
    /// The setter copies the given sequence into a new list, so later changes to the caller's list
    /// are not seen here. The getter returns the internal list itself, which is how Clone and
    /// callers append items.
    /// </summary>
    public IList<PlaylistItem> Items {
      set {
        _Items = new List<PlaylistItem>(value);
      }
      get {
        return _Items;
      }
    }
    public PlaylistSyncData SyncData {
      set {
        _SyncData = value;
      }
      get {
        return _SyncData;
      }
    }
    #endregion
    public override string ToString() { return StringMessageWriter.MessageToStringForLog(this); }

    /// <summary>
    /// Dispatches on the first character of name and then on an exact, case-sensitive match; a name
    /// that matches nothing falls through to the dynamic message. An empty name throws
    /// IndexOutOfRangeException at name[0]. Each cast unboxes, so the boxed type must match
    /// exactly: a boxed int 5 for Timestamp throws InvalidCastException rather than widening to
    /// long.
    /// </summary>
    public void SetField(String name, object value) {
      switch (name[0]) {
      case 'P':
        if ("PlaylistId" == name) {
          System.Sooid result = (System.Sooid)value;
          PlaylistId = result;
          return;
        }
        if ("ProfileId" == name) {
          // Unboxes to a plain Sooid, so null here throws; only the property can set ProfileId to
          // null.
          System.Sooid result = (System.Sooid)value;
          ProfileId = result;
          return;
        }
        break;
      case 'T':
        if ("Type" == name) {
          // The enum conversion is handed to EnumHelper, which receives _dynamicmessage by ref and
          // so may assign it.
          PlaylistType result = (PlaylistType)EnumHelper.SetFieldParse(name, typeof(PlaylistType), value, ref _dynamicmessage);
          Type = result;
          return;
        }
        if ("Timestamp" == name) {
          System.Int64 result = (System.Int64)value;
          Timestamp = result;
          return;
        }
        break;
      case 'N':
        if ("Name" == name) {
          string result = (string)value;
          Name = result;
          return;
        }
        break;
      case 'D':
        if ("Description" == name) {
          string result = (string)value;
          Description = result;
          return;
        }
        break;
      case 'C':
        if ("CreateTimestamp" == name) {
          System.Int64 result = (System.Int64)value;
          CreateTimestamp = result;
          return;
        }
        if ("CreationTime" == name) {
          System.Int64 result = (System.Int64)value;
          CreationTime = result;
          return;
        }
        break;
      case 'S':
        if ("StorageBackendId" == name) {
          System.Guid result = (System.Guid)value;
          StorageBackendId = result;
          return;
        }
        if ("SyncData" == name) {
          PlaylistSyncData result = (PlaylistSyncData)value;
          SyncData = result;
          return;
        }
        break;
      case 'F':
        if ("FileKey" == name) {
          System.Int64 result = (System.Int64)value;
          FileKey = result;
          return;
        }
        break;
      case 'M':
        if ("ModificationTime" == name) {
          System.Int64 result = (System.Int64)value;
          ModificationTime = result;
          return;
        }
        break;
      case 'I':
        // Each call appends one item, so repeated Items entries build up the list rather than
        // replacing it.
        if ("Items" == name) {
          PlaylistItem result = (PlaylistItem)value;
          _Items.Add(result);
          return;
        }
        break;
      }
      // Reached only when no case returned. The dynamic message is created on first use.
      if (_dynamicmessage == null) { _dynamicmessage = new DynamicMessage(); }
      _dynamicmessage.SetField(name, value);
    }
    #region ICloneable Members

    /// <summary>
    /// Scalar values are copied through the setters, so the clone has bits 1, 2 and 4 set whatever
    /// the source's bits were. Items and SyncData are cloned one by one, so the copy shares no
    /// nested message with the original; strings are shared because they are immutable.
    /// </summary>
    public object Clone() {
      Playlist m = new Playlist();
      m.PlaylistId = PlaylistId;
      m.Type = Type;
      m.Name = Name;
      m.Description = Description;
      m.CreateTimestamp = CreateTimestamp;
      m.Timestamp = Timestamp;
      m.ProfileId = ProfileId;
      m.StorageBackendId = StorageBackendId;
      m.FileKey = FileKey;
      m.ModificationTime = ModificationTime;
      m.CreationTime = CreationTime;
      foreach (PlaylistItem x in _Items) m.Items.Add((PlaylistItem)x.Clone());
      if (_SyncData != null) m.SyncData = (PlaylistSyncData)SyncData.Clone();
      if (_dynamicmessage != null) { m._dynamicmessage = (DynamicMessage)_dynamicmessage.Clone(); }

      return m;
    }
    #endregion

    #region IMessage Members

    /// <summary>
    /// PlaylistId, Name and Timestamp are always written, Name even when null, while nullable
    /// fields are written only when they hold a value. Items is always written as an array, empty
    /// when there are no items. Unrecognised fields from the dynamic message come last.
    /// </summary>
    public void Serialize(IMessageWriter writer) {
      writer.WriteField("PlaylistId", _PlaylistId);
      // Type is written by its enum name and skipped when that name is Messaging_Unknown.
      if (_Type.ToString() != "Messaging_Unknown") { writer.WriteField("Type", _Type.ToString()); }
      writer.WriteField("Name", _Name);
      if (_Description != null) writer.WriteField("Description", _Description);
      if (_CreateTimestamp != null) writer.WriteField("CreateTimestamp", _CreateTimestamp.Value);
      writer.WriteField("Timestamp", _Timestamp);
      if (_ProfileId != null) writer.WriteField("ProfileId", _ProfileId.Value);
      if (_StorageBackendId != null) writer.WriteField("StorageBackendId", _StorageBackendId.Value);
      if (_FileKey != null) writer.WriteField("FileKey", _FileKey.Value);
      if (_ModificationTime != null) writer.WriteField("ModificationTime", _ModificationTime.Value);
      if (_CreationTime != null) writer.WriteField("CreationTime", _CreationTime.Value);
      writer.BeginArray("Items");
      foreach (PlaylistItem x in _Items)
        writer.WriteObject("Items", x);
      writer.EndArray("Items");
      if (null != _SyncData) { writer.WriteObject("SyncData", _SyncData); }
      if (_dynamicmessage != null) { _dynamicmessage.Serialize(writer); }
    }

    /// <summary>
    /// The reader uses this for nested objects. The new child is attached before it is returned, so
    /// the caller fills it in place. Each Items call appends another item, while SyncData replaces
    /// any existing value.
    /// </summary>
    public IMessage MakeObjectField(string name) {
      if ("Items" == name) { PlaylistItem v = new PlaylistItem(); _Items.Add(v); return v; }
      if ("SyncData" == name) { _SyncData = new PlaylistSyncData(); return _SyncData; }
      if (_dynamicmessage == null) { _dynamicmessage = new DynamicMessage(); }
      return _dynamicmessage.MakeObjectField(name);
    }

    /// <summary>
    /// Checks the required fields in a fixed order and throws FormatException on the first one
    /// missing, then validates each item and SyncData under a path prefix. For an empty prefix,
    /// item 2 gets "[2]/Items", so a missing id there reports "Non-nullable field
    /// [2]/Items/PlaylistItemId is missing".
    /// </summary>
    public void Validate(string prefix) {
      if ((_setFlag0 & 0x00000001u) == 0u) { throw new FormatException(String.Format("Non-nullable field {0}/PlaylistId is missing", prefix)); }
      if ((_setFlag0 & 0x00000002u) == 0u) { throw new FormatException(String.Format("Non-nullable field {0}/Type is missing", prefix)); }
      if (_Name == null) { throw new FormatException(String.Format("Non-nullable field {0}/Name is missing", prefix)); }
      if ((_setFlag0 & 0x00000004u) == 0u) { throw new FormatException(String.Format("Non-nullable field {0}/Timestamp is missing", prefix)); }
      {
        int i = 0;
        foreach (PlaylistItem x in _Items) {
          x.Validate(prefix + "[" + i + "]/Items");
          ++i;
        }
      }
      if (null != _SyncData) { _SyncData.Validate(prefix + "/SyncData"); }
    }

    /// <summary>
    /// Resets scalars to defaults, sets _Type to PlaylistType.Eldelin and empties Items in place.
    /// It also clears the presence bits, so Validate fails until PlaylistId, Type, Name and
    /// Timestamp are set again.
    /// </summary>
    public void Clear() {
      _PlaylistId = new System.Sooid();
      _Type = PlaylistType.Eldelin;
      _Name = null;
      _Description = null;
      _CreateTimestamp = null;
      _Timestamp = (long)0;
      _ProfileId = null;
      _StorageBackendId = null;
      _FileKey = null;
      _ModificationTime = null;
      _CreationTime = null;
      _Items.Clear();
      _SyncData = null;
      _setFlag0 = 0;
      _dynamicmessage = null;
    }

    #endregion
  }
}
