/*
 * Builds an image from items made through factory methods. Each call appends to one list, and that
 * order is the order in which items are written. Strings are shared by value, and module, type and
 * method references by the reflected object together with the by-token choice. Items hold other
 * items and become numbers only when written: Ptr gives the offset recorded by the previous layout
 * pass, or 0 for null or an item not yet placed. ToArray therefore lays the image out repeatedly,
 * using CodeItem.Moved to learn whether any label shifted; items added afterwards are laid out
 * only by a later ToArray call.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Zendazo.Runtime;

namespace Zendazo.Tools
{
    // Writes a .broox image: the header, then every item (strings, scopes, code, functions, module/type/method refs),
    // then the directory. Items point at each other by absolute offset (flexint), so the image is laid out again until
    // every offset (and every branch target) stays where the previous pass put it.
    public class BrooxWriter
    {
        /// <summary>
        /// Base of every item. Kind is the type byte the directory stores beside an entry's
        /// pointer, and Write emits the item's own bytes at the stream's current position, turning
        /// references into offsets through w.Ptr.
        /// </summary>
        public abstract class Item
        {
            internal abstract BrooxObjectType Kind { get; }
            internal abstract void Write(Stream s, BrooxWriter w);
        }

        /// <summary>
        /// A string item; BrooxWriter.String shares one per distinct value, so equal strings are
        /// written once.
        /// </summary>
        public class Str : Item
        {
            public readonly string Value;
            /// <summary>
            /// Kept so FunctionItem.Param can intern parameter names through the function's name
            /// string.
            /// </summary>
            internal readonly BrooxWriter Writer;
            internal Str(BrooxWriter writer, string value) { Writer = writer; Value = value; }
            internal override BrooxObjectType Kind { get { return BrooxObjectType.String; } }
            internal override void Write(Stream s, BrooxWriter w) { BinaryHelper.WriteString(Value, s); }
        }

        public class ScopeItem : Item
        {
            /// <summary>
            /// Each entry holds the slot name, the init code (null for none) and the nodeps flag.
            /// </summary>
            readonly List<Tuple<Str, CodeItem, bool>> _entries = new List<Tuple<Str, CodeItem, bool>>();
            readonly BrooxWriter _writer;
            internal ScopeItem(BrooxWriter writer) { _writer = writer; }
            internal override BrooxObjectType Kind { get { return BrooxObjectType.Scope; } }

            // Entries are kept sorted by ordinal name, as Scope's binary search expects; slot = index in that order.
            public ScopeItem Add(string name, CodeItem init = null, bool nodeps = false)
            {
                _entries.Add(Tuple.Create(_writer.String(name), init, nodeps));
                // Resorting after each add changes earlier indexes: adding b puts it at slot 0,
                // and then adding a moves b to slot 1. Slots are final only once every name is in.
                _entries.Sort((a, b) => string.CompareOrdinal(a.Item1.Value, b.Item1.Value));
                return this;
            }

            /// <summary>
            /// Linear search for the name's current index. An unknown name throws
            /// ArgumentException, which reaches the assembler's caller without a line prefix.
            /// </summary>
            public int Slot(string name)
            {
                int i = _entries.FindIndex(e => e.Item1.Value == name);
                if (i < 0)
                    throw new ArgumentException("no slot named " + name);
                return i;
            }

            internal override void Write(Stream s, BrooxWriter w)
            {
                // Layout: the entry count, then for each entry the name pointer, the init code
                // pointer (0 when there is none) and the nodeps flag.
                BinaryHelper.WriteFlexInt(_entries.Count, s);
                foreach (var e in _entries)
                {
                    BinaryHelper.WriteFlexInt(w.Ptr(e.Item1), s);
                    BinaryHelper.WriteFlexInt(w.Ptr(e.Item2), s);
                    BinaryHelper.WriteBoolean(e.Item3, s);
                }
            }
        }

        // A label in a code item; branches store its offset from the code's first instruction.
        public class Label
        {
            /// <summary>
            /// Stays -1 until the first Write reaches the mark. On the first pass, forward branches
            /// therefore write -1 and every marked label counts as moved, which forces a second
            /// pass.
            /// </summary>
            internal int Offset = -1;
        }

        public class CodeItem : Item
        {
            // Operands per opcode: r register, n number, s string, p item (scope/code/function/type/method ref, or null),
            // l label, f double, b custom value bytes. BINOP/UNOP ops all take "rrr"/"rr".
            static readonly Dictionary<Opcode, string> __layouts = new Dictionary<Opcode, string>
            {
                { Opcode.LIT_INT, "nr" }, { Opcode.LIT_DOUBLE, "fr" }, { Opcode.LIT_TRUE, "r" }, { Opcode.LIT_FALSE, "r" },
                { Opcode.LIT_STRING, "sr" }, { Opcode.LIT_CUSTOMVAL, "pbr" }, { Opcode.LIT_UNDEFINED, "r" },
                { Opcode.LIT_LIST, "r" }, { Opcode.LIT_TUPLE, "r" }, { Opcode.LIT_MAP, "r" }, { Opcode.LIT_FUNC, "pr" },
                { Opcode.LIT_EQUATION, "ppr" }, { Opcode.LIT_TEMPLATE, "pppr" }, { Opcode.LIT_ACTION, "ppr" },
                { Opcode.MOV, "rr" }, { Opcode.LOAD_DYNAMIC, "sr" }, { Opcode.STORE_DYNAMIC, "sr" }, { Opcode.LOAD, "nnr" },
                { Opcode.STORE, "nnr" }, { Opcode.LOAD_ARG, "nr" }, { Opcode.BEGIN_ARGS, "n" }, { Opcode.PUSH_ARG, "r" },
                { Opcode.PUSH_NAMED_ARG, "sr" }, { Opcode.POP_ARGS, "" }, { Opcode.PUSH_NODEPS, "" }, { Opcode.POP_NODEPS, "" },
                { Opcode.ADD_TO_BROOLIST, "rr" }, { Opcode.DEREF_CALL, "rr" }, { Opcode.DEREF_SUBSCRIPT, "rrr" },
                { Opcode.DEREF_MEMBER, "rsr" }, { Opcode.ASSIGN_SUBSCRIPT, "rrr" }, { Opcode.ASSIGN_MEMBER, "rsr" },
                { Opcode.CALL_STATIC, "rpr" }, { Opcode.NEWOBJ_STATIC, "pr" }, { Opcode.LAZY_VAL, "pr" }, { Opcode.EXEC, "ppr" },
                { Opcode.PUSH_SCOPE, "p" }, { Opcode.POP_SCOPE, "" }, { Opcode.BR_TRUE, "rl" }, { Opcode.BR_FALSE, "rl" },
                { Opcode.BR, "l" }, { Opcode.RETURN, "r" }, { Opcode.RETURN_UNDEFINED, "" }, { Opcode.DEBUG_LOC, "sn" },
            };

            public static string Layout(Opcode op)
            {
                // Opcodes whose tag bits equal TAG_BINOP or TAG_UNOP get their layout from the tag
                // alone; every other opcode must be in the table, or ArgumentException is thrown.
                switch (op & Opcode.TAG_MASK)
                {
                    case Opcode.TAG_BINOP: return "rrr";
                    case Opcode.TAG_UNOP: return "rr";
                }
                string layout;
                if (!__layouts.TryGetValue(op, out layout))
                    throw new ArgumentException("unknown opcode " + op);
                return layout;
            }

            readonly BrooxWriter _writer;
            readonly List<object> _ops = new List<object>();   // an Opcode, then its operands as (layout char, value); or a Label
            /// <summary>
            /// Labels marked in this code; Write refuses a branch to any other label.
            /// </summary>
            readonly List<Label> _labels = new List<Label>();
            /// <summary>
            /// One past the highest register any operand names: operands r0 and r5 give 6.
            /// </summary>
            int _registers;
            /// <summary>
            /// Set by the last Write when any label's offset differed from the pass before.
            /// </summary>
            bool _moved;

            internal CodeItem(BrooxWriter writer) { _writer = writer; }

            internal override BrooxObjectType Kind { get { return BrooxObjectType.Code; } }

            public Label NewLabel()
            {
                // The label belongs to nothing until Mark places it, and it may be branched to
                // before that.
                return new Label();
            }

            public void Mark(Label l)
            {
                // Marks the position of the next instruction; the label takes no bytes in the
                // body.
                _ops.Add(l);
                _labels.Add(l);
            }

            // Operands in layout order: registers and numbers as int, strings as string (or Str), items as Item (null = 0),
            // labels as Label, LIT_DOUBLE's value as double, LIT_CUSTOMVAL's bytes as byte[].
            public CodeItem Op(Opcode op, params object[] operands)
            {
                var layout = Layout(op);
                // A wrong operand count throws before anything is appended, so the op list stays
                // unchanged.
                if (layout.Length != operands.Length)
                    throw new ArgumentException(string.Format("{0} takes {1} operands", op, layout.Length));
                _ops.Add(op);
                for (int i = 0; i < layout.Length; i++)
                {
                    object o = operands[i];
                    if (layout[i] == 'r')
                        _registers = Math.Max(_registers, (int)o + 1);
                    else if (layout[i] == 's' && o is string)
                        o = _writer.String((string)o);
                    _ops.Add(Tuple.Create(layout[i], o));
                }
                return this;
            }

            internal bool Moved { get { return _moved; } }

            internal override void Write(Stream s, BrooxWriter w)
            {
                // The body is built apart from s because its length comes before it in the image;
                // the layout is register count, body length, then body.
                var body = new MemoryStream();
                // Reset on each pass so Moved reflects only this layout.
                _moved = false;
                foreach (var o in _ops)
                {
                    if (o is Opcode)
                    {
                        BinaryHelper.WriteByte((byte)(Opcode)o, body);
                    }
                    else if (o is Label)
                    {
                        var l = (Label)o;
                        // Offsets count from the body's start. A label that shifted means any
                        // branch to it written earlier in this pass may hold a stale value.
                        if (l.Offset != (int)body.Position)
                            _moved = true;
                        l.Offset = (int)body.Position;
                    }
                    else
                    {
                        var operand = (Tuple<char, object>)o;
                        var v = operand.Item2;
                        switch (operand.Item1)
                        {
                            case 'l':
                                // A branch must target a label marked in this same code; otherwise
                                // InvalidOperationException is thrown.
                                if (!_labels.Contains((Label)v))
                                    throw new InvalidOperationException("branch to a label this code never marks");
                                // A backward branch sees this pass's offset, while a forward one
                                // sees the offset from the previous pass, which Moved checks.
                                BinaryHelper.WriteInteger(((Label)v).Offset, body);
                                break;
                            case 'f':
                                BinaryHelper.WriteDouble(Convert.ToDouble(v), body);
                                break;
                            case 'b':
                                BinaryHelper.WriteByteArray((byte[])v, body);
                                break;
                            case 's':
                            case 'p':
                                // Strings and items are written as pointers; null gives 0.
                                BinaryHelper.WriteFlexInt(w.Ptr((Item)v), body);
                                break;
                            default:
                                // Registers and numbers, slot indexes included, are written as
                                // flexints.
                                BinaryHelper.WriteFlexInt((int)v, body);
                                break;
                        }
                    }
                }
                BinaryHelper.WriteInteger(_registers, s);
                BinaryHelper.WriteInteger((int)body.Length, s);
                body.WriteTo(s);
            }
        }

        public class FunctionItem : Item
        {
            internal bool IsConst;
            internal Str Name;
            internal ScopeItem Scope;
            internal CodeItem Code;
            internal readonly List<Tuple<Str, CodeItem>> Params = new List<Tuple<Str, CodeItem>>();

            internal override BrooxObjectType Kind { get { return BrooxObjectType.Function; } }

            // A parameter; its default value is the result of code (null: the argument is required).
            public FunctionItem Param(string name, CodeItem defaultvalue = null)
            {
                // Name.Writer reaches the writer's string table; Name is set by
                // BrooxWriter.Function, the only place that creates a FunctionItem.
                Params.Add(Tuple.Create(Name.Writer.String(name), defaultvalue));
                return this;
            }

            internal override void Write(Stream s, BrooxWriter w)
            {
                // Layout: const flag, name pointer, parameter count, each parameter's name and
                // default code pointers, then the scope and code pointers.
                BinaryHelper.WriteBoolean(IsConst, s);
                BinaryHelper.WriteFlexInt(w.Ptr(Name), s);
                BinaryHelper.WriteFlexInt(Params.Count, s);
                foreach (var p in Params)
                {
                    BinaryHelper.WriteFlexInt(w.Ptr(p.Item1), s);
                    BinaryHelper.WriteFlexInt(w.Ptr(p.Item2), s);
                }
                BinaryHelper.WriteFlexInt(w.Ptr(Scope), s);
                BinaryHelper.WriteFlexInt(w.Ptr(Code), s);
            }
        }

        // Mode 1 names the assembly and module; mode 0 gives the module's metadata token and MVID.
        public class ModuleItem : Item
        {
            internal Module Module;
            internal bool ByToken;
            internal Str AssemblyName, ModuleName;

            internal override BrooxObjectType Kind { get { return BrooxObjectType.ModuleRef; } }

            internal override void Write(Stream s, BrooxWriter w)
            {
                BinaryHelper.WriteByte(ByToken ? (byte)0 : (byte)1, s);
                // Both modes begin with the assembly name pointer.
                BinaryHelper.WriteFlexInt(w.Ptr(AssemblyName), s);
                if (ByToken)
                {
                    // The token form adds the module's metadata token and version id; the name
                    // form adds only the module name pointer.
                    BinaryHelper.WriteFlexInt(Module.MetadataToken, s);
                    BinaryHelper.WriteGuid(Module.ModuleVersionId, s);
                }
                else
                {
                    BinaryHelper.WriteFlexInt(w.Ptr(ModuleName), s);
                }
            }
        }

        public class TypeRefItem : Item
        {
            internal Type Type;
            internal bool ByToken;
            internal ModuleItem Module;
            internal Str Name;
            internal readonly List<TypeRefItem> GenericArgs = new List<TypeRefItem>();

            internal override BrooxObjectType Kind { get { return BrooxObjectType.TypeRef; } }

            internal override void Write(Stream s, BrooxWriter w)
            {
                // Layout: mode byte, module pointer, then either the type's metadata token or its
                // name pointer, followed by the generic argument count and a pointer for each
                // argument.
                BinaryHelper.WriteByte((byte)(ByToken ? BrooxTypeRefType.Resolve : BrooxTypeRefType.Named), s);
                BinaryHelper.WriteFlexInt(w.Ptr(Module), s);
                if (ByToken)
                    BinaryHelper.WriteFlexInt(Type.MetadataToken, s);
                else
                    BinaryHelper.WriteFlexInt(w.Ptr(Name), s);
                BinaryHelper.WriteFlexInt(GenericArgs.Count, s);
                foreach (var g in GenericArgs)
                    BinaryHelper.WriteFlexInt(w.Ptr(g), s);
            }
        }

        public class MethodRefItem : Item
        {
            internal MethodBase Method;
            internal bool ByToken;
            internal ModuleItem Module;
            internal TypeRefItem Type;
            internal Str Name;
            internal readonly List<TypeRefItem> ParamTypes = new List<TypeRefItem>();

            internal override BrooxObjectType Kind { get { return BrooxObjectType.MethodRef; } }

            internal override void Write(Stream s, BrooxWriter w)
            {
                // By token, only the module pointer and the method's metadata token follow; by
                // name, the declaring type, name and parameter type pointers follow.
                BinaryHelper.WriteByte((byte)(ByToken ? BrooxMethodRefType.Resolve : BrooxMethodRefType.Named), s);
                if (ByToken)
                {
                    BinaryHelper.WriteFlexInt(w.Ptr(Module), s);
                    BinaryHelper.WriteFlexInt(Method.MetadataToken, s);
                    return;
                }
                BinaryHelper.WriteFlexInt(w.Ptr(Type), s);
                BinaryHelper.WriteFlexInt(w.Ptr(Name), s);
                BinaryHelper.WriteFlexInt(ParamTypes.Count, s);
                foreach (var p in ParamTypes)
                    BinaryHelper.WriteFlexInt(w.Ptr(p), s);
            }
        }

        /// <summary>
        /// Every item in creation order, which is also the order in which ToArray writes them.
        /// </summary>
        readonly List<Item> _items = new List<Item>();
        /// <summary>
        /// Directory entries: namespace string, key string and item.
        /// </summary>
        readonly List<Tuple<Str, Str, Item>> _directory = new List<Tuple<Str, Str, Item>>();
        readonly Dictionary<string, Str> _strings = new Dictionary<string, Str>();
        /// <summary>
        /// Reference caches keyed by the reflected object together with the by-token choice, so the
        /// same type requested by name and by token yields two items.
        /// </summary>
        readonly Dictionary<Tuple<Module, bool>, ModuleItem> _modules = new Dictionary<Tuple<Module, bool>, ModuleItem>();
        readonly Dictionary<Tuple<Type, bool>, TypeRefItem> _types = new Dictionary<Tuple<Type, bool>, TypeRefItem>();
        readonly Dictionary<Tuple<MethodBase, bool>, MethodRefItem> _methods = new Dictionary<Tuple<MethodBase, bool>, MethodRefItem>();
        /// <summary>
        /// Offsets from the last completed layout pass; Ptr reads only this table, never the pass
        /// in progress.
        /// </summary>
        Dictionary<Item, int> _ptrs = new Dictionary<Item, int>();

        /// <summary>
        /// Fixed when the writer is created, so every layout pass writes the same header; a caller
        /// may set them before ToArray.
        /// </summary>
        public DateTime BuildTime = DateTime.UtcNow;
        public Guid BuildGuid = Guid.NewGuid();

        T _Add<T>(T item) where T : Item
        {
            // Creation order decides where the item lands in the image.
            _items.Add(item);
            return item;
        }

        /// <summary>
        /// One Str per distinct value under ordinal comparison: String("x") called twice returns
        /// the same item, which is written once.
        /// </summary>
        public Str String(string s)
        {
            Str ret;
            if (!_strings.TryGetValue(s, out ret))
                ret = _strings[s] = _Add(new Str(this, s));
            return ret;
        }

        public ScopeItem Scope()
        {
            return _Add(new ScopeItem(this));
        }

        public CodeItem Code()
        {
            return _Add(new CodeItem(this));
        }

        public FunctionItem Function(string name, ScopeItem scope, CodeItem code, bool isconst = false)
        {
            return _Add(new FunctionItem { Name = String(name), Scope = scope, Code = code, IsConst = isconst });
        }

        ModuleItem _Module(Module m, bool bytoken)
        {
            var key = Tuple.Create(m, bytoken);
            ModuleItem ret;
            if (!_modules.TryGetValue(key, out ret))
            {
                // Both modes intern the assembly name; only the by-name mode also needs the
                // module's name.
                ret = _modules[key] = _Add(new ModuleItem { Module = m, ByToken = bytoken, AssemblyName = String(m.Assembly.GetName().Name) });
                if (!bytoken)
                    ret.ModuleName = String(m.Name);
            }
            return ret;
        }

        // A type by name (portable across runtimes: the module name is the one this runtime gives) or by metadata token.
        public TypeRefItem TypeRef(Type t, bool bytoken = false)
        {
            var key = Tuple.Create(t, bytoken);
            TypeRefItem ret;
            if (_types.TryGetValue(key, out ret))
                return ret;
            // The item is cached and listed before its generic arguments, so it comes before them
            // in the image and points forward to them.
            ret = _types[key] = _Add(new TypeRefItem { Type = t, ByToken = bytoken, Module = _Module(t.Module, bytoken) });
            // A constructed generic type is named by its definition: List<int> becomes
            // System.Collections.Generic.List`1, with int as its single generic argument.
            var def = t.IsGenericType ? t.GetGenericTypeDefinition() : t;
            if (!bytoken)
                ret.Name = String(def.FullName);
            // An open definition writes no generic arguments.
            if (t.IsGenericType && !t.IsGenericTypeDefinition)
            {
                foreach (var g in t.GetGenericArguments())
                    ret.GenericArgs.Add(TypeRef(g, bytoken));
            }
            return ret;
        }

        // A method or constructor by declaring type, name and parameter types, or by metadata token.
        public MethodRefItem MethodRef(MethodBase m, bool bytoken = false)
        {
            var key = Tuple.Create(m, bytoken);
            MethodRefItem ret;
            if (_methods.TryGetValue(key, out ret))
                return ret;
            ret = _methods[key] = _Add(new MethodRefItem { Method = m, ByToken = bytoken });
            if (bytoken)
            {
                // By token, the method needs only its module besides its own token.
                ret.Module = _Module(m.Module, true);
            }
            else
            {
                // The named form always refers to the declaring and parameter types by name,
                // whatever bytoken says.
                ret.Type = TypeRef(m.DeclaringType);
                // Constructors take the name .ctor, the same word the assembler's method statement
                // uses for them.
                ret.Name = String(m is ConstructorInfo ? ".ctor" : m.Name);
                foreach (var p in m.GetParameters())
                    ret.ParamTypes.Add(TypeRef(p.ParameterType));
            }
            return ret;
        }

        // A directory entry: what ZendazoContext.TryGetObject(ns, key, ...) finds.
        public void Entry(string ns, string key, Item item)
        {
            // Namespace and key are interned, and entries are written in the order they are added.
            _directory.Add(Tuple.Create(String(ns), String(key), item));
        }

        internal int Ptr(Item item)
        {
            int p;
            // Resolves through the previous pass's offsets: it gives 0 for null and for any item
            // that pass did not place, which means every item during the first pass.
            if (item == null || !_ptrs.TryGetValue(item, out p))
                return 0;
            return p;
        }

        public byte[] ToArray()
        {
            // Each pass writes a whole image from scratch. The loop ends on the first pass in
            // which nothing moved, so every pointer in the returned bytes equals its final offset.
            for (; ; )
            {
                var s = new MemoryStream();
                var ptrs = new Dictionary<Item, int>();
                // Header: the bytes BROO, the integer 1, build time, build GUID, and the directory
                // offset as known from the previous pass (0 the first time).
                s.Write(new byte[] { (byte)'B', (byte)'R', (byte)'O', (byte)'O' }, 0, 4);
                BinaryHelper.WriteInteger(1, s);
                BinaryHelper.WriteDateTime(BuildTime, s);
                BinaryHelper.WriteGuid(BuildGuid, s);
                BinaryHelper.WriteInteger(_dirptr, s);
                bool moved = false;
                foreach (var item in _items)
                {
                    // The offset is recorded before the item writes, but Ptr sees it only after
                    // this pass ends.
                    ptrs[item] = (int)s.Position;
                    item.Write(s, this);
                    // Any label shift inside a code item forces another pass.
                    moved |= item is CodeItem && ((CodeItem)item).Moved;
                }
                int dirptr = (int)s.Position;
                BinaryHelper.WriteFlexInt(_directory.Count, s);
                foreach (var e in _directory)
                {
                    // Entry layout: namespace pointer, key pointer, item kind byte, item pointer.
                    BinaryHelper.WriteFlexInt(Ptr(e.Item1), s);
                    BinaryHelper.WriteFlexInt(Ptr(e.Item2), s);
                    BinaryHelper.WriteByte((byte)e.Item3.Kind, s);
                    BinaryHelper.WriteFlexInt(Ptr(e.Item3), s);
                }
                // On a writer's first ToArray, the first pass always repeats, because _dirptr is
                // still 0 while the directory lies after the header. Later passes compare each new
                // offset with the old one.
                moved |= dirptr != _dirptr || ptrs.Count != _ptrs.Count || ptrs.Any(p => Ptr(p.Key) != p.Value);
                // Kept for the next pass, or for a later ToArray call, which then starts from
                // these offsets.
                _ptrs = ptrs;
                _dirptr = dirptr;
                if (!moved)
                    return s.ToArray();
            }
        }

        /// <summary>
        /// Directory offset from the last pass, written into the next pass's header.
        /// </summary>
        int _dirptr;

        public void Save(string path)
        {
            // Writes the bytes of one complete ToArray, layout passes included.
            File.WriteAllBytes(path, ToArray());
        }
    }
}
