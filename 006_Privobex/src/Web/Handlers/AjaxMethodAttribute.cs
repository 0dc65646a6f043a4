using System;

namespace Privobex.Web.Handlers;

/// <summary>
/// Lets a static method be invoked by URL (see Ajax.GetUrl).
/// </summary>
[AttributeUsage(AttributeTargets.Method, Inherited = false)]
public sealed class AjaxMethodAttribute : Attribute
{
}
