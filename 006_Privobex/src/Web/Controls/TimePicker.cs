/*
 * A text box for a time of day that attaches a jQuery timepicker on the client. TimeFormat
 * defaults to the current culture's short time pattern. It drives server formatting and parsing,
 * and, once translated by ConvertTimePattern, the client's timeFormat. The static constructor
 * builds one alternation regex from .NET time tokens and a matching array of client tokens, which
 * ConvertTimePattern joins by group number. Server validation accepts blank text only when the
 * field is not required; any other text must parse.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using Privobex.Web.ClientResources;
using System.Globalization;
using System.Text.RegularExpressions;

namespace Privobex.Web.Controls
{
    public class TimePicker : ValidatingTextBox
    {
        static TimePicker()
        {
            // Keys and values are both read from this one list, so group i+1 always pairs with
            // replacement i. The lookarounds keep single h/H from matching inside hh/HH, which
            // leaves those to their own entries.
            var formatMappings = new Dictionary<string, string>
            {
                {@"(?<!h)h(?!h)", "g"},   // hours (in 12 hour format); AM/PM shouldn't be present in format
                {@"(?<!H)H(?!H)", "G"},   // hours (in 24 hour format)
                {@"hh", "h"},             // zero padded hours (in 12 hour format); AM/PM shouldn't be present in format
                {@"HH", "H"},             // zero padded hours (in 24 hour format)
                {@"m{1,2}", "i"},         // minutes
                {@"s{1,2}", "s"},         // seconds
                {@"t{1,2}", "a"}          // A/P indicator
            }.ToList();

            // ExplicitCapture keeps only the groups named "1" to "7", so Groups[i] is group i. For
            // example, "h:mm tt" converts to "g:i a" and "HH:mm" to "H:i".
            TimeFormatRegex =
                new Regex(string.Join("|", formatMappings.Select((p, i) => string.Format("(?<{0}>{1})", i + 1, p.Key))),
                    RegexOptions.CultureInvariant | RegexOptions.Singleline | RegexOptions.ExplicitCapture | RegexOptions.Compiled);
            TimeFormatReplacements = formatMappings.Select(p => p.Value).ToArray();
        }
        public TimePicker()
        {
            // The culture is read at construction, so TimeFormat must be set after that to use a
            // different pattern.
            if (string.IsNullOrEmpty(this.TimeFormat))
                this.TimeFormat = CultureInfo.CurrentCulture.DateTimeFormat.ShortTimePattern;

            this.ServerValidate += TimePicker_ServerValidate;
            // This width is also sent to the client script as the dropdown width, in Unit's string
            // form, e.g. "100px".
            this.Width = 100;
        }

        private void TimePicker_ServerValidate(object source, ServerValidateEventArgs args)
        {
            // Blank or whitespace text is valid only when Required is false.
            if (string.IsNullOrWhiteSpace(this.Text))
            {
                args.IsValid = !this.Required;
                return;
            }

            args.IsValid = this.TimeFromMidnight != null;
        }

        public TimeSpan? TimeFromMidnight
        {
            get
            {
                // Parsing uses TimeFormat as the short time pattern, as the dual-pane time picker does.
                return DP.DpTimePicker.GetTimeFromMidnight(this.Text, this.TimeFormat);
            }
            set
            {
                // Formats by adding the span to DateTime.MinValue, so 13:05 with "HH:mm" gives
                // "13:05".
                if (value != null)
                    this.Text = (DateTime.MinValue + value.Value).ToString(this.TimeFormat);
                else
                    this.Text = null;
            }
        }
        public TimeOnly? Time
        {
            // Null whenever the text does not parse.
            get => this.TimeFromMidnight is { } time ? TimeOnly.FromTimeSpan(time) : null;
            set => this.TimeFromMidnight = value?.ToTimeSpan();
        }

        public string TimeFormat { get; set; }
        private static readonly Regex TimeFormatRegex;
        private static readonly string[] TimeFormatReplacements;

        protected override void OnPreRender(EventArgs e)
        {
            // Ensures the input renders with an id for the script's selector to find.
            this.EnsureID();
            this.IncludeClientResourceInPage(PrivobexLibCR.jquery_timepicker);
            base.OnPreRender(e);
        }

        protected override void Render(HtmlTextWriter writer)
        {
            // The script is written after the input, so the element exists when the script runs.
            base.Render(writer);

            writer.Write("<script type=\"text/javascript\">");
            // The client format comes from TimeFormat, the same pattern the server parses and
            // formats with. The braces are doubled because they are string.Format escapes.
            writer.Write("$('#{0}').timepicker({{timeFormat:{1}}}).bind('showTimepicker',function(e){{$('#{0}').data('timepicker-list').width('{2}');}});",
                this.ClientID, HttpUtility.JavaScriptStringEncode(ConvertTimePattern(this.TimeFormat), true), this.Width);
            writer.Write("</script>");
        }
        protected override void WriteHtml(HtmlTextWriter writer)
        {
            // Emits the same script as Render, for output produced through WriteHtml.
            base.WriteHtml(writer);

            writer.Write("<script type=\"text/javascript\">");
            writer.Write("$('#{0}').timepicker({{timeFormat:{1}}}).bind('showTimepicker',function(e){{$('#{0}').data('timepicker-list').width('{2}');}});",
                this.ClientID, HttpUtility.JavaScriptStringEncode(ConvertTimePattern(this.TimeFormat), true), this.Width);
            writer.Write("</script>");
        }
        private static string ConvertTimePattern(string timePattern)
        {
            // Each match has exactly one successful numbered group. The first index above 0 that
            // succeeded is that group, and minus one gives its replacement; in "hh:mm", "hh"
            // succeeds in group 3 and becomes "h".
            return TimeFormatRegex.Replace(timePattern,
                (m) => TimeFormatReplacements[m.Groups.Cast<Group>().Select((g, i) => g.Success ? i : 0).First(i => i > 0) - 1]
                );
        }
    }
}
