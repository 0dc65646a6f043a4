using System;

namespace Privobex.Extensibility.Configurations;

/// <summary>
/// Marks the property (or properties) whose values identify a configuration item on a server.
/// </summary>
[AttributeUsage(AttributeTargets.Property, AllowMultiple = false)]
public sealed class ConfigurationKeyAttribute : Attribute
{
}
