namespace MusicDb {
  // Kind of a Playlist. Only the members the messages name are known; others arrive as Messaging_Unknown and are
  // kept by name in the message's dynamic fields.
  public enum PlaylistType {
    /// <summary>
    /// It must stay first, as value 0. An unset Type then reads Messaging_Unknown and Serialize
    /// omits it.
    /// </summary>
    Messaging_Unknown,
    Eldelin,
  }
}
