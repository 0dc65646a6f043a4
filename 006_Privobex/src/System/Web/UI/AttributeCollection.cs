using System.Collections;
using System.Collections.Generic;

namespace System.Web.UI;

/// <summary>
/// The HTML attributes of a control, by case-insensitive name.
/// </summary>
public sealed class AttributeCollection
{
    private readonly Dictionary<string, string> items = new(StringComparer.OrdinalIgnoreCase);

    public string this[string key]
    {
        get => this.items.GetValueOrDefault(key);
        set => this.items[key] = value;
    }
    public ICollection Keys => this.items.Keys;
    public int Count => this.items.Count;

    public void Add(string key, string value) => this.items[key] = value;
    public void Remove(string key) => this.items.Remove(key);
}
