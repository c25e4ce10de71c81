/*
 * Executes compiled bytecode for a script function on a register machine, reading variable-length
 * operands from a byte array and dispatching on one opcode byte per step. Run decodes operands for
 * binary and unary operators in a first switch, then performs each instruction in a second switch,
 * writing results into a per-call register array. Argument lists for calls and collection literals
 * are built on a linked stack held in _args, which the consuming instructions pop. When an
 * Equation is supplied, reads of variables and objects are reported to it as dependencies unless a
 * nesting counter suppresses them. A failure is turned into a ZendazoScriptException that carries
 * a stack frame built from the last debug location.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.Text;
using System.Reflection;

namespace Zendazo.Runtime
{
    /// <summary>
    /// One instance can serve nested runs: EXEC calls Run recursively on the same object, so _args
    /// and _nodeps are shared across those frames while registers, pc and scope belong to each
    /// call.
    /// </summary>
    public class Interpreter
    {
        /// <summary>
        /// Supplies the loader tables (strings, types, methods, scopes, code) and the binding layer
        /// used for dynamic object operations.
        /// </summary>
        readonly ZendazoContext _cx;
        /// <summary>
        /// Receives dependency notifications; when null, no dependencies are recorded and
        /// Binding.Call gets no equation.
        /// </summary>
        readonly Equation _eq;
        /// <summary>
        /// Nesting depth of PUSH_NODEPS regions; dependencies are reported only while it is zero,
        /// so two pushes need two pops before tracking resumes.
        /// </summary>
        int _nodeps;
        /// <summary>
        /// Top of the argument-list stack; each BEGIN_ARGS links a new list over the previous one,
        /// and consumers restore Previous when done.
        /// </summary>
        ArgList _args;

        /// <summary>
        /// Leaving eq null runs code with dependency tracking off.
        /// </summary>
        public Interpreter(ZendazoContext cx, Equation eq = null)
        {
            _cx = cx;
            _eq = eq;
        }

        /// <summary>
        /// Runs from code.InitialPC until a RETURN or RETURN_UNDEFINED; args feeds LOAD_ARG, and
        /// name is used only for the stack frame built on error.
        /// </summary>
        public Value Run(Scope scope, BrooxCode code, ArgList args, string name)
        {
            // Fresh for each call, so a recursive EXEC cannot overwrite the caller's registers;
            // unwritten slots stay null, which the unary decode treats as undefined.
            Value[] regs = new Value[code.RegisterCount];
            byte[] bytecode = code.ByteCode;
            int pc = code.InitialPC;
            // Holds the offset of the instruction being executed, because pc has already moved
            // past the opcode and operands by the time an exception reaches the catch.
            int fp = pc;
            // fileId and lineNum stay 0 until a DEBUG_LOC instruction sets them, and the catch
            // builds the frame from whatever was last seen.
            int fileId = 0;
            int lineNum = 0;
            try
            {
                // Operand scratch variables live outside the loop, so a value decoded for one
                // instruction can still be present when the next one runs.
                int a, b, c1, c2, index, d, dest;
                int reg1 = 0, reg2 = 0, func, reg3 = 0, scope_and_code, reg4 = 0;
                double dbl;
                Value value1, value2, value3;
                string str;
                MethodBase ctor;

                // Needed for definite assignment, because the operator cases read these values
                // after a tag switch that may or may not have set them.
                value1 = value2 = value3 = null;

                // The loop has no exit condition; it leaves only through a return opcode or an
                // exception.
                for (; ; )
                {
                    fp = pc;
                    // Every instruction starts with a single opcode byte, followed by operands
                    // read through BinaryHelper.
                    Opcode opcode = (Opcode)bytecode[pc++];
                    // The tag bits group opcodes by operand shape, so the shared operand decoding
                    // happens once before the specific operation runs.
                    switch (opcode & Opcode.TAG_MASK)
                    {
                        // Binary operators encode two source registers and then the destination
                        // register, in that order.
                        case Opcode.TAG_BINOP:
                            value2 = regs[BinaryHelper.ReadFlexInt(bytecode, ref pc)];
                            value3 = regs[BinaryHelper.ReadFlexInt(bytecode, ref pc)];
                            reg3 = BinaryHelper.ReadFlexInt(bytecode, ref pc);
                            break;
                        // Unary operators encode source then destination; a null source register
                        // reads as Value.UndefinedValue.
                        case Opcode.TAG_UNOP:
                            reg1 = BinaryHelper.ReadFlexInt(bytecode, ref pc);
                            reg3 = BinaryHelper.ReadFlexInt(bytecode, ref pc);
                            value1 = regs[reg1] ?? Value.UndefinedValue;
                            break;
                    }
                    switch (opcode)
                    {
                        // Both operands are already in registers, so || and && here only skip the
                        // second GetBoolean call, not the computation of the operand.
                        case Opcode.OP_OR: regs[reg3] = Value.Make(value2.GetBoolean() || value3.GetBoolean()); break;
                        case Opcode.OP_AND: regs[reg3] = Value.Make(value2.GetBoolean() && value3.GetBoolean()); break;
                        case Opcode.OP_EQ: regs[reg3] = Value.Make(Helpers.Op_eq(value2, value3)); break;
                        case Opcode.OP_NE: regs[reg3] = Value.Make(Helpers.Op_ne(value2, value3)); break;
                        case Opcode.OP_LE: regs[reg3] = Value.Make(Helpers.Op_le(value2, value3)); break;
                        case Opcode.OP_GE: regs[reg3] = Value.Make(Helpers.Op_ge(value2, value3)); break;
                        case Opcode.OP_LT: regs[reg3] = Value.Make(Helpers.Op_lt(value2, value3)); break;
                        case Opcode.OP_GT: regs[reg3] = Value.Make(Helpers.Op_gt(value2, value3)); break;
                        case Opcode.OP_CONCAT: regs[reg3] = Value.Make(value2.GetString() + value3.GetString()); break;
                        case Opcode.OP_ADD: regs[reg3] = Value.Make(value2.GetNumber() + value3.GetNumber()); break;
                        case Opcode.OP_SUB: regs[reg3] = Value.Make(value2.GetNumber() - value3.GetNumber()); break;
                        case Opcode.OP_MULT: regs[reg3] = Value.Make(value2.GetNumber() * value3.GetNumber()); break;
                        case Opcode.OP_DIV: regs[reg3] = Value.Make(value2.GetNumber() / value3.GetNumber()); break;
                        case Opcode.OP_MOD: regs[reg3] = Value.Make(value2.GetNumber() % value3.GetNumber()); break;
                        // Numbers are doubles, so the bitwise operators truncate each side to uint
                        // and convert back; for example 6.9 and 3 become 6 & 3 = 2, stored as 2.0.
                        case Opcode.OP_BITAND: regs[reg3] = Value.Make((double)((uint)value2.GetNumber() & (uint)value3.GetNumber())); break;
                        case Opcode.OP_BITOR: regs[reg3] = Value.Make((double)((uint)value2.GetNumber() | (uint)value3.GetNumber())); break;
                        case Opcode.OP_NOT: regs[reg3] = Value.Make(!value1.GetBoolean()); break;
                        case Opcode.OP_NEGATE: regs[reg3] = Value.Make(-value1.GetNumber()); break;
                        case Opcode.OP_ID: regs[reg3] = Value.Make(value1.GetNumber()); break;
                        case Opcode.OP_BITNOT: regs[reg3] = Value.Make((double)~(uint)value1.GetNumber()); break;
                        case Opcode.ENUM_MOVENEXT: regs[reg3] = Value.Make(_cx.Binding.EnumeratorMoveNext(value1)); break;
                        case Opcode.ENUM_CURRENT: regs[reg3] = _cx.Binding.EnumeratorGetCurrent(value1); break;

                        // Literal opcodes read their payload first and the destination register
                        // last.
                        case Opcode.LIT_INT: a = BinaryHelper.ReadFlexInt(bytecode, ref pc); reg3 = BinaryHelper.ReadFlexInt(bytecode, ref pc); regs[reg3] = Value.Make(a); break;
                        case Opcode.LIT_DOUBLE: dbl = BinaryHelper.ReadDouble(bytecode, ref pc); reg3 = BinaryHelper.ReadFlexInt(bytecode, ref pc); regs[reg3] = Value.Make(dbl); break;
                        case Opcode.LIT_TRUE: reg3 = BinaryHelper.ReadFlexInt(bytecode, ref pc); regs[reg3] = Value.TrueValue; break;
                        case Opcode.LIT_FALSE: reg3 = BinaryHelper.ReadFlexInt(bytecode, ref pc); regs[reg3] = Value.FalseValue; break;
                        case Opcode.LIT_STRING: index = BinaryHelper.ReadFlexInt(bytecode, ref pc); reg3 = BinaryHelper.ReadFlexInt(bytecode, ref pc); regs[reg3] = Value.Make(_cx.Loader.GetString(index)); break;
                        // The custom value carries an inline payload: a type-ref index, a
                        // fixed-size length, that many bytes, then the destination register. With
                        // length 4 and the payload starting at offset 100, pc jumps to 104 before
                        // reading the register, and Instantiate receives the array, 100 and 4.
                        case Opcode.LIT_CUSTOMVAL:
                            index = BinaryHelper.ReadFlexInt(bytecode, ref pc);
                            c1 = BinaryHelper.ReadInteger(bytecode, ref pc);
                            c2 = pc;
                            pc = pc + c1;
                            reg3 = BinaryHelper.ReadFlexInt(bytecode, ref pc);
                            ICustomValue customVal = _cx.GetICustomValue(_cx.Loader.GetTypeRef(index).Type);
                            regs[reg3] = Value.Make(customVal.Instantiate(bytecode, c2, c1));
                            break;
                        case Opcode.LIT_UNDEFINED: reg3 = BinaryHelper.ReadFlexInt(bytecode, ref pc); regs[reg3] = Value.UndefinedValue; break;
                        // LIT_LIST, LIT_TUPLE and LIT_MAP consume the argument list built by
                        // BEGIN_ARGS and PUSH_ARG and then pop it; the map pairs the list's names
                        // with its values.
                        case Opcode.LIT_LIST: reg3 = BinaryHelper.ReadFlexInt(bytecode, ref pc); regs[reg3] = Value.Make((object)new ZendazoList((IList<Value>)_args.Values)); _args = _args.Previous; break;
                        case Opcode.LIT_TUPLE: reg3 = BinaryHelper.ReadFlexInt(bytecode, ref pc); regs[reg3] = Value.Make((object)new ZendazoTuple(_args.Values)); _args = _args.Previous; break;
                        case Opcode.LIT_MAP: reg3 = BinaryHelper.ReadFlexInt(bytecode, ref pc); regs[reg3] = Value.Make((object)new ZendazoMap(_args.Names, _args.Values)); _args = _args.Previous; break;
                        // The function object is created with the current scope.
                        case Opcode.LIT_FUNC: func = BinaryHelper.ReadFlexInt(bytecode, ref pc); reg3 = BinaryHelper.ReadFlexInt(bytecode, ref pc); regs[reg3] = Value.Make((Value)new Function(_cx, scope, _cx.Loader.GetFunction(func))); break;
                        case Opcode.LIT_EQUATION: scope_and_code = BinaryHelper.ReadFlexInt(bytecode, ref pc); func = BinaryHelper.ReadFlexInt(bytecode, ref pc); reg3 = BinaryHelper.ReadFlexInt(bytecode, ref pc); regs[reg3] = Value.Make((Value)new Equation(_cx, scope, scope_and_code, func)); break;
                        // The func variable is read twice: first as a type-ref index giving T,
                        // then as a code index for the template body.
                        case Opcode.LIT_TEMPLATE:
                            func = BinaryHelper.ReadFlexInt(bytecode, ref pc);
                            Type t = _cx.Loader.GetTypeRef(func).Type;
                            scope_and_code = BinaryHelper.ReadFlexInt(bytecode, ref pc);
                            func = BinaryHelper.ReadFlexInt(bytecode, ref pc);
                            reg3 = BinaryHelper.ReadFlexInt(bytecode, ref pc);
                            // Zendazo.Template<T> is built by reflection for the runtime type T
                            // and given a Func<object> bound to the new Template's Instantiate
                            // method.
                            ConstructorInfo templateCtor = typeof(Zendazo.Template<>).MakeGenericType(t).GetConstructor(new Type[] { typeof(Func<object>) });
                            regs[reg3] = Value.Make(templateCtor.Invoke(new object[] { (Func<object>) new Template(_cx, scope, scope_and_code, func).Instantiate }));
                            break;
                        case Opcode.LIT_ACTION: scope_and_code = BinaryHelper.ReadFlexInt(bytecode, ref pc); func = BinaryHelper.ReadFlexInt(bytecode, ref pc); reg3 = BinaryHelper.ReadFlexInt(bytecode, ref pc); regs[reg3] = Value.Make((Value)new Action(_cx, scope, scope_and_code, func)); break;

                        case Opcode.MOV: reg1 = BinaryHelper.ReadFlexInt(bytecode, ref pc); reg3 = BinaryHelper.ReadFlexInt(bytecode, ref pc); regs[reg3] = regs[reg1]; break;
                        // Looks a variable up by name rather than by slot, and records the current
                        // scope and the name as a DynamicVariable dependency.
                        case Opcode.LOAD_DYNAMIC:
                            index = BinaryHelper.ReadFlexInt(bytecode, ref pc);
                            reg3 = BinaryHelper.ReadFlexInt(bytecode, ref pc);
                            str = _cx.Loader.GetString(index);
                            regs[reg3] = scope.Get(str);
                            if (_eq != null && _nodeps == 0)
                                _eq.NotifyDependency(new Dependency() { Type = DependencyType.DynamicVariable, Target = scope, VariableName = str });
                            break;
                        case Opcode.STORE_DYNAMIC: index = BinaryHelper.ReadFlexInt(bytecode, ref pc); reg1 = BinaryHelper.ReadFlexInt(bytecode, ref pc); scope.Set(_cx.Loader.GetString(index), regs[reg1]); break;
                        // d and dest select a slot in the scope chain; an Equation stored there is
                        // recorded as a dependency itself and then replaced by its current value.
                        case Opcode.LOAD:
                            d = BinaryHelper.ReadFlexInt(bytecode, ref pc);
                            dest = BinaryHelper.ReadFlexInt(bytecode, ref pc);
                            reg3 = BinaryHelper.ReadFlexInt(bytecode, ref pc);
                            bool found;
                            value3 = scope.Get(d, dest, out found);
                            if (value3 is Equation)
                            {
                                if (_eq != null && _nodeps == 0)
                                    _eq.NotifyDependency(new Dependency() { Type = DependencyType.Equation, Target = value3 });
                                value3 = ((Equation)value3).GetValue();
                            }
                            // found chooses between NoDepsVariable and Variable; the target is the
                            // scope given by GetParent(d), which together with the slot index
                            // identifies the variable.
                            if (_eq != null && _nodeps == 0)
                                _eq.NotifyDependency(new Dependency() { Type = found ? DependencyType.NoDepsVariable : DependencyType.Variable, Target = scope.GetParent(d), SlotIndex = dest });
                            regs[reg3] = value3;
                            break;
                        // Stores, like STORE_DYNAMIC, report no dependencies; this method reports
                        // dependencies only on reads.
                        case Opcode.STORE: d = BinaryHelper.ReadFlexInt(bytecode, ref pc); dest = BinaryHelper.ReadFlexInt(bytecode, ref pc); reg1 = BinaryHelper.ReadFlexInt(bytecode, ref pc); scope.Set(d, dest, regs[reg1]); break;
                        // Reads this call's positional arguments from the args parameter, not from
                        // the _args stack used for outgoing calls.
                        case Opcode.LOAD_ARG: b = BinaryHelper.ReadFlexInt(bytecode, ref pc); reg3 = BinaryHelper.ReadFlexInt(bytecode, ref pc); regs[reg3] = args.Values[b]; break;

                        // a is passed to the new ArgList along with the current top, which becomes
                        // its Previous.
                        case Opcode.BEGIN_ARGS: a = BinaryHelper.ReadFlexInt(bytecode, ref pc); _args = new ArgList(a, _args); break;
                        case Opcode.PUSH_ARG: reg1 = BinaryHelper.ReadFlexInt(bytecode, ref pc); _args.Push(regs[reg1]); break;
                        case Opcode.PUSH_NAMED_ARG: index = BinaryHelper.ReadFlexInt(bytecode, ref pc); reg1 = BinaryHelper.ReadFlexInt(bytecode, ref pc); _args.Push(_cx.Loader.GetString(index), regs[reg1]); break;
                        // Pops the current list without building anything from it.
                        case Opcode.POP_ARGS: _args = _args.Previous; break;

                        case Opcode.PUSH_NODEPS: _nodeps++; break;
                        case Opcode.POP_NODEPS: _nodeps--; break;

                        // Appends the value in the second register to the dynamic object held in
                        // the first.
                        case Opcode.ADD_TO_BROOLIST: reg1 = BinaryHelper.ReadFlexInt(bytecode, ref pc); reg2 = BinaryHelper.ReadFlexInt(bytecode, ref pc); object dyn = regs[reg1].GetDynamicValue(); _cx.Binding.AddToZendazoList(dyn, regs[reg2]); break;
                        // The callee's dynamic value is captured before the call, and the equation
                        // is forwarded to the binding only while tracking is active.
                        case Opcode.DEREF_CALL:
                            reg1 = BinaryHelper.ReadFlexInt(bytecode, ref pc);
                            reg3 = BinaryHelper.ReadFlexInt(bytecode, ref pc);
                            dyn = regs[reg1].GetDynamicValue();
                            regs[reg3] = _cx.Binding.Call(regs[reg1], _args, _nodeps == 0 ? _eq : null);
                            _args = _args.Previous;
                            if (_eq != null && _nodeps == 0)
                                _eq.NotifyDependency(new Dependency() { Type = DependencyType.Object, Target = dyn });
                            break;
                        // The container object, not the key, is recorded as the Object dependency.
                        case Opcode.DEREF_SUBSCRIPT:
                            reg1 = BinaryHelper.ReadFlexInt(bytecode, ref pc);
                            reg2 = BinaryHelper.ReadFlexInt(bytecode, ref pc);
                            reg3 = BinaryHelper.ReadFlexInt(bytecode, ref pc);
                            dyn = regs[reg1].GetDynamicValue();
                            regs[reg3] = _cx.Binding.GetSubscript(regs[reg1], regs[reg2]);
                            if (_eq != null && _nodeps == 0)
                                _eq.NotifyDependency(new Dependency() { Type = DependencyType.Object, Target = dyn });
                            break;
                        case Opcode.DEREF_MEMBER:
                            reg1 = BinaryHelper.ReadFlexInt(bytecode, ref pc);
                            index = BinaryHelper.ReadFlexInt(bytecode, ref pc);
                            reg3 = BinaryHelper.ReadFlexInt(bytecode, ref pc);
                            dyn = regs[reg1].GetDynamicValue();
                            // The last argument tells the binding whether dependency tracking is
                            // active for this read.
                            regs[reg3] = _cx.Binding.GetMember(regs[reg1], _cx.Loader.GetString(index), _nodeps == 0 && _eq != null);
                            if (_eq != null && _nodeps == 0)
                                _eq.NotifyDependency(new Dependency() { Type = DependencyType.Object, Target = dyn });
                            break;
                        case Opcode.ENUM_GETENUMERATOR:
                            dyn = regs[reg1].GetDynamicValue();
                            regs[reg3] = _cx.Binding.EnumerableGetEnumerator(value1);
                            if (_eq != null && _nodeps == 0)
                                _eq.NotifyDependency(new Dependency() { Type = DependencyType.Object, Target = dyn });
                            break;
                        // Assignment opcodes read the target, then the key or member name, then
                        // the value register, and write no result register.
                        case Opcode.ASSIGN_SUBSCRIPT:
                            reg1 = BinaryHelper.ReadFlexInt(bytecode, ref pc);
                            reg2 = BinaryHelper.ReadFlexInt(bytecode, ref pc);
                            reg4 = BinaryHelper.ReadFlexInt(bytecode, ref pc);
                            _cx.Binding.SetSubscript(regs[reg1], regs[reg2], regs[reg4]);
                            break;
                        case Opcode.ASSIGN_MEMBER:
                            reg1 = BinaryHelper.ReadFlexInt(bytecode, ref pc);
                            index = BinaryHelper.ReadFlexInt(bytecode, ref pc);
                            reg4 = BinaryHelper.ReadFlexInt(bytecode, ref pc);
                            _cx.Binding.SetMember(regs[reg1], _cx.Loader.GetString(index), regs[reg4]);
                            break;
                        // The receiver comes from reg1 and the method from the loader's method
                        // table; the pending argument list is passed in and then popped.
                        case Opcode.CALL_STATIC:
                            reg1 = BinaryHelper.ReadFlexInt(bytecode, ref pc);
                            index = BinaryHelper.ReadFlexInt(bytecode, ref pc);
                            ctor = _cx.Loader.GetMethodRef(index).Method;
                            reg3 = BinaryHelper.ReadFlexInt(bytecode, ref pc);
                            regs[reg3] = _cx.Binding.InvokeMethodStatic(regs[reg1], ctor, _args);
                            _args = _args.Previous;
                            break;
                        // Unlike CALL_STATIC, this does not consume an argument list; the
                        // constructor receives the current scope and context instead.
                        case Opcode.NEWOBJ_STATIC:
                            index = BinaryHelper.ReadFlexInt(bytecode, ref pc);
                            reg3 = BinaryHelper.ReadFlexInt(bytecode, ref pc);
                            ctor = _cx.Loader.GetMethodRef(index).Method;
                            regs[reg3] = _cx.Binding.InvokeConstructorStatic(ctor, scope, _cx);
                            break;

                        case Opcode.LAZY_VAL: scope_and_code = BinaryHelper.ReadFlexInt(bytecode, ref pc); reg3 = BinaryHelper.ReadFlexInt(bytecode, ref pc); regs[reg3] = Value.Make((Value)new LazyValue(_cx, scope, scope_and_code));  break;
                        // A zero scope index runs the code in the current scope; any other index
                        // creates a child Scope from that descriptor. The nested run receives the
                        // pending argument list as its args, and this frame pops it once the run
                        // returns.
                        case Opcode.EXEC:
                            scope_and_code = BinaryHelper.ReadFlexInt(bytecode, ref pc);
                            func = BinaryHelper.ReadFlexInt(bytecode, ref pc);
                            reg3 = BinaryHelper.ReadFlexInt(bytecode, ref pc);
                            regs[reg3] = Run(scope_and_code == 0 ? scope : new Scope(_cx, scope, _cx.Loader.GetScope(scope_and_code), false),
                                _cx.Loader.GetCode(func), _args, name);
                            _args = _args.Previous;
                            break;

                        // The new scope's parent is the current one, and POP_SCOPE restores it
                        // through Parent, so pushes and pops must pair within the code.
                        case Opcode.PUSH_SCOPE: index = BinaryHelper.ReadFlexInt(bytecode, ref pc);
                            BrooxScope newScope = _cx.Loader.GetScope(index);
                            scope = new Scope(_cx, scope, newScope, false);
                            break;
                        case Opcode.POP_SCOPE: scope = scope.Parent; break;

                        // Branch targets are stored relative to InitialPC; with InitialPC 200 and
                        // a stored offset of 15 the jump goes to 215. If the condition fails,
                        // execution continues after the operands.
                        case Opcode.BR_TRUE: reg1 = BinaryHelper.ReadFlexInt(bytecode, ref pc); c1 = BinaryHelper.ReadInteger(bytecode, ref pc) + code.InitialPC; if (regs[reg1].GetBoolean()) pc = c1; break;
                        case Opcode.BR_FALSE: reg1 = BinaryHelper.ReadFlexInt(bytecode, ref pc); c1 = BinaryHelper.ReadInteger(bytecode, ref pc) + code.InitialPC; if (!regs[reg1].GetBoolean()) pc = c1; break;
                        case Opcode.BR: c1 = BinaryHelper.ReadInteger(bytecode, ref pc) + code.InitialPC; pc = c1; break;
                        case Opcode.RETURN: reg1 = BinaryHelper.ReadFlexInt(bytecode, ref pc); return regs[reg1];
                        case Opcode.RETURN_UNDEFINED: return Value.UndefinedValue;

                        // Sets the file string index and line that go into an error frame.
                        case Opcode.DEBUG_LOC: fileId = BinaryHelper.ReadFlexInt(bytecode, ref pc); lineNum = BinaryHelper.ReadFlexInt(bytecode, ref pc); break;

                        // The reported offset is taken from pc, which is already one byte past the
                        // opcode.
                        default: throw new InvalidBrooxException(string.Format("invalid opcode {0} at [{1:x6}:{2:x4}]", (int)opcode, code.InitialPC, pc - code.InitialPC));
                    }
                }
            }
            catch (Exception ex)
            {
                // Exceptions raised through reflection, such as the template constructor call, are
                // unwrapped so the underlying error is the one reported.
                if (ex is TargetInvocationException)
                    ex = ex.InnerException;
                // The file name falls back to "<unknown>" when the loader returns null for the
                // last fileId; Offset is fp relative to InitialPC.
                var stackFrame = new ZendazoStackFrame() { File = _cx.Loader.GetString(fileId) ?? "<unknown>", Line = lineNum, CodePtr = code.Ptr, Offset = fp - code.InitialPC, Name = name, Scope = scope };
                // An existing script exception gains another frame, so as it unwinds through
                // nested Run calls the frames accumulate innermost first.
                if (ex is ZendazoScriptException)
                {
                    ZendazoScriptException bsx = ex as ZendazoScriptException;
                    bsx.StackFrames.Add(stackFrame);
                    throw bsx;
                }
                else
                {
                    // Any other exception is wrapped, with this frame as its first entry.
                    throw new ZendazoScriptException(ex) { StackFrames = { stackFrame } };
                }
            }
        }
    }
}
