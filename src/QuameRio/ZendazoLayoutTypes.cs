/*
 * Converts layout values between comma-separated text, a compact byte encoding and runtime
 * objects. Each ICustomValue class is tied by its attribute to one target type. TryParse splits
 * and checks the text and writes the fields through BinaryHelper. Instantiate reads the same
 * fields in the same order to build the object, and PrettyPrint reads them back into text.
 * NullPoint and NullSize hold optional components and also build points and sizes from script
 * tuples whose elements must be boxed doubles.
 */
using Zendazo.Runtime;
using System;
using System.Collections.Generic;
using System.IO;
using Zendazo;
using System.Drawing;

namespace QuameRio
{
    [ZendazoCustomValue(typeof(NullSize))]
    public class NullSizeCustomValue : ICustomValue
    {
        public bool TryParse(string text, out byte[] bs)
        {
            // bs stays null on every false return; it is set only after both parts parse.
            bs = null;

            // Exactly two comma-separated parts are required: "10,20" passes, while "10" or
            // "1,2,3" returns false.
            var values = text.Split(',');
            if (values.Length != 2) {
                return false;
            }

            // Trimming lets spaces around the comma through, so " 5 , _ " reads as 5 and absent.
            string sw = values[0].Trim();
            string sh = values[1].Trim();

            int? w;
            int? h;
            int i;
            // Each part may be _ for absent, the word auto or fill for LayoutSize.Auto or
            // LayoutSize.Fill, or an integer; for example, "fill,20" gives Fill and 20.
            if (sw == "_") {
                w = null;
            } else if (sw == "auto") {
                w = LayoutSize.Auto;
            } else if (sw == "fill") {
                w = LayoutSize.Fill;
            } else if (Utils.TryParseInt(sw, out i)) {
                w = i;
            } else {
                return false;
            }

            if (sh == "_") {
                h = null;
            } else if (sh == "auto") {
                h = LayoutSize.Auto;
            } else if (sh == "fill") {
                h = LayoutSize.Fill;
            } else if (Utils.TryParseInt(sh, out i)) {
                h = i;
            } else {
                return false;
            }

            var ms = new MemoryStream();

            // Optional integers keep absence in the bytes, so Instantiate can rebuild null
            // components.
            BinaryHelper.WriteOptionalInteger(w, ms);
            BinaryHelper.WriteOptionalInteger(h, ms);

            // The stream holds just the two encoded values, which become the stored bytes.
            bs = ms.ToArray();
            return true;
        }

        public object Instantiate(byte[] bs, int off, int count)
        {
            // Each read advances off, so the height is read from just after the width; count is
            // not consulted.
            int? w = BinaryHelper.ReadOptionalInteger(bs, ref off);
            int? h = BinaryHelper.ReadOptionalInteger(bs, ref off);
            // The int? values widen to the double? fields of NullSize.
            return new NullSize(w, h);
        }

        public string PrettyPrint(byte[] bs, int off, int count)
        {
            int? w = BinaryHelper.ReadOptionalInteger(bs, ref off);
            int? h = BinaryHelper.ReadOptionalInteger(bs, ref off);
            // Absent components print as _, matching what TryParse accepts; Auto and Fill print as
            // their numbers, not as the words.
            return string.Format("{0},{1}", w.HasValue ? w.ToString() : "_", h.HasValue ? h.ToString() : "_");
        }
    }

    [ZendazoCustomValue(typeof(Size))]
    public class SizeCustomValue : ICustomValue
    {
        public bool TryParse(string text, out byte[] bs)
        {
            bs = null;

            // Both parts must be integers; there is no _ or keyword form, since Size always has
            // both values.
            var values = text.Split(',');
            if (values.Length != 2) {
                return false;
            }

            string sw = values[0].Trim();
            string sh = values[1].Trim();

            int w;
            int h;
            int i;
            if (Utils.TryParseInt(sw, out i)) {
                w = i;
            } else {
                return false;
            }

            if (Utils.TryParseInt(sh, out i)) {
                h = i;
            } else {
                return false;
            }

            var ms = new MemoryStream();

            // Width then height; Instantiate and PrettyPrint read them in this order.
            BinaryHelper.WriteInteger(w, ms);
            BinaryHelper.WriteInteger(h, ms);

            bs = ms.ToArray();
            return true;
        }

