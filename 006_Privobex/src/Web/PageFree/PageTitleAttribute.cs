using System;

namespace Privobex.Web.PageFree;

/// <summary>
/// Inherited, so a subclass shows the base page's title unless it sets its own.
/// </summary>
[AttributeUsage(AttributeTargets.Class, Inherited = true)]
public sealed class PageTitleAttribute : Attribute
{
    public PageTitleAttribute(string title) => this.Title = title;

    public string Title { get; }
}
