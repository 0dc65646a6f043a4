// Placeholder until the owner's type lands on main.
namespace System.Web.UI;

public class EmptyControlCollection : ControlCollection
{
    public EmptyControlCollection(Control owner)
        : base(owner)
    {
    }

    public override void Add(Control child) => throw new InvalidOperationException(this.Owner.GetType().Name + " cannot have children.");
    public override void AddAt(int index, Control child) => this.Add(child);
}