        public object Instantiate(byte[] bs, int off, int count)
        {
            int w = BinaryHelper.ReadInteger(bs, ref off);
            int h = BinaryHelper.ReadInteger(bs, ref off);
            return new Size(w, h);
        }

        public string PrettyPrint(byte[] bs, int off, int count)
        {
            int w = BinaryHelper.ReadInteger(bs, ref off);
            int h = BinaryHelper.ReadInteger(bs, ref off);
            // Prints as w,h, the same form TryParse accepts.
            return string.Format("{0},{1}", w, h);
        }
    }

    [ZendazoCustomValue(typeof(SizeF))]
    public class SizeFCustomValue : ICustomValue
    {
        public bool TryParse(string text, out byte[] bs)
        {
            bs = null;

            var values = text.Split(',');
            if (values.Length != 2) {
                return false;
            }

            string sw = values[0].Trim();
            string sh = values[1].Trim();

            float w;
            float h;
            double d;
            // Parts parse as double and narrow to float, so a value such as 0.1 is stored only to
            // float precision.
            if (Utils.TryParseDouble(sw, out d)) {
                w = (float)d;
            } else {
                return false;
            }

            if (Utils.TryParseDouble(sh, out d)) {
                h = (float)d;
            } else {
                return false;
            }

            var ms = new MemoryStream();

            // Width then height, read back in the same order by Instantiate and PrettyPrint.
            BinaryHelper.WriteFloat(w, ms);
            BinaryHelper.WriteFloat(h, ms);

            bs = ms.ToArray();
            return true;
        }

        public object Instantiate(byte[] bs, int off, int count)
        {
            float w = BinaryHelper.ReadFloat(bs, ref off);
            float h = BinaryHelper.ReadFloat(bs, ref off);
            return new SizeF(w, h);
        }

        public string PrettyPrint(byte[] bs, int off, int count)
        {
            float w = BinaryHelper.ReadFloat(bs, ref off);
            float h = BinaryHelper.ReadFloat(bs, ref off);
            // Uses default float formatting with the current culture.
            return string.Format("{0},{1}", w, h);
        }
    }

    [ZendazoCustomValue(typeof(Padding))]
    public class PaddingCustomValue : ICustomValue
    {
        public bool TryParse(string text, out byte[] bs)
        {
            bs = null;

            // Needs exactly four parts in left, top, right, bottom order: "4, 8, 4, 8" gives left
            // 4, top 8, right 4, bottom 8.
            var values = text.Split(',');
            if (values.Length != 4) {
                return false;
            }

            string leftstr = values[0].Trim();
            string topstr = values[1].Trim();
            string rightstr = values[2].Trim();
            string bottomstr = values[3].Trim();

            int left, top, right, bottom;
            int i;
            if (Utils.TryParseInt(leftstr, out i)) {
                left = i;
            } else {
                return false;
            }

            if (Utils.TryParseInt(topstr, out i)) {
                top = i;
            } else {
                return false;
            }

            if (Utils.TryParseInt(rightstr, out i)) {
                right = i;
            } else {
                return false;
            }

            if (Utils.TryParseInt(bottomstr, out i)) {
                bottom = i;
            } else {
                return false;
            }

            // Fields are written in the same order Instantiate passes them to the Padding
            // constructor.
            var ms = new MemoryStream();
            BinaryHelper.WriteInteger(left, ms);
            BinaryHelper.WriteInteger(top, ms);
            BinaryHelper.WriteInteger(right, ms);
            BinaryHelper.WriteInteger(bottom, ms);

            bs = ms.ToArray();
            return true;
        }

        public object Instantiate(byte[] bs, int off, int count)
        {
            int left = BinaryHelper.ReadInteger(bs, ref off);
            int top = BinaryHelper.ReadInteger(bs, ref off);
            int right = BinaryHelper.ReadInteger(bs, ref off);
            int bottom = BinaryHelper.ReadInteger(bs, ref off);
            return new Padding(left, top, right, bottom);
        }

        public string PrettyPrint(byte[] bs, int off, int count)
        {
            int left = BinaryHelper.ReadInteger(bs, ref off);
            int top = BinaryHelper.ReadInteger(bs, ref off);
            int right = BinaryHelper.ReadInteger(bs, ref off);
            int bottom = BinaryHelper.ReadInteger(bs, ref off);
            // Prints the four sides in the order TryParse reads them.
            return string.Format("{0},{1},{2},{3}", left, top, right, bottom);
        }
    }

