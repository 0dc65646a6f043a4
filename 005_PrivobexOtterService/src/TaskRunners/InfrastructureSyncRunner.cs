/*
 * Periodically pulls the full infrastructure listing from a remote server named by a configured
 * secure resource. When that listing differs from the local database copy, it queues an Import
 * Infrastructure execution set to mirror it. Each run goes through a config check, resolving the
 * resource to a URL and token, an authenticated GET, JSON deserialization, comparison with local
 * data, re-serialization and execution creation. Any failure is logged and ends the run; the next
 * attempt comes on the next timed interval.
 */
using System.Net.Http;
using Privobex.Diagnostics;
using Privobex.Extensibility.Credentials;
using Privobex.Extensibility.SecureResources;
using Privobex.Extensions.Credentials;
using Privobex.Extensions.SecureResources;
using Privobex.Otter.Data;
using Privobex.Otter.Extensions.GeneralExecutions;
using Privobex.Otter.Infrastructure;
using Privobex.Otter.Jobs;
using Privobex.Serialization;
using Newtonsoft.Json;

namespace Privobex.Otter.Service.TaskRunners;

[DisplayName("Infrastrucure Sync")]
[Description("Synchronizes infrastructure with another instance of BuildMaster or Otter.")]
internal sealed class InfrastructureSyncRunner : TaskRunner
{
    public override TimeSpan TimedInterval => new(0, 0, OtterConfig.InfrastructureSync.Frequency);

    protected override async Task RunAsync(object? args, CancellationToken cancellationToken)
    {
        try
        {
            if (!OtterConfig.InfrastructureSync.Enabled)
                return;

            // Returns without logging when the configured name does not resolve to a credentials
            // secure resource.
            if (SecureResource.TryCreate(SecureResourceType.Credentials, OtterConfig.InfrastructureSync.SecureResourceName, ResourceResolutionContext.None) is not { } rawresource)
                return;

            string url;
            TokenCredentials credentials;

            if (rawresource is BuildMasterSecureResource res)
            {
                url = res.ServerUrl!;
                // The cast throws if the resource returns credentials that are not token
                // credentials, and the outer catch logs that exception. A null result passes the
                // cast and is caught by the null check below.
                credentials = (TokenCredentials)res.GetCredentials(CredentialResolutionContext.None)!;
            }
            else if (rawresource is OtterSecureResource res2)
            {
                url = res2.ServerUrl!;
                credentials = (TokenCredentials)res2.GetCredentials(CredentialResolutionContext.None)!;
            }
            else
            {
                this.LogError("Invalid resource type specified for infrastructure sync.");
                return;
            }

            if (string.IsNullOrEmpty(url))
            {
                this.LogError("Invalid ServerUrl specified.");
                return;
            }

            if (credentials == null)
            {
                this.LogError("A Token/API Key Secure Resource is required.");
                return;
            }

            if (!url.StartsWith("http", StringComparison.OrdinalIgnoreCase))
                url = "http://" + url;

            if (!url.EndsWith("/"))
                url += "/";

            url += "api/infrastructure/all/list";

            this.LogDebug("Querying " + url + " for infrastructure changes...");

            var http = SDK.CreateHttpClient();
            using var request = new HttpRequestMessage(HttpMethod.Get, url);
            request.Headers.Add("X-ApiKey", AH.Unprotect(credentials.Token!));
            using var response = await http.SendAsync(request).ConfigureAwait(false);

            AllInfrastructureJsonModel? remote;
            if (response.IsSuccessStatusCode)
            {
                // The body is streamed straight into the deserializer. A body that is not valid
                // JSON logs the URL and ends the run.
                using var reader = new JsonTextReader(new StreamReader(await response.Content.ReadAsStreamAsync().ConfigureAwait(false), PrivobexLib.UTF8Encoding));

                try
                {
                    remote = new JsonSerializer().Deserialize<AllInfrastructureJsonModel>(reader);
                }
                catch (Exception ex)
                {
                    this.LogError("Response body from \"" + url + "\" could not be loaded as JSON.", ex);
                    return;
                }
            }
            else
            {
                // A non-success response logs the status code together with the raw response body.
                this.LogError($"Server responsed with {response.StatusCode}: {await response.Content.ReadAsStringAsync().ConfigureAwait(false)}");
                return;
            }

            var local = new AllInfrastructureJsonModel(DB.Infrastructure_GetInfrastructure());

            // Hash codes are compared first as a cheap filter, and the full Equals runs only when
            // they match. Equal models end the run, so no execution is queued when nothing has
            // changed.
            if (local.GetHashCode() == remote?.GetHashCode() && local.Equals(remote))
            {
                this.LogDebug("Infrastructure has not changed; nothing to do.");
                return;
            }

            // The remote model is serialized back to UTF-8 bytes because the execution carries the
            // infrastructure as raw JSON.
            byte[] json;

            {
                using var ms = new MemoryStream();
                // The writers are closed before ToArray so all buffered text is flushed into the
                // MemoryStream. Reading earlier could produce truncated JSON.
                using (var fs = new StreamWriter(ms, encoding: PrivobexLib.UTF8Encoding))
                using (var writer = new JsonTextWriter(fs))
                {
                    new JsonSerializer().Serialize(writer, remote);
                }

                json = ms.ToArray();
            }

            // Variables are always included and mirroring is always on; only DryRun comes from
            // configuration.
            var execution = new ImportInfrastructureExecution
            {
                DryRun = OtterConfig.InfrastructureSync.DryRun,
                IncludeVariables = true,
                Mirror = true,
                InfrastructureJson = json
            };

            this.LogDebug("Starting \"Import Infrastructure\" execution...");

            // Queues a general ("G") execution named Import Infrastructure, whose configuration is
            // the persisted XML of the execution object. The import happens when that execution
            // runs, not inside this runner. If the returned id is null, .Value throws and the
            // outer catch logs it.
            var executionId = DB.Executions_CreateExecution(
                "G",
                DateTime.UtcNow,
                null,
                "Import Infrastructure",
                Persistence.SerializeToPersistedObjectXml(execution),
                null,
                null,
                null,
                null,
                null
            ).Value;

            this.LogDebug($"Execution created (ID={executionId}).");
        }
        catch (Exception ex)
        {
            this.LogError("Unhandled exception synchronizing infrastructure: " + ex.Message, ex);
        }
    }
}
