using System;
using Messaging;

#pragma warning disable 1591

namespace Eldelin.Msg.Common
{
    // The Common schema is not in the repo: the fields of a DateTime are unknown, so all of them are kept in its
    // dynamic fields and written back as they came.
    public class DateTime
    : IMessage
    , ICloneable
    {
        public string MessageTypeName { get { return this.GetType().FullName; } }

        private Messaging.DynamicMessage _dynamicmessage;

        /// <summary>
        /// Every field goes to _dynamicmessage, created on first use. A message with no field set
        /// serializes to nothing.
        /// </summary>
        public void SetField(string name, object value)
        {
            if (_dynamicmessage == null) { _dynamicmessage = new Messaging.DynamicMessage(); }
            _dynamicmessage.SetField(name, value);
        }

        /// <summary>
        /// The clone gets its own DynamicMessage from Clone().
        /// </summary>
        public object Clone()
        {
            var clone = new DateTime();
            if (_dynamicmessage != null) { clone._dynamicmessage = (Messaging.DynamicMessage)_dynamicmessage.Clone(); }
            return clone;
        }

        public void Serialize(IMessageWriter writer)
        {
            if (_dynamicmessage != null) { _dynamicmessage.Serialize(writer); }
        }

        public IMessage MakeObjectField(string name)
        {
            if (_dynamicmessage == null) { _dynamicmessage = new Messaging.DynamicMessage(); }
            return _dynamicmessage.MakeObjectField(name);
        }

        /// <summary>
        /// There are no declared fields, so nothing is required.
        /// </summary>
        public void Validate(string prefix)
        {
        }

        public void Clear()
        {
            _dynamicmessage = null;
        }
    }
}
