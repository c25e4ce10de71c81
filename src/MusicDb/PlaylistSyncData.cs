/*
 * Holds sync data for a playlist: a broker id, a playlist id and a timestamp, all three required.
 * Each setter records a presence bit that Validate checks, and SetField maps incoming names onto
 * those setters. Unknown names and nested objects are kept in a DynamicMessage created on first
 * use. Playlist attaches one of these through its SyncData field and validates it under the
 * "/SyncData" prefix.
 */
using System;
using Messaging;
namespace MusicDb {
  public class PlaylistSyncData : IMessage, ICloneable {
    private DynamicMessage _dynamicmessage;
    /// <summary>
    /// Bits 1, 2 and 4 mark BrokerId, PlaylistId and Timestamp. All three must be set, so a
    /// complete object holds the value 7.
    /// </summary>
    private uint _setFlag0 = 0u;
    private System.Guid _BrokerId;
    private System.Sooid _PlaylistId;
    private System.Int64 _Timestamp;

    private class Singleton {
      public static PlaylistSyncData Instance = new PlaylistSyncData();
    }

    /// <summary>
    /// Returns one shared instance, so anything set on it is visible to every other caller of
    /// Empty.
    /// </summary>
    public static PlaylistSyncData Empty {
      get {
        return Singleton.Instance;
      }
    }

    public PlaylistSyncData() {}

    public string MessageTypeName { get { return GetType().FullName; } }
    #region accessors

    public System.Guid BrokerId {
      set {
        _BrokerId = value;
        _setFlag0 |= 0x00000001u;
      }
      get {
        return _BrokerId;
      }
    }
    public System.Sooid PlaylistId {
      set {
        _PlaylistId = value;
        _setFlag0 |= 0x00000002u;
      }
      get {
        return _PlaylistId;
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
    #endregion
    public override string ToString() { return StringMessageWriter.MessageToStringForLog(this); }

    /// <summary>
    /// Values are unboxed, so each must arrive boxed as exactly Guid, Sooid or Int64; anything else
    /// throws InvalidCastException.
    /// </summary>
    public void SetField(String name, object value) {
      switch (name[0]) {
      case 'B':
        if ("BrokerId" == name) {
          System.Guid result = (System.Guid)value;
          BrokerId = result;
          return;
        }
        break;
      case 'P':
        if ("PlaylistId" == name) {
          System.Sooid result = (System.Sooid)value;
          PlaylistId = result;
          return;
        }
        break;
      case 'T':
        if ("Timestamp" == name) {
          System.Int64 result = (System.Int64)value;
          Timestamp = result;
          return;
        }
        break;
      }
      if (_dynamicmessage == null) { _dynamicmessage = new DynamicMessage(); }
      _dynamicmessage.SetField(name, value);
    }
    #region ICloneable Members

    /// <summary>
    /// Copying through the setters sets all three presence bits on the clone.
    /// </summary>
    public object Clone() {
      PlaylistSyncData m = new PlaylistSyncData();
      m.BrokerId = BrokerId;
      m.PlaylistId = PlaylistId;
      m.Timestamp = Timestamp;
      if (_dynamicmessage != null) { m._dynamicmessage = (DynamicMessage)_dynamicmessage.Clone(); }

      return m;
    }
    #endregion

    #region IMessage Members

    /// <summary>
    /// All three fields are written unconditionally, so a field that was never set goes out with
    /// its default value; only Validate rejects such an object.
    /// </summary>
    public void Serialize(IMessageWriter writer) {
      writer.WriteField("BrokerId", _BrokerId);
      writer.WriteField("PlaylistId", _PlaylistId);
      writer.WriteField("Timestamp", _Timestamp);
      if (_dynamicmessage != null) { _dynamicmessage.Serialize(writer); }
    }

    public IMessage MakeObjectField(string name) {
      if (_dynamicmessage == null) { _dynamicmessage = new DynamicMessage(); }
      return _dynamicmessage.MakeObjectField(name);
    }

    /// <summary>
    /// Throws FormatException for the first unset field, in the order BrokerId, PlaylistId,
    /// Timestamp.
    /// </summary>
    public void Validate(string prefix) {
      if ((_setFlag0 & 0x00000001u) == 0u) { throw new FormatException(String.Format("Non-nullable field {0}/BrokerId is missing", prefix)); }
      if ((_setFlag0 & 0x00000002u) == 0u) { throw new FormatException(String.Format("Non-nullable field {0}/PlaylistId is missing", prefix)); }
      if ((_setFlag0 & 0x00000004u) == 0u) { throw new FormatException(String.Format("Non-nullable field {0}/Timestamp is missing", prefix)); }
    }

    /// <summary>
    /// Resets all three values and their presence bits, so a cleared object fails Validate until
    /// every field is set again.
    /// </summary>
    public void Clear() {
      _BrokerId = new System.Guid();
      _PlaylistId = new System.Sooid();
      _Timestamp = (long)0;
      _setFlag0 = 0;
      _dynamicmessage = null;
    }

    #endregion
  }
}
