using System;

namespace Privobex.Web.Editors.Operations;

/// <summary>
/// The operation calls a script: its editor lists the script's parameters, which the provider
/// (an ICallScriptInfoProvider) reads.
/// </summary>
[AttributeUsage(AttributeTargets.Class, Inherited = true)]
public sealed class UsesCallScriptEditorAttribute : Attribute
{
    public UsesCallScriptEditorAttribute(Type callScriptInfoProvider) => this.CallScriptInfoProvider = callScriptInfoProvider;

    public Type CallScriptInfoProvider { get; }
}
