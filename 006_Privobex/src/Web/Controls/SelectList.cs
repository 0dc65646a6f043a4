/*
 * Renders an HTML select list from SelectListItem entries, optionally grouped into optgroups,
 * followed by a script that applies the inedojq_comboselect jQuery plugin. The selection travels
 * through SelectedValue on both post paths. Web Forms post data arrives through
 * IPostBackDataHandler and raises SelectedValueChanged. A simple page posts through
 * ISimplePostControl, where SetValue records whether the value changed and ProcessValidPost then
 * runs SelectedValueChangedAsync. The name attribute is the post key.
 */
using System;
using System.Threading.Tasks;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using Privobex.Web.Controls.SimpleHtml;

namespace Privobex.Web.Controls
{
    public sealed class SelectListItem
    {
        public bool Selected { get; set; }
        public string Text { get; set; }
        public string Value { get; set; }
        public string OptionGroup { get; set; }

        public SelectListItem(string text)
        {
            this.Text = text;
        }
        public SelectListItem(string text, string value)
            : this(text)
        {
            this.Value = value;
        }
        public SelectListItem(string text, string value, bool selected)
            : this(text, value)
        {
            this.Selected = selected;
        }
        public SelectListItem(string text, string value, bool selected, string optionGroup)
            : this(text, value, selected)
        {
            this.OptionGroup = optionGroup;
        }

        /// <summary>
        /// An option is marked selected when its Value equals selectedValue, and only when
        /// selectedValue is null do the items' own Selected flags decide. With selectedValue "b",
        /// an item with Value "b" is selected, but an item with Selected true and Value "a" is not.
        /// </summary>
        internal void Render(HtmlTextWriter writer, string selectedValue)
        {
            writer.AddAttribute("value", this.Value);
            if (selectedValue == this.Value || (selectedValue == null && this.Selected))
                writer.AddAttribute("selected", "selected");
            writer.RenderBeginTag("option");
            writer.WriteEncodedText(this.Text);
            writer.RenderEndTag(); // </option>
            writer.WriteLine();
        }
    }

    public class SelectList : Element, IPostBackDataHandler, ITextControl, ISimplePostControl
    {
        public List<SelectListItem> Items { get; } = new List<SelectListItem>();

        public SelectList()
            : base("select")
        {
            this.IsIdRequired = true;
        }
        public SelectList(IEnumerable<SelectListItem> items)
            : base("select")
        {
            this.Items.AddRange(items);
            this.IsIdRequired = true;
        }
        public SelectList(params object[] itemsOrEnumsOfItems)
            : base("select")
        {
            this.AddItem(itemsOrEnumsOfItems);
            this.IsIdRequired = true;
        }

        /// <summary>
        /// Flattens the constructor arguments recursively. Enumerables are walked item by item,
        /// SelectListItem instances are added, and an ElementAttribute applies itself to this list
        /// through its non-public SetOnAccessor method, found by reflection. Anything else, null
        /// included, throws ArgumentException; a string counts as an enumerable of characters, so
        /// it throws too.
        /// </summary>
        private void AddItem(object item)
        {
            if (item is IEnumerable)
            {
                foreach (var obj in (IEnumerable)item)
                    this.AddItem(obj);
            }
            else if (item is SelectListItem)
            {
                this.Items.Add((SelectListItem)item);
            }
            else if (item is ElementAttribute)
            {
                var mInfo = item.GetType().GetMethod("SetOnAccessor", BindingFlags.Instance | BindingFlags.NonPublic);
                mInfo.Invoke(item, new[] { this });
            }
            else
            {
                throw new ArgumentException("Must be a SelectListItem or IEnumerable<SelectListItem>");
            }
        }

        public virtual bool AutoPostBack { get; set; }
        string ITextControl.Text
        {
            get { return this.SelectedValue; }
            set { this.SelectedValue = value; }
        }
        string ISimplePostControl.Key
        {
            get { return this.Attributes["name"]; }
            set { this.Attributes["name"] = value; }
        }

