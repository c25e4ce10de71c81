namespace MusicDb {
  // Kind of a TagItem. Only the members the messages name are known; others arrive as Messaging_Unknown and are
  // kept by name in the message's dynamic fields.
  public enum TagItemType {
    /// <summary>
    /// Must stay first: as the zero value it is what default(TagItemType) yields.
    /// </summary>
    Messaging_Unknown,
    Album,
  }
}
