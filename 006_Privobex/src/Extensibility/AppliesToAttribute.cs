using System;

namespace Privobex.Extensibility;

/// <summary>
/// Limits a component to the products it works in.
/// </summary>
[AttributeUsage(AttributeTargets.Class, AllowMultiple = false)]
public sealed class AppliesToAttribute : Attribute
{
    public AppliesToAttribute(PrivobexProduct products) => this.Products = products;

    public PrivobexProduct Products { get; }
}
