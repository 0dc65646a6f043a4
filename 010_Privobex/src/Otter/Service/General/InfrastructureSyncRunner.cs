/*
 * On a timer, fetches the full infrastructure listing as JSON from another instance, compares it
 * with the local infrastructure, and queues an "Import Infrastructure" execution carrying the
 * remote data when they differ. The run is gated in order by the enabled flag, a configured
 * credential name, a credential of product type and a non-empty host, and each failed gate returns
 * early. The remote model is deserialized, checked for equality against a model built from the
 * local database, then serialized again into the execution's payload. Any exception, including
 * HTTP errors rebuilt from the response body, is caught and logged, so a failed sync never escapes
 * the run.
 */
using System;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Privobex.Diagnostics;
using Privobex.Extensibility.Credentials;
using Privobex.Otter.Data;
using Privobex.Otter.Data.Domains;
using Privobex.Otter.Extensions.ManualExecutions;
using Privobex.Otter.Infrastructure;
using Privobex.Serialization;
using Newtonsoft.Json;

namespace Privobex.Otter.Service.General
{
    [DisplayName("Infrastrucure Sync")]
    [Description("Synchronizes infrastructure with another instance of BuildMaster, Otter, or Hedgehog.")]
    internal sealed class InfrastructureSyncRunner : TaskRunnerWithLoupe
    {
        /// <summary>
        /// Frequency is read as seconds, so a setting of 300 gives a five-minute interval.
        /// </summary>
        public override TimeSpan? TimedInterval => new TimeSpan(0, 0, OtterConfig.InfrastructureSync.Frequency);

        protected override async Task RunAsync(CancellationToken cancellationToken, object args)
        {
            try
            {
                if (!OtterConfig.InfrastructureSync.Enabled)
                {
                    return;
                }

                // A missing credential name means sync is not configured, so the run returns
                // silently without logging.
                var credentialName = OtterConfig.InfrastructureSync.GetCredentialName();
                if (credentialName == null)
                {
                    return;
                }

                // Only credentials that cast to IPrivobexProductCredentials carry a host and API
                // key; any other type becomes null here.
                var credentials = Factory.CreateResourceCredentials(await new DB.Context(false).Credentials_GetCredentialByNameAsync(credentialName.TypeName, credentialName.Name).ConfigureAwait(false)) as IPrivobexProductCredentials;
                if (credentials == null)
                {
                    // Of the early exits, only a wrong credential type is logged.
                    this.LogError("Invalid credential type specified for infrastructure sync.");
                    return;
                }

                var source = credentials.Host;
                if (string.IsNullOrEmpty(source))
                {
                    return;
                }

                if (!source.StartsWith("http", StringComparison.OrdinalIgnoreCase))
                {
                    source = "http://" + source;
                }

                // The trailing slash lets the API path be appended directly, whether or not the
                // configured host ended with one.
                if (!source.EndsWith("/"))
                {
                    source += "/";
                }

                source += "api/infrastructure/all/list";

                this.LogDebug($"Querying {source} for infrastructure changes...");

                var request = WebRequest.CreateHttp(source);
                request.AutomaticDecompression = DecompressionMethods.GZip;
                request.UserAgent = "Otter/" + typeof(OtterConfig).Assembly.GetName().Version;
                // The API key is stored protected and is only unprotected to fill the request
                // header.
                request.Headers.Add("X-ApiKey", AH.Unprotect(credentials.ApiKey));
                // The process's default Windows credentials are also sent alongside the API key.
                request.UseDefaultCredentials = true;

                AllInfrastructureJsonModel sourceModel;
                try
                {
                    using (var response = await request.GetResponseAsync().ConfigureAwait(false))
                    using (var responseStream = response.GetResponseStream())
                    using (var reader = new StreamReader(responseStream, PrivobexLib.UTF8Encoding))
                    using (var jsonReader = new JsonTextReader(reader))
                    {
                        // A body that is not valid JSON is logged with the URL and ends the run
                        // without creating an execution.
                        try
                        {
                            sourceModel = new JsonSerializer().Deserialize<AllInfrastructureJsonModel>(jsonReader);
                        }
                        catch (Exception ex)
                        {
                            this.LogError("Response body from \"" + source + "\" could not be loaded as JSON.", ex);
                            return;
                        }
                    }
                }
                catch (WebException ex) when (ex.Response != null)
                {
                    using (var errorResponseStream = ex.Response.GetResponseStream())
                    using (var sr = new StreamReader(errorResponseStream))
                    {
                        throw new WebException(sr.ReadToEnd(), ex, ex.Status, ex.Response);
                    }
                }

                // The local infrastructure is wrapped in the same model type so the two sides can
                // be compared directly.
                var thisModel = new AllInfrastructureJsonModel(DB.Infrastructure_GetInfrastructure());
                // Hash codes are compared first as a cheap test; Equals is only called when they
                // match, and only both agreeing skips the import.
                if (thisModel.GetHashCode() == sourceModel.GetHashCode() && thisModel.Equals(sourceModel))
                {
                    this.LogDebug("Infrastructure has not changed; nothing to do.");
                    return;
                }

                // serialize json in memory
                byte[] json;
                // The model is written back out as UTF-8 JSON bytes in memory, not the raw
                // response bytes.
                using (var ms = new MemoryStream())
                {
                    // leaveOpen keeps the memory stream usable after the writers close; ToArray
                    // runs after the inner usings dispose, so all buffered text has been flushed
                    // into it.
                    using (var writer = new StreamWriter(ms, PrivobexLib.UTF8Encoding, 16, leaveOpen: true))
                    using (var jsonWriter = new JsonTextWriter(writer))
                    {
                        var serializer = new JsonSerializer();
                        serializer.Serialize(jsonWriter, sourceModel);
                    }

                    json = ms.ToArray();
                }

                // DryRun comes from configuration, while IncludeVariables and Mirror are always
                // set for this import.
                var importInfrastructureExecution = new ImportInfrastructureExecution()
                {
                    DryRun = OtterConfig.InfrastructureSync.DryRun,
                    IncludeVariables = true,
                    Mirror = true,
                    InfrastructureJson = json
                };

                this.LogDebug("Starting \"Import Infrastructure\" execution...");
                // The execution is only stored in the database as persisted XML; this runner does
                // not wait for it or check its outcome.
                var id = DB.Executions_CreateExecution(ExecutionMode.Manual, DateTime.UtcNow, null, "Import Infrastructure", Persistence.SerializeToPersistedObjectXml(importInfrastructureExecution));
                this.LogDebug($"Execution created (ID={id}).");
            }
            catch (Exception ex)
            {
                // This catch covers everything from configuration reads to execution creation,
                // including the rebuilt WebException above.
                this.LogError("Unhandled exception synchronizing infrastructure: " + ex.Message, ex);
            }
        }
    }
}
