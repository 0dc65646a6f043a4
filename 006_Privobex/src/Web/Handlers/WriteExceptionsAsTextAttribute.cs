using System;

namespace Privobex.Web.Handlers;

/// <summary>
/// An error of this handler or method is answered as plain text instead of an error page.
/// </summary>
[AttributeUsage(AttributeTargets.Class | AttributeTargets.Method, Inherited = true)]
public sealed class WriteExceptionsAsTextAttribute : Attribute
{
}
