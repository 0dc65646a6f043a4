/*
 * Holds one extension release read from a JSON object in the feed. Every value is read in the
 * constructor and cannot change afterwards. TryParse turns any parse failure into null so that
 * callers can skip bad entries.
 */
using System;
using Newtonsoft.Json.Linq;

namespace Privobex.Common.WebApplication.Pages.Administration.Extensions
{
    internal sealed class OtterDenExtension
    {
        /// <summary>
        /// Name, version, published date and minimum product version must be present and valid, or
        /// a conversion or parse throws. Published is read as a DateTime and given a zero offset,
        /// so it is treated as UTC.
        /// </summary>
        OtterDenExtension(JObject obj)
        {
            this.Name = (string)obj.Property("name");
            this.Version = Version.Parse((string)obj.Property("version"));
            this.Published = new DateTimeOffset((DateTime)obj.Property("published"), TimeSpan.Zero);
            this.IconUrl = (string)obj.Property("icon");
            this.MinimumProductVersion = Version.Parse((string)obj.Property("_minimumVersion"));
            var sdkVer = (string)obj.Property("_sdkVersion");
            // The SDK version is optional; a missing "_sdkVersion" leaves SdkVersion null instead
            // of failing.
            this.SdkVersion = sdkVer != null ? Version.Parse(sdkVer) : null;
            this.Description = (string)obj.Property("description");
        }

        public string Name { get; }
        public Version Version { get; }
        public DateTimeOffset Published { get; }
        public string IconUrl { get; }
        public Version MinimumProductVersion { get; }
        public Version SdkVersion { get; }
        public string Description { get; }

        /// <summary>
        /// Every exception from the constructor is caught, so one malformed object yields null
        /// instead of aborting the whole list.
        /// </summary>
        public static OtterDenExtension TryParse(JObject obj)
        {
            try
            {
                return new OtterDenExtension(obj);
            }
            catch
            {
                return null;
            }
        }
    }
}
