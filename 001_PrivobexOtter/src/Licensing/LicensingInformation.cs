/*
 * Answers licensing questions from the configured key and activation code. When a web context
 * exists, validated details are cached there for 30 minutes; otherwise they are recomputed on
 * every call. Edition checks read those details, and ValidateCompliance compares server usage
 * against the key's limit and remembers a passing result. Activation gets a code from the
 * activation service, checks it against the key and machine id, stores it in configuration and
 * clears both cache entries. Trial keys are requested from a separate service and read from an XML
 * reply.
 */
using System.Runtime.Caching;
using Privobex.Data;
using Privobex.Licensing;
using Privobex.Otter.Data;
using Privobex.Web;

namespace Privobex.Otter.Licensing
{
    public static class LicensingInformation
    {
        private const string LicenseDetailsCacheKey = "OtterLicenseKeyInfo";
        private const string LicenseComplianceResultCacheKey = "OtterLicenseKeyCompliant";
        private const int MaxAutoActivationAttempts = 10;
        /// <summary>
        /// Shared count of AutoActivateAsync calls, reset to zero by InvalidateCache; calls that
        /// raise it to 1 through 9 proceed, and the 10th and later return at once until it is
        /// reset.
        /// </summary>
        private static int autoActivationAttemptCount = 0;

        public static LicenseDetails<OtterLicenseKey> Current => GetOrLoadLicenseInfoFromCache();
        /// <summary>
        /// Gives true for a missing key or the Free type, and false if loading the details throws.
        /// </summary>
        public static bool IsFreeEditionOrInvalid
        {
            get
            {
                try
                {
                    var key = Current.LicenseKey;
                    return key == null || key.LicenseType == OtterLicenseType.Free;
                }
                catch
                {
                    return false;
                }
            }
        }
        /// <summary>
        /// True for Enterprise, or for any non-Free key whose IsBasicEdition is false; with no key,
        /// the lifted negation gives null, which does not equal true, so the result is false.
        /// </summary>
        public static bool HasEnterpriseFeatures => GetOrLoadLicenseInfoFromCache()?.LicenseKey?.LicenseType == OtterLicenseType.Enterprise
            || (GetOrLoadLicenseInfoFromCache()?.LicenseKey?.LicenseType != OtterLicenseType.Free
            && !GetOrLoadLicenseInfoFromCache()?.LicenseKey?.IsBasicEdition == true);
        /// <summary>
        /// A missing key counts as basic edition, giving false.
        /// </summary>
        public static bool ConfigurationDriftSupported => !(GetOrLoadLicenseInfoFromCache()?.LicenseKey?.IsBasicEdition ?? true);

        /// <summary>
        /// Yields nothing when there is no key or the key is Free; otherwise yields one "servers"
        /// entry comparing the server count with MaxServers.
        /// </summary>
        public static IEnumerable<LicensableProperty> EnumerateLicensableProperties()
        {
            var info = GetOrLoadLicenseInfoFromCache();
            if (info.LicenseKey == null)
                yield break;

            if (info.LicenseKey.LicenseType != OtterLicenseType.Free)
            {
                var uses = DB.Servers_GetServersSlim();
                yield return new LicensableProperty("servers", uses.Count, info.LicenseKey.MaxServers);
            }
        }
        /// <summary>
        /// Does nothing without a web context or while a passing result is cached. The marker is
        /// added only after a pass, so a non-compliant license throws on every call.
        /// </summary>
        public static void ValidateCompliance()
        {
            if (AhHttpContext.Current == null)
                return;

            if (AhHttpContext.Current.Cache[LicenseComplianceResultCacheKey] != null)
                return;

            var property = EnumerateLicensableProperties().FirstOrDefault(p => !p.Compliant);
            if (property != null)
                throw new LicensingException("License key property is invalid: " + property.Name);

            AhHttpContext.Current.Cache.Add(LicenseComplianceResultCacheKey, new object(), DateTime.UtcNow.AddMinutes(30));
        }
        public static async Task AutoActivateAsync()
        {
            // Interlocked keeps the count correct under concurrent calls.
            if (Interlocked.Increment(ref autoActivationAttemptCount) >= MaxAutoActivationAttempts)
                return;

            // When no activation URL is set, GetActivationCodeAsync returns null and
            // SetActivationCode throws; on success, InvalidateCache also resets the attempt count.
            SetActivationCode(await GetActivationCodeAsync());
            OtterConfig.InvalidateCache();
            InvalidateCache();
        }
        /// <summary>
        /// Trims the code and accepts it only if it validates against the configured key, then
        /// clears the cached results.
        /// </summary>
        public static void SetActivationCode(string code)
        {
            if (string.IsNullOrEmpty(code))
                throw new InvalidOperationException("Activation not specified, and therefore cannot be set.");

            code = code.Trim();
            if (!LicenseValidator.ValidateActivationCode(code, OtterConfig.Licensing.Key))
                throw new InvalidOperationException("Activation code is not valid, and therefore cannot be set.");

            OtterConfig.Licensing.ActivationCode = code;
            InvalidateCache();
        }
        /// <summary>
        /// Returns null when no activation URL is configured, and throws if the returned code does
        /// not validate against the key and this machine's id.
        /// </summary>
        public static async Task<string> GetActivationCodeAsync()
        {
            if (string.IsNullOrEmpty(OtterConfig.ServiceUrls.LicenseActivation))
                return null;

            var machineUid = LicenseValidator.MachineUID;
            var code = await ActivationClient.GetCodeAsync(machineUid);
            if (LicenseValidator.ValidateActivationCode(code, OtterConfig.Licensing.Key, machineUid))
                return code;
            else
                throw new InvalidOperationException("The server returned an invalid activation code.");
        }
        /// <summary>
        /// Returns null when no request URL is configured, and throws when the reply contains no
        /// key for this product.
        /// </summary>
        public static async Task<string> RequestTrialKeyAsync(string email, string fullName, OtterLicenseType edition)
        {
            if (string.IsNullOrEmpty(OtterConfig.ServiceUrls.LicenseRequest))
                return null;

            var key = await ActivationClient.RequestKeyAsync(email, fullName, edition).ConfigureAwait(false);
            if (key != null)
                return key;
            else
                throw new InvalidOperationException("The server returned an invalid trial key.");
        }
        /// <summary>
        /// Without a web context, only the attempt count is reset.
        /// </summary>
        public static void InvalidateCache()
        {
            var context = AhHttpContext.Current;
            if (context != null)
            {
                context.Cache.Remove(LicenseDetailsCacheKey);
                context.Cache.Remove(LicenseComplianceResultCacheKey);
            }
            autoActivationAttemptCount = 0;
        }

