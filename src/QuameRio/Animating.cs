using System;
using System.Collections.Generic;
using Action = System.Action;

namespace QuameRio
{
    // A value that is animated towards: Value is where it is going, DisplayValue where it is shown now.
    public class Animating<T>
    {
        T _display;

        public T Value { get; set; }

        public T DisplayValue
        {
            get { return _display; }
            set
            {
                // Setting an equal value raises no DisplayValueChanged, so listeners fire only on
                // a real change.
                if (EqualityComparer<T>.Default.Equals(_display, value))
                    return;
                _display = value;
                if (DisplayValueChanged != null)
                    DisplayValueChanged();
            }
        }

        // jump: both the target and the shown value
        public T Both
        {
            set
            {
                // Value is set first, so a DisplayValueChanged handler already sees the new
                // target.
                Value = value;
                DisplayValue = value;
            }
        }

        public event Action DisplayValueChanged;
    }
}
