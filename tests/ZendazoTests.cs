/*
 * These tests assemble program text, build a `ZendazoContext` over it with `Load`, then evaluate
 * an entry by key with `Run`, which returns the produced object. Most tests then act on that
 * object: they call an equation, run an action scope, instantiate a template, or read fields of
 * constructed types. The nested classes are reached from scripts only through their
 * assembly-qualified type names, so renaming them breaks those programs. The last two tests call
 * the value, coercion and marshalling helpers directly, with no context.
 */
using System;
using Xunit;
using Zendazo;
using Zendazo.Runtime;
using Zendazo.Tools;

// Programs are written as BrooxWriter assembly text, loaded by ZendazoContext and run through the Interpreter.
public class ZendazoTests
{
    static ZendazoContext Load(string program)
    {
        // The context gets the assembled program, the test's base directory as its one path entry,
        // and the runtime's own assembly.
        return new ZendazoContext(BrooxAssembler.Assemble(program), new[] { AppDomain.CurrentDomain.BaseDirectory }, typeof(ZendazoContext).Assembly);
    }

    static object Run(ZendazoContext cx, string key = "main")
    {
        object o;
        // Asserting here makes a missing key fail the test instead of returning null.
        Assert.True(cx.TryGetObject("", key, out o));
        return o;
    }

    [Fact]
    public void Function_call_takes_the_branch_its_argument_selects()
    {
        var cx = Load(@"
scope absscope
  x
end
code abs_code
  LOAD 0 absscope.x r0
  LIT_INT 0 r1
  OP_LT r0 r1 r2
  BR_FALSE r2 done
  OP_NEGATE r0 r0
done:
  RETURN r0
end
function abs absscope abs_code
  x
end
code main
  LIT_FUNC abs r0
  BEGIN_ARGS 1
  LIT_INT 5 r1
  OP_NEGATE r1 r1
  PUSH_ARG r1
  DEREF_CALL r0 r2
  BEGIN_ARGS 1
  LIT_INT 3 r3
  PUSH_ARG r3
  DEREF_CALL r0 r4
  OP_MULT r2 r4 r5
  RETURN r5
end
entry """" main main");
        // `BR_FALSE` skips the negation when x is not below 0, so abs(-5) = 5 and abs(3) = 3,
        // giving 5 * 3 = 15; the -5 is built as 5 then `OP_NEGATE`.
        Assert.Equal(15.0, Run(cx));
        // An unknown key yields false rather than throwing.
        Assert.False(cx.TryGetObject("", "missing", out _));
    }

    [Fact]
    public void Equation_is_reevaluated_after_a_variable_it_read_changes()
    {
        var cx = Load(@"
scope global
  a init_a
end
code init_a
  LIT_INT 2 r0
  RETURN r0
end
code times10
  LOAD 0 global.a r0
  LIT_INT 10 r1
  OP_MULT r0 r1 r2
  RETURN r2
end
code main
  LIT_EQUATION - times10 r0
  RETURN r0
end
entry """" global global
entry """" main main");
        // "a" starts at 2, so the equation first gives 20; setting it to 7 fires the connected
        // callback once, and re-reading gives 70.
        var eq = (IEquation)Run(cx);
        int changes = 0;
        eq.Connect(e => changes++);
        Assert.Equal(20.0, eq.GetNumberValue());
        cx.GlobalScope.Set("a", 7);
        Assert.Equal(1, changes);
        Assert.Equal(70.0, eq.GetNumberValue());
    }

    [Fact]
    public void Action_runs_with_the_arguments_set_on_its_scope()
    {
        var cx = Load(@"
scope args
  x
end
code act
  LOAD 0 args.x r0
  LIT_INT 2 r1
  OP_MULT r0 r1 r2
  STORE_DYNAMIC ""result"" r2
  RETURN_UNDEFINED
end
code main
  LIT_ACTION args act r0
  RETURN r0
end
entry """" main main");
        // Arguments are set on the scope `CreateScope` returns, before `Run`; x = 21 doubles to
        // 42, which `STORE_DYNAMIC` writes into the global scope as "result".
        var run = ((IAction)Run(cx)).CreateScope();
        run.Set("x", 21);
        run.Run();
        Assert.Equal(42.0, cx.GlobalScope.Get("result").GetNumber());
    }

