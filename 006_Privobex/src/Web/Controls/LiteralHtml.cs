/*
 * Writes a piece of text to the output either as given or HTML-encoded, and converts to and from
 * LiteralControl and plain strings.
 */
using System.Web.UI;
using System.Web;

namespace Privobex.Web.Controls
{
    public sealed class LiteralHtml : Control, ISimpleControl
    {
        public LiteralHtml()
        {
        }

        public LiteralHtml(string text)
        {
            this.Text = text;
        }

        public LiteralHtml(string text, bool encode)
        {
            this.Text = text;
            this.WriteEncoded = encode;
        }

        public string Text { get; set; }
        public bool WriteEncoded { get; set; }

        protected override void Render(HtmlTextWriter writer)
        {
            this.WriteHtml(writer);
        }

        public void WriteHtml(HtmlTextWriter writer)
        {
            // With WriteEncoded false any markup in Text is emitted as markup; with it true, "a<b"
            // is written as "a&lt;b".
            writer.Write(this.WriteEncoded ? HttpUtility.HtmlEncode(this.Text) : this.Text);
        }

        /// <summary>
        /// Only Text carries over, and LiteralControl writes it as given whatever WriteEncoded was.
        /// </summary>
        public static implicit operator LiteralControl(LiteralHtml value)
        {
            return new LiteralControl(value.Text);
        }
        public static implicit operator LiteralHtml(LiteralControl value)
        {
            return new LiteralHtml(value.Text);
        }
        /// <summary>
        /// A string becomes raw HTML, since the one-argument constructor leaves WriteEncoded false.
        /// </summary>
        public static implicit operator LiteralHtml(string html)
        {
            return new LiteralHtml(html);
        }
    }
}
