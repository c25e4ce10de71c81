/*
 * Exposes an equation's current value in four forms and lets handlers subscribe to its changes.
 */
using System;

namespace Zendazo
{
    public interface IEquation
    {
        bool Connect(ValueChangedDelegate eventhandler);
        void Disconnect(ValueChangedDelegate eventhandler);

        String GetStringValue();
        Double GetNumberValue();
        Boolean GetBooleanValue();
        Object GetObjectValue();
    }
}