        /// <summary>
        /// Only valid details are cached, so invalid ones are looked up again on each call.
        /// </summary>
        private static LicenseDetails<OtterLicenseKey> GetOrLoadLicenseInfoFromCache()
        {
            var context = AhHttpContext.Current;
            if (context == null)
                return GetLicenseInfo();

            var info = context.Cache[LicenseDetailsCacheKey] as LicenseDetails<OtterLicenseKey>;
            if (info != null)
                return info;

            info = GetLicenseInfo();

            if (info.IsValid)
                context.Cache.Add(LicenseDetailsCacheKey, info, DateTime.UtcNow.AddMinutes(30));

            return info;
        }
        private static LicenseDetails<OtterLicenseKey> GetLicenseInfo()
        {
            var key = OtterConfig.Licensing.Key;
            var code = OtterConfig.Licensing.ActivationCode;
            return LicenseValidator.GetOtterKeyStatus(key, code);
        }
        private static class ActivationClient
        {
            /// <summary>
            /// Posts the key, machine id and three-part application version, or an empty string if
            /// there is none; a non-success status throws, and the body is returned as it is.
            /// </summary>
            public static async Task<string> GetCodeAsync(string machineUid)
            {
                var client = SDK.CreateHttpClient();
                using var content = new FormUrlEncodedContent(new Dictionary<string, string>
                {
                    ["licenseKey"] = OtterConfig.Licensing.Key,
                    ["machineUID"] = machineUid,
                    ["releaseNumber"] = PrivobexLib.ApplicationVersion?.ToString(3) ?? string.Empty
                });

                using var response = await client.PostAsync(OtterConfig.ServiceUrls.LicenseActivation, content).ConfigureAwait(false);
                response.EnsureSuccessStatusCode();
                return await response.Content.ReadAsStringAsync().ConfigureAwait(false);
            }
            /// <summary>
            /// The edition is sent as "Free" for Free and as "Trial" otherwise. The reply's key
            /// elements are indexed by productCode, ignoring case, so a repeated productCode makes
            /// ToDictionary throw; the "OT" key is returned, or null if there is none.
            /// </summary>
            public static async Task<string> RequestKeyAsync(string email, string fullName, OtterLicenseType edition)
            {
                var client = SDK.CreateHttpClient();
                using var contnet = new FormUrlEncodedContent(new Dictionary<string, string>
                {
                    ["email"] = email,
                    ["fullName"] = fullName,
                    ["edition"] = edition == OtterLicenseType.Free ? "Free" : "Trial",
                    ["productCodesCsv"] = "OT"
                });

                using var response = await client.PostAsync(OtterConfig.ServiceUrls.LicenseRequest, contnet).ConfigureAwait(false);
                response.EnsureSuccessStatusCode();

                var responseDoc = await System.Xml.Linq.XDocument.LoadAsync(
                    await response.Content.ReadAsStreamAsync().ConfigureAwait(false),
                    System.Xml.Linq.LoadOptions.None,
                    default
                ).ConfigureAwait(false);

                var keys = responseDoc
                    .Descendants("key")
                    .ToDictionary(k => (string)k.Attribute("productCode"), k => (string)k, StringComparer.OrdinalIgnoreCase);

                if (keys.TryGetValue("OT", out var key))
                    return key;
                else
                    return null;
            }
        }
    }
}
