/*
 * Attributes that tie .NET code to scripts: NamedAttribute gives a parameter its script name and
 * an optional default, ZendazoCustomValueAttribute links a class to the type whose literals it
 * parses, and the rest carry object, property, child and constructor metadata. Each stores only
 * what its constructor and setters receive.
 */
using System;

namespace Zendazo.Runtime
{
    // Script name (and default) of a method parameter; read by Binding.MethodGroupMember.
    [AttributeUsage(AttributeTargets.Parameter)]
    public sealed class NamedAttribute : Attribute
    {
        /// <summary>
        /// Set only through DefaultValue; until then it is null and HasDefaultValue stays false.
        /// </summary>
        private object _defaultvalue;

        public NamedAttribute(string name)
        {
            Name = name;
        }

        public string Name { get; private set; }

        public bool HasDefaultValue { get; private set; }

        public object DefaultValue
        {
            get { return _defaultvalue; }
            // Any assignment, even of null, counts as a default, so HasDefaultValue tells "default
            // is null" apart from "no default".
            set { _defaultvalue = value; HasDefaultValue = true; }
        }
    }

    // Marks the ICustomValue class that parses literals of Type (ZendazoContext.GetICustomValue).
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class ZendazoCustomValueAttribute : Attribute
    {
        public ZendazoCustomValueAttribute(Type type)
        {
            Type = type;
        }

        /// <summary>
        /// GetICustomValue matches this against the requested type exactly, so a base or derived
        /// type does not count.
        /// </summary>
        public Type Type { get; private set; }
    }

    // The attributes below are metadata for the Zendazo compiler; nothing reads them at run time.
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Struct)]
    public sealed class ZendazoObjectAttribute : Attribute
    {
        public ZendazoObjectAttribute() { }
        /// <summary>
        /// This and ZendazoChildObjectAttribute below leave Name null when built without a name.
        /// </summary>
        public ZendazoObjectAttribute(string name) { Name = name; }
        public string Name { get; private set; }
        public bool Toplevel { get; set; }
        public InstantiationBehavior InstantiationBehavior { get; set; }
        public ScopingBehavior ScopingBehavior { get; set; }
        public string[] ScopeVariables { get; set; }
        public string[] ScopeNoDepsVariables { get; set; }
        public string OnLoaded { get; set; }
    }

    [AttributeUsage(AttributeTargets.Property)]
    public sealed class ZendazoPropertyAttribute : Attribute
    {
        public ZendazoPropertyAttribute(string name) { Name = name; }
        public string Name { get; private set; }
        public Type Type { get; set; }
        public bool Required { get; set; }
        public bool IsNameProperty { get; set; }
        public string RegistryName { get; set; }
    }

    [AttributeUsage(AttributeTargets.Method)]
    public sealed class ZendazoChildObjectAttribute : Attribute
    {
        public ZendazoChildObjectAttribute() { }
        public ZendazoChildObjectAttribute(string name) { Name = name; }
        public string Name { get; private set; }
        public ChildCount Count { get; set; }
    }

    [AttributeUsage(AttributeTargets.Parameter)]
    public sealed class ZendazoChildPropertyAttribute : Attribute
    {
        public ZendazoChildPropertyAttribute(string name) { Name = name; }
        public string Name { get; private set; }
        public Type Type { get; set; }
    }

    [AttributeUsage(AttributeTargets.Constructor)]
    public sealed class ZendazoConstructorAttribute : Attribute
    {
    }
}
