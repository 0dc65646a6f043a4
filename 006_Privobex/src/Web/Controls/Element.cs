/*
 * General HTML element control that renders a tag of any name with an attribute collection and
 * child controls; it can also write itself as a simple control or to a string. The constructors
 * apply registered defaults from ControlDefaulter, then turn content arguments into children
 * through CExtensions.GetControls, and ElementAttribute arguments land in Attributes. Subclasses
 * hook in through Initialize, AddRequiredClientResources and AddAttributesToRender, while the
 * lifecycle overrides are sealed. During prerender the element gets an ID when the client-id
 * policy up its parent chain requires one, and it registers client resources with a hosting page.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Text;
using System.Web;
using System.Web.UI;
using Privobex.Web.ClientResources;

namespace Privobex.Web.Controls
{
    public partial class Element : SimplePageControl, IAttributeAccessor, IMandatoryClientIdPolicyContainer, ISimpleControl, ISimpleControlContainer
    {
        /// <summary>
        /// Defaults are applied here, before any content passed to the other constructors is added.
        /// </summary>
        public Element(string elementType)
        {
            if (string.IsNullOrEmpty(elementType))
                throw new ArgumentNullException("elementType");
            
            this.ElementType = elementType;
            ControlDefaulter.InitializeControl(this);
        }
        /// <summary>
        /// Passing this as the attribute source lets ElementAttribute values set attributes instead
        /// of adding children; an enumerable argument is flattened.
        /// </summary>
        public Element(string elementType, object content) :
            this(elementType)
        {
            if (content != null)
            {
                foreach (Control c in CExtensions.GetControls(content, this))
                {
                    this.Controls.Add(c);
                }
            }
        }
        /// <summary>
        /// Each argument is flattened in order, so strings, controls, attributes and nested
        /// sequences can be mixed, as in new Element("p", new ElementAttribute("class", "x"),
        /// "Hi").
        /// </summary>
        public Element(string elementType, params object[] content) :
            this(elementType)
        {
            if (content != null)
            {
                foreach (object arg in content)
                {
                    foreach (Control c in CExtensions.GetControls(arg, this))
                    {
                        this.Controls.Add(c);
                    }
                }
            }
        }

        /// <summary>
        /// These events are hidden behind compile-time errors and empty accessors, so handlers
        /// cannot be attached through Element.
        /// </summary>
        [Obsolete("Events are uninclused.", true)]
        public new event EventHandler DataBinding { add { } remove { } }
        [Obsolete("Events are uninclused.", true)]
        public new event EventHandler Disposed { add { } remove { } }
        [Obsolete("Events are uninclused.", true)]
        public new event EventHandler Init { add { } remove { } }
        [Obsolete("Events are uninclused.", true)]
        public new event EventHandler Load { add { } remove { } }
        [Obsolete("Events are uninclused.", true)]
        public new event EventHandler PreRender { add { } remove { } }
        [Obsolete("Events are uninclused.", true)]
        public new event EventHandler Unload { add { } remove { } }

        public string ElementType { get; }

        public NameValueCollection Attributes {get; } = new NameValueCollection();

        /// <summary>
        /// Null defers the client-id decision to the nearest ancestor that sets a value; see
        /// IsClientIdRequired.
        /// </summary>
        public bool? IsIdRequired { get; set; }

       
        public string Class
        {
            get { return this.Attributes["class"]; }
            set { this.Attributes["class"] = value; }
        }
        public string Style
        {
            get { return this.Attributes["style"]; }
            set { this.Attributes["style"] = value; }
        }

        /// <summary>
        /// For a single LiteralHtml child, the getter returns its text, HTML-decoding it unless it
        /// is flagged to be encoded on write. With several children, only the LiteralHtml ones
        /// contribute. The setter replaces all children with one encoded literal, and null becomes
        /// empty.
        /// </summary>
        public string InnerText
        {
            get 
            {
                if (this.HasControls())
                {
                    if (this.Controls.Count == 1)
                    {
                        var html = this.Controls[0] as LiteralHtml;
                        if (html != null)
                            return html.WriteEncoded ? html.Text : HttpUtility.HtmlDecode(html.Text);
                    }

                    StringBuilder sb = new StringBuilder();
                    foreach (var uic in this.Controls)
                    {
                        var html = uic as LiteralHtml;
                        if (html != null)
                            sb.Append(html.WriteEncoded ? html.Text : HttpUtility.HtmlDecode(html.Text));
                    }
                    return sb.ToString();
                }
                return string.Empty;
            }
            set 
            { 
                this.Controls.Clear();
                this.Controls.Add(new LiteralHtml(value ?? string.Empty, true));
            }
        }
        /// <summary>
        /// The getter mirrors InnerText: a lone encoded literal is HTML-encoded, a raw one is
        /// returned as is, and anything else is rendered through WriteInnerHtml. The setter
        /// replaces all children with one raw literal.
        /// </summary>
        public string InnerHtml
        {
            get
            {
                if (this.HasControls())
                {
                    if (this.Controls.Count == 1)
                    {
                        var html = this.Controls[0] as LiteralHtml;
                        if (html != null)
                            return html.WriteEncoded ? HttpUtility.HtmlEncode(html.Text) : html.Text;
                    }

                    using (var sw = new StringWriter())
                    using (var writer = new HtmlTextWriter(sw))
                    {
                        this.WriteInnerHtml(writer);
                        writer.Flush();
                        return sw.ToString();
                    }
                }
                return string.Empty;
            }
            set 
            { 
                this.Controls.Clear();
                this.Controls.Add(new LiteralHtml(value ?? string.Empty));
            }
        }

        /// <summary>
        /// Walks from this element up the parent chain, starting with this element's own setting,
        /// and returns the first non-null IsIdRequired found on a policy container; if none is set
        /// anywhere, the answer is true.
        /// </summary>
        protected bool IsClientIdRequired()
        {
            bool required = true;
            Control parent = this;
            do
            {
                var container = parent as IMandatoryClientIdPolicyContainer;
                var nullable = container == null ? (bool?)null : container.IsIdRequired;
                if (nullable != null)
                    return nullable.Value;

                parent = parent.Parent;
            } while (parent != null);

            return required;
        }

        string IAttributeAccessor.GetAttribute(string key)
        {
            return this.Attributes[key];
        }
        void IAttributeAccessor.SetAttribute(string key, string value)
        {
            this.Attributes[key] = value;
        }

        public void AddClass(string className)
        {
            AddClass(className, false);
        }
        /// <summary>
        /// Appends the class name after a space, or prepends it when addFirst is set, without
        /// checking for duplicates. With Class "a b", AddClass("c", true) gives "c a b".
        /// </summary>
        public void AddClass(string className, bool addFirst)
        {
            string currentClasses = this.Class;
            if (string.IsNullOrEmpty(currentClasses))
            {
                this.Class = className;
            }
            else
            {
                if (addFirst)
                {
                    this.Class = className + " " + currentClasses;
                }
                else
                {
                    this.Class = currentClasses + " " + className;
                }
            }
        }

        /// <summary>
        /// Visits the whole subtree and lets every Element in it register its resources. The lambda
        /// variable is set to null first so the lambda can call itself recursively.
        /// </summary>
        public void SetClientResources(IClientResourceHost host)
        {
            Action<Control> setClientResources = null;
            setClientResources = (control) =>
            {
                (control as Element)?.AddRequiredClientResources(host);
                foreach(var child in control.Controls)
                    setClientResources(child);
            };
            
            setClientResources(this);
        }

        /// <summary>
        /// Routes through the SlimHtmlTextWriter overload by casting the given writer.
        /// </summary>
        public void WriteHtml(HtmlTextWriter writer)
        {
            this.WriteHtml((SlimHtmlTextWriter)writer);
        }

        /// <summary>
        /// An invisible element gives an empty string; otherwise its HTML is written into a string
        /// buffer.
        /// </summary>
        public override string ToString()
        {
            if (!this.Visible)
            {
                return string.Empty;
            }

            using (var sw = new StringWriter())
            using (var writer = new HtmlTextWriter(sw))
            {
                this.WriteHtml(writer);
                return sw.ToString();
            }
        }

        protected virtual void AddRequiredClientResources(IClientResourceHost host)
        {
        }
        protected virtual void Initialize()
        {
        }

        /// <summary>
        /// Sealed so that subclasses build their children through Initialize.
        /// </summary>
        protected sealed override void CreateChildControls()
        {
            Initialize();
        }
        protected sealed override void OnInit(EventArgs e)
        {
            base.OnInit(e);
        }
        protected sealed override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
        }
        /// <summary>
        /// Resources are registered only when the page is an IClientResourceHost; other pages skip
        /// this step.
        /// </summary>
        protected sealed override void OnPreRender(EventArgs e)
        {
            if (this.IsClientIdRequired())
                this.EnsureID();

            var host = Page as IClientResourceHost;
            if (host != null)
                this.AddRequiredClientResources(host);

            base.OnPreRender(e);
        }

        /// <summary>
        /// An id is written when an ID was set explicitly, or when a ClientID exists and the policy
        /// requires one. AttributeMunge handlers receive the live collection before it is read, so
        /// their changes are rendered. Attributes with a null value are left out.
        /// </summary>
        protected virtual void AddAttributesToRender(HtmlTextWriter writer)
        {
            if (!string.IsNullOrEmpty(this.ID) || (!string.IsNullOrEmpty(this.ClientID) && this.IsClientIdRequired()))
                writer.AddAttribute("id", this.ClientID);
            this.AttributeMunge?.Invoke(this, new AttributeMungeEventArgs(this.Attributes));
            foreach (var key in this.Attributes.AllKeys)
            {
                var value = this.Attributes[key];
                if (value != null)
                    writer.AddAttribute(key, value);
            }
        }
        /// <summary>
        /// An invisible element renders nothing, not even its tag. Attributes are added before
        /// RenderBeginTag, which consumes them.
        /// </summary>
        protected virtual void Write(HtmlTextWriter writer, Action<HtmlTextWriter> innerStrategy)
        {            
            if (!this.Visible)
            {
                return;
            }

            this.AddAttributesToRender(writer);
            writer.RenderBeginTag(this.ElementType);
            this.WriteInner(writer, innerStrategy);
            writer.RenderEndTag();
        }
        protected virtual void WriteInner(HtmlTextWriter writer, Action<HtmlTextWriter> innerStrategy)
        {
            innerStrategy(writer);
        }

        protected override void Render(HtmlTextWriter writer)
        {
            this.Write(writer, this.RenderChildren);
        }
        protected sealed override void RenderChildren(HtmlTextWriter writer)
        {
            base.RenderChildren(writer);
        }

        /// <summary>
        /// Writes the children without the page pipeline: simple controls write themselves,
        /// LiteralControl text goes out raw, and any other control becomes an HTML comment naming
        /// its type.
        /// </summary>
        protected void WriteInnerHtml(HtmlTextWriter writer)
        {
            foreach (var uic in this.Controls)
            {
                var sc = uic as ISimpleControl;
                if (sc != null)
                {
                    sc.WriteHtml(writer);
                }
                else
                {
                    var lc = uic as System.Web.UI.LiteralControl;
                    if (lc != null)
                        writer.Write(lc.Text);
                    else
                        writer.Write(string.Format("<!-- uninclused: {0} -->", uic.GetType().FullName));
                }
            }
        }

        /// <summary>
        /// Only children that implement ISimpleControl are exposed.
        /// </summary>
        IEnumerable<ISimpleControl> ISimpleControlContainer.GetChildControls()
        {
            return this.Controls.OfType<ISimpleControl>();
        }
    }
}
