/*
 * Text input whose value is a time of day, with a client-side jQuery timepicker attached when it
 * renders. A static table maps .NET time format specifiers to the tokens the timepicker script
 * uses. The conversion is done once with a single combined regex. The typed text is parsed into a
 * TimeSpan from midnight, and that parse result is also what validation checks.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Web;
using Privobex.Web.ClientResources;

namespace Privobex.Web.Controls
{
    public sealed class AhTimePicker : AhTextInput, IMandatoryClientIdPolicyContainer
    {
        private static readonly Regex TimeFormatRegex;
        private static readonly string[] TimeFormatReplacements;

        bool? IMandatoryClientIdPolicyContainer.IsIdRequired => true;

        static AhTimePicker()
        {
            var replacements = new Dictionary<string, string>
            {
                { "(?<!h)h(?!h)", "g" },
                { "(?<!H)H(?!H)", "G" },
                { "hh", "h" },
                { "HH", "H" },
                { "m{1,2}", "i" },
                { "s{1,2}", "s" },
                { "t{1,2}", "a" }
            }.ToList();

            // Each pattern becomes a named group numbered from 1, and its replacement is stored at
            // the index one lower. Both come from the same list, so the indices line up. For
            // example, "h:mm tt" becomes "g:i a", and "HH:mm" becomes "H:i".
            TimeFormatRegex = new Regex(
                string.Join("|", replacements.Select((p, i) => string.Format("(?<{0}>{1})", i + 1, p.Key))),
                RegexOptions.Compiled | RegexOptions.CultureInvariant | RegexOptions.ExplicitCapture | RegexOptions.Singleline
            );
            TimeFormatReplacements = replacements.Select((p => p.Value)).ToArray();
        }

        public AhTimePicker()
        {
            // When no format is set, the current culture's short time pattern is used.
            if (string.IsNullOrEmpty(this.TimeFormat))
                this.TimeFormat = CultureInfo.CurrentCulture.DateTimeFormat.ShortTimePattern;

            this.Width = 100;
        }

        public string TimeFormat { get; set; }
        public TimeSpan? TimeFromMidnight
        {
            get => DP.DpTimePicker.GetTimeFromMidnight(this.Value, this.TimeFormat);
            set
            {
                // The time is added to DateTime.MinValue so the span can be formatted with a
                // date-time pattern. For example, 13:30 with "HH:mm" gives "13:30".
                if (value != null)
                    this.Value = (DateTime.MinValue + value.Value).ToString(this.TimeFormat);
                else
                    this.Value = null;
            }
        }

        protected override async Task<ValidationResults> ValidateAsync()
        {
            var results = await base.ValidateAsync();
            if (!results.IsValid)
                return results;

            // An empty value passes this check; only text that fails to parse with TimeFormat is
            // rejected.
            if (!string.IsNullOrEmpty(this.Value))
            {
                if (this.TimeFromMidnight == null)
                    return new ValidationResults(false, "Time format is invalid");
            }

            return true;
        }
        protected override IEnumerable<ClientResource> GetClientResources()
        {
            yield return PrivobexLibCR.jquery_timepicker;
        }
        protected override void WriteHtml(SlimHtmlTextWriter writer)
        {
            if (!this.Visible)
                return;

            base.WriteHtml(writer);

            writer.WriteStartTag("script");
            writer.WriteAttribute("type", "text/JavaScript");
            // The converted format is JavaScript-encoded with surrounding quotes. When the list is
            // shown, its width is set to the control's Width, which defaults to 100. The script
            // relies on the required ID.
            writer.Write("$('#{0}').timepicker({{timeFormat:{1}}}).bind('showTimepicker',function(e){{$('#{0}').data('timepicker-list').width('{2}');}});", 
                this.ID, 
                HttpUtility.JavaScriptStringEncode(ConvertTimePattern(this.TimeFormat), true), 
                this.Width
            );
            writer.WriteEndTag();
        }

        private static string ConvertTimePattern(string timePattern)
        {
            return TimeFormatRegex.Replace(
                timePattern,
                m => TimeFormatReplacements[m.Groups.Cast<Group>().Select((g, i) => g.Success ? i : 0).First(i => i > 0) - 1]
            );
        }
    }
}
