namespace Zendazo.Runtime
{
    // represents a special sentinal type we use to inform the code engine it should use a default argument from a method handler
    public class DefaultArgument : ScriptObject
    {
        /// <summary>
        /// Single shared instance; the private constructor keeps it unique, so reference comparison
        /// with Instance detects the sentinel.
        /// </summary>
        static public DefaultArgument Instance = new DefaultArgument();

        private DefaultArgument() { }

        public int property_count { get { return 0; } }

        public void subscript_set(object idx, object val)
        {
        }

        /// <summary>
        /// Reads return the sentinel itself and writes are ignored, so chained access never throws.
        /// </summary>
        public object subscript_get(object idx)
        {
            return this;
        }

        public void property_set(string name, object val)
        {
        }

        public object property_get(string name)
        {
            return this;
        }

        public override string ToString()
        {
            return "";
        }

        public override int GetHashCode()
        {
            return 0;
        }
    }
}
