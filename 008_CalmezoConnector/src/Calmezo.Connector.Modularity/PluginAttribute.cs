using System;

namespace Calmezo.Connector.Modularity
{
    [AttributeUsage(AttributeTargets.Property, AllowMultiple = false, Inherited = false)]
    public sealed class PluginAttribute : Attribute
    {
    }
}
