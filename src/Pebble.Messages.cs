/// <summary>
/// Both Register and the constructor are empty, so calling either has no effect.
/// </summary>
public class Pebble_sooschema {
    public static void Register() {
    }
    public Pebble_sooschema() {
    }
}
