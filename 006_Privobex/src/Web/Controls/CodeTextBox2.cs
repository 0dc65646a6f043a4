/*
 * Renders a multi-line text box as a textarea and follows it with a script that turns it into a
 * client-side code editor through the inedojq_codeeditor jQuery plugin. Both output paths, the Web
 * Forms Render and the page-less WriteHtml, end by calling AfterWrite, so the script follows the
 * box whichever path draws it.
 */
using System;
using System.Web.UI;
using System.Web.UI.WebControls;
using static Privobex.PrivobexLib.Util;

namespace Privobex.Web.Controls
{
    public class CodeTextBox2 : ValidatingTextBox
    {
        private bool readOnly;
        private bool? showLineNumbers;
        private bool? highlightActiveLine;

        public CodeTextBox2()
            : base()
        {
            base.TextMode = TextBoxMode.MultiLine;
        }

        /// <summary>
        /// Unless set, line numbers follow editability: a read-only box shows none and an editable
        /// one shows them. HighlightActiveLine below uses the same fallback.
        /// </summary>
        public bool ShowLineNumbers
        {
            get { return this.showLineNumbers ?? !this.ReadOnly; }
            set { this.showLineNumbers = value; }
        }
        public string Mode { get; set; }
        /// <summary>
        /// Kept in this class's own field; the setter does not pass the value on to the base
        /// TextBox.
        /// </summary>
        public override bool ReadOnly
        {
            get { return this.readOnly; }
            set { this.readOnly = value; }
        }
        public bool HighlightActiveLine
        {
            get { return this.highlightActiveLine ?? !this.ReadOnly; }
            set { this.highlightActiveLine = value; }
        }

        public override TextBoxMode TextMode
        {
            get
            {
                return TextBoxMode.MultiLine;
            }
            set
            {
                // Setting any mode other than MultiLine throws NotSupportedException, while
                // setting MultiLine is accepted and changes nothing.
                if (value != TextBoxMode.MultiLine)
                    throw new NotSupportedException();
            }
        }
        protected override HtmlTextWriterTag TagKey
        {
            get { return HtmlTextWriterTag.Textarea; }
        }

        protected override void Render(HtmlTextWriter writer)
        {
            base.Render(writer);

            this.AfterWrite(writer);
        }
        protected override void WriteHtml(HtmlTextWriter writer)
        {
            base.WriteHtml(writer);

            this.AfterWrite(writer);
        }


        private void AfterWrite(HtmlTextWriter writer)
        {
            writer.Write("<script type=\"text/javascript\">");
            writer.Write("$(function(){{$('#{0}').inedojq_codeeditor(", this.ClientID);
            JavaScript.WriteJson(writer, new { ReadOnly, ShowLineNumbers, HighlightActiveLine, Mode });
            writer.Write(")});");
            writer.Write("</script>");
        }
    }
}
