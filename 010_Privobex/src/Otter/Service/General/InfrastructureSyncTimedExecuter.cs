/*
 * Periodically pulls the full infrastructure definition from a remote server's API and, when it
 * differs from the local copy, schedules an import. Each pass checks the sync settings and
 * credential, builds the list URL, sends the decrypted API key in a header and deserializes the
 * JSON reply. If the remote model equals the one built from local data, nothing happens. Otherwise
 * the remote model is serialized again, packed into a mirroring import execution and recorded as a
 * new manual execution, and the manual-execution executer is triggered. Every failure is logged
 * inside the pass.
 */
using System;
using System.IO;
using System.Net;
using System.Runtime.InteropServices;
using System.Security;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Privobex.Data;
using Privobex.Diagnostics;
using Privobex.Otter.Data;
using Privobex.Otter.Data.Domains;
using Privobex.Otter.Extensibility.Credentials;
using Privobex.Otter.Extensions.Credentials;
using Privobex.Otter.Extensions.ManualExecutions;
using Privobex.Otter.Infrastructure;
using Privobex.Otter.Service.Executer;
using Privobex.Otter.Service.Machines;
using Privobex.Serialization;
using Privobex.TimedExecuter;
using Newtonsoft.Json;

namespace Privobex.Otter.Service.General
{
    internal sealed class InfrastructureSyncTimedExecuter : TimedExecuter
    {
        public override bool AllowTrigger => true;
        /// <summary>
        /// The interval between passes comes from the infrastructure sync configuration.
        /// </summary>
        protected override int Throttle => OtterConfig.InfrastructureSync.Frequency;

        protected override async Task ExecuteAsync(CancellationToken cancellationToken, object args)
        {
            try
            {
                // Disabled sync, no configured credential name, a credential of another type or an
                // empty host each end the pass early; only the type mismatch is logged.
                if (!OtterConfig.InfrastructureSync.Enabled)
                    return;

                var credName = OtterConfig.InfrastructureSync.GetCredentialName();
                if (credName == null)
                    return;

                // The credential is looked up by type and name; the "as" cast yields null for any
                // credential that does not expose a host and an API key.
                var credential = ResourceCredentials.Create(await new Otter.Data.DB.Context(false).Credentials_GetCredentialByNameAsync(credName.TypeName, credName.Name).ConfigureAwait(false)) as IPrivobexProductCredentials;
                if (credential == null)
                {
                    this.LogError("Invalid credential type specified for infrastructure sync.");
                    return;
                }

                var host = credential.Host;
                if (string.IsNullOrEmpty(host))
                    return;

                if (!host.StartsWith("http", StringComparison.OrdinalIgnoreCase))
                    host = "http://" + host;
                if (!host.EndsWith("/"))
                    host += "/";

                host += "api/infrastructure/all/list";

                this.LogDebug(string.Format("Querying {0} for infrastructure changes...", host));

                var req = WebRequest.CreateHttp(host);
                req.AutomaticDecompression = DecompressionMethods.GZip;
                req.UserAgent = "Otter/" + typeof(OtterConfig).Assembly.GetName().Version;
                // The key leaves its SecureString only to fill this header.
                req.Headers.Add("X-ApiKey", GetClearValue(credential.ApiKey));


                // The service account's Windows credentials are also offered to the remote server.
                req.UseDefaultCredentials = true;

                AllInfrastructureJsonModel remoteInfrastructure;

                try
                {
                    using (var resp = await req.GetResponseAsync().ConfigureAwait(false))
                    using (var s = resp.GetResponseStream())
                    using (var r = new StreamReader(s, PrivobexLib.UTF8Encoding))
                    using (var j = new JsonTextReader(r))
                    {
                        try
                        {
                            // A body that cannot be read as the model is logged together with the
                            // exception, and the pass ends without comparing.
                            remoteInfrastructure = new JsonSerializer().Deserialize<AllInfrastructureJsonModel>(j);
                        }
                        catch (Exception ex)
                        {
                            this.LogWithDetails(MessageLevel.Error, $"Response body from \"{host}\" could not be loaded as JSON.", ex.ToString());
                            return;
                        }
                    }
                }
                catch (WebException ex) when (ex.Response != null)
                {
                    using (var s = ex.Response.GetResponseStream())
                    using (var r = new StreamReader(s))
                    {
                        throw new WebException(r.ReadToEnd(), ex, ex.Status, ex.Response);
                    }
                }

                var localInfrastructure = new AllInfrastructureJsonModel(DB.Infrastructure_GetInfrastructure());
                // Hash codes are compared first as a cheap filter; Equals decides only when they
                // match.
                if (localInfrastructure.GetHashCode() == remoteInfrastructure.GetHashCode() && localInfrastructure.Equals(remoteInfrastructure))
                {
                    this.LogDebug("Infrastructure has not changed; nothing to do.");
                    return;
                }

                byte[] json;
                using (var ms = new MemoryStream())
                {
                    // The writer leaves the memory stream open (the last argument), so the bytes
                    // can still be read after disposing the writer has flushed them.
                    using (var sw = new StreamWriter(ms, PrivobexLib.UTF8Encoding, 16, true))
                    using (var j = new JsonTextWriter(sw))
                    {
                        // Serialize
                        new JsonSerializer().Serialize(j, remoteInfrastructure);
                    }

                    json = ms.ToArray();
                }

                // Mirror and IncludeVariables are fixed to true; only DryRun follows the sync
                // settings.
                var exec = new ImportInfrastructureExecution
                {
                    DryRun = OtterConfig.InfrastructureSync.DryRun,
                    IncludeVariables = true,
                    Mirror = true,
                    InfrastructureJson = json
                };

                this.LogDebug("Starting \"Import Infrastructure\" execution...");
                // Value on a null result throws InvalidOperationException, which the outer catch
                // logs.
                var executionId = DB.Executions_StartExecution(
                    CreatedDate: DateTime.UtcNow,
                    Mode_Code: ExecutionMode.Manual,
                    Mode_IsDryRun: null,
                    RequestedBy_User_Id: null,
                    PromotedFromExecution_Id: null,
                    ExecutionDescription: "Import Infrastructure",
                    ExecutionArguments: Serialization.Persistence.SerializeToPersistedObjectXml(exec)
                ).Value;

                this.LogDebug($"Execution created (ID={executionId}).");

                this.LogDebug("Triggering executer...");

                // Asks the manual-execution executer to run now that the execution record exists.
                ManualExecutionTimedExecuter.Run();
            }
            catch (Exception ex)
            {
                // Any exception from the pass ends here as a logged error, including the rethrown
                // WebException and any failed JSON write.
                this.LogWithDetails(MessageLevel.Error, "Unhandled exception synchronizing infrastructure: " + ex.Message, ex.ToString());
            }
        }

        /// <summary>
        /// Copies the secure string into unmanaged Unicode memory and builds a managed string from
        /// it; finally zeroes and frees the unmanaged copy even if that step throws, while the
        /// returned string is ordinary managed memory.
        /// </summary>
        private static string GetClearValue(SecureString secure)
        {
            var ptr = Marshal.SecureStringToGlobalAllocUnicode(secure);
            try
            {
                return Marshal.PtrToStringUni(ptr);
            }
            finally
            {
                Marshal.ZeroFreeGlobalAllocUnicode(ptr);
            }
        }
    }
}
