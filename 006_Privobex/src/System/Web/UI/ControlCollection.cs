using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Privobex.Web.Controls;

namespace System.Web.UI;

/// <summary>
/// The children of a control. It is also a list of simple controls, where a hosted simple control
/// stands in place of its host, and a child that is no simple control reads as null.
/// </summary>
public class ControlCollection : IList<Control>, IList<ISimpleControl>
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

    ISimpleControl IList<ISimpleControl>.this[int index]
    {
        get => AsSimpleControl(this.items[index]);
        set => this[index] = AsControl(value);
    }
    void ICollection<ISimpleControl>.Add(ISimpleControl item) => this.Add(AsControl(item));
    void IList<ISimpleControl>.Insert(int index, ISimpleControl item) => this.AddAt(index, AsControl(item));
    int IList<ISimpleControl>.IndexOf(ISimpleControl item) => this.items.FindIndex(c => AsSimpleControl(c) == item);
    bool ICollection<ISimpleControl>.Contains(ISimpleControl item) => ((IList<ISimpleControl>)this).IndexOf(item) >= 0;
    bool ICollection<ISimpleControl>.Remove(ISimpleControl item)
    {
        int index = ((IList<ISimpleControl>)this).IndexOf(item);
        if (index < 0)
            return false;
        this.RemoveAt(index);
        return true;
    }
    void ICollection<ISimpleControl>.CopyTo(ISimpleControl[] array, int arrayIndex) => this.items.Select(AsSimpleControl).ToList().CopyTo(array, arrayIndex);
    IEnumerator<ISimpleControl> IEnumerable<ISimpleControl>.GetEnumerator() => this.items.Select(AsSimpleControl).GetEnumerator();

    private static ISimpleControl AsSimpleControl(Control control) => control is SimpleControlHost host ? host.Content : control as ISimpleControl;
    private static Control AsControl(ISimpleControl control) => control as Control ?? new SimpleControlHost(control);

    private void Adopt(Control child)
    {
        child.Parent?.Controls.Remove(child);
        child.Parent = this.Owner;
    }
}
