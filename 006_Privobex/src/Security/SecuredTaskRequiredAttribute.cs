using System;

namespace Privobex.Security;

/// <summary>
/// Declares that a page, handler or AJAX method may only be used by users who can perform <see cref="Task"/>; repeat it to require several.
/// </summary>
[AttributeUsage(AttributeTargets.Class | AttributeTargets.Method, AllowMultiple = true, Inherited = false)]
public sealed class SecuredTaskRequiredAttribute(OtterSecuredTask task) : Attribute
{
    public OtterSecuredTask Task { get; } = task;
}
