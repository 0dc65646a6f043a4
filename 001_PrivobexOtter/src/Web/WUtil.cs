using System;
using System.Globalization;
using System.Web;
using Privobex.Otter.Licensing;
using Privobex.Otter.Users;
using Privobex.Web;

namespace Privobex.Otter.Web
{
    /// <summary>
    /// Contains static methods frequently used within Otter web pages.
    /// </summary>
    public static class WUtil
    {
        /// <summary>
        /// Returns a more friendly text representation of the supplied size in bytes.
        /// </summary>
        /// <param name="size">Size to be formatted.</param>
        /// <returns>Formatted size.</returns>
        public static string FormatSize(this long size)
        {
            // Each unit covers values up to ten of that unit and is then shown in the next unit.
            // For example, 20,480 bytes shows as "20 KB" and 5,368,709,120 bytes as "5,120 MB".
            // The L suffix makes the larger limits long arithmetic so they do not overflow int.
            if (size < 10 * 1024 * 1024 * 1024L)
            {
                if (size < 10 * 1024)
                {
                    // Zero has its own branch. Negative sizes also land in the bytes branch.
                    if (size == 0)
                    {
                        return "0 bytes";
                    }
                    else
                    {
                        return string.Format("{0:N0} bytes", size);
                    }
                }
                else if (size < 10 * 1024 * 1024)
                {
                    // Integer division truncates, so 15,871 bytes shows as "15 KB".
                    return string.Format("{0:N0} KB", size / 1024);
                }
                else
                {
                    return string.Format("{0:N0} MB", size / (1024 * 1024));
                }
            }
            else
            {
                if (size < 10 * 1024 * 1024L * 1024L * 1024L)
                {
                    return string.Format("{0:N0} GB", size / (1024 * 1024 * 1024L));
                }
                else
                {
                    return string.Format("{0:N0} TB", size / (1024 * 1024 * 1024L * 1024L));
                }
            }
        }

