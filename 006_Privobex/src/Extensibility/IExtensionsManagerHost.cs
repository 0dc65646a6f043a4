namespace Privobex.Extensibility;

/// <summary>
/// Where an application keeps its extension packages and the folder they are unpacked to.
/// </summary>
public interface IExtensionsManagerHost
{
    string ExtensionsPath { get; }
    string ExtensionsTempPath { get; }
}
