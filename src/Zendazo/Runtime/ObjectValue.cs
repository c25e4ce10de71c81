/*
 * Wraps an arbitrary object as a script Value that is always truthy and numerically 0. It prints
 * as "[object " plus the type's full name plus "]" and hands out the object itself from GetObject
 * and GetDynamicValue. Comparisons with strings, numbers and bools reduce to whether the wrapped
 * object is non-null.
 */
using System.Linq.Expressions;

namespace Zendazo.Runtime
{
    public class ObjectValue : Value
    {
        private object _o;
        public ObjectValue(object o)
        {
            _o = o;
        }
        public override int GetHashCode()
        {
            return _o.GetHashCode();
        }
        public override double GetNumber()
        {
            return 0;
        }
        public override bool GetBoolean()
        {
            return true;
        }
        public override string GetString()
        {
            return "[object " + _o.GetType().FullName + "]";
        }
        public override object GetObject()
        {
            return _o;
        }
        #region used by JSInterp
        public override object GetDynamicValue()
        {
            return _o;
        }
        #endregion


        #region == implementations
        internal override bool Op_eq_str(string b)
        {
            return Helpers.ToBoolean(b) == (_o != null);    //"" == true ? false : true
        }

        internal override bool Op_eq_double(double b)
        {
            return ((_o != null) == !(b == 0));   //0 == false ? true : false
        }
        internal override bool Op_eq_bool(bool b)
        {
            return (_o != null) == (b == true);   //true == true ? true : false
        }
        internal override bool Op_eq_object(object o)
        {
            return Helpers.Op_eq(o, _o);
        }
        /// <summary>
        /// Double dispatch: the other value decides how it compares with this raw object; this
        /// class's own Op_eq_object defers to Helpers.Op_eq.
        /// </summary>
        internal override bool Op_eq_Value(Value r)
        {
            return r.Op_eq_object(_o);
        }
        #endregion
    }
}
