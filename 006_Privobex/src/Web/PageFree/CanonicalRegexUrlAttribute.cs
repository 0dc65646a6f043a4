using System;

namespace Privobex.Web.PageFree;

/// <summary>
/// Serves an IPageFreeRegexHandler at the paths its UrlRegex matches.
/// </summary>
[AttributeUsage(AttributeTargets.Class, Inherited = false)]
public sealed class CanonicalRegexUrlAttribute : Attribute
{
}
