#nullable enable
using System.Collections.Generic;
using Privobex.Extensibility.ScriptLanguages;

namespace Privobex.Extensibility.Operations;

/// <summary>
/// An operation that runs a script of a script language, passing it arguments and environment variables.
/// </summary>
public interface IScriptingOperation
{
    ScriptLanguageInfo ScriptLanguage { get; }
    string? Arguments { get; set; }
    IReadOnlyDictionary<string, string>? EnvironmentVariables { get; set; }
}
