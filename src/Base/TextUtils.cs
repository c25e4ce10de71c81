namespace Base
{
    public static class TextUtils
    {
        // Trims white space; null stays null.
        public static string TrimText(string s)
        {
            return s == null ? null : s.Trim();
        }
    }
}