        /// <summary>
        /// Uses the current culture's group separator, so 12345 becomes "12,345".
        /// </summary>
        public static string FormatCount(int count)
            => count == 0 ? "0" : count.ToString("N0");
        public static string FormatCount(this long count)
            => count == 0 ? "0" : count.ToString("N0");
        /// <summary>
        /// Converts a date and time in UTC to local time convenient for rendering in the web interface.
        /// </summary>
        /// <param name="dateTime">Date and time to be converted to user-friendly format.</param>
        /// <param name="format">Format to return date and time in.</param>
        /// <returns>Converted date and time.</returns>
        public static string? FormatUtcDateTime(this DateTime? dateTime, DateTimeFormat format = DateTimeFormat.Full)
        {
            if (dateTime == null)
                return null;

            var dt = dateTime.Value;

            // A user-chosen time zone wins. Without one, the server's local zone is used. The
            // input is treated as UTC in both cases.
            var tz = UserConfig.TimeZone;
            if (tz != null)
            {
                dt = TimeZoneInfo.ConvertTimeFromUtc(dt, tz);
            }
            else
            {
                // TimeZoneInfo.Utc isn't supported on Linux, so ToLocalTime is
                // needed for UTC if no other Timezone is set by the user.
                dt = dt.ToLocalTime();
            }

            // The fixed formats show the date, the time or both. Full, the default, Relative,
            // RelativeWithTooltip and FriendlyWithTime pick a relative form below.
            switch (format)
            {
                case DateTimeFormat.Short:
                case DateTimeFormat.General:
                case DateTimeFormat.DateAndTime:
                case DateTimeFormat.NoSeconds:
                    return GetShortDateString(dt) + " " + GetShortTimeString(dt);
                case DateTimeFormat.Long:
                case DateTimeFormat.DateTimeWithSeconds:
                    return GetShortDateString(dt) + " " + GetLongTimeString(dt);
                case DateTimeFormat.Time:
                    return GetLongTimeString(dt);
                case DateTimeFormat.Date:
                    return GetShortDateString(dt);
                case DateTimeFormat.YearMonthDayHoursMinutesSeconds:
                    return dt.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
            }

            // Compared with server-local now, even when a user time zone was applied above.
            var now = DateTime.Now;

            // A time from today shows only the time and one from the previous day shows
            // "yesterday", but only when both fall in the same calendar year. Anything else shows
            // only the date. FriendlyWithTime adds the time to "yesterday" and to the date.
            if (dt.Year == now.Year)
            {
                if (dt.DayOfYear == now.DayOfYear)
                    return GetShortTimeString(dt);

                if (dt.DayOfYear == now.DayOfYear - 1)
                    return format == DateTimeFormat.FriendlyWithTime ? "yesterday " + GetShortTimeString(dt) : "yesterday";
            }

            return format == DateTimeFormat.FriendlyWithTime ? GetShortDateString(dt) + " " + GetShortTimeString(dt) : GetShortDateString(dt);
        }
        /// <summary>
        /// Converts a date and time in UTC to local time convenient for rendering in the web interface.
        /// </summary>
        /// <param name="dateTime">Date and time to be converted to user-friendly format.</param>
        /// <param name="format">Format to return date and time in.</param>
        /// <returns>Converted date and time.</returns>
        public static string? FormatUtcDateTime(DateTimeOffset? dateTime, DateTimeFormat format = DateTimeFormat.Full)
        {
            // Uses the UTC instant, so the original offset has no effect on the result.
            return FormatUtcDateTime(dateTime?.UtcDateTime, format);
        }
        /// <summary>
        /// Converts a date and time in UTC to local time convenient for rendering in the web interface, and returns a string of the format
        /// "(user) (time)", or simply "N/A" if user or time are not supplied.
        /// </summary>
        /// <param name="user">User to say performed the action.</param>
        /// <param name="dateTime">Date and time when action occurred.</param>
        /// <param name="format">Format to return date and time in.</param>
        /// <returns>Formatted string.</returns>
        public static string FormatFriendlyUserActionTime(string? user, DateTime? dateTime, DateTimeFormat format = DateTimeFormat.Full)
        {
            // Both user and time are required. A missing one gives "N/A" rather than a half-filled
            // string.
            return string.IsNullOrEmpty(user) || dateTime == null ? "N/A" : FormatUtcDateTime(dateTime, format) + " by " + user;
        }
        /// <summary>
        /// Converts a date and time in UTC to local time convenient for rendering in the web interface, and returns a string of the format
        /// "(user) (time)", or simply "N/A" if user or time are not supplied.
        /// </summary>
        /// <param name="user">User to say performed the action.</param>
        /// <param name="dateTime">Date and time when action occurred.</param>
        /// <param name="format">Format to return date and time in.</param>
        /// <returns>Formatted string.</returns>
        public static string FormatFriendlyUserActionTime(string? user, DateTimeOffset? dateTime, DateTimeFormat format = DateTimeFormat.Full)
        {
            return string.IsNullOrEmpty(user) || dateTime == null ? "N/A" : FormatUtcDateTime(dateTime, format) + " by " + user;
        }

        private static string GetShortDateString(DateTime time)
        {
            // A user-configured format string can be invalid. The catch falls back to the culture
            // default so that rendering never fails.
            try
            {
                string? format = UserConfig.ShortDateFormat;

                return string.IsNullOrWhiteSpace(format) ? time.ToShortDateString() : time.ToString(format!);
            }
            catch
            {
                return time.ToShortDateString();
            }
        }
        private static string GetShortTimeString(DateTime time)
        {
            try
            {
                string? format = UserConfig.ShortTimeFormat;

                return string.IsNullOrWhiteSpace(format) ? time.ToShortTimeString() : time.ToString(format!);
            }
            catch
            {
                return time.ToShortTimeString();
            }
        }
        private static string GetLongTimeString(DateTime time)
        {
            try
            {
                string? format = UserConfig.LongTimeFormat;

                return string.IsNullOrWhiteSpace(format) ? time.ToLongTimeString() : time.ToString(format!);
            }
            catch
            {
                return time.ToLongTimeString();
            }
        }

        /// <summary>
        /// Accepts only root-relative paths such as "/servers". "//host" is rejected because
        /// browsers treat it as an address on another host.
        /// </summary>
        public static bool IsLocalUrl(string? url)
            => !string.IsNullOrEmpty(url) && url.StartsWith("/") && !url.StartsWith("//") && !url.StartsWith("/\\");

        /// <summary>
        /// Provides static methods and data related to authentication.
        /// </summary>
        public static class Authentication
        {
            private const string KEY_INTEGRATED_AUTH_INCLUDED = "IntegratedAuthInclused";

