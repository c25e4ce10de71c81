using System;

namespace Eldelin
{
    /// <summary>
    /// Accent-insensitive substring search: the inner string is compared as lowercase, and
    /// characters of the outer string at or above 128 may stand in for a base letter from the inner
    /// string.
    /// </summary>
    public static class UnicodeSubstringHelper
    {
        /// <summary>
        /// innerstring must already be lowercase. Outer ASCII characters are lowered before
        /// comparing, so an uppercase ASCII letter in innerstring never matches them.
        /// </summary>
        public static bool ContainsInnerStringMustBeLowercase(string outerstring, string innerstring)
        {
            return _Contains(outerstring, innerstring);
        }

        /// <summary>
        /// Lowers innerstring with the current culture before searching. A null innerstring throws
        /// NullReferenceException here.
        /// </summary>
        public static bool Contains(string outerstring, string innerstring)
        {
            return ContainsInnerStringMustBeLowercase(outerstring, innerstring.ToLower());
        }

        /// <summary>
        /// Tries every start index of the outer string and returns true at the first full match, in
        /// O(n*m) time. An empty innerstring returns true at once, before outerstring is read, even
        /// when outerstring is null.
        /// </summary>
        public static bool _Contains(string outerstring, string innerstring)
        {
            if (innerstring.Length == 0) return true;
            for (int i = 0; i < outerstring.Length; i++)
            {
                bool matched = true;
                // j walks the inner string and k the outer one, and they can drift apart. A
                // ligature uses up two inner characters for one outer character, and a combining
                // mark uses up an outer character with no inner one.
                for (int j = 0, k = i; j < innerstring.Length; j++, k++)
                {
                    // The outer string ran out before the whole inner string matched, so this
                    // start index fails.
                    if (k >= outerstring.Length) 
                    { 
                        matched = false; 
                        break; 
                    }

                    char currentcharacter_A = innerstring[j];
                    // Lookahead for the two-letter expansions. '\0' at the last position means a
                    // ligature cannot match when the inner string ends on its first letter: "a"
                    // against "æ" fails.
                    char nextchar           = j == innerstring.Length - 1 ? '\0' : innerstring[j + 1];

                    // Only ASCII is lowered here. Non-ASCII characters reach the switch unchanged,
                    // which is why the cases list upper and lower forms.
                    char currentcharacter_B = _char_ToLower(outerstring[k]);

                    // An ASCII outer character must equal the inner character exactly. None of the
                    // accent rules below apply to it.
                    if (currentcharacter_B < 128)
                    {
                        if (currentcharacter_B != currentcharacter_A)
                        {
                            matched = false;
                            break;
                        }
                        continue;
                    }

                    if (currentcharacter_B >= 768 && currentcharacter_B < 880) { --j; continue; } // combining marks (U+0300-U+036F) are skipped

                    // The inner letter selects which non-ASCII outer characters may stand for it.
                    // Any character outside that case's set ends this start index.
                    switch (currentcharacter_A)
                    {
                        case 'a':
                            switch (currentcharacter_B)
                            {
                                case 'Æ':
                                case 'æ':
                                case 'Ǽ':
                                case 'ǽ':
                                    // ++j plus the loop's j++ consumes the following inner 'e', so
                                    // inner "ae" matches the single outer character "æ".
                                    if (nextchar == 'e') // next character
                                        ++j;
                                    else
                                        matched = false;
                                    break;
                                default:
                                    // Each nested test excludes one inclusive code-point range.
                                    // The match fails only when the character lies outside every
                                    // range.
                                    if (currentcharacter_B < 192 || currentcharacter_B > 197)
                                        if (currentcharacter_B < 224 || currentcharacter_B > 229)
                                            if (currentcharacter_B < 256 || currentcharacter_B > 261)
                                                if (currentcharacter_B < 461 || currentcharacter_B > 462)
                                                    if (currentcharacter_B < 467 || currentcharacter_B > 481)
                                                        if (currentcharacter_B < 506 || currentcharacter_B > 507)
                                                            if (currentcharacter_B < 512 || currentcharacter_B > 515)
                                                                matched = false;
                                    break;
                            }
                            break;
                        case 'b':
                            if (currentcharacter_B != 'ß')
                                matched = false;
                            break;
                        case 'c':
                            switch (currentcharacter_B)
                            {
                                case 'Ç':
                                case 'ç':
                                    break;
                                default:
                                    if (currentcharacter_B < 0x106 || currentcharacter_B > 0x10D)
                                        matched = false;
                                    break;
                            }
                            break;
                        case 'd':
                            if (currentcharacter_B < 0x10E || currentcharacter_B > 0x111)
                                matched = false;
                            break;
                        case 'e':
                            if (currentcharacter_B < 0xC8 || currentcharacter_B > 0xCB)
                                if (currentcharacter_B < 0xE8 || currentcharacter_B > 0xEB)
                                    if (currentcharacter_B < 0x112 || currentcharacter_B > 0x11B)
                                        if (currentcharacter_B < 0x204 || currentcharacter_B > 0x207)
                                            if (currentcharacter_B < 0x228 || currentcharacter_B > 0x229)
                                                matched = false;
                            break;
                        case 'g':
                            if (currentcharacter_B < 0x11C || currentcharacter_B > 0x123)
                                matched = false;
                            break;
                        case 'h':
                            if (currentcharacter_B < 0x124 || currentcharacter_B > 0x127)
                                matched = false;
                            break;
                        case 'i':
                            // Same two-letter rule as the 'a' ligatures: these code points match
                            // only the inner pair "ij".
                            if (currentcharacter_B == 0x132 || currentcharacter_B == 0x133)
                            {
                                if (nextchar == 'j')
                                    ++j;
                                else
                                    matched = false;
                                break;
                            }
                            else if (currentcharacter_B < 0xCC || currentcharacter_B > 0xCF)
                                if (currentcharacter_B < 0xEC || currentcharacter_B > 0xEF)
                                    if (currentcharacter_B < 0x128 || currentcharacter_B > 0x131)
                                        if (currentcharacter_B < 0x1CF || currentcharacter_B > 0x1D0)
                                            if (currentcharacter_B < 0x208 || currentcharacter_B > 0x20B)
                                                matched = false;
                            break;
                        case 'j':
                            if (currentcharacter_B < 0x134 || currentcharacter_B > 0x135)
                                matched = false;
                            break;
                        case 'k':
                            if (currentcharacter_B < 0x136 || currentcharacter_B > 0x138)
                                matched = false;
                            break;
                        case 'l':
                            if (currentcharacter_B < 0x139 || currentcharacter_B > 0x142)
                                matched = false;
                            break;
                        case 'm':
                            // 0xB5 is the only non-ASCII character accepted for 'm', and only when
                            // the inner string continues with 'u'.
                            if (currentcharacter_B == 0xB5)
                            {
                                if (nextchar == 'u')
                                    ++j;
                                else
                                    matched = false;
                                break;
                            }
                            matched = false;
                            break;
                        case 'n':
                            switch (currentcharacter_B)
                            {
                                case 'Ñ':
                                case 'ñ':
                                    break;
                                default:
                                    if (currentcharacter_B < 0x143 || currentcharacter_B > 0x14B)
                                        matched = false;
                                    break;
                            }
                            break;
                        case 'o':
                            if (currentcharacter_B == 0x152 || currentcharacter_B == 0x153)
                            {
                                if (nextchar == 'e')
                                    ++j;
                                else
                                    matched = false;
                                break;
                            }
                            else if (currentcharacter_B < 0xD2 || currentcharacter_B > 0xD6)
                                if (currentcharacter_B < 0xF2 || currentcharacter_B > 0xF6)
                                    if (currentcharacter_B != 0xBA && currentcharacter_B != 0xB0 && currentcharacter_B != 0xD8 && currentcharacter_B != 0xF8 && currentcharacter_B != 0xba && currentcharacter_B != 0xb0)
                                        if (currentcharacter_B < 0x14C || currentcharacter_B > 0x151)
                                            if (currentcharacter_B < 0x1D1 || currentcharacter_B > 0x1d2)
                                                if (currentcharacter_B < 0x1EA || currentcharacter_B > 0x1eb)
                                                    if (currentcharacter_B < 0x20c || currentcharacter_B > 0x20f)
                                                        if (currentcharacter_B < 0x22a || currentcharacter_B > 0x231)
                                                            matched = false;
                            break;
                        case 'r':
                            if (currentcharacter_B < 0x154 || currentcharacter_B > 0x159)
                                matched = false;
                            break;
                        case 's':
                            // When the inner string has "ss", 0xDF consumes both letters. continue
                            // skips the matched check, which is still true here.
                            if (currentcharacter_B == 0xDF && nextchar == 's')
                            {
                                ++j;
                                continue;
                            }

                            // Without a following 's', 0xDF can still stand for one inner 's'.
                            if (currentcharacter_B < 0x15A || currentcharacter_B > 0x161)
                                if (currentcharacter_B != 0xDF)
                                    matched = false;
                            break;
                        case 't':
                            if (currentcharacter_B < 0x162 || currentcharacter_B > 0x167)
                                matched = false;
                            break;
                        case 'u':
                            if (currentcharacter_B < 0xD9 || currentcharacter_B > 0xDC)
                                if (currentcharacter_B < 0xF9 || currentcharacter_B > 0xFC)
                                    if (currentcharacter_B != 0xB5)
                                        if (currentcharacter_B < 0x168 || currentcharacter_B > 0x173)
                                            if (currentcharacter_B < 0x1D3 || currentcharacter_B > 0x1DC)
                                                if (currentcharacter_B < 0x214 || currentcharacter_B > 0x217)
                                                    matched = false;
                            break;
                        case 'v':
                            matched = false;
                            break;
                        case 'w':
                            if (currentcharacter_B < 0x174 || currentcharacter_B > 0x175)
                                matched = false;
                            break;
                        case 'x':
                            matched = false;
                            break;
                        case 'y':
                            if (currentcharacter_B < 0x176 || currentcharacter_B > 0x178)
                                matched = false;
                            break;
                        case 'z':
                            if (currentcharacter_B < 0x179 || currentcharacter_B > 0x17F)
                                matched = false;
                            break;
                        case '?':
                            if (currentcharacter_B != 0xBF)
                                matched = false;
                            break;
                        case '!':
                            if (currentcharacter_B != 0xA1)
                                matched = false;
                            break;
                        // All other inner characters are compared with the outer character passed
                        // through culture-sensitive char.ToLower.
                        default:
                            if (char.ToLower(currentcharacter_B) != currentcharacter_A)
                                matched = false;
                            break;
                    }

                    // Any case that cleared matched stops this start index, and the outer loop
                    // retries at i+1.
                    if (matched) continue;
                    break;
                }
                if (matched) return true;
            }
            return false;
        }

        /// <summary>
        /// Lowercases the 128 ASCII codes once, so _char_ToLower is a table read. The table
        /// reflects the culture current at type initialization.
        /// </summary>
        static UnicodeSubstringHelper()
        {
            __lowertable = new char[128];
            for (int i = 0; i < __lowertable.Length; i++)
                __lowertable[i] = char.ToLower((char)i);
        }

        static char[] __lowertable;

        /// <summary>
        /// Lowers only codes below 128. Everything else is returned unchanged.
        /// </summary>
        private static char _char_ToLower(char p)
        {
            if (p < 128) return __lowertable[(int)p];
            else return p;
        }
    }
}
