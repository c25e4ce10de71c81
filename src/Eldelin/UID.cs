/*
 * Creates and parses compact GUID identifiers. Encoding uses 22-character base64 with "/" swapped
 * for "-" and padding stripped. Decoding also accepts padded base64 and the 32-hex-digit or
 * 36-character hyphenated Guid forms.
 */
using System;

namespace Eldelin
{
    public static class UID
    {
        public static string GetUID()
        {
            return EncodeGUID(Guid.NewGuid());
        }

        public static string EncodeGUID(Guid g)
        {
            // A 16-byte Guid becomes 24 base64 characters ending in "==". Stripping the padding
            // leaves 22 characters. "+" is kept as is.
            return Convert.ToBase64String(g.ToByteArray()).Replace("/", "-").Replace("=", "");
        }

        public static string EncodeGUIDLong(Guid g)
        {
            return g.ToString("N");
        }

        public static Guid DecodeGUID(string id)
        {
            Guid ret;

            // The lengths in the messages below are of the untrimmed input, so they can differ
            // from the length that TryDecodeGUID actually tested.
            if (!TryDecodeGUID(id, out ret))
            {
                switch (id.Length)
                {
                    case 22:
                        throw new Exception("UID {" + id + "} is not a base64 encoded GUID");
                    case 23:
                        throw new Exception("UID {" + id + "} is not a base64 encoded GUID");
                    case 24:
                        throw new Exception("UID {" + id + "} is not a base64 encoded GUID");
                    case 32:
                        throw new Exception("UID {" + id + "} is not a GUID (but is 32 chars)");
                    case 36:
                        throw new Exception("UID {" + id + "} is not a GUID (but is 36 chars)");
                    default:
                        throw new Exception("UID {" + id + "} is not a GUID (len is " + id.Length + ")");
                }
            }

            return ret;
        }

        public static bool TryDecodeGUID(string id, out Guid g)
        {
            // A null id throws NullReferenceException here, outside the try, rather than returning
            // false.
            id = id.Trim();

            try
            {
                switch (id.Length)
                {
                    // Padding is restored and the call recurses into the 24-character case. For
                    // example, a 22-character EncodeGUID output becomes 24 characters ending in
                    // "==".
                    case 22:
                        return TryDecodeGUID(id + "==", out g);
                    case 23:
                        return TryDecodeGUID(id + "=", out g);
                    case 24:
                        // The "-" characters go back to "/" before decoding. A decoded length
                        // other than 16 bytes makes the Guid constructor throw, which the catch
                        // turns into false.
                        g = new Guid(Convert.FromBase64String(id.Replace("-", "/")));
                        return true;
                    case 32:
                        g = new Guid(id);
                        return true;
                    case 36:
                        g = new Guid(id);
                        return true;
                    default:
                        g = Guid.Empty;
                        return false;
                }
            }
            catch
            {
                // Malformed base64 or hex input of an accepted length ends here as false rather
                // than throwing.
                g = Guid.Empty;
                return false;
            }
        }
    }
}
