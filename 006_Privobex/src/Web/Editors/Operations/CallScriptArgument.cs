namespace Privobex.Web.Editors.Operations;

/// <summary>
/// A parameter of a called script, and the value the operation gives it.
/// </summary>
public sealed class CallScriptArgument
{
    public string Name { get; set; }
    public string Description { get; set; }
    public string DefaultValue { get; set; }
    public string Value { get; set; }
    public bool Required { get; set; }
    public bool IsOutput { get; set; }
    public bool IsBooleanOrSwitch { get; set; }
}
