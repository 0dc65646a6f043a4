/*
 * Returns a health report as indented JSON: application name, database and license status,
 * installed extension versions, instance id, version and release numbers, process start time and
 * background service status. Start time and version strings are computed once per process.
 * Extensions, license and service status are read on every request, and the service status is read
 * last, after an await.
 */
#nullable disable
using System;
using System.Diagnostics;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using Privobex.Licensing;
using Privobex.Otter.Web;
using Privobex.Web;
using Privobex.Web.PageFree;
using Newtonsoft.Json;

namespace Privobex.Otter.WebApplication.SimpleHandlers.Api
{
    [LicenseNotRequired]
    [CanonicalUrl("/health")]
    [AuthenticationNotRequired]
    internal sealed class HealthHandler : IHttpAsyncHandler
    {
        /// <summary>
        /// Milliseconds since the Unix epoch at which the current process started, computed once
        /// when the type is initialized.
        /// </summary>
        public static readonly long StartupTime = GetStartupTime();
        /// <summary>
        /// PublicationOnly lets racing first calls each run the factory but publishes only one
        /// result. The value is null when the informational version attribute is absent, and
        /// WriteValue then emits JSON null.
        /// </summary>
        private static readonly Lazy<string> versionNumber = new Lazy<string>(() => typeof(HealthHandler).Assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion, LazyThreadSafetyMode.PublicationOnly);
        private static readonly Lazy<string> releaseNumber = new Lazy<string>(() => typeof(HealthHandler).Assembly.GetName().Version.ToString(3), LazyThreadSafetyMode.PublicationOnly);

        public async Task ProcessRequestAsync(AhHttpContext context)
        {
            context.Response.ContentType = "application/json";

            // Disposing the writer at the end of the method flushes the remaining buffered JSON
            // into the response stream.
            using var writer = new JsonTextWriter(new System.IO.StreamWriter(context.Response.OutputStream, Privobex.PrivobexLib.UTF8Encoding))
            {
                Formatting = Formatting.Indented
            };

            writer.WriteStartObject();

            writer.WritePropertyName("applicationName");
            writer.WriteValue("Otter");

            writer.WritePropertyName("databaseStatus");
            writer.WriteValue("OK");

            writer.WritePropertyName("databaseStatusDetails");
            writer.WriteNull();

            writer.WritePropertyName("extensionsInstalled");
            writer.WriteStartObject();

            foreach (var extension in ExtensionsManager.GetExtensions())
            {
                writer.WritePropertyName(extension.Name);
                writer.WriteValue(extension.Version.ToString());
            }

            writer.WriteEndObject();

            writer.WritePropertyName("instanceName");
            writer.WriteValue(OtterConfig.Agents.InstanceId);

            // Both branches write licenseStatusDetail, so the JSON has the same shape with or
            // without a license error.
            writer.WritePropertyName("licenseStatus");
            if (WUtil.SystemHealth.LicenseError)
            {
                writer.WriteValue("Error");
                writer.WritePropertyName("licenseStatusDetail");
                writer.WriteValue(Otter.Licensing.LicensingInformation.Current.LicenseKeyStatusDescription);
            }
            else
            {
                writer.WriteValue("OK");
                writer.WritePropertyName("licenseStatusDetail");
                writer.WriteNull();
            }

            writer.WritePropertyName("versionNumber");
            writer.WriteValue(versionNumber.Value);

            writer.WritePropertyName("releaseNumber");
            writer.WriteValue(releaseNumber.Value);

            writer.WritePropertyName("startTime");
            writer.WriteValue(StartupTime);

            var serviceInfo = await OtterServiceMessenger.GetStatusAsync();
            var svcMsg = serviceInfo.Status == ExtendedServiceStatus.Running ? "OK" : "Error";
            writer.WritePropertyName("serviceStatus");
            writer.WriteValue(svcMsg);

            writer.WritePropertyName("serviceStatusDetail");
            // While the service is running, the detail is the service's ErrorText; otherwise it is
            // the name of the status value.
            writer.WriteValue(serviceInfo.Status != ExtendedServiceStatus.Running ? serviceInfo.Status.ToString() : serviceInfo.ErrorText);

            writer.WriteEndObject();
        }

        private static long GetStartupTime()
        {
            using var process = Process.GetCurrentProcess();
            // The epoch is subtracted from the UTC start time and the ticks are divided by ticks
            // per millisecond, so a start one second after the epoch gives 1000.
            return (process.StartTime.ToUniversalTime() - DateTime.UnixEpoch).Ticks / TimeSpan.TicksPerMillisecond;
        }
    }
}
