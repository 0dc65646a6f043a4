/*
 * Gives a TextBox placeholder text and turns on the defaulter client plugin for it. It sets the
 * placeholder attribute, requests the plugin's script resource at pre-render, and registers a
 * render method delegate that writes the plugin call.
 */
using System;
using System.Web.UI;
using System.Web.UI.WebControls;

namespace Privobex.Web.Controls
{
    [Undisclosed]
    public static class TextBoxExtensions
    {
        public static void SetDefaulterText(this TextBox textBox)
        {
            // The parameterless form always uses the fixed text "default".
            TextBoxExtensions.SetDefaulterText(textBox, "default");
        }
        public static void SetDefaulterText(this TextBox textBox, string defaultText)
        {
            if (textBox == null)
                throw new ArgumentNullException("textBox");

            // Blank text leaves the box untouched, with no attribute, resource or script.
            if (string.IsNullOrWhiteSpace(defaultText))
                return;

            textBox.Attributes["placeholder"] = defaultText;

            textBox.PreRender += (s, e) => textBox.IncludeClientResourceInPage(Privobex.Web.ClientResources.PrivobexLibCR.inedojq_defaulter);
            textBox.SetRenderMethodDelegate(
                (writer, container) =>
                {
                    writer.Write("<script type=\"text/javascript\">");
                    // ClientID is read when the delegate runs at render time, so it reflects the
                    // control's final place in the page.
                    writer.Write("$('#{0}').inedojq_defaulter();", textBox.ClientID);
                    writer.Write("</script>");
                }
            );
        }
    }
}
