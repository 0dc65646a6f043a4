/*
 * Title bar for TitledTable: writes the title as an encoded h2 heading, followed by a controls div
 * holding any child content. Implicit conversions let a plain string stand in for a bar and let a
 * bar be read back as its title text.
 */
using System;
using Privobex.Web.Controls;
using System.Web.UI;

namespace Privobex.Otter.WebApplication.Controls.Layout
{
    public class TitledTableBar : Element
    {
        public string TitleText { get; }

        public TitledTableBar(string titleText)
            : base("uninclused")
        {
            this.TitleText = titleText;
        }

        public TitledTableBar(string titleText, params object[] content)
            : base("uninclused", content)
        {
            this.TitleText = titleText;
        }

        public TitledTableBar(string titleText, object content)
            : base("uninclused", content)
        {
            this.TitleText = titleText;
        }

        public static implicit operator string(TitledTableBar from)
        {
            // A null bar converts to a null string rather than throwing.
            return from?.TitleText;
        }

        public static implicit operator TitledTableBar(string titleText)
        {
            return new TitledTableBar(titleText);
        }

        protected override void Write(HtmlTextWriter writer, Action<HtmlTextWriter> innerStrategy)
        {
            writer.Write("<h2>");
            writer.WriteEncodedText(this.TitleText);
            writer.WriteLine("</h2>");

            // The controls div is written only when child content exists, so a bar built from a
            // title alone yields just the heading.
            if (this.Controls.Count > 0)
            {
                writer.WriteLine("<div class=\"controls\">");
                writer.Indent++;
                innerStrategy(writer);
                writer.Indent--;
                writer.WriteLine("</div>");
            }
        }
    }
}
