using System;

namespace Privobex.Web.PageFree;

/// <summary>
/// The URL path that a page or handler is served at.
/// </summary>
[AttributeUsage(AttributeTargets.Class, Inherited = false)]
public sealed class CanonicalUrlAttribute : Attribute
{
    public CanonicalUrlAttribute(string url) => this.Url = url;

    public string Url { get; }
}
