namespace Privobex.Extensibility.VariableFunctions;

/// <summary>
/// The kind of value an extension configuration variable is expected to hold.
/// </summary>
public enum ExpectedValueDataType
{
    String,
    Integer,
    Double,
    Date,
    Boolean
}
