/*
 * Assembles program text in two stages. Run first groups lines into blocks: a scope, code or
 * function head collects the lines that follow it, up to an unquoted end. It then makes three
 * passes over the blocks. Pass one creates every scope, code and type item; pass two fills scope
 * slots and creates method and function items; pass three emits code bodies and directory entries,
 * so each lookup by name finds an item made in an earlier pass. Names live in one table shared by
 * all item kinds, and every error is a FormatException carrying _line, which each step sets before
 * it works.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Text;
using Zendazo.Runtime;

namespace Zendazo.Tools
{
    // Turns a program text into a BrooxWriter image. One statement a line, '#' starts a comment:
    //   scope NAME                 then lines  SLOT [INITCODE] [nodeps]  and  end
    //   code NAME                  then lines  LABEL:  or  OPCODE OPERANDS...  and  end
    //   function NAME SCOPE CODE [const]   then lines  PARAM [DEFAULTCODE]  and  end
    //   type NAME TYPENAME [token]         (TYPENAME as Type.GetType takes it, e.g. "Zendazo.Lib.JsonLibrary, RalveVan")
    //   method NAME TYPE METHOD [PARAMTYPE...] [token]   (TYPE, PARAMTYPE: type names; METHOD .ctor for a constructor)
    //   entry NS KEY ITEM          (NS, KEY: word or "text"; ITEM: an item name or a "string")
    // Where an item name is expected, - stands for none (pointer 0).
    // Operands (Opcode layouts in BrooxWriter.CodeItem): rN register; a number; SCOPE.SLOT for a slot index; "text";
    // an item name; a label; hex digits for LIT_CUSTOMVAL bytes.
    public class BrooxAssembler
    {
        /// <summary>
        /// One token of a line. Quoted marks text that came from a "..." string, so "end" or "-" in
        /// quotes is plain text and not the keyword or the null item.
        /// </summary>
        class Tok
        {
            public string Text;
            public bool Quoted;
            public override string ToString() { return Text; }
        }

        /// <summary>
        /// A statement. Line is where its head stands, and Body holds each following line's tokens
        /// with that line's number, up to the matching end; single-line statements leave Body
        /// empty.
        /// </summary>
        class Block
        {
            public int Line;
            public List<Tok> Head;
            public readonly List<Tuple<int, List<Tok>>> Body = new List<Tuple<int, List<Tok>>>();
        }

        /// <summary>
        /// Collects every item; Run returns it so the caller can lay out and serialize the image.
        /// </summary>
        readonly BrooxWriter _w = new BrooxWriter();
        /// <summary>
        /// Names from scope, code, type, method and function heads, in one table for all kinds.
        /// </summary>
        readonly Dictionary<string, BrooxWriter.Item> _items = new Dictionary<string, BrooxWriter.Item>();
        /// <summary>
        /// Type statement names mapped to the loaded Type, so method statements can name declaring
        /// and parameter types.
        /// </summary>
        readonly Dictionary<string, Type> _types = new Dictionary<string, Type>();
        /// <summary>
        /// The line the current step works on; _Error puts it into every message.
        /// </summary>
        int _line;

        public static byte[] Assemble(string text)
        {
            // The writer's ToArray repeats layout until offsets settle, so the returned bytes have
            // every pointer resolved.
            return new BrooxAssembler().Run(text).ToArray();
        }

        public BrooxWriter Run(string text)
        {
            var blocks = new List<Block>();
            Block open = null;
            // Splitting on '\n' alone leaves a '\r' at the end of CRLF lines; the tokenizer skips
            // it as whitespace when it falls outside a string.
            var lines = text.Split('\n');
            for (int i = 0; i < lines.Length; i++)
            {
                _line = i + 1;
                var toks = _Tokenize(lines[i]);
                if (toks.Count == 0)
                    continue;
                // Inside a block every line is body text, so blocks do not nest: a scope line
                // there becomes a body line of the open block.
                if (open != null)
                {
                    if (toks[0].Text == "end" && !toks[0].Quoted)
                        open = null;
                    else
                        open.Body.Add(Tuple.Create(_line, toks));
                    continue;
                }
                var b = new Block { Line = _line, Head = toks };
                blocks.Add(b);
                // Only these three statements own a body; type, method and entry stand on one
                // line.
                if (toks[0].Text == "scope" || toks[0].Text == "code" || toks[0].Text == "function")
                    open = b;
            }
            if (open != null)
                throw _Error("missing end of the block started on line " + open.Line);

            // Items first (anything may refer to anything), then what fills them.
            foreach (var b in blocks)
            {
                // Errors in this pass point at the block's head line.
                _line = b.Line;
                switch (b.Head[0].Text)
                {
                    case "scope": _Declare(b, _w.Scope()); break;
                    case "code": _Declare(b, _w.Code()); break;
                    case "type":
                        // With throwOnError true, Type.GetType throws its own exception when the
                        // name does not resolve, and that exception has no line prefix.
                        var t = Type.GetType(_Arg(b.Head, 2).Text, true);
                        _types[b.Head[1].Text] = t;
                        _Declare(b, _w.TypeRef(t, _Flag(b.Head, 3, "token")));
                        break;
                }
            }
            foreach (var b in blocks)
            {
                _line = b.Line;
                switch (b.Head[0].Text)
                {
                    case "scope":
                        var scope = (BrooxWriter.ScopeItem)_items[b.Head[1].Text];
                        foreach (var l in b.Body)
                        {
                            _line = l.Item1;
                            // The second token is the slot's init code unless it is the nodeps
                            // flag, and nodeps counts only as the last token: "x" gives no init,
                            // "x nodeps" gives nodeps with no init, and "x init nodeps" gives
                            // both.
                            var init = l.Item2.Count > 1 && l.Item2[1].Text != "nodeps" ? _Item<BrooxWriter.CodeItem>(l.Item2[1]) : null;
                            // Slots are added before any code is emitted because SCOPE.SLOT
                            // operands resolve to an index in the sorted slot list, which shifts
                            // while slots are still being added.
                            scope.Add(l.Item2[0].Text, init, l.Item2.Last().Text == "nodeps");
                        }
                        break;
                    case "method":
                        // Method statements wait for this pass because _Method looks up types that
                        // pass one registered; the token flag must be the last token.
                        _Declare(b, _w.MethodRef(_Method(b.Head), b.Head.Last().Text == "token"));
                        break;
                    case "function":
                        // A function's scope and code must be items from pass one; - for either
                        // gives null, written as pointer 0.
                        var f = _w.Function(b.Head[1].Text, _Item<BrooxWriter.ScopeItem>(_Arg(b.Head, 2)), _Item<BrooxWriter.CodeItem>(_Arg(b.Head, 3)), _Flag(b.Head, 4, "const"));
                        foreach (var l in b.Body)
                        {
                            _line = l.Item1;
                            // A parameter line is NAME or NAME DEFAULTCODE; without a default, the
                            // argument is required.
                            f.Param(l.Item2[0].Text, l.Item2.Count > 1 ? _Item<BrooxWriter.CodeItem>(l.Item2[1]) : null);
                        }
                        _Declare(b, f);
                        break;
                    // These statements are handled in the other passes. Any other head word is
                    // rejected here, after pass one has already run.
                    case "code": case "type": case "entry": break;
                    default: throw _Error("unknown statement " + b.Head[0].Text);
                }
            }
            foreach (var b in blocks)
            {
                _line = b.Line;
                // Code comes last so its operands can name functions and methods made in pass two
                // and can use slot indexes of fully filled scopes.
                if (b.Head[0].Text == "code")
                    _Code((BrooxWriter.CodeItem)_items[b.Head[1].Text], b);
                else if (b.Head[0].Text == "entry")
                    _w.Entry(_Arg(b.Head, 1).Text, _Arg(b.Head, 2).Text, _Arg(b.Head, 3).Quoted ? _w.String(b.Head[3].Text) : _Item<BrooxWriter.Item>(b.Head[3]));
            }
            return _w;
        }

        /// <summary>
        /// The table is shared by every item kind, so a code item and a scope with the same name
        /// are rejected as well.
        /// </summary>
        void _Declare(Block b, BrooxWriter.Item item)
        {
            var name = _Arg(b.Head, 1).Text;
            if (_items.ContainsKey(name))
                throw _Error("item " + name + " declared twice");
            _items[name] = item;
        }

        /// <summary>
        /// Resolves a method statement. TYPE and each PARAMTYPE must be names from type statements,
        /// and the tokens after METHOD up to an unquoted token are the parameter types: "method m T
        /// Parse S token" looks for T.Parse(S). GetMethod and GetConstructor with a Type array find
        /// public members only, so no match ends in the "no method" error.
        /// </summary>
        MethodBase _Method(List<Tok> head)
        {
            Type t;
            if (!_types.TryGetValue(_Arg(head, 2).Text, out t))
                throw _Error("unknown type " + head[2]);
            var name = _Arg(head, 3).Text;
            var ps = new List<Type>();
            foreach (var p in head.Skip(4).TakeWhile(x => x.Quoted || x.Text != "token"))
            {
                Type pt;
                if (!_types.TryGetValue(p.Text, out pt))
                    throw _Error("unknown type " + p);
                ps.Add(pt);
            }
            // .ctor selects a constructor with the given parameter types; any other name selects a
            // method.
            MethodBase m = name == ".ctor" ? (MethodBase)t.GetConstructor(ps.ToArray()) : t.GetMethod(name, ps.ToArray());
            if (m == null)
                throw _Error(string.Format("no method {0}({1}) in {2}", name, string.Join(", ", ps), t));
            return m;
        }

        /// <summary>
        /// Emits one code block. Each body line is either a label mark or one instruction whose
        /// operands are parsed by the opcode's layout.
        /// </summary>
        void _Code(BrooxWriter.CodeItem code, Block b)
        {
            var labels = new Dictionary<string, BrooxWriter.Label>();
            // Labels are created on first mention, whether by a branch or by the mark, so a branch
            // may name a label that is defined further down.
            Func<string, BrooxWriter.Label> label = n =>
            {
                BrooxWriter.Label l;
                if (!labels.TryGetValue(n, out l))
                    l = labels[n] = code.NewLabel();
                return l;
            };
            foreach (var l in b.Body)
            {
                _line = l.Item1;
                var toks = l.Item2;
                // A label line is a single unquoted token ending in ':'; "loop:" marks label loop.
                if (toks.Count == 1 && toks[0].Text.EndsWith(":") && !toks[0].Quoted)
                {
                    code.Mark(label(toks[0].Text.TrimEnd(':')));
                    continue;
                }
                Opcode op;
                // TAG_MASK is a mask value of the enum, not an instruction, so it is refused here.
                if (!Enum.TryParse(toks[0].Text, out op) || op == Opcode.TAG_MASK)
                    throw _Error("unknown opcode " + toks[0]);
                // An opcode that Enum.TryParse accepts but the layout table lacks makes Layout
                // throw ArgumentException, which has no line prefix.
                var layout = BrooxWriter.CodeItem.Layout(op);
                // This check is repeated from Op so that the message carries the line number.
                if (toks.Count - 1 != layout.Length)
                    throw _Error(string.Format("{0} takes {1} operands", op, layout.Length));
                var operands = new object[layout.Length];
                for (int i = 0; i < layout.Length; i++)
                    operands[i] = _Operand(layout[i], toks[i + 1], label);
                code.Op(op, operands);
            }
        }

        /// <summary>
        /// Converts one token by its layout letter into the value type CodeItem.Op expects for that
        /// letter.
        /// </summary>
        object _Operand(char kind, Tok t, Func<string, BrooxWriter.Label> label)
        {
            int n;
            switch (kind)
            {
                case 'r':
                    // A register token is r followed by a number: "r3" gives 3.
                    if (t.Quoted || !t.Text.StartsWith("r") || !int.TryParse(t.Text.Substring(1), out n))
                        throw _Error("register expected: " + t);
                    return n;
                case 'n':
                    // Invariant culture keeps the accepted numbers the same on every machine; a
                    // leading sign is allowed.
                    if (int.TryParse(t.Text, NumberStyles.Integer, CultureInfo.InvariantCulture, out n))
                        return n;
                    var dot = t.Text.IndexOf('.');
                    // SCOPE.SLOT gives the slot's index in name order: for scope g with slots b
                    // and a, g.a gives 0 and g.b gives 1. The dot may not come first, so ".x"
                    // falls through to the error.
                    if (dot > 0)
                        return _Item<BrooxWriter.ScopeItem>(new Tok { Text = t.Text.Substring(0, dot) }).Slot(t.Text.Substring(dot + 1));
                    throw _Error("number or SCOPE.SLOT expected: " + t);
                case 's':
                    if (!t.Quoted)
                        throw _Error("\"string\" expected: " + t);
                    return t.Text;
                case 'p':
                    return _Item<BrooxWriter.Item>(t);
                case 'l':
                    return label(t.Text);
                case 'f':
                    // A malformed double makes double.Parse throw its own FormatException, which
                    // has no line prefix.
                    return double.Parse(t.Text, CultureInfo.InvariantCulture);
                default:
                    // Only b reaches here from the layout table; it reads pairs of hex digits, so
                    // "0aff" gives the bytes 0A and FF.
                    var bytes = new byte[t.Text.Length / 2];
                    for (int i = 0; i < bytes.Length; i++)
                        bytes[i] = byte.Parse(t.Text.Substring(2 * i, 2), NumberStyles.HexNumber);
                    return bytes;
            }
        }

        /// <summary>
        /// Looks up an item of the wanted kind. An unquoted - yields null, and quoted text never
        /// names an item. The message names the kind as the type name without Item, in lowercase:
        /// ScopeItem gives "no scope named x".
        /// </summary>
        T _Item<T>(Tok t) where T : BrooxWriter.Item
        {
            BrooxWriter.Item item;
            if (t.Text == "-" && !t.Quoted)
                return null;
            if (t.Quoted || !_items.TryGetValue(t.Text, out item) || !(item is T))
                throw _Error(string.Format("no {0} named {1}", typeof(T).Name.Replace("Item", "").ToLowerInvariant(), t));
            return (T)item;
        }

        /// <summary>
        /// Missing operands become a line-numbered error instead of an index exception; a type
        /// statement with only a name reports "type needs more operands".
        /// </summary>
        Tok _Arg(List<Tok> toks, int i)
        {
            if (i >= toks.Count)
                throw _Error(toks[0] + " needs more operands");
            return toks[i];
        }

        /// <summary>
        /// An absent, quoted or different token just means the flag is off; it is never an error.
        /// </summary>
        static bool _Flag(List<Tok> toks, int i, string flag)
        {
            return toks.Count > i && toks[i].Text == flag && !toks[i].Quoted;
        }

        /// <summary>
        /// Returns the exception rather than throwing it, so callers write throw _Error(...); the
        /// message uses whatever _line the caller set last.
        /// </summary>
        Exception _Error(string message)
        {
            return new FormatException(string.Format("line {0}: {1}", _line, message));
        }

        /// <summary>
        /// Splits a line into bare words and quoted strings; whitespace separates tokens.
        /// </summary>
        List<Tok> _Tokenize(string line)
        {
            var toks = new List<Tok>();
            int i = 0;
            while (i < line.Length)
            {
                char c = line[i];
                if (char.IsWhiteSpace(c))
                {
                    i++;
                }
                else if (c == '#')
                {
                    // A '#' outside a string ends the line's tokens.
                    break;
                }
                else if (c == '"')
                {
                    var sb = new StringBuilder();
                    for (i++; ; i++)
                    {
                        if (i >= line.Length)
                            throw _Error("unterminated string");
                        c = line[i];
                        if (c == '"')
                            break;
                        // A backslash takes the next character: \n and \t become newline and tab,
                        // and anything else stands for itself, so \" gives a quote and \\ a
                        // backslash.
                        if (c == '\\' && i + 1 < line.Length)
                        {
                            c = line[++i];
                            c = c == 'n' ? '\n' : c == 't' ? '\t' : c;
                        }
                        sb.Append(c);
                    }
                    // Steps past the closing quote; text directly after it starts a new token.
                    i++;
                    toks.Add(new Tok { Text = sb.ToString(), Quoted = true });
                }
                else
                {
                    int start = i;
                    // A bare word also stops at '#', so "a#b" yields only a.
                    while (i < line.Length && !char.IsWhiteSpace(line[i]) && line[i] != '#')
                        i++;
                    toks.Add(new Tok { Text = line.Substring(start, i - start) });
                }
            }
            return toks;
        }
    }
}