    [Fact]
    public void Template_gives_a_new_instance_from_its_own_scope_each_time()
    {
        var cx = Load(@"
type list ""Zendazo.Runtime.ZendazoList, RalveVan""
scope item
  n init_n
end
code init_n
  LIT_INT 7 r0
  RETURN r0
end
code make_item
  LOAD 0 item.n r0
  BEGIN_ARGS 2
  PUSH_ARG r0
  PUSH_ARG r0
  LIT_LIST r1
  RETURN r1
end
code main
  LIT_TEMPLATE list item make_item r0
  RETURN r0
end
entry """" main main");
        // Each `Instantiate` builds a new list, and `make_item` pushes n twice, so the list has 2
        // items and index 1 holds 7.
        var template = (Template<ZendazoList>)Run(cx);
        var a = template.Instantiate();
        Assert.NotSame(a, template.Instantiate());
        Assert.Equal(2, a.Count);
        Assert.Equal(7.0, ((IDataSource)a)[1]);
    }

    public class Injected
    {
        public readonly ZendazoContext Cx;
        public readonly IScope Scope;
        public readonly string Greeting;
        public readonly int Retries;

        [ZendazoConstructor]
        public Injected(ZendazoContext cx, IScope scope, string greeting, int retries = 3)
        {
            // The constructor only stores its arguments, so the test can check what the runtime
            // passed.
            Cx = cx;
            Scope = scope;
            Greeting = greeting;
            Retries = retries;
        }
    }

    [Fact]
    public void Newobj_static_injects_constructor_arguments_by_name_and_defaults_the_rest()
    {
        var cx = Load(@"
type injected ""ZendazoTests+Injected, RalveVan.Tests""
type context ""Zendazo.Runtime.ZendazoContext, RalveVan""
type iscope ""Zendazo.IScope, RalveVan""
type string ""System.String""
type int ""System.Int32""
method new_injected injected .ctor context iscope string int
code main
  NEWOBJ_STATIC new_injected r0
  RETURN r0
end
entry """" main main");
        // The context and scope are supplied by type, "greeting" comes from this injection by
        // parameter name, and `retries`, with nothing injected, keeps its default 3.
        cx.InjectDependency("greeting", "hello");
        var o = (Injected)Run(cx);
        Assert.Same(cx, o.Cx);
        Assert.Same(cx.GlobalScope, o.Scope);
        Assert.Equal("hello", o.Greeting);
        Assert.Equal(3, o.Retries);
    }

    public class Point2
    {
        public int X, Y;
    }

    [ZendazoCustomValue(typeof(Point2))]
    public class Point2CustomValue : ICustomValue
    {
        public bool TryParse(string text, out byte[] bs)
        {
            throw new NotSupportedException();
        }

        public object Instantiate(byte[] bs, int off, int count)
        {
            // X is read from the first four bytes and Y from the last four; for an 8-byte literal,
            // X is read at `off` and Y at `off + 4`.
            return new Point2 { X = BitConverter.ToInt32(bs, off), Y = BitConverter.ToInt32(bs, off + count - 4) };
        }

        public string PrettyPrint(byte[] bs, int off, int count)
        {
            throw new NotSupportedException();
        }
    }

