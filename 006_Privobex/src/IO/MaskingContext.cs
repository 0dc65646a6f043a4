#nullable enable
namespace Privobex.IO;

/// <summary>
/// Selects the entries of a directory listing.
/// </summary>
public sealed class MaskingContext
{
    /// <summary>
    /// Every entry directly in the directory.
    /// </summary>
    public static MaskingContext Default { get; } = new();

    private MaskingContext()
    {
    }

    public bool Recurse => false;

    public bool IsMatch(string path) => true;
}
