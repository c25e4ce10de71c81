/*
 * Parses numbers with the invariant culture and NumberStyles.Number, so results do not depend on
 * the machine's locale. That style allows surrounding whitespace, a sign, thousands separators and
 * a decimal point but not an exponent, so "1,234.5" parses while "1e3" does not.
 */
using System.Globalization;

namespace Zendazo.Runtime
{
    public static class Utils
    {
        public static double ParseDouble(string s) { return double.Parse(s, NumberStyles.Number, CultureInfo.InvariantCulture); }
        public static int ParseInt(string s) { return int.Parse(s, NumberStyles.Number, CultureInfo.InvariantCulture); }
        public static bool TryParseDouble(string s, out double d) { return double.TryParse(s, System.Globalization.NumberStyles.Number, System.Globalization.CultureInfo.InvariantCulture, out d); }
        public static bool TryParseInt(string s, out int d)     { return int.TryParse(s, System.Globalization.NumberStyles.Number, System.Globalization.CultureInfo.InvariantCulture, out d); }
    }
}
