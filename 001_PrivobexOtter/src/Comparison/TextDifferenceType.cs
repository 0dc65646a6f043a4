namespace Privobex.Otter.Comparison;

/// <summary>
/// Kind of change for one item in a text comparison.
/// </summary>
public enum TextDifferenceType
{
    /// <summary>
    /// The item has been deleted.
    /// </summary>
    Delete,
    /// <summary>
    /// The item has been inserted.
    /// </summary>
    Insert,
    /// <summary>
    /// The item has not changed.
    /// </summary>
    Equal
}