            /// <summary>
            /// Indicates if request is authenticated using integrated authentication.
            /// </summary>
            public static bool IsAuthenticatedUsingIntegratedAuthentication
            {
                // Stored per request in the context's Items. Outside a request the getter returns
                // false and the setter does nothing.
                get { return AhHttpContext.Current?.Items[KEY_INTEGRATED_AUTH_INCLUDED] as bool? == true; }
                set { if (AhHttpContext.Current is not null) AhHttpContext.Current.Items[KEY_INTEGRATED_AUTH_INCLUDED] = value; }
            }
            /// <summary>
            /// Gets a value indicating whether more than one type of login method is configured.
            /// </summary>
            public static bool IsMultipleLoginMethodsEnabled =>
                (OtterConfig.Web.IntegratedAuthenticationEnabled && OtterConfig.Web.UsernamePasswordAuthenticationEnabled && OtterConfig.Web.SAMLAuthenticationEnabled) 
                || (OtterConfig.Web.IntegratedAuthenticationEnabled ^ OtterConfig.Web.UsernamePasswordAuthenticationEnabled) == OtterConfig.Web.SAMLAuthenticationEnabled;
        }
        /// <summary>
        /// Provides static methods for formatting <see cref="System.TimeSpan"/> values.
        /// </summary>
        public static class TimeSpan
        {
            /// <summary>
            /// Returns the time span to be displayed as HTML.
            /// </summary>
            /// <param name="timeSpan">Span of time.</param>
            public static string GetTimeSpanHtml(System.TimeSpan timeSpan)
            {
                // For example, 125.5 seconds gives "2min 5.50s". Minutes are not capped at 60, so
                // 2 hours shows as "120min 0.00s".
                double totSeconds = timeSpan.TotalMilliseconds / 1000;

                return string.Format("{0:0}min&nbsp;{1:0.00}s", Math.Truncate(totSeconds / 60), totSeconds % 60);
            }
            /// <summary>
            /// Returns the time span to be displayed as HTML.
            /// </summary>
            /// <param name="start">Start of time span.</param>
            /// <param name="end">End of time span.</param>
            public static string GetTimeSpanHtml(DateTime start, DateTime? end)
            {
                // A missing end, such as a run still in progress, shows as N/A.
                if (end is not null)
                    return GetTimeSpanHtml(end.Value - start);

                return "<em>N/A</em>";
            }
            /// <summary>
            /// Returns the <see cref="System.TimeSpan"/> formatted as a string.
            /// </summary>
            /// <param name="timeSpan">Time span value to format.</param>
            public static string GetTimeSpanText(System.TimeSpan timeSpan)
            {
                // Same format as GetTimeSpanHtml but with a plain space instead of &nbsp;.
                double totSeconds = timeSpan.TotalMilliseconds / 1000;

                return string.Format("{0:0}min {1:0.00}s", Math.Truncate(totSeconds / 60), totSeconds % 60);
            }
        }
        /// <summary>
        /// Allows the WUtil class to report on the system health and return true if there is any issue with the license or license activation
        /// </summary>
        public static class SystemHealth
        {
            public static bool LicenseError
            {
                get
                {
                    var context = AhHttpContext.Current;

                    //only check once every hour, we don't need to do this every time.
                    if (context?.Cache["LicenseError_Cached"] is not null)//Item exists in cache, don't check again
                        return false;

                    // A cache entry exists only after a check passed, so for up to an hour
                    // afterwards the property returns false without checking again.
                    bool LicenseError = false;
                    try
                    {
                        // Any exception counts as a licence error, whatever its type.
                        LicensingInformation.ValidateCompliance();

                        //add it to the cache
                        context?.Cache.Add("LicenseError_Cached", LicenseError, DateTime.UtcNow.AddHours(1), null);
                    }
                    catch
                    {
                        LicenseError = true;
                        // Removing the entry makes the next access check again instead of reusing
                        // an earlier success.
                        context?.Cache.Remove("LicenseError_Cached", null);
                    }
                    return LicenseError;
                }
            }

            /// <summary>
            /// Evaluated on every access without caching, unlike LicenseError.
            /// </summary>
            public static bool ActivationError => !LicensingInformation.Current.IsActivationCodeValid;    
        }
    }
}
