using System.Linq;

namespace System.Web.UI;

/// <summary>
/// A node of the Web Forms control tree. Page drives the Init, Load and PreRender stages over the
/// tree before it renders.
/// </summary>
public class Control
{
    private ControlCollection controls;
    private Page page;
    private int nextAutoId;
    private RenderMethod renderMethod;

    public event EventHandler DataBinding;
    public event EventHandler Disposed;
    public event EventHandler Init;
    public event EventHandler Load;
    public event EventHandler PreRender;
    public event EventHandler Unload;

    public virtual string ID { get; set; }
    public virtual bool Visible { get; set; } = true;
    public Control Parent { get; internal set; }
    public virtual Page Page
    {
        get => this.page ?? this as Page ?? this.Parent?.Page;
        set => this.page = value;
    }
    public virtual ControlCollection Controls => this.controls ??= this.CreateControlCollection();
    public HttpContext Context => this.Page?.RequestContext ?? HttpContext.Current;

    public Control NamingContainer
    {
        get
        {
            for (var p = this.Parent; p != null; p = p.Parent)
            {
                if (p is INamingContainer)
                    return p;
            }

            return null;
        }
    }
    public virtual string UniqueID
    {
        get
        {
            if (string.IsNullOrEmpty(this.ID))
                return null;

            var prefix = this.NamingContainer?.UniqueID;
            return string.IsNullOrEmpty(prefix) ? this.ID : prefix + "$" + this.ID;
        }
    }
    public virtual string ClientID => this.UniqueID?.Replace('$', '_');

    protected bool ChildControlsCreated { get; set; }

    public virtual bool HasControls() => this.controls != null && this.controls.Count > 0;

    /// <summary>
    /// Gives the control a generated ID ("ctl0", "ctl1"...) unique under its naming container.
    /// </summary>
    public void EnsureID()
    {
        if (!string.IsNullOrEmpty(this.ID))
            return;

        Control owner = this.NamingContainer;
        if (owner == null)
        {
            owner = this;
            while (owner.Parent != null)
                owner = owner.Parent;
        }

        this.ID = "ctl" + owner.nextAutoId++;
    }

    public virtual Control FindControl(string id)
    {
        if (string.IsNullOrEmpty(id) || !this.HasControls())
            return null;

        foreach (var child in this.controls.ToList<Control>())
        {
            if (child.ID == id)
                return child;

            var found = child.FindControl(id);
            if (found != null)
                return found;
        }

        return null;
    }

    public virtual void RenderControl(HtmlTextWriter writer)
    {
        if (this.Visible)
            this.Render(writer);
    }

    /// <summary>
    /// Makes the control render its children through the delegate instead.
    /// </summary>
    public void SetRenderMethodDelegate(RenderMethod renderMethod) => this.renderMethod = renderMethod;

    protected virtual ControlCollection CreateControlCollection() => new ControlCollection(this);
    /// <summary>
    /// Called after a child is added to <see cref="Controls"/> at the given index.
    /// </summary>
    protected internal virtual void AddedControl(Control control, int index)
    {
    }
    protected virtual void CreateChildControls()
    {
    }
    protected virtual void EnsureChildControls()
    {
        if (!this.ChildControlsCreated)
        {
            this.ChildControlsCreated = true;
            this.CreateChildControls();
        }
    }

    protected virtual void OnInit(EventArgs e) => this.Init?.Invoke(this, e);
    protected virtual void OnLoad(EventArgs e) => this.Load?.Invoke(this, e);
    protected virtual void OnPreRender(EventArgs e) => this.PreRender?.Invoke(this, e);
    protected virtual void OnUnload(EventArgs e) => this.Unload?.Invoke(this, e);
    protected virtual void OnDataBinding(EventArgs e) => this.DataBinding?.Invoke(this, e);

    protected virtual void Render(HtmlTextWriter writer) => this.RenderChildren(writer);
    protected virtual void RenderChildren(HtmlTextWriter writer)
    {
        if (this.renderMethod != null)
        {
            this.renderMethod(writer, this);
            return;
        }

        if (!this.HasControls())
            return;

        foreach (var child in this.controls.ToList<Control>())
            child.RenderControl(writer);
    }

    internal void InitRecursive()
    {
        this.ForEachChild(c => c.InitRecursive());
        this.OnInit(EventArgs.Empty);
    }
    internal void LoadRecursive()
    {
        this.OnLoad(EventArgs.Empty);
        this.ForEachChild(c => c.LoadRecursive());
    }
    internal void PreRenderRecursive()
    {
        if (!this.Visible)
            return;

        this.EnsureChildControls();
        this.OnPreRender(EventArgs.Empty);
        this.ForEachChild(c => c.PreRenderRecursive());
    }

    private void ForEachChild(Action<Control> action)
    {
        if (this.controls == null)
            return;

        for (int i = 0; i < this.controls.Count; i++)
            action(this.controls[i]);
    }
}
