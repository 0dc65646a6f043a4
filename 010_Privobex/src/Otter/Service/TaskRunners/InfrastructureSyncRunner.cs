/*
 * Pulls the full infrastructure listing from a remote BuildMaster or Otter server on a configured
 * interval and, when it differs from the local copy, queues an "Import Infrastructure" execution
 * that mirrors it locally. The server address and API token come from a named secure resource. The
 * downloaded JSON is compared with a model built from the local database. Only on a difference is
 * the response serialized back to bytes and stored in the execution. Every failure inside a run is
 * logged rather than thrown to the caller.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using Privobex.Diagnostics;
using Privobex.Extensibility.Credentials;
using Privobex.Extensibility.SecureResources;
using Privobex.Extensions.Credentials;
using Privobex.Extensions.SecureResources;
using Privobex.Otter.Data;
using Privobex.Otter.Data.Tables;
using Privobex.Otter.Extensions.GeneralExecutions;
using Privobex.Otter.Infrastructure;
using Privobex.Serialization;
using Newtonsoft.Json;

namespace Privobex.Otter.Service.TaskRunners
{
    [DisplayName("Infrastrucure Sync")]
    [Description("Synchronizes infrastructure with another instance of BuildMaster or Otter.")]
    internal sealed class InfrastructureSyncRunner : TaskRunnerWithLoupe
    {
        /// <summary>
        /// Frequency is read as a number of seconds each time the interval is queried, so a
        /// configuration change alters the next interval without a restart.
        /// </summary>
        public override TimeSpan? TimedInterval => TimeSpan.FromSeconds(OtterConfig.InfrastructureSync.Frequency);

        protected override async Task RunAsync(CancellationToken cancellationToken, object args)
        {
            try
            {
                // A disabled sync, like an unresolved resource below, ends the run without writing
                // any log entry.
                if (!OtterConfig.InfrastructureSync.Enabled)
                    return;

                var resource = SecureResource.TryCreate(OtterConfig.InfrastructureSync.SecureResourceName, ResourceResolutionContext.None);
                if (resource == null)
                    return;

                TokenCredentials cred;
                string url;

                // Only these two resource types supply both a server URL and credentials. If the
                // credentials are not TokenCredentials, the cast throws and the outer catch logs
                // it. A null credential passes the cast and is rejected by the check further down.
                if (resource is BuildMasterSecureResource bmResource)
                {
                    url = bmResource.ServerUrl;
                    cred = (TokenCredentials)bmResource.GetCredentials(CredentialResolutionContext.None);
                }
                else if (resource is OtterSecureResource otterResource)
                {
                    url = otterResource.ServerUrl;
                    cred = (TokenCredentials)otterResource.GetCredentials(CredentialResolutionContext.None);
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

                if (cred == null)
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

                var request = WebRequest.CreateHttp(url);
                request.AutomaticDecompression = DecompressionMethods.GZip;
                request.UserAgent = "Otter/" + typeof(OtterConfig).Assembly.GetName().Version?.ToString();
                // The stored token is unprotected only at this point and sent as the X-ApiKey
                // header. Default Windows credentials are sent as well.
                request.Headers.Add("X-ApiKey", AH.Unprotect(cred.Token));
                request.UseDefaultCredentials = true;

                AllInfrastructureJsonModel response;

                try
                {
                    using (var webResponse = await request.GetResponseAsync().ConfigureAwait(false))
                    using (var responseStream = webResponse.GetResponseStream())
                    using (var responseReader = new StreamReader(responseStream, PrivobexLib.UTF8Encoding))
                    using (var jsonReader = new JsonTextReader(responseReader))
                    {
                        try
                        {
                            // A body that is not valid JSON for the model is logged with the URL
                            // and ends the run, without queuing anything.
                            response = new JsonSerializer().Deserialize<AllInfrastructureJsonModel>(jsonReader);
                        }
                        catch (Exception ex)
                        {
                            this.LogError($"Response body from \"{url}\" could not be loaded as JSON.", ex);
                            return;
                        }
                    }
                }
                catch (WebException ex) when (ex.Response != null)
                {
                    // When the server returned an error response, its body text becomes the
                    // message of a new WebException. The outer catch then logs the server's own
                    // error text. Failures with no response propagate unchanged.
                    using (var responseStream = ex.Response.GetResponseStream())
                    using (var responseReader = new StreamReader(responseStream))
                    {
                        throw new WebException(responseReader.ReadToEnd(), ex, ex.Status, ex.Response);
                    }
                }

                var infraJson = new AllInfrastructureJsonModel(DB.Infrastructure_GetInfrastructure());
                // The hash codes are compared first as a cheap filter. Equals runs only when they
                // match, and full equality means the local infrastructure already matches the
                // remote one.
                if (infraJson.GetHashCode() == response.GetHashCode() && infraJson.Equals(response))
                {
                    this.LogDebug("Infrastructure has not changed; nothing to do.");
                    return;
                }

                byte[] jsonFile;

                using (var buffer = new MemoryStream())
                {
                    // The writer is disposed before ToArray so its buffered output is flushed into
                    // the MemoryStream. leaveOpen keeps the buffer usable after the writer closes.
                    using (var writer = new StreamWriter(buffer, PrivobexLib.UTF8Encoding, 16, true))
                    using (var jsonWriter = new JsonTextWriter(writer))
                        new JsonSerializer().Serialize(jsonWriter, response);

                    jsonFile = buffer.ToArray();
                }

                // Mirror is set, so the import aligns local infrastructure with the remote
                // listing, including variables. DryRun is taken from configuration.
                var execution = new ImportInfrastructureExecution
                {
                    DryRun = OtterConfig.InfrastructureSync.DryRun,
                    IncludeVariables = true,
                    Mirror = true,
                    InfrastructureJson = jsonFile
                };

                this.LogDebug("Starting \"Import Infrastructure\" execution...");

                // The execution is only recorded here with its persisted XML settings. The import
                // itself happens later, when that execution is run.
                int executionId = DB.Executions_CreateExecution(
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
                // This catch keeps any exception, including the rethrown HTTP error, from escaping
                // the runner. Its message is logged.
                this.LogError("Unhandled exception synchronizing infrastructure: " + ex.Message, ex);
            }
        }
    }
}
