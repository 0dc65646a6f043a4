using System.Collections;
using System.Collections.Generic;

namespace System.Web.UI;

public class ControlCollection : IList<Control>
{
    private readonly List<Control> items = new();

    public ControlCollection(Control owner)
    {
        this.Owner = owner;
    }

    protected Control Owner { get; }

    public int Count => this.items.Count;
    public bool IsReadOnly => false;

    public Control this[int index]
    {
        get => this.items[index];
        set
        {
            this.Adopt(value);
            this.items[index].Parent = null;
            this.items[index] = value;
        }
    }

    public virtual void Add(Control child)
    {
        ArgumentNullException.ThrowIfNull(child);
        this.Adopt(child);
        this.items.Add(child);
        this.Owner.AddedControl(child, this.items.Count - 1);
    }
    public virtual void AddAt(int index, Control child)
    {
        ArgumentNullException.ThrowIfNull(child);
        this.Adopt(child);
        this.items.Insert(index, child);
        this.Owner.AddedControl(child, index);
    }
    public void Insert(int index, Control item) => this.AddAt(index, item);
    public virtual void Clear()
    {
        foreach (var c in this.items)
            c.Parent = null;
        this.items.Clear();
    }
    public bool Contains(Control item) => this.items.Contains(item);
    public void CopyTo(Control[] array, int arrayIndex) => this.items.CopyTo(array, arrayIndex);
    public int IndexOf(Control item) => this.items.IndexOf(item);
    public virtual bool Remove(Control item)
    {
        if (!this.items.Remove(item))
            return false;
        item.Parent = null;
        return true;
    }
    public virtual void RemoveAt(int index) => this.Remove(this.items[index]);

    public IEnumerator<Control> GetEnumerator() => this.items.GetEnumerator();
    IEnumerator IEnumerable.GetEnumerator() => this.items.GetEnumerator();

    private void Adopt(Control child)
    {
        child.Parent?.Controls.Remove(child);
        child.Parent = this.Owner;
    }
}
