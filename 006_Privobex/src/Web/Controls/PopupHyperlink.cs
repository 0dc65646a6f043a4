using System;
using System.Linq;
using System.Text;
using System.Web.UI;
using Privobex.Web.ClientResources;
using Privobex.Web.Controls.SimpleHtml;

namespace Privobex.Web.Controls
{
    /// <summary>
    /// Renders a hyperlink that when clicked will open a new popup window and navigate to
    /// the targeted URL in that window instead.
    /// </summary>
    public sealed class PopupHyperlink : A
    {
        public bool Resizable { get; set; } = true;

        public PopupHyperlink()
        {
        }
        public PopupHyperlink(string href, string text)
        {
            this.Href = href;
            this.InnerText = text;
        }

        /// <summary>
        /// Gets or sets the height (in pixes) of the popup that will open. If this value is not
        /// set the the popup height will default to a reasonable percentage of the user's screen height.
        /// </summary>
        public int? WindowHeight { get; set; }
        /// <summary>
        /// Gets or sets the width (in pixels) of the popup that will open. If this value is not
        /// set the the popup width will default to a reasonable percentage of the user's screen width.
        /// </summary>
        public int? WindowWidth { get; set; }
        /// <summary>
        /// Gets or sets a value indicating whether the popup should have scroll bars; this value
        /// defaults to false.
        /// </summary>
        public bool ScrollBars { get; set; }
        public bool RefreshOnClose { get; set; }

        protected override void AddAttributesToRender(HtmlTextWriter writer)
        {
            var clickFunc = new StringBuilder();
            clickFunc.Append("window.open(");
            clickFunc.Append("this.href"); // href
            clickFunc.Append(",this.target || '_blank'"); // target
            clickFunc.Append(",'");
            // Without a size the popup takes 80% of the available screen, capped at 1280 by 800
            // pixels; this part is evaluated in the browser.
            if (this.WindowWidth.HasValue)
                clickFunc.Append(String.Format("width={0}", this.WindowWidth));
            else
                clickFunc.Append("width=' + Math.min(1280, window.screen.availWidth * .8) +'");

            if (this.WindowHeight.HasValue)
                clickFunc.Append(String.Format(",height={0}", this.WindowHeight));
            else
                clickFunc.Append(",height=' + Math.min(800, window.screen.availHeight * .8) + '");

            clickFunc.Append(",toolbar=no,menubar=no");
            clickFunc.Append(String.Format(",scrollbars={0}", this.ScrollBars ? "yes" : "no"));
            clickFunc.Append(",location=no,status=no,");
            clickFunc.Append(String.Format(",resizable={0}", this.Resizable ? "yes" : "no"));
            clickFunc.Append("'");
            clickFunc.Append(")");

            clickFunc.Append(";");
            // Without an onclick of its own the script returns false, which stops the browser also
            // following the link in the current window. A supplied onclick runs after the popup
            // opens and decides that itself.
            if (String.IsNullOrEmpty(this.Attributes["onclick"]))
                clickFunc.Append("return false;");
            else
                clickFunc.Append(this.Attributes["onclick"]);

            writer.AddAttribute("onclick", clickFunc.ToString());
            base.AddAttributesToRender(writer);
        }
    }
}