    /// <summary>
    /// Accepts the same four-integer text as PaddingCustomValue and writes the same bytes; there is
    /// no text form for an absent value.
    /// </summary>
    [ZendazoCustomValue(typeof(Padding?))]
    public class Nullable_PaddingCustomValue : ICustomValue
    {
        public bool TryParse(string text, out byte[] bs)
        {
            bs = null;

            var values = text.Split(',');
            if (values.Length != 4) {
                return false;
            }

            string leftstr = values[0].Trim();
            string topstr = values[1].Trim();
            string rightstr = values[2].Trim();
            string bottomstr = values[3].Trim();

            int left, top, right, bottom;
            int i;
            if (Utils.TryParseInt(leftstr, out i)) {
                left = i;
            } else {
                return false;
            }

            if (Utils.TryParseInt(topstr, out i)) {
                top = i;
            } else {
                return false;
            }

            if (Utils.TryParseInt(rightstr, out i)) {
                right = i;
            } else {
                return false;
            }

            if (Utils.TryParseInt(bottomstr, out i)) {
                bottom = i;
            } else {
                return false;
            }

            var ms = new MemoryStream();
            BinaryHelper.WriteInteger(left, ms);
            BinaryHelper.WriteInteger(top, ms);
            BinaryHelper.WriteInteger(right, ms);
            BinaryHelper.WriteInteger(bottom, ms);

            bs = ms.ToArray();
            return true;
        }

        public object Instantiate(byte[] bs, int off, int count)
        {
            int left = BinaryHelper.ReadInteger(bs, ref off);
            int top = BinaryHelper.ReadInteger(bs, ref off);
            int right = BinaryHelper.ReadInteger(bs, ref off);
            int bottom = BinaryHelper.ReadInteger(bs, ref off);
            // Always yields a Padding value, never null.
            return new Padding(left, top, right, bottom);
        }

        public string PrettyPrint(byte[] bs, int off, int count)
        {
            int left = BinaryHelper.ReadInteger(bs, ref off);
            int top = BinaryHelper.ReadInteger(bs, ref off);
            int right = BinaryHelper.ReadInteger(bs, ref off);
            int bottom = BinaryHelper.ReadInteger(bs, ref off);
            return string.Format("{0},{1},{2},{3}", left, top, right, bottom);
        }
    }

    [ZendazoCustomValue(typeof(NullPoint))]
    public class NullPointCustomValue : ICustomValue
    {
        public bool TryParse(string text, out byte[] bs)
        {
            bs = null;

            var values = text.Split(',');
            if (values.Length != 2) {
                return false;
            }

            string sw = values[0].Trim();
            string sh = values[1].Trim();

            int? x;
            int? y;
            int i;
            // Unlike NullSize text, only _ or an integer is accepted here; there are no auto or
            // fill words.
            if (sw == "_") {
                x = null;
            } else if (Utils.TryParseInt(sw, out i)) {
                x = i;
            } else {
                return false;
            }

            if (sh == "_") {
                y = null;
            } else if (Utils.TryParseInt(sh, out i)) {
                y = i;
            } else {
                return false;
            }

            var ms = new MemoryStream();

            // Optional integers keep _ as an absent coordinate in the bytes.
            BinaryHelper.WriteOptionalInteger(x, ms);
            BinaryHelper.WriteOptionalInteger(y, ms);

            bs = ms.ToArray();
            return true;
        }

        public object Instantiate(byte[] bs, int off, int count)
        {
            int? x = BinaryHelper.ReadOptionalInteger(bs, ref off);
            int? y = BinaryHelper.ReadOptionalInteger(bs, ref off);
            // Either coordinate may come back null when _ was parsed.
            return new NullPoint(x, y);
        }

        public string PrettyPrint(byte[] bs, int off, int count)
        {
            int? x = BinaryHelper.ReadOptionalInteger(bs, ref off);
            int? y = BinaryHelper.ReadOptionalInteger(bs, ref off);
            // Absent coordinates print as _, so the text parses back to the same values.
            return string.Format("{0},{1}", x.HasValue ? x.ToString() : "_", y.HasValue ? y.ToString() : "_");
        }
    }

