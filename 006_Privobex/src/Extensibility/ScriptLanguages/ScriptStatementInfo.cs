#nullable enable
using System;
using System.Collections.Generic;

namespace Privobex.Extensibility.ScriptLanguages;

/// <summary>
/// A call of a script: its name, the parameter values passed, and the operation that runs it.
/// </summary>
public sealed class ScriptStatementInfo
{
    public ScriptStatementInfo(string scriptName, IReadOnlyDictionary<string, string>? parameters, Type operationType)
    {
        this.ScriptName = scriptName;
        this.Parameters = parameters ?? new Dictionary<string, string>();
        this.OperationType = operationType;
    }

    public string ScriptName { get; }
    public IReadOnlyDictionary<string, string> Parameters { get; }
    public Type OperationType { get; }
}
