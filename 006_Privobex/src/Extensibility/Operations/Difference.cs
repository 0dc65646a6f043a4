#nullable enable
namespace Privobex.Extensibility.Operations;

/// <summary>
/// A property whose actual value differs from the template's.
/// </summary>
public sealed class Difference
{
    public Difference(string name, object? templateValue, object? actualValue)
    {
        this.Name = name;
        this.TemplateValue = templateValue;
        this.ActualValue = actualValue;
    }

    public string Name { get; }
    public object? TemplateValue { get; }
    public object? ActualValue { get; }

    public override string ToString() => $"{this.Name}: template={this.TemplateValue}, actual={this.ActualValue}";
}
