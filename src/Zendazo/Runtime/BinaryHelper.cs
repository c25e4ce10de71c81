/*
 * Reads and writes the primitive values of a compact binary format. Integers can be written as
 * "flex" values: 7-bit groups, most significant group first, with bit 7 set on every byte but the
 * last. Numbers can also be written at fixed width by BitConverter in the machine's byte order.
 * Strings are UTF-8 behind a flex byte count, and optional values sit behind a marker byte.
 * Writers append to a Stream; readers take a byte array and a position passed by ref and advance
 * it past what they consume, so values must be read in the order their writers ran. Apart from
 * TryReadFlexInt, readers assume the array holds the whole value.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.IO;

namespace Zendazo.Runtime
{
    public static class BinaryHelper
    {
        /// <summary>
        /// A shared zero-length array; it has no elements to change, so one instance can serve
        /// every caller.
        /// </summary>
        public static readonly byte[] EmptyBytes = new byte[0];

        /// <summary>
        /// Writes i as one to five bytes, highest 7-bit group first, with 128 set on every byte
        /// except the last. The int is reinterpreted as uint, so a negative value has its top bit
        /// set and always takes the full five bytes. Example: 300 becomes 130 (128 | 300 &gt;&gt;
        /// 7, that is 128 | 2) followed by 44 (300 &amp; 127).
        /// </summary>
        public static void WriteFlexInt(int i, Stream s)
        {
            uint ui;
            // Reinterprets the bits; in a checked context a negative i would otherwise throw
            // OverflowException.
            unchecked
            {
                ui = (uint)i;
            }
            if (ui <= 127)
            {
                s.WriteByte((byte)ui);
            }
            else if (ui <= 16383)
            {
                s.WriteByte((byte)(128 | ui >> 7));
                s.WriteByte((byte)(ui & 127));
            }
            else if (ui <= 2097151)
            {
                s.WriteByte((byte)(128 | ui >> 14));
                // ui >> 7 can exceed 255 here. The byte cast drops the bits already written in the
                // byte above, and bit 7 is forced on anyway, so only the middle 7-bit group
                // survives.
                s.WriteByte((byte)(128 | ui >> 7));
                s.WriteByte((byte)(ui & 127));
            }
            else if (ui <= 268435455)
            {
                s.WriteByte((byte)(128 | ui >> 21));
                s.WriteByte((byte)(128 | ui >> 14));
                s.WriteByte((byte)(128 | ui >> 7));
                s.WriteByte((byte)(ui & 127));
            }
            else
            {
                // Reached by every value above 268435455, including every negative int; ui >> 28
                // is at most 15, so the first byte carries only the top 4 bits.
                s.WriteByte((byte)(128 | ui >> 28));
                s.WriteByte((byte)(128 | ui >> 21));
                s.WriteByte((byte)(128 | ui >> 14));
                s.WriteByte((byte)(128 | ui >> 7));
                s.WriteByte((byte)(ui & 127));
            }

        }

        /// <summary>
        /// Same bytes as the Stream overload, stored into buf starting at pos, with pos advanced by
        /// the count written (1 to 5). buf must already have room for them.
        /// </summary>
        public static void WriteFlexInt(int i, byte[] buf, ref int pos)
        {
            uint ui;
            unchecked
            {
                ui = (uint)i;
            }
            if (ui <= 127)
            {
                buf[pos++] = (byte)ui;
            }
            else if (ui <= 16383)
            {
                buf[pos++] = (byte)(128 | ui >> 7);
                buf[pos++] = (byte)(ui & 127);
            }
            else if (ui <= 2097151)
            {
                buf[pos++] = (byte)(128 | ui >> 14);
                buf[pos++] = (byte)(128 | ui >> 7);
                buf[pos++] = (byte)(ui & 127);
            }
            else if (ui <= 268435455)
            {
                buf[pos++] = (byte)(128 | ui >> 21);
                buf[pos++] = (byte)(128 | ui >> 14);
                buf[pos++] = (byte)(128 | ui >> 7);
                buf[pos++] = (byte)(ui & 127);
            }
            else
            {
                buf[pos++] = (byte)(128 | ui >> 28);
                buf[pos++] = (byte)(128 | ui >> 21);
                buf[pos++] = (byte)(128 | ui >> 14);
                buf[pos++] = (byte)(128 | ui >> 7);
                buf[pos++] = (byte)(ui & 127);
            }

        }

        /// <summary>
        /// Fast path for a single byte below 128; a byte with bit 7 set means more bytes follow, so
        /// decoding passes to _ReadFlexInt.
        /// </summary>
        public static int ReadFlexInt(byte[] buf, ref int pos)
        {
            int b = buf[pos++];
            if (b < 128)
                return b;
            // Steps back so that _ReadFlexInt re-reads the first byte and includes its 7 payload
            // bits.
            --pos;
            return _ReadFlexInt(buf, ref pos);
        }
        /// <summary>
        /// ORs in 7 bits per byte and shifts left before each further byte, stopping after the
        /// first byte with bit 7 clear. Decoding 130, 44: ret = 2, shift to 256, OR 44 gives 300.
        /// Bits shifted past 32 fall out of the uint. The five bytes 143, 255, 255, 255, 127
        /// written for -1 rebuild 0xFFFFFFFF, which the unchecked cast turns back into -1.
        /// </summary>
        public static int _ReadFlexInt(byte[] buf, ref int pos)
        {
            uint ret = 0;
            uint i;
            while (true)
            {
                i = buf[pos++];
                ret |= (i & 127);
                if ((i & 128) == 0)
                    break;
                ret <<= 7;
            }
            unchecked
            {
                return (int)ret;
            }
        }



        /// <summary>
        /// Uses the same 7-bit, high-group-first layout as WriteFlexInt, widened to 64 bits. Values
        /// up to 268435455 take one to four bytes exactly as in WriteFlexInt. Values with the top
        /// bit set after the unsigned cast, that is every negative long, take ten bytes.
        /// </summary>
        public static void WriteFlexLong(long i, Stream s)
        {
            ulong ui;
            unchecked
            {
                ui = (ulong)i;
            }
            if (ui <= 127)
            {
                s.WriteByte((byte)ui);
            }
            else if (ui <= 16383)
            {
                s.WriteByte((byte)(128 | ui >> 7));
                s.WriteByte((byte)(ui & 127));
            }
            else if (ui <= 2097151)
            {
                s.WriteByte((byte)(128 | ui >> 14));
                s.WriteByte((byte)(128 | ui >> 7));
                s.WriteByte((byte)(ui & 127));
            }
            else if (ui <= 268435455)
            {
                s.WriteByte((byte)(128 | ui >> 21));
                s.WriteByte((byte)(128 | ui >> 14));
                s.WriteByte((byte)(128 | ui >> 7));
                s.WriteByte((byte)(ui & 127));
            }
            else if (ui <= 7)
            {
                s.WriteByte((byte)(128 | ui >> 28));
                s.WriteByte((byte)(128 | ui >> 21));
                s.WriteByte((byte)(128 | ui >> 14));
                s.WriteByte((byte)(128 | ui >> 7));
                s.WriteByte((byte)(ui & 127));
            }
            else if (ui <= 1023)
            {
                s.WriteByte((byte)(128 | ui >> 35));
                s.WriteByte((byte)(128 | ui >> 28));
                s.WriteByte((byte)(128 | ui >> 21));
                s.WriteByte((byte)(128 | ui >> 14));
                s.WriteByte((byte)(128 | ui >> 7));
                s.WriteByte((byte)(ui & 127));
            }
            else if (ui <= 131071)
            {
                s.WriteByte((byte)(128 | ui >> 42));
                s.WriteByte((byte)(128 | ui >> 35));
                s.WriteByte((byte)(128 | ui >> 28));
                s.WriteByte((byte)(128 | ui >> 21));
                s.WriteByte((byte)(128 | ui >> 14));
                s.WriteByte((byte)(128 | ui >> 7));
                s.WriteByte((byte)(ui & 127));
            }
            else if (ui <= 16777215)
            {
                s.WriteByte((byte)(128 | ui >> 49));
                s.WriteByte((byte)(128 | ui >> 42));
                s.WriteByte((byte)(128 | ui >> 35));
                s.WriteByte((byte)(128 | ui >> 28));
                s.WriteByte((byte)(128 | ui >> 21));
                s.WriteByte((byte)(128 | ui >> 14));
                s.WriteByte((byte)(128 | ui >> 7));
                s.WriteByte((byte)(ui & 127));
            }
            else if (ui <= 9223372036854775807)
            {
                s.WriteByte((byte)(128 | ui >> 56));
                s.WriteByte((byte)(128 | ui >> 49));
                s.WriteByte((byte)(128 | ui >> 42));
                s.WriteByte((byte)(128 | ui >> 35));
                s.WriteByte((byte)(128 | ui >> 28));
                s.WriteByte((byte)(128 | ui >> 21));
                s.WriteByte((byte)(128 | ui >> 14));
                s.WriteByte((byte)(128 | ui >> 7));
                s.WriteByte((byte)(ui & 127));
            }
            else
            {
                // ui >> 63 is 1 on this path, so this byte is always 129. The reader's nine
                // further 7-bit shifts move that bit back to position 63.
                s.WriteByte((byte)(128 | ui >> 63));
                s.WriteByte((byte)(128 | ui >> 56));
                s.WriteByte((byte)(128 | ui >> 49));
                s.WriteByte((byte)(128 | ui >> 42));
                s.WriteByte((byte)(128 | ui >> 35));
                s.WriteByte((byte)(128 | ui >> 28));
                s.WriteByte((byte)(128 | ui >> 21));
                s.WriteByte((byte)(128 | ui >> 14));
                s.WriteByte((byte)(128 | ui >> 7));
                s.WriteByte((byte)(ui & 127));
            }

        }

        /// <summary>
        /// Byte-array twin of the Stream overload above: writes the same bytes at pos and advances
        /// pos by as many, up to ten.
        /// </summary>
        public static void WriteFlexLong(long i, byte[] buf, ref int pos)
        {
            ulong ui;
            unchecked
            {
                ui = (ulong)i;
            }
            if (ui <= 127)
            {
                buf[pos++] = (byte)ui;
            }
            else if (ui <= 16383)
            {
                buf[pos++] = (byte)(128 | ui >> 7);
                buf[pos++] = (byte)(ui & 127);
            }
            else if (ui <= 2097151)
            {
                buf[pos++] = (byte)(128 | ui >> 14);
                buf[pos++] = (byte)(128 | ui >> 7);
                buf[pos++] = (byte)(ui & 127);
            }
            else if (ui <= 268435455)
            {
                buf[pos++] = (byte)(128 | ui >> 21);
                buf[pos++] = (byte)(128 | ui >> 14);
                buf[pos++] = (byte)(128 | ui >> 7);
                buf[pos++] = (byte)(ui & 127);
            }
            else if (ui <= 7)
            {
                buf[pos++] = (byte)(128 | ui >> 28);
                buf[pos++] = (byte)(128 | ui >> 21);
                buf[pos++] = (byte)(128 | ui >> 14);
                buf[pos++] = (byte)(128 | ui >> 7);
                buf[pos++] = (byte)(ui & 127);
            }
            else if (ui <= 1023)
            {
                buf[pos++] = (byte)(128 | ui >> 35);
                buf[pos++] = (byte)(128 | ui >> 28);
                buf[pos++] = (byte)(128 | ui >> 21);
                buf[pos++] = (byte)(128 | ui >> 14);
                buf[pos++] = (byte)(128 | ui >> 7);
                buf[pos++] = (byte)(ui & 127);
            }
            else if (ui <= 131071)
            {
                buf[pos++] = (byte)(128 | ui >> 42);
                buf[pos++] = (byte)(128 | ui >> 35);
                buf[pos++] = (byte)(128 | ui >> 28);
                buf[pos++] = (byte)(128 | ui >> 21);
                buf[pos++] = (byte)(128 | ui >> 14);
                buf[pos++] = (byte)(128 | ui >> 7);
                buf[pos++] = (byte)(ui & 127);
            }
            else if (ui <= 16777215)
            {
                buf[pos++] = (byte)(128 | ui >> 49);
                buf[pos++] = (byte)(128 | ui >> 42);
                buf[pos++] = (byte)(128 | ui >> 35);
                buf[pos++] = (byte)(128 | ui >> 28);
                buf[pos++] = (byte)(128 | ui >> 21);
                buf[pos++] = (byte)(128 | ui >> 14);
                buf[pos++] = (byte)(128 | ui >> 7);
                buf[pos++] = (byte)(ui & 127);
            }
            else if (ui <= 9223372036854775807)
            {
                buf[pos++] = (byte)(128 | ui >> 56);
                buf[pos++] = (byte)(128 | ui >> 49);
                buf[pos++] = (byte)(128 | ui >> 42);
                buf[pos++] = (byte)(128 | ui >> 35);
                buf[pos++] = (byte)(128 | ui >> 28);
                buf[pos++] = (byte)(128 | ui >> 21);
                buf[pos++] = (byte)(128 | ui >> 14);
                buf[pos++] = (byte)(128 | ui >> 7);
                buf[pos++] = (byte)(ui & 127);
            }
            else
            {
                buf[pos++] = (byte)(128 | ui >> 63);
                buf[pos++] = (byte)(128 | ui >> 56);
                buf[pos++] = (byte)(128 | ui >> 49);
                buf[pos++] = (byte)(128 | ui >> 42);
                buf[pos++] = (byte)(128 | ui >> 35);
                buf[pos++] = (byte)(128 | ui >> 28);
                buf[pos++] = (byte)(128 | ui >> 21);
                buf[pos++] = (byte)(128 | ui >> 14);
                buf[pos++] = (byte)(128 | ui >> 7);
                buf[pos++] = (byte)(ui & 127);
            }

        }



        /// <summary>
        /// Decodes like _ReadFlexInt but into a ulong, so up to 64 payload bits survive; there is
        /// no single-byte shortcut. It also accepts WriteFlexInt output, but a negative int comes
        /// back as its unsigned 32-bit value, e.g. -1 as 4294967295.
        /// </summary>
        public static long ReadFlexLong(byte[] buf, ref int pos)
        {
            ulong ret = 0;
            ulong i;
            while (true)
            {
                i = buf[pos++];
                ret |= (i & 127);
                if ((i & 128) == 0)
                    break;
                ret <<= 7;
            }
            unchecked
            {
                return (long)ret;
            }
        }

        /// <summary>
        /// Bounded variant for input that may be incomplete. It reads only while pos &lt; len and
        /// returns false with ret = 0 if the bytes run out before one with bit 7 clear. pos is not
        /// rewound on failure, so a caller retrying with more data must save and restore it.
        /// </summary>
        public static bool TryReadFlexInt(byte[] buf, ref int pos, int len, out int ret)
        {
            uint iret = 0;
            uint i;
            while (pos < len)
            {
                i = buf[pos++];
                iret |= (i & 127);
                if ((i & 128) == 0)
                {
                    unchecked
                    {
                        ret = (int)iret;
                    }
                    return true;
                }
                iret <<= 7;
            }
            ret = 0;
            return false;
        }

        /// <summary>
        /// Null and empty input both return 0. Otherwise the hash starts from a fixed 64-bit seed;
        /// for each byte it XORs the byte in and multiplies by a fixed constant, wrapping modulo
        /// 2^64 under unchecked. The bits are then reinterpreted as long, so the result may be
        /// negative.
        /// </summary>
        public static long Hash(byte[] arr)
        {
            unchecked
            {
                ulong hash = 0;
                if (arr == null || arr.Length == 0)
                    return (long)hash;
                hash = 14695981039346656037;
                for (int i = 0; i < arr.Length; i++)
                {
                    hash = (hash ^ arr[i]) * 1099511628211;
                }

                return (long)hash;
            }
        }

        /// <summary>
        /// The parameterless UTF8Encoding decodes malformed byte sequences to U+FFFD replacement
        /// characters instead of throwing.
        /// </summary>
        static readonly Encoding __utf8 = new UTF8Encoding();

        /// <summary>
        /// Reads the flex byte length written by WriteString. A negative length (WriteString writes
        /// -1 for null) gives null, and zero gives "" without calling the decoder. Otherwise len
        /// UTF-8 bytes are decoded and pos skips them; len counts bytes, not characters.
        /// </summary>
        public static string ReadString(byte[] arr, ref int pos)
        {
            int len = ReadFlexInt(arr, ref pos);
            if (len < 0)
            {
                return null;
            }
            else if (len == 0)
            {
                return "";
            }
            else
            {
                string ret = __utf8.GetString(arr, pos, len);
                pos += len;
                return ret;
            }
        }

        /// <summary>
        /// Any nonzero byte reads as true, not only the 1 that WriteBoolean writes.
        /// </summary>
        public static bool ReadBoolean(byte[] arr, ref int pos)
        {
            return arr[pos++] != 0;
        }

        /// <summary>
        /// The fixed-width readers use BitConverter, so byte order is the machine's. They match the
        /// fixed-width writers below when both sides run with the same endianness.
        /// </summary>
        public static double ReadDouble(byte[] arr, ref int pos)
        {
            double ret = BitConverter.ToDouble(arr, pos);
            pos += 8;
            return ret;
        }

        public static int ReadInteger(byte[] arr, ref int pos)
        {
            int ret = BitConverter.ToInt32(arr, pos);
            pos += 4;
            return ret;
        }

        /// <summary>
        /// Stream form: reads four bytes from the stream's current position into a new buffer and
        /// converts them as the array overload does.
        /// </summary>
        public static int ReadInteger(Stream s)
        {
            byte[] buf = new byte[4];

            s.Read(buf, 0, 4);
            return BitConverter.ToInt32(buf, 0);
        }

        public static ulong ReadULong(byte[] arr, ref int pos)
        {
            ulong ret = BitConverter.ToUInt64(arr, pos);
            pos += 8;
            return ret;
        }

        public static ulong ReadULong(Stream s)
        {
            byte[] buf = new byte[8];
            s.Read(buf, 0, 8);
            return BitConverter.ToUInt64(buf, 0);
        }

        public static long ReadLong(byte[] arr, ref int pos)
        {
            long ret = BitConverter.ToInt64(arr, pos);
            pos += 8;
            return ret;
        }


        public static long ReadLong(Stream s)
        {
            byte[] buf = new byte[8];
            s.Read(buf, 0, 8);
            return BitConverter.ToInt64(buf, 0);
        }

        public static float ReadFloat(byte[] arr, ref int pos)
        {
            float ret = BitConverter.ToSingle(arr, pos);
            pos += 4;
            return ret;
        }


        /// <summary>
        /// Writes a flex UTF-8 byte count and then the bytes; null is written as flex -1, which is
        /// five bytes. Example: "é" is two UTF-8 bytes, so the output is 2 followed by those two
        /// bytes.
        /// </summary>
        public static void WriteString(string p, Stream ms)
        {
            if (p == null)
            {
                BinaryHelper.WriteFlexInt(-1, ms);
            }
            else
            {
                byte[] buf = __utf8.GetBytes(p);
                BinaryHelper.WriteFlexInt(buf.Length, ms);
                ms.Write(buf, 0, buf.Length);
            }
        }

        /// <summary>
        /// One byte, 1 or 0; the optional writers below also use it as their presence marker.
        /// </summary>
        public static void WriteBoolean(bool p, Stream ms)
        {
            ms.WriteByte(p ? (byte)1 : (byte)0);
        }

        /// <summary>
        /// BitConverter.GetBytes yields four bytes in machine order. The ulong, long, float and
        /// double writers follow the same pattern with 8, 8, 4 and 8 bytes.
        /// </summary>
        public static void WriteInteger(int p, Stream ms)
        {
            byte[] buf = BitConverter.GetBytes(p);
            ms.Write(buf, 0, buf.Length);
        }

        public static void WriteULong(ulong p, Stream ms)
        {
            byte[] buf = BitConverter.GetBytes(p);
            ms.Write(buf, 0, buf.Length);
        }

        public static void WriteLong(long p, Stream ms)
        {
            byte[] buf = BitConverter.GetBytes(p);
            ms.Write(buf, 0, buf.Length);
        }

        public static void WriteFloat(float p, Stream ms)
        {
            byte[] buf = BitConverter.GetBytes(p);
            ms.Write(buf, 0, buf.Length);
        }

        public static void WriteDouble(double p, Stream ms)
        {
            byte[] buf = BitConverter.GetBytes(p);
            ms.Write(buf, 0, buf.Length);
        }

        /// <summary>
        /// Guid.ToByteArray yields 16 bytes, which ReadGuid copies back out.
        /// </summary>
        public static void WriteGuid(Guid guid, Stream ms)
        {
            byte[] buf = guid.ToByteArray();
            ms.Write(buf, 0, 16);
        }

        /// <summary>
        /// The bytes are copied into a fresh 16-byte array because this Guid constructor takes an
        /// array holding exactly those bytes.
        /// </summary>
        public static Guid ReadGuid(byte[] r, ref int pos)
        {
            byte[] guidbuf = new byte[16];
            Array.Copy(r, pos, guidbuf, 0, 16);
            pos += 16;
            return new Guid(guidbuf);
        }

        /// <summary>
        /// Both branches produce the same bytes WriteString would, which is why ReadOptionalString
        /// can simply call ReadString.
        /// </summary>
        public static void WriteOptionalString(string p, Stream ms)
        {
            if (p == null)
            {
                BinaryHelper.WriteFlexInt(-1, ms);
            }
            else
            {
                BinaryHelper.WriteString(p, ms);
            }
        }

        /// <summary>
        /// A single byte carries all three states: 1 for true, 0 for false, 2 for null, with no
        /// separate presence marker.
        /// </summary>
        public static void WriteOptionalBoolean(bool? p, Stream ms)
        {
            if (p != null)
            {
                ms.WriteByte(p.Value ? (byte)1 : (byte)0);
            }
            else
            {
                ms.WriteByte(2);
            }
        }

        /// <summary>
        /// Writes a presence byte (1 or 0) and then, only when a value is present, the four-byte
        /// value. The float, double, long, Guid and char writers follow the same pattern, and each
        /// ReadOptional method tests that byte before reading the value.
        /// </summary>
        public static void WriteOptionalInteger(int? nullable, Stream ms)
        {
            if (nullable.HasValue)
            {
                WriteBoolean(true, ms);
                WriteInteger(nullable.Value, ms);
            }
            else
            {
                WriteBoolean(false, ms);
            }
        }

        public static void WriteOptionalFloat(float? nullable, Stream ms)
        {
            if (nullable.HasValue)
            {
                WriteBoolean(true, ms);
                WriteFloat(nullable.Value, ms);
            }
            else
            {
                WriteBoolean(false, ms);
            }
        }

        public static void WriteOptionalDouble(double? nullable, Stream ms)
        {
            if (nullable.HasValue)
            {
                WriteBoolean(true, ms);
                WriteDouble(nullable.Value, ms);
            }
            else
            {
                WriteBoolean(false, ms);
            }
        }

        public static void WriteOptionalLong(long? nullable, Stream ms)
        {
            if (nullable.HasValue)
            {
                WriteBoolean(true, ms);
                WriteLong(nullable.Value, ms);
            }
            else
            {
                WriteBoolean(false, ms);
            }
        }

        public static void WriteOptionalGuid(Guid? guid, Stream ms)
        {
            if (guid != null)
            {
                WriteBoolean(true, ms);
                WriteGuid(guid.Value, ms);
            }
            else
            {
                WriteBoolean(false, ms);
            }
        }

        public static Guid? ReadOptionalGuid(byte[] r, ref int pos)
        {
            if (!ReadBoolean(r, ref pos))
            {
                return null;
            }
            return ReadGuid(r, ref pos);
        }

        public static long? ReadOptionalLong(byte[] arr, ref int pos)
        {
            if (ReadBoolean(arr, ref pos))
            {
                return ReadLong(arr, ref pos);
            }
            return null;
        }

        public static int? ReadOptionalInteger(byte[] arr, ref int pos)
        {
            if (ReadBoolean(arr, ref pos))
            {
                return ReadInteger(arr, ref pos);
            }
            return null;
        }

        /// <summary>
        /// Inverse of WriteOptionalBoolean; any byte other than 0 or 1, not only 2, reads as null.
        /// </summary>
        public static bool? ReadOptionalBoolean(byte[] arr, ref int pos)
        {
            switch (arr[pos++])
            {
                case 0:
                    return false;
                case 1:
                    return true;
                default:
                    return null;
            }
        }

        public static string ReadOptionalString(byte[] arr, ref int pos)
        {
            return ReadString(arr, ref pos);
        }

        public static double? ReadOptionalDouble(byte[] arr, ref int pos)
        {
            if (ReadBoolean(arr, ref pos))
            {
                return ReadDouble(arr, ref pos);
            }
            return null;
        }

        public static float? ReadOptionalFloat(byte[] arr, ref int pos)
        {
            if (ReadBoolean(arr, ref pos))
            {
                return ReadFloat(arr, ref pos);
            }
            return null;
        }

        /// <summary>
        /// A char is stored as a full four-byte int; ReadChar narrows it back with a cast.
        /// </summary>
        public static void WriteChar(Char c, Stream ms)
        {
            WriteInteger((int)c, ms);
        }

        public static Char ReadChar(byte[] arr, ref int pos)
        {
            return (Char)ReadInteger(arr, ref pos);
        }

        public static Char? ReadOptionalChar(byte[] arr, ref int pos)
        {
            if (ReadBoolean(arr, ref pos))
            {
                return ReadChar(arr, ref pos);
            }
            return null;
        }

        public static void WriteOptionalChar(Char? nullable, Stream ms)
        {
            if (nullable.HasValue)
            {
                WriteBoolean(true, ms);
                WriteChar(nullable.Value, ms);
            }
            else
            {
                WriteBoolean(false, ms);
            }
        }

        /// <summary>
        /// Unlike strings, the length prefix here is a fixed four-byte int, with -1 for null, so it
        /// must be read back with ReadByteArray.
        /// </summary>
        public static void WriteByteArray(byte[] p, Stream ms)
        {
            if (p == null)
            {
                WriteInteger(-1, ms);
            }
            else
            {
                WriteInteger(p.Length, ms);
                ms.Write(p, 0, p.Length);
            }
        }

        /// <summary>
        /// A negative length gives null and zero gives a new empty array. Otherwise len bytes are
        /// copied out, so the result does not share storage with r.
        /// </summary>
        public static byte[] ReadByteArray(byte[] r, ref int pos)
        {
            int len = ReadInteger(r, ref pos);
            if (len < 0)
                return null;
            byte[] ret = new byte[len];
            Array.Copy(r, pos, ret, 0, len);
            pos += len;

            return ret;
        }


        /// <summary>
        /// DateTime.ToBinary and FromBinary carry the Kind along with the ticks in one long.
        /// </summary>
        public static DateTime ReadDateTime(byte[] arr, ref int pos)
        {
            return DateTime.FromBinary(ReadLong(arr, ref pos));
        }


        public static void WriteDateTime(DateTime dt, Stream s)
        {
            WriteLong(dt.ToBinary(), s);
        }

        /// <summary>
        /// Uses the layout of an optional long: a presence byte, then the ToBinary value.
        /// </summary>
        public static DateTime? ReadOptionalDateTime(byte[] arr, ref int pos)
        {
            long? l = ReadOptionalLong(arr, ref pos);
            if (!l.HasValue)
                return null;
            return DateTime.FromBinary(l.Value);
        }

        public static void WriteOptionalDateTime(DateTime? dt, Stream s)
        {
            WriteOptionalLong(dt == null ? null : (long?)dt.Value.ToBinary(), s);
        }

        

        public static byte ReadByte(byte[] arr, ref int pos)
        {
            return arr[pos++];
        }

        public static void WriteByte(byte b, Stream s)
        {
            s.WriteByte(b);
        }

        /// <summary>
        /// Writes the WriteByteArray layout (a four-byte length, then the first Length bytes of
        /// Data), so ReadByteBuffer can read it back with ReadByteArray.
        /// </summary>
        public static void WriteByteBuffer(Base.ByteBuffer b, Stream s)
        {
            WriteInteger(b.Length, s);
            s.Write(b.Data, 0, b.Length);
        }

        /// <summary>
        /// Reads the bytes with ReadByteArray and passes the new array to Base.ByteBuffer.Get.
        /// </summary>
        public static Base.ByteBuffer ReadByteBuffer(byte[] r, ref int pos)
        {
            return Base.ByteBuffer.Get(ReadByteArray(r, ref pos));
        }

        // Lists: the count (-1 for null), then each item; read back as arrays.
        private delegate T ItemReader<T>(byte[] r, ref int pos);

        /// <summary>
        /// The count is a fixed four-byte int, and each element follows in order through the given
        /// writer. A null list writes only -1; the loop's null test keeps it from touching l.
        /// </summary>
        private static void WriteList<T>(IList<T> l, Stream s, Action<T, Stream> write)
        {
            WriteInteger(l == null ? -1 : l.Count, s);
            for (int i = 0; l != null && i < l.Count; i++)
                write(l[i], s);
        }

        /// <summary>
        /// ItemReader is needed instead of Func because Func delegates cannot take ref parameters,
        /// and every item reader must advance the shared pos. A count of -1 gives null; otherwise
        /// the items come back as an array, whatever IList type was written.
        /// </summary>
        private static T[] ReadList<T>(byte[] r, ref int pos, ItemReader<T> read)
        {
            int n = ReadInteger(r, ref pos);
            if (n < 0)
                return null;
            var ret = new T[n];
            for (int i = 0; i < n; i++)
                ret[i] = read(r, ref pos);
            return ret;
        }

        /// <summary>
        /// Method group conversion binds each matching Write overload to Action&lt;T, Stream&gt;.
        /// Strings are written with WriteString, so a null element round-trips as null through
        /// ReadStringList.
        /// </summary>
        public static void WriteLongList(IList<long> l, Stream s) { WriteList(l, s, WriteLong); }
        public static void WriteDoubleList(IList<double> l, Stream s) { WriteList(l, s, WriteDouble); }
        public static void WriteDateTimeList(IList<DateTime> l, Stream s) { WriteList(l, s, WriteDateTime); }
        public static void WriteBooleanList(IList<bool> l, Stream s) { WriteList(l, s, WriteBoolean); }
        public static void WriteStringList(IList<string> l, Stream s) { WriteList(l, s, WriteString); }
        public static long[] ReadLongList(byte[] r, ref int pos) { return ReadList<long>(r, ref pos, ReadLong); }
        public static double[] ReadDoubleList(byte[] r, ref int pos) { return ReadList<double>(r, ref pos, ReadDouble); }
        public static DateTime[] ReadDateTimeList(byte[] r, ref int pos) { return ReadList<DateTime>(r, ref pos, ReadDateTime); }
        public static bool[] ReadBooleanList(byte[] r, ref int pos) { return ReadList<bool>(r, ref pos, ReadBoolean); }
        public static string[] ReadStringList(byte[] r, ref int pos) { return ReadList<string>(r, ref pos, ReadString); }
    }
}
