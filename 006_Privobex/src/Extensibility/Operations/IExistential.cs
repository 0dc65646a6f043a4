namespace Privobex.Extensibility.Operations;

/// <summary>
/// A configuration whose item may be absent; when it should be absent, nothing else about it is compared.
/// </summary>
public interface IExistential
{
    bool Exists { get; }
}
