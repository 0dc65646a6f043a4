#nullable enable
namespace Privobex.Documentation;

/// <summary>
/// A highlighted directory path.
/// </summary>
public sealed class DirectoryHilite(string? path) : Hilite(path)
{
}
