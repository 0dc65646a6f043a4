#nullable enable
namespace Privobex.Documentation;

/// <summary>
/// A description in two parts: a short one, e.g. the first line of an operation, and an optional longer one.
/// </summary>
public sealed class ExtendedRichDescription(RichDescription shortDescription, RichDescription? longDescription = null)
{
    public RichDescription ShortDescription { get; } = shortDescription;
    public RichDescription LongDescription { get; } = longDescription ?? new RichDescription();
}
