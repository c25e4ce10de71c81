namespace System {
  // Stands in for the maker's Sooid (not in the repo), the object id of the music library (playlists, items, files,
  // tracks). Its real layout and text form are unknown: here 128 bits, written as 32 hex digits.
  public struct Sooid {
    private ulong _high;
    private ulong _low;

    /// <summary>
    /// 32 lowercase hex digits, high half first, each half zero-padded. Example: high=1, low=0
    /// gives fifteen zeros then 1, followed by sixteen zeros.
    /// </summary>
    public override string ToString() {
      return _high.ToString("x16") + _low.ToString("x16");
    }
  }
}
