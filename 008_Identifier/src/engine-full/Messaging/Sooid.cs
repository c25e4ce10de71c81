namespace System {
  // A 128-bit object id of the music library (playlists, items, files, tracks); written as 32 hex digits.
  public struct Sooid {
    private ulong _high;
    private ulong _low;

    public override string ToString() {
      return _high.ToString("x16") + _low.ToString("x16");
    }
  }
}
