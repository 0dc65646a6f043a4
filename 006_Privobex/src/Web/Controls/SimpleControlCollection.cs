using System.Collections.Generic;
using System.Linq;
using System.Web.UI;
using Privobex.Web.Controls.SimpleHtml;

namespace Privobex.Web.Controls
{
    /// <summary>
    /// A container with no element of its own; only its children are written.
    /// </summary>
    public sealed class SimpleControlCollection : Element, ISimpleControlContainer, IMandatoryClientIdPolicyContainer
    {
        public SimpleControlCollection()
            : base("uninclused")
        {
        }
        public SimpleControlCollection(params object[] content)
            : base("uninclused", content)
        {
        }
        public SimpleControlCollection(object content)
            : base("uninclused", content)
        {
        }

        bool? IMandatoryClientIdPolicyContainer.IsIdRequired
        {
            get { return false; }
        }
        IEnumerable<ISimpleControl> ISimpleControlContainer.GetChildControls()
        {
            // Cast throws if a child is not an ISimpleControl, such as a LiteralControl.
            return this.Controls.Cast<ISimpleControl>();
        }

        /// <summary>
        /// With a Page, the normal child rendering is used. Without one, ISimpleControl children
        /// and literals are written by hand, and anything else only leaves an HTML comment naming
        /// its type.
        /// </summary>
        protected override void Write(HtmlTextWriter writer, System.Action<HtmlTextWriter> innerStrategy)
        {
            // if in a form, render as-is (note: could change this to access the parent directly)
            if (((Control)this).Page != null)
            {
                base.RenderChildren(writer);
            }
            else
            {
                // this case is a hack; because the sharewebpart doesn't have ANY automatic control registration, we need to 
                // actively walk the tree (otherwise this would just work as above).
                foreach (var child in this.Controls)
                {
                    var child2 = child as ISimpleControl;
                    if (child2 != null)
                        child2.WriteHtml(writer);
                    else
                    {
                        var lc = child as LiteralControl;
                        if (lc != null)
                            writer.Write(lc.Text);
                        else
                            writer.Write("<!-- uninclused: " + child.GetType().FullName + " -->");
                    }
                }
            }
        }
    }
}
