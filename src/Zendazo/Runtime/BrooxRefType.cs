namespace Zendazo.Runtime
{
    // Kind byte of a TypeRef / MethodRef in the image: by metadata token (as ModuleRef mode 0) or by name (mode 1).
    public enum BrooxTypeRefType : byte
    {
        Resolve = 0,
        Named = 1,
    }

    /// <summary>
    /// Same encoding as BrooxTypeRefType, applied to method references.
    /// </summary>
    public enum BrooxMethodRefType : byte
    {
        Resolve = 0,
        Named = 1,
    }
}
