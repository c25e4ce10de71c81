/*
 * Kinds of dependency, where None is another name for Empty and both are zero.
 */
using System;

namespace Zendazo.Runtime
{
    public enum DependencyType
    {
        Empty,
        None = Empty,
        Variable,
        NoDepsVariable,
        DynamicVariable,
        Object,
        Equation
    }
}
