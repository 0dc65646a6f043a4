/*
 * Multiline text box rendered as a textarea followed by an inline script that turns it into a code
 * editor through the inedojq_codeeditor jQuery plugin. The script passes the read-only,
 * line-number, active-line and mode options as JSON. OnPreRender gives the box an ID and registers
 * the editor's client resource, so Render can target the box by ClientID.
 */
using static Privobex.PrivobexLib.Util;
using Privobex.Web.ClientResources;
using System;
using System.Web.UI;
using System.Web.UI.WebControls;

namespace Privobex.Web.Controls
{
    public class CodeTextBox : TextBox
    {
        private bool readOnly;
        private bool? showLineNumbers;
        private bool? highlightActiveLine;

        public CodeTextBox()
            : base()
        {
            base.TextMode = TextBoxMode.MultiLine;
        }

        /// <summary>
        /// Unless set explicitly, this is the inverse of ReadOnly: a read-only box defaults to no
        /// line numbers and an editable one to line numbers. HighlightActiveLine defaults the same
        /// way.
        /// </summary>
        public bool ShowLineNumbers
        {
            get { return this.showLineNumbers ?? !this.ReadOnly; }
            set { this.showLineNumbers = value; }
        }
        public string Mode
        {
            get; 
            set;
        }

        /// <summary>
        /// The value is kept in this class's own field and is never passed to the base
        /// implementation.
        /// </summary>
        public override bool ReadOnly
        {
            get
            {
                return this.readOnly;
            }
            set
            {
                this.readOnly = value;
            }
        }

        public bool HighlightActiveLine
        {
            get { return this.highlightActiveLine ?? !this.ReadOnly; }
            set { this.highlightActiveLine = value; }
        }

        /// <summary>
        /// Fixed to MultiLine; assigning any other mode throws NotSupportedException.
        /// </summary>
        public override TextBoxMode TextMode
        {
            get
            {
                return TextBoxMode.MultiLine;
            }
            set
            {
                if (value != TextBoxMode.MultiLine)
                    throw new NotSupportedException();
            }
        }

        protected override HtmlTextWriterTag TagKey
        {
            get { return HtmlTextWriterTag.Textarea; }
        }

        /// <summary>
        /// EnsureID guarantees a ClientID for the script. The page must implement
        /// IClientResourceManager, because the direct cast throws InvalidCastException otherwise.
        /// </summary>
        protected override void OnPreRender(EventArgs e)
        {
            this.EnsureID();

            var clientResourceManager = (IClientResourceManager)this.Page;
            clientResourceManager.IncludeClientResource(PrivobexLibCR.inedojq_codeeditor);

            base.OnPreRender(e);
        }
        protected override void Render(HtmlTextWriter writer)
        {
            base.Render(writer);

            writer.Write("<script type=\"text/javascript\">");
            // Doubled braces are format escapes, so this writes
            // $(function(){$('#id').inedojq_codeeditor( followed by the JSON options.
            writer.Write("$(function(){{$('#{0}').inedojq_codeeditor(", this.ClientID);
            JavaScript.WriteJson(writer,
                new
                {
                    readOnly = ReadOnly,
                    lineNumbers = ShowLineNumbers,
                    highlightActiveLine = HighlightActiveLine,
                    mode = Mode,
                });
            writer.Write(")});");
            writer.Write("</script>");
        }
    }
}
