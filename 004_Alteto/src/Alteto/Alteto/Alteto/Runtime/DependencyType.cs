using System;

namespace Zendazo.Runtime
{
    public enum DependencyType
    {
        Empty,
        Variable,
        NoDepsVariable,
        DynamicVariable,
        Object,
        Equation
    }
}
