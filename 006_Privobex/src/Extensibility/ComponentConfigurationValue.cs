#nullable enable
namespace Privobex.Extensibility;

/// <summary>
/// A configured property value as it was written (it may contain variables); converts to its text.
/// </summary>
public readonly struct ComponentConfigurationValue
{
    private readonly string? value;

    public ComponentConfigurationValue(string? value) => this.value = value;

    public bool IsEmpty => string.IsNullOrEmpty(this.value);

    public override string ToString() => this.value ?? string.Empty;

    public static implicit operator string?(ComponentConfigurationValue value) => value.value;
}