    [Fact]
    public void Custom_value_literal_is_made_by_its_ICustomValue_class()
    {
        var cx = Load(@"
type point ""ZendazoTests+Point2, RalveVan.Tests"" token
code main
  LIT_CUSTOMVAL point 0300000004000000 r0
  RETURN r0
end
entry """" main main");
        var p = (Point2)Run(cx);
        Assert.Equal(3, p.X);
        Assert.Equal(4, p.Y);
    }

    [Fact]
    public void Json_library_round_trips_through_script_values()
    {
        var cx = Load(@"
type json ""Zendazo.Lib.JsonLibrary, RalveVan""
type context ""Zendazo.Runtime.ZendazoContext, RalveVan""
type string ""System.String""
type object ""System.Object""
method new_json json .ctor context
method parse json constmethod_string_to_zendazo string token
method print json constmethod_zendazo_to_string object token
code main
  NEWOBJ_STATIC new_json r0
  LIT_STRING ""{\""a\"":[1,2.5,\""x\""],\""b\"":true}"" r1
  BEGIN_ARGS 1
  PUSH_ARG r1
  CALL_STATIC r0 parse r2
  BEGIN_ARGS 1
  PUSH_ARG r2
  CALL_STATIC r0 print r3
  RETURN r3
end
entry """" main main");
        // The parse-then-print round trip prints the whole number 1 as "1.0", while keys keep
        // their input order.
        Assert.Equal("{\"a\":[1.0,2.5,\"x\"],\"b\":true}", Run(cx));
    }

    [Fact]
    public void Script_error_carries_a_stack_frame_per_call()
    {
        var cx = Load(@"
code fail
  DEBUG_LOC ""lib.zz"" 3
  LIT_UNDEFINED r0
  BEGIN_ARGS 0
  DEREF_CALL r0 r1
  RETURN r1
end
function broken - fail
end
code main
  DEBUG_LOC ""main.zz"" 7
  LIT_FUNC broken r0
  BEGIN_ARGS 0
  DEREF_CALL r0 r1
  RETURN r1
end
entry """" main main");
        object o;
        var ex = Assert.Throws<ZendazoScriptException>(() => cx.TryGetObject("", "main", out o));
        Assert.IsType<NotCallableException>(ex.InnerException);
        Assert.Equal(2, ex.StackFrames.Count);
        Assert.Equal("lib.zz", ex.StackFrames[0].File);
        Assert.Equal(3, ex.StackFrames[0].Line);
        Assert.Equal("function broken", ex.StackFrames[0].Name);
        Assert.Equal("main.zz", ex.StackFrames[1].File);
        Assert.Equal(7, ex.StackFrames[1].Line);
    }

    [Fact]
    public void Values_coerce_and_print_by_their_content()
    {
        Assert.Equal(4.5, Coerce.ToNumber(Value.Make(4.5)));
        Assert.False(Coerce.ToBoolean(Value.Make(false)));
        Assert.Equal("x", Coerce.ToString(Value.Make("x")));
        Assert.Equal(5.0, Value.MakeDynamic(5).GetNumber());
        // A large whole number prints as plain digits, with no exponent or decimals.
        Assert.Equal("1765400000000", Helpers.ToString(1765400000000.0));
        // A string comparison would put "2" after "10", so true here shows the number and the
        // string are compared numerically.
        Assert.True(Helpers.Op_lt((object)2.0, (object)"10"));
    }

    [Fact]
    public void Script_map_and_list_marshal_to_dictionary_and_list_lookups()
    {
        // The script map is seen through `IDictionary<string, double>` and the list through
        // `IList<string>`, with lookups reading the script values.
        var dict = DynamicMarshal.ObjectToValue<System.Collections.Generic.IDictionary<string, double>>(new ZendazoMap(new[] { "a" }, new[] { Value.Make(1.5) }));
        Assert.True(dict.ContainsKey("a"));
        Assert.Equal(1.5, dict["a"]);
        var list = DynamicMarshal.ObjectToValue<System.Collections.Generic.IList<string>>(new ZendazoList(new[] { Value.Make("x"), Value.Make("y") }));
        Assert.Equal(1, list.IndexOf("y"));
    }
}