    /// <summary>
    /// Although the target is Point?, every accepted text has two integers, so the encoding always
    /// describes a present point.
    /// </summary>
    [ZendazoCustomValue(typeof(Point?))]
    public class Nullable_Point : ICustomValue
    {
        public bool TryParse(string text, out byte[] bs)
        {
            bs = null;

            var values = text.Split(',');
            if (values.Length != 2) {
                return false;
            }

            string sw = values[0].Trim();
            string sh = values[1].Trim();

            int w;
            int h;
            int i;
            // The first part becomes X and the second Y, despite the width and height names.
            if (Utils.TryParseInt(sw, out i)) {
                w = i;
            } else {
                return false;
            }

            if (Utils.TryParseInt(sh, out i)) {
                h = i;
            } else {
                return false;
            }

            var ms = new MemoryStream();

            BinaryHelper.WriteInteger(w, ms);
            BinaryHelper.WriteInteger(h, ms);

            bs = ms.ToArray();
            return true;
        }

        public object Instantiate(byte[] bs, int off, int count)
        {
            int w = BinaryHelper.ReadInteger(bs, ref off);
            int h = BinaryHelper.ReadInteger(bs, ref off);
            return new Point(w, h);
        }

        public string PrettyPrint(byte[] bs, int off, int count)
        {
            int? x = BinaryHelper.ReadInteger(bs, ref off);
            int? y = BinaryHelper.ReadInteger(bs, ref off);
            return string.Format("{0},{1}", x.HasValue ? x.ToString() : "_", y.HasValue ? y.ToString() : "_");
        }
    }

    /// <summary>
    /// Same float parsing and encoding as SizeFCustomValue, producing a PointF.
    /// </summary>
    [ZendazoCustomValue(typeof(PointF?))]
    public class Nullable_PointF : ICustomValue
    {
        public bool TryParse(string text, out byte[] bs)
        {
            bs = null;

            var values = text.Split(',');
            if (values.Length != 2) {
                return false;
            }

            string sw = values[0].Trim();
            string sh = values[1].Trim();

            float w;
            float h;
            double d;
            if (Utils.TryParseDouble(sw, out d)) {
                w = (float)d;
            } else {
                return false;
            }

            if (Utils.TryParseDouble(sh, out d)) {
                h = (float)d;
            } else {
                return false;
            }

            var ms = new MemoryStream();

            BinaryHelper.WriteFloat(w, ms);
            BinaryHelper.WriteFloat(h, ms);

            bs = ms.ToArray();
            return true;
        }

        public object Instantiate(byte[] bs, int off, int count)
        {
            float w = BinaryHelper.ReadFloat(bs, ref off);
            float h = BinaryHelper.ReadFloat(bs, ref off);
            return new PointF(w, h);
        }

        public string PrettyPrint(byte[] bs, int off, int count)
        {
            float? x = BinaryHelper.ReadFloat(bs, ref off);
            float? y = BinaryHelper.ReadFloat(bs, ref off);
            return string.Format("{0},{1}", x.HasValue ? x.ToString() : "_", y.HasValue ? y.ToString() : "_");
        }
    }

    /// <summary>
    /// A point whose coordinates may each be absent; Null has both absent.
    /// </summary>
    public struct NullPoint
    {
        /// <summary>
        /// Null means the coordinate was not given, as parsed from _ by NullPointCustomValue.
        /// </summary>
        public int? X;
        public int? Y;
        public static readonly Point ZeroPoint = new Point(0, 0);
        public static readonly NullPoint Null = new NullPoint(null, null);

        public NullPoint(int? x, int? y)
        {
            X = x;
            Y = y;
        }

        public static Point ParsePoint(ZendazoTuple s)
        {
            // A missing tuple yields the origin rather than an error.
            if (s == null) {
                return new Point(0, 0);
            }

            try {
                object x = s[0];
                object y = s[1];
                // Each element must be a boxed double: null becomes 0, and other values truncate
                // toward zero, so 2.9 gives 2 and -2.9 gives -2; a boxed int fails the unboxing
                // cast.
                return new Point(
                    x == null ? 0 : (int)(double)x,
                    y == null ? 0 : (int)(double)y
                );
            } catch {
                // Any failure in the conversion is reported with the element types found.
                throw new Exception("invalid tuple passed as point: " +
                    string.Format("conversion from tuple with types of {0} and {1} instead of int and int", s[0].GetType(), s[1].GetType()));
            }
        }

