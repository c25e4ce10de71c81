public static class EldelinMessages {
    // Registers the message schemas built into the program.
    public static void Init() {
        // Each schema's Register call does the work; Init keeps no state of its own.
        Pebble_sooschema.Register();
        Identifier_sooschema.Register();
    }
}
