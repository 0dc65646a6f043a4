/*
 * Help text that is either plain text, encoded on output, or raw HTML. The factories and the
 * implicit conversions from string and LiteralHtml set the encoding flag. The conversion to
 * Control turns the help text into a matching LiteralHtml, so it can go straight into a control
 * tree.
 */
using System.Web;
using System.Web.UI;

namespace Privobex.Web.Controls
{
    public sealed class HelpText
    {
        public static readonly HelpText Empty = new HelpText(string.Empty, false);

        private string text;
        private bool encode;

        public HelpText(string text, bool encode)
        {
            this.text = text;
            this.encode = encode;
        }

        /// <summary>
        /// Null and empty text both count as empty.
        /// </summary>
        public static bool IsNullOrEmpty(HelpText helpText)
        {
            return helpText == null || string.IsNullOrEmpty(helpText.text);
        }

        /// <summary>
        /// Empty input returns the shared Empty instance rather than a new object.
        /// </summary>
        public static HelpText FromString(string text)
        {
            if (string.IsNullOrEmpty(text))
                return HelpText.Empty;

            return new HelpText(text, true);
        }
        public static HelpText FromHtml(string html)
        {
            if (string.IsNullOrEmpty(html))
                return HelpText.Empty;

            return new HelpText(html, false);
        }

        public static implicit operator HelpText(string text)
        {
            return FromString(text);
        }
        /// <summary>
        /// A null LiteralHtml maps to null, not to Empty; the encoding follows the literal's
        /// WriteEncoded flag.
        /// </summary>
        public static implicit operator HelpText(LiteralHtml html)
        {
            if (html == null)
                return null;

            return html.WriteEncoded ? FromString(html.Text) : FromHtml(html.Text);
        }
        /// <summary>
        /// Empty help text becomes an empty LiteralHtml, never null.
        /// </summary>
        public static implicit operator Control(HelpText helpText)
        {
            if (IsNullOrEmpty(helpText))
                return new LiteralHtml();

            if (helpText.encode)
                return new LiteralHtml(helpText.text, true);
            else
                return new LiteralHtml(helpText.text);
        }

        public void Render(HtmlTextWriter writer)
        {
            if (this.encode)
            {
                writer.WriteEncodedText(text);
            }
            else
            {
                writer.Write(text);
            }
        }

        public override string ToString()
        {
            return text ?? string.Empty;
        }
    }
}
