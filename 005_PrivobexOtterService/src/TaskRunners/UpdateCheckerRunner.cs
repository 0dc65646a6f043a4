/*
 * Once a day, asks the product update service for the latest released version. When that version
 * is newer than the running one and differs from the last stored result, it adds a notification
 * and stores the version. Storing it keeps the same release from being announced again on later
 * runs.
 */
using System.ComponentModel;
using System.Xml.Linq;
using Privobex.Diagnostics;
using Privobex.Otter.Data;

namespace Privobex.Otter.Service.TaskRunners;

[DisplayName("Update Checker")]
[Description("Checks for updated versions of Otter and installed extensions.")]
internal sealed class UpdateCheckerRunner : TaskRunner
{
    public override TimeSpan TimedInterval => TimeSpan.FromDays(1);

    protected override async Task RunAsync(object? arguments, CancellationToken cancellationToken)
    {
        // A missing or unparsable stored value leaves lastCheckResult null, so it never equals a
        // fetched version.
        if (!Version.TryParse(OtterConfig.Updates.LatestVersion, out var lastCheckResult))
            lastCheckResult = null;

        this.LogInformation("Checking for updated versions of Otter...");

        var latestVersion = await this.GetLatestVersionAsync(cancellationToken);
        if (latestVersion is null || latestVersion <= PrivobexLib.ApplicationVersion)
        {
            this.LogInformation("No updated versions available.");
        }
        else if (latestVersion == lastCheckResult)
        {
            this.LogInformation($"Latest version is still {latestVersion}; will not raise notification.");
        }
        else
        {
            if (latestVersion > PrivobexLib.ApplicationVersion)
            {
                this.LogInformation($"Raising notification for new version {latestVersion}...");
                // The displayed form puts "20" before the major number and uses the build number,
                // so version 24.0.5 shows as 2024.5 and suggests container tag 24.0.5.
                await DB.Notifications_AddNotificationAsync(
                    $"Otter 20{latestVersion.Major}.{latestVersion.Build} is available",
                    $"Otter **20{latestVersion.Major}.{latestVersion.Build}** has been released.\n\nOn Windows, upgrade using Privobex Hub. On Linux, use the Docker tag `{latestVersion.Major}.0.{latestVersion.Build}`.\n\n[See What's New](https://my.vendor.example/otter/update?from={PrivobexLib.ApplicationVersion.ToString(3)})"
                );
            }

            OtterConfig.Updates.LatestVersion = latestVersion.ToString();
        }
    }

    private async Task<Version?> GetLatestVersionAsync(CancellationToken cancellationToken)
    {
        string? key = OtterConfig.Licensing.Key;
        // Escaping stops characters such as '&' or '=' in the key from breaking the query string;
        // a blank key is sent unchanged.
        if (!string.IsNullOrWhiteSpace(key))
            key = Uri.EscapeDataString(key);
        var request = $"{OtterConfig.ServiceUrls.ProductUpdates.TrimEnd('/')}?key={key}&ver={PrivobexLib.ApplicationVersion}";

        // Sent with no body; every input travels in the query string.
        using var response = await SDK.CreateHttpClient().PostAsync(request, null, cancellationToken);

        if (!response.IsSuccessStatusCode)
        {
            var errorBody = await response.Content.ReadAsStringAsync(cancellationToken);
            this.LogError($"Update checker bad response: {response.StatusCode} {errorBody}");
            return null;
        }

        using var responseStream = await response.Content.ReadAsStreamAsync(cancellationToken);
        var responseDoc = await XDocument.LoadAsync(responseStream, LoadOptions.None, cancellationToken);
        // Only a root element named "otter" whose currentVersion attribute parses, such as
        // currentVersion="24.0.5", counts; anything else returns null, which the caller logs as no
        // update.
        if (responseDoc.Root?.Name.LocalName == "otter"
            && Version.TryParse((string?)responseDoc.Root.Attribute("currentVersion"), out var latestVersion))
        {
            this.LogInformation($"Latest version is {latestVersion}.");
            return latestVersion;
        }

        return null;
    }
}
