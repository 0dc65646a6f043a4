using System;

namespace Privobex.Web.PageFree;

/// <summary>
/// Another URL of the page, which redirects to its canonical URL.
/// </summary>
[AttributeUsage(AttributeTargets.Class, AllowMultiple = true, Inherited = false)]
public sealed class AlternateUrlAttribute : Attribute
{
    public AlternateUrlAttribute(string url) => this.Url = url;

    public string Url { get; }
    public RedirectType RedirectType { get; set; } = RedirectType.Permanent;
    public bool CopyQueryString { get; set; }
}
