/*
 * A `dp-timepicker` element that sends its text binding, a display format and a width to the
 * client. The .NET time pattern (the current culture's short time pattern by default) is rewritten
 * into the client's letter codes by one regex built once per type. The static helpers convert
 * between a TimeSpan from midnight and text in a given .NET pattern. They back the
 * TimeFromMidnight property.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using System.Web.UI;
using Privobex.Web.ClientResources;

namespace Privobex.Web.DP
{
    public sealed class DpTimePicker : DpComponent
    {
        private static readonly Regex TimeFormatRegex;
        private static readonly string[] TimeFormatReplacements;

        static DpTimePicker()
        {
            // Each pattern is later wrapped in a group named by its 1-based position, and its
            // replacement is found at the same index in TimeFormatReplacements.
            var pairs = new Dictionary<string, string>  // capture groups must be in this order!
            {
                { @"(?<!h)h(?!h)", "g" },
                { @"(?<!H)H(?!H)", "G" },
                { @"hh", "h" },
                { @"HH", "H" },
                { @"m{1,2}", "i" },
                { @"s{1,2}", "s" },
                { @"t{1,2}", "a" }
            }.ToList();

            // The groups are alternated, so at each position the first pattern that matches wins.
            // The lookarounds stop a lone `h` or `H` from matching part of `hh` or `HH`.
            // ExplicitCapture leaves only group 0 and the numbered groups.
            TimeFormatRegex = new Regex(
                string.Join("|", pairs.Select((p, i) => string.Format("(?<{0}>{1})", i + 1, p.Key))),
                RegexOptions.ExplicitCapture | RegexOptions.Compiled | RegexOptions.Singleline | RegexOptions.CultureInvariant
            );
            // This array is indexed by group number minus one, so its order matches the groups.
            TimeFormatReplacements = pairs.Select(p => p.Value).ToArray();
        }

        public DpTimePicker() : base("dp-timepicker") { }

        public KoBindingExpression Text { get; set; }
        /// <summary>
        /// The default is read once, when the instance is created, from that thread's culture.
        /// </summary>
        public string TimeFormat { get; set; } = CultureInfo.CurrentCulture.DateTimeFormat.ShortTimePattern;
        public int Width { get; set; } = 100;
        public TimeSpan? TimeFromMidnight
        {
            get { return GetTimeFromMidnight(this.Text, this.TimeFormat); }
            // FormatTime's result goes through KoBindingExpression's implicit string conversion,
            // so Text ends up holding a quoted script literal.
            set { this.Text = FormatTime(value, this.TimeFormat); }
        }

        public static TimeSpan? GetTimeFromMidnight(string value, string format = null)
        {
            format = format ?? CultureInfo.CurrentCulture.DateTimeFormat.ShortTimePattern;
            // Only the short time pattern is replaced; the other settings come from the current
            // culture.
            var dtfi = (DateTimeFormatInfo)CultureInfo.CurrentCulture.DateTimeFormat.Clone();
            dtfi.ShortTimePattern = format;

            DateTime dateTime;
            // NoCurrentDateDefault fills missing date parts with 1/1/0001 rather than today, and
            // only TimeOfDay is returned. Because TryParse is lenient, the pattern guides parsing
            // rather than requiring an exact match. Null or unparsable input gives null.
            if (DateTime.TryParse(value, dtfi, DateTimeStyles.NoCurrentDateDefault, out dateTime))
                return dateTime.TimeOfDay;
            else
                return null;
        }
        public static string FormatTime(TimeSpan? value, string format = null)
        {
            format = format ?? CultureInfo.CurrentCulture.DateTimeFormat.ShortTimePattern;
            // A null value gives null. Otherwise the value must be non-negative so that
            // DateTime.MinValue plus it stays in range. Days beyond the first do not appear in
            // time-only formats. For example, 14:30 with `h:mm tt` in an English culture gives
            // `2:30 PM`, which becomes `2:30 pm`.
            if (!value.HasValue)
                return null;
            else
                return (DateTime.MinValue + value.Value).ToString(format).ToLower();
        }

        protected override void AddRequiredClientResources(IClientResourceHost host)
        {
            host.IncludeClientResource(PrivobexLibCR.dp_timepicker);
        }
        protected override Dictionary<string, string> GetParameters()
        {
            return new Dictionary<string, string>
            {
                { "Text", this.Text },
                { "TimeFormat", KoBindingExpression.Format(ConvertTimePattern(this.TimeFormat)) },
                { "Width", this.Width.ToString() }
            };
        }

        private static string ConvertTimePattern(string timePattern)
        {
            // Group 0 always succeeds and maps to 0, so First picks the lowest successful numbered
            // group. For example, `h:mm tt` matches group 1 (`h`→`g`), then group 5 (`mm`→`i`),
            // then group 7 (`tt`→`a`), giving `g:i a`. Replaced text is not scanned again, and
            // other characters stay as they are.
            return TimeFormatRegex.Replace(timePattern, m => TimeFormatReplacements[m.Groups.Cast<Group>().Select((g, i) => g.Success ? i : 0).First(i => i > 0) - 1]);
        }
    }
}