        public override string ToString()
        {
            // Formats as braces with null for absent parts; for example, X 3 with Y absent prints
            // {3,null}.
            var s = "{";
            if (X != null) {
                s += X.Value.ToString();
            } else {
                s += "null";
            }
            s += ",";
            if (Y != null) {
                s += Y.Value.ToString();
            } else {
                s += "null";
            }
            s += "}";
            return s;
        }
    }

    /// <summary>
    /// A size whose width and height may each be absent, stored as doubles.
    /// </summary>
    public struct NullSize
    {
        /// <summary>
        /// Stored as doubles, though the text converter only supplies integers, the auto and fill
        /// values, or absence.
        /// </summary>
        public double? Width;
        public double? Height;
        public static readonly Size ZeroSize = new Size(0, 0);
        /// <summary>
        /// Shared value with both parts absent, returned by ParseNullSize for a null tuple.
        /// </summary>
        public static readonly NullSize Null = new NullSize(null, null);

        public NullSize(double? w, double? h)
        {
            Width = w;
            Height = h;
        }

        public static NullSize ParseNullSize(ZendazoTuple s)
        {
            // Unlike ParsePoint, a missing tuple gives Null, with both parts absent, not zero.
            if (s == null) {
                return Null;
            }

            try {
                var ret = new NullSize();
                object ws = s[0];
                // Null elements leave the component absent; other elements must be boxed doubles
                // and are kept unchanged.
                if (ws != null) {
                    ret.Width = (double)ws;
                }
                object hs = s[1];
                if (hs != null) {
                    ret.Height = (double)hs;
                }

                return ret;
            } catch {
                // Builds the error text from element types, writing null for missing elements.
                var ws = "null";
                var hs = "null";
                object ws2 = s[0];
                if (ws2 != null) {
                    ws = ws2.GetType().ToString();
                }
                ws2 = s[1];
                if (ws2 != null) {
                    hs = ws2.GetType().ToString();
                }
                throw new Exception("invalid tuple passed as nullsize: " +
                    string.Format("conversion from tuple with types of {0} and {1} instead of double? and double?", ws, hs));
            }
        }

        public static SizeF ParseSize(ZendazoTuple s)
        {
            try {
                SizeF n = default(SizeF);
                // Both elements are required: a null element fails the unboxing cast and is
                // reported as null in the exception text; doubles narrow to float.
                n.Width = (float)(double)s[0];

                n.Height = (float)(double)s[1];
                return n;
            } catch {
                var ws = "null";
                var hs = "null";
                object ws2 = s[0];
                if (ws2 != null) {
                    ws = ws2.GetType().ToString();
                }
                ws2 = s[1];
                if (ws2 != null) {
                    hs = ws2.GetType().ToString();
                }
                throw new Exception("invalid tuple passed as size: " +
                    string.Format("conversion from tuple with types of {0} and {1} instead of double and double", ws, hs));
            }
        }

        public override string ToString()
        {
            var s = "{";
            // Same brace format as NullPoint, for example {40,null}.
            if (Width != null) {
                s += Width.Value.ToString();
            } else {
                s += "null";
            }
            s += ",";
            if (Height != null) {
                s += Height.Value.ToString();
            } else {
                s += "null";
            }
            s += "}";
            return s;
        }

        public static bool operator == (NullSize sz1, NullSize sz2)
        {
            // Lifted nullable equality: two absent components match, while an absent and a present
            // one do not.
            return ((sz1.Width == sz2.Width) && (sz1.Height == sz2.Height));
        }

        /// <summary>
        /// Defined through ==, so it follows the same nullable rules.
        /// </summary>
        public static bool operator != (NullSize sz1, NullSize sz2)
        {
            return !(sz1 == sz2);
        }

        public override bool Equals(object obj)
        {
            // Any object that is not a NullSize, including null, is unequal.
            if (!(obj is NullSize))
                return false;

            var n2 = (NullSize)obj;
            return n2.Width == Width && n2.Height == Height;
        }

        public override int GetHashCode()
        {
            // Absent parts count as 0 and fractions truncate, so {1.2,3.7} hashes to 1 ^ 3 = 2;
            // {null,null} and {0,0} share hash 0 while Equals tells them apart.
            return ((int)Width.GetValueOrDefault()) ^ ((int)Height.GetValueOrDefault());
        }
    }
}
