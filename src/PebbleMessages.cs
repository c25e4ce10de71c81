/// <summary>
/// Init forwards to EldelinMessages.Init and does nothing else itself.
/// </summary>
public static class PebbleMessages {
    public static void Init() {
        EldelinMessages.Init();
    }
}
