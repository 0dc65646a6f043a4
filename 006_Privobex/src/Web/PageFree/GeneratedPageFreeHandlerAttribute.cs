using System;

namespace Privobex.Web.PageFree;

/// <summary>
/// Marks the method that creates the application's page router.
/// </summary>
[AttributeUsage(AttributeTargets.Method, Inherited = false)]
public sealed class GeneratedPageFreeHandlerAttribute : Attribute
{
}
