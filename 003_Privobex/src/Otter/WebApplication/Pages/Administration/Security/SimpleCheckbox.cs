/*
 * A checkbox that renders its own HTML and reads its state back from a posted string. WriteHtml
 * names the input by Key and gives it the value "checked", which is the only value SetValue treats
 * as ticked, so Key must be set before rendering for the post to match.
 */
using System;
using System.Web.UI;
using System.Web.UI.WebControls;

using Privobex.Web.Controls;

namespace Privobex.Web.Controls
{
    public sealed class SimpleCheckBox : CheckBox, ISimplePostControl, ISimpleControl
    {
        string ISimplePostControl.Key { get; set; }

        void ISimplePostControl.ProcessValidPost()
        {
        }

        void ISimplePostControl.SetValue(string value)
        {
            // Any other value, null included, leaves the box unchecked.
            this.Checked = (value == "checked");
        }

        void ISimpleControl.WriteHtml(HtmlTextWriter writer)
        {
            if (!String.IsNullOrEmpty(this.Text))
            {
                foreach (string key in this.LabelAttributes.Keys)
                    writer.AddAttribute(key, this.LabelAttributes[key]);

                // The label wraps the input so that clicking the text toggles the box. It is
                // opened only when Text is non-empty.
                writer.RenderBeginTag("label");

                if (this.TextAlign == TextAlign.Left)
                    writer.WriteEncodedText(this.Text + " ");
            }

            foreach (string key in this.InputAttributes.Keys)
                writer.AddAttribute(key, this.InputAttributes[key]);

            writer.AddAttribute("name", ((ISimplePostControl)this).Key);
            writer.AddAttribute("type", "checkbox");
            writer.AddAttribute("value", "checked");

            if (this.Checked)
                writer.AddAttribute("checked", "checked");

            writer.RenderBeginTag("input");
            writer.RenderEndTag();

            if (!String.IsNullOrEmpty(this.Text))
            {
                if (this.TextAlign == TextAlign.Right)
                    writer.WriteEncodedText(" " + this.Text);

                // Closes the label opened above; the same Text test guards both so the tags stay
                // balanced.
                writer.RenderEndTag();
            }
        }
    }
}
