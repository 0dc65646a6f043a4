namespace Privobex.Extensibility.ScriptLanguages;

/// <summary>
/// The kind of value a parameter takes, chosen by the text, boolean, switch and list options.
/// </summary>
public enum ScriptParameterType
{
    Text,
    Boolean,
    Switch,
    List
}