        public event EventHandler SelectedValueChanged;
        /// <summary>
        /// Runs on a valid post that changed the selected value.
        /// </summary>
        public Func<Task> SelectedValueChangedAsync { get; set; }
        public string SelectedValue { get; set; }
        private bool postedValueChanged;

        protected override void AddRequiredClientResources(ClientResources.IClientResourceHost host)
        {
            base.AddRequiredClientResources(host);
            host.IncludeClientResource(ClientResources.PrivobexLibCR.inedojq_comboselect);
        }
        protected override void AddAttributesToRender(HtmlTextWriter writer)
        {
            // Defaulting the name to UniqueID means that on a Web Forms page the posted field
            // carries the control's UniqueID, the key under which LoadPostData reads it.
            if (string.IsNullOrEmpty(Attributes["name"]))
            {
                Attributes["name"] = UniqueID;
            }

            base.AddAttributesToRender(writer);
        }
        protected override void Write(HtmlTextWriter writer, Action<HtmlTextWriter> innerStrategy)
        {
            this.AddAttributesToRender(writer);
            writer.RenderBeginTag("select");
            // GroupBy gathers items of the same OptionGroup even when they are not adjacent in
            // Items, keeping groups in order of first appearance. A null, empty or whitespace key
            // writes its items without an optgroup wrapper.
            foreach (var grp in Items.GroupBy(i => i.OptionGroup))
            {
                if (!String.IsNullOrWhiteSpace(grp.Key))
                {
                    writer.AddAttribute("label", grp.Key);
                    writer.RenderBeginTag("optgroup");
                }
                // When a Web Forms page is present, each option value is registered for event
                // validation so that posting any listed value passes the page's check; without a
                // page this step is skipped.
                foreach (var item in grp)
                {
                    ((Control)this).Page?.ClientScript.RegisterForEventValidation(this.UniqueID, item.Value);
                    item.Render(writer, SelectedValue);
                }
                if (!String.IsNullOrWhiteSpace(grp.Key))
                    writer.RenderEndTag();
            }
            writer.RenderEndTag(); // </select>

            writer.Write("<script type=\"text/javascript\">");
            // With AutoPostBack, the doPostBackToEval option carries script text encoded for a
            // single-quoted JavaScript string.
            writer.Write("$('#{0}').inedojq_comboselect({{", this.ClientID);
            // A simple page has no Web Forms page; its select posts the form it is in.
            if (this.AutoPostBack)
                writer.Write("doPostBackToEval: '" + HttpUtility.JavaScriptStringEncode(((Control)this).Page?.ClientScript.GetPostBackEventReference(this, "") ?? "$('#" + this.ClientID + "').closest('form').submit()") + "'");
            writer.Write("});");
            writer.Write("</script>");
        }

        bool IPostBackDataHandler.LoadPostData(string postDataKey, System.Collections.Specialized.NameValueCollection postCollection)
        {
            // The comparison is made before the overwrite, and returning true makes the page call
            // RaisePostDataChangedEvent later. A missing key sets SelectedValue to null.
            var changed = this.SelectedValue != postCollection[postDataKey];
            this.SelectedValue = postCollection[postDataKey];

            return changed;
        }
        void IPostBackDataHandler.RaisePostDataChangedEvent()
        {
            this.SelectedValueChanged?.Invoke(this, EventArgs.Empty);
        }
        void ISimplePostControl.SetValue(string value)
        {
            // The flag keeps this value until the next SetValue and is read by ProcessValidPost.
            this.postedValueChanged = this.SelectedValue != value;
            this.SelectedValue = value;
        }
        void ISimplePostControl.ProcessValidPost()
        {
            // The async handler is waited on synchronously through GetResult, so it finishes
            // before this method returns.
            if (this.postedValueChanged)
                this.SelectedValueChangedAsync?.Invoke().GetAwaiter().GetResult();
        }
    }
}
