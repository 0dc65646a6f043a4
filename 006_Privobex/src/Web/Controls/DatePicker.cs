/*
 * Text box that attaches the jQuery UI datepicker to itself, converting the .NET DateFormat to the
 * datepicker's format string. Value maps between the text and a nullable DateTime. The attach
 * script is added as a child control for the normal render path and is also written directly in
 * WriteHtml for the simple-control path.
 */
using System;
using System.Globalization;
using System.Text.RegularExpressions;
using System.Web.UI;
using Privobex.Web.ClientResources;

namespace Privobex.Web.Controls
{
    public sealed class DatePicker : ValidatingTextBox
    {
        public DatePicker()
        {
        }

        /// <summary>
        /// The getter parses the current text with DateTime.TryParse, and text that does not parse
        /// gives null. The setter writes the short date string, and null clears the text.
        /// </summary>
        public DateTime? Value
        {
            get
            {
                DateTime value;
                return DateTime.TryParse(this.Text, out value) ? (DateTime?)value : null;
            }
            set
            {
                base.Text = value.HasValue ? value.Value.ToShortDateString() : null;
            }
        }

        public string DateFormat { get; set; } = CultureInfo.CurrentCulture.DateTimeFormat.ShortDatePattern;

        private string Text
        {
            get
            {
                return base.Text;
            }
        }

        protected override void CreateChildControls()
        {
            // Without a page, no children are built. EnsureID runs before the script child is made
            // so that the child can target the ClientID.
            if (this.Page == null)
                return;

            this.EnsureID();

            base.CreateChildControls();

            this.Controls.Add(
                new JQueryMethodWithArgs()
                {
                    Target = this,
                    JQueryMethod = "datepicker",
                    MethodArgs = new
                    {
                        dateFormat = ConvertToJQueryDateFormat(this.DateFormat)
                    }
                }
            );
        }
        protected override void OnPreRender(EventArgs e)
        {
            // Loads jQuery UI through the page's resource host and throws if the control has no
            // such host.
            this.IncludeClientResourceInPage(PrivobexLibCR.jqui);

            base.OnPreRender(e);
        }
        protected override void Render(HtmlTextWriter writer)
        {
            // Makes sure the script child exists before rendering, as CreateChildControls may not
            // have run yet.
            this.EnsureChildControls();

            base.Render(writer);
        }

        protected override void WriteHtml(HtmlTextWriter writer)
        {
            base.WriteHtml(writer);

            ISimpleControl uC = new JQueryMethodWithArgs()
            {
                Target = this,
                JQueryMethod = "datepicker",
                MethodArgs = new
                {
                    dateFormat = ConvertToJQueryDateFormat(DateFormat)
                }
            };
            uC.WriteHtml(writer);
        }

        /// <summary>
        /// Maps the month letter M to m and collapses four or more y to yy, which is jQuery UI's
        /// four-digit year: M/d/yyyy becomes m/d/yy. Other letters pass through unchanged.
        /// </summary>
        private static string ConvertToJQueryDateFormat(string netFormat)
        {
            return Regex.Replace(netFormat.Replace('M', 'm'), "y{4,}", "yy");
        }
    }
}
