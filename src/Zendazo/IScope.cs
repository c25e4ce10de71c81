/*
 * Assigns named values in a scope, with overloads for bool, int, double, string, object and
 * delegates that return an object.
 */
using System;

namespace Zendazo
{
    public interface IScope
    {
        void Set(string s, object value);
        void Set(string s, bool value);
        void Set(string s, int value);
        void Set(string s, double value);
        void Set(string s, string value);
        void Set(string s, Func<object> value);
    }
}
