namespace System.Web.UI;

/// <summary>
/// The children of a control that cannot have any.
/// </summary>
public class EmptyControlCollection : ControlCollection
{
    public EmptyControlCollection(Control owner)
        : base(owner)
    {
    }

    public override void Add(Control child) => throw new InvalidOperationException(this.Owner.GetType().Name + " cannot have children.");
    public override void AddAt(int index, Control child) => this.Add(child);
}
