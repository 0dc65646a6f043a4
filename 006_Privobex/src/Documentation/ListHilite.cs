#nullable enable
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace Privobex.Documentation;

/// <summary>
/// A comma-separated list of highlighted values; items that are descriptions keep their own formatting.
/// </summary>
public sealed class ListHilite : IDescriptionContent
{
    private readonly object[] items;

    public ListHilite(IEnumerable<object?> items)
    {
        // Null items are dropped. Items that are not description content become Hilites of their
        // ToString text, so every item is shown highlighted.
        this.items = items.Where(i => i != null).Select(i => i is IDescriptionContent ? i! : new Hilite(i!.ToString())).ToArray();
    }

    void IDescriptionContent.WriteHtml(StringBuilder buffer)
    {
        // The separator goes before every item but the first, so an empty list writes nothing and
        // one item writes no comma.
        for (int i = 0; i < this.items.Length; i++)
        {
            if (i > 0)
                buffer.Append(", ");
            DescriptionContent.WriteHtml(buffer, this.items[i]);
        }
    }
    void IDescriptionContent.WriteText(StringBuilder buffer)
    {
        for (int i = 0; i < this.items.Length; i++)
        {
            if (i > 0)
                buffer.Append(", ");
            DescriptionContent.WriteText(buffer, this.items[i]);
        }
    }
}
