/*
 * Exception subclass that only passes its message to the base Exception.
 */
using System;

namespace Eldelin.JSONExtensions
{
    public class JSONException : Exception {
        public JSONException(string m) : base(m) {}
    }
}
