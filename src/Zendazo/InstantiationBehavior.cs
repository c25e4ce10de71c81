/*
 * Lists the named instantiation modes, with Default as zero.
 */
using System;

namespace Zendazo
{
    public enum InstantiationBehavior
    {
        Default,
        Lazy,
        Strict,
        DefaultLazy,
        DefaultStrict,
        Singleton,
    }
}
