using System;
using System.Globalization;

namespace Privobex.Web.Controls
{
    /// <summary>
    /// A date input; the value is posted as yyyy-MM-dd.
    /// </summary>
    public class AhDateInput : Element, ISimplePostControl
    {
        public AhDateInput()
            : base("input")
        {
        }

        public DateOnly? Value { get; set; }

        string ISimplePostControl.Key
        {
            get => this.Attributes["name"];
            set => this.Attributes["name"] = value;
        }

        void ISimplePostControl.SetValue(string value)
        {
            // A value not exactly in yyyy-MM-dd form, including an empty or missing one, clears
            // Value instead of throwing.
            this.Value = DateOnly.TryParseExact(value, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var date) ? date : null;
        }

        protected override void WriteHtml(SlimHtmlTextWriter writer)
        {
            this.Attributes["type"] = "date";
            // The invariant culture keeps the written form independent of the server culture; a
            // null Value writes a null value attribute.
            this.Attributes["value"] = this.Value?.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
            base.WriteHtml(writer);
        }
    }
}
