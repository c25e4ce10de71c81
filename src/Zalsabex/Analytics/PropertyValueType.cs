namespace Zalsabex.Analytics
{
    // The type of an event property; its name is the type suffix of the property's JSON key ("name:TYPE").
    public enum PropertyValueType
    {
        /// <summary>
        /// Written by number as a 4-byte int, so reordering or inserting members changes the binary
        /// format.
        /// </summary>
        INTEGER,
        FLOAT,
        TIMESTAMP,
        BOOLEAN,
        STRING,
        INTEGER_REPEATED,
        FLOAT_REPEATED,
        TIMESTAMP_REPEATED,
        BOOLEAN_REPEATED,
        STRING_REPEATED,
    }
}
