/*
 * Holds one playlist entry as a message object with a required PlaylistItemId and optional broker,
 * track, storage backend and file key values. A reader fills it through SetField, a writer emits
 * it through Serialize, and Validate checks the presence bit that the PlaylistItemId setter
 * records. It has no nested message fields, so MakeObjectField and every unrecognised SetField
 * name go to a DynamicMessage created on first use. Playlist creates, clones and validates these
 * entries through its Items list.
 */
using System;
using Messaging;
namespace MusicDb {
  public class PlaylistItem : IMessage, ICloneable {
    private DynamicMessage _dynamicmessage;
    /// <summary>
    /// Presence bits; only bit 1, for PlaylistItemId, is used, and Clear resets it.
    /// </summary>
    private uint _setFlag0 = 0u;
    private System.Sooid _PlaylistItemId;
    private Nullable<System.Guid> _BrokerId;
    private Nullable<System.Int64> _TrackId;
    private Nullable<System.Guid> _StorageBackendId;
    private Nullable<System.Int64> _FileKey;

    private class Singleton {
      public static PlaylistItem Instance = new PlaylistItem();
    }

    /// <summary>
    /// Returns one shared instance, so anything set on it is visible to every other caller of
    /// Empty.
    /// </summary>
    public static PlaylistItem Empty {
      get {
        return Singleton.Instance;
      }
    }

    public PlaylistItem() {}

    public string MessageTypeName { get { return GetType().FullName; } }
    #region accessors

    public System.Sooid PlaylistItemId {
      set {
        _PlaylistItemId = value;
        _setFlag0 |= 0x00000001u;
      }
      get {
        return _PlaylistItemId;
      }
    }
    public Nullable<System.Guid> BrokerId {
      set {
        _BrokerId = value;
      }
      get {
        return _BrokerId;
      }
    }
    public Nullable<System.Int64> TrackId {
      set {
        _TrackId = value;
      }
      get {
        return _TrackId;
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
    #endregion
    public override string ToString() { return StringMessageWriter.MessageToStringForLog(this); }

    /// <summary>
    /// Matches the first character, then the exact name. Values are unboxed, so a boxed int passed
    /// for TrackId throws InvalidCastException rather than becoming a long. Unmatched names go to
    /// the dynamic message.
    /// </summary>
    public void SetField(String name, object value) {
      switch (name[0]) {
      case 'P':
        if ("PlaylistItemId" == name) {
          System.Sooid result = (System.Sooid)value;
          PlaylistItemId = result;
          return;
        }
        break;
      case 'B':
        if ("BrokerId" == name) {
          System.Guid result = (System.Guid)value;
          BrokerId = result;
          return;
        }
        break;
      case 'T':
        if ("TrackId" == name) {
          System.Int64 result = (System.Int64)value;
          TrackId = result;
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
          System.Int64 result = (System.Int64)value;
          FileKey = result;
          return;
        }
        break;
      }
      // Created only when the first unrecognised name arrives.
      if (_dynamicmessage == null) { _dynamicmessage = new DynamicMessage(); }
      _dynamicmessage.SetField(name, value);
    }
    #region ICloneable Members

    /// <summary>
    /// Copies through the setters, so the clone's PlaylistItemId bit is set even if the source
    /// never had it set. The dynamic message is cloned rather than shared.
    /// </summary>
    public object Clone() {
      PlaylistItem m = new PlaylistItem();
      m.PlaylistItemId = PlaylistItemId;
      m.BrokerId = BrokerId;
      m.TrackId = TrackId;
      m.StorageBackendId = StorageBackendId;
      m.FileKey = FileKey;
      if (_dynamicmessage != null) { m._dynamicmessage = (DynamicMessage)_dynamicmessage.Clone(); }

      return m;
    }
    #endregion

    #region IMessage Members

    /// <summary>
    /// PlaylistItemId is always written, each nullable field only when it has a value, and the
    /// dynamic fields last.
    /// </summary>
    public void Serialize(IMessageWriter writer) {
      writer.WriteField("PlaylistItemId", _PlaylistItemId);
      if (_BrokerId != null) writer.WriteField("BrokerId", _BrokerId.Value);
      if (_TrackId != null) writer.WriteField("TrackId", _TrackId.Value);
      if (_StorageBackendId != null) writer.WriteField("StorageBackendId", _StorageBackendId.Value);
      if (_FileKey != null) writer.WriteField("FileKey", _FileKey.Value);
      if (_dynamicmessage != null) { _dynamicmessage.Serialize(writer); }
    }

    /// <summary>
    /// This type has no nested message fields of its own, so every nested object is created inside
    /// the dynamic message.
    /// </summary>
    public IMessage MakeObjectField(string name) {
      if (_dynamicmessage == null) { _dynamicmessage = new DynamicMessage(); }
      return _dynamicmessage.MakeObjectField(name);
    }

    /// <summary>
    /// Only PlaylistItemId is required. The prefix comes from Playlist.Validate, for example
    /// "[0]/Items" for the first entry.
    /// </summary>
    public void Validate(string prefix) {
      if ((_setFlag0 & 0x00000001u) == 0u) { throw new FormatException(String.Format("Non-nullable field {0}/PlaylistItemId is missing", prefix)); }
    }

    /// <summary>
    /// Clearing bit 1 makes Validate fail until PlaylistItemId is set again.
    /// </summary>
    public void Clear() {
      _PlaylistItemId = new System.Sooid();
      _BrokerId = null;
      _TrackId = null;
      _StorageBackendId = null;
      _FileKey = null;
      _setFlag0 = 0;
      _dynamicmessage = null;
    }

    #endregion
  }
}
