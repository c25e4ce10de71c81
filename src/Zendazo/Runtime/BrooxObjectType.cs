/*
 * Names the runtime object kinds, numbered from 1 so the default value 0 names no member.
 */
using System;

namespace Zendazo.Runtime
{
    public enum BrooxObjectType
    {
        String = 1,
        Scope,
        Code,
        ModuleRef,
        MethodRef,
        TypeRef,
        Function
    }
}
