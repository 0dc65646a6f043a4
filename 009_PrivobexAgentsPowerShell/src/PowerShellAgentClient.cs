/*
 * Connects to a remote PowerShell host over WSMan and runs cmdlets, scripts and file
 * synchronization there through pooled runspaces. Connect opens one runspace and hands it to an
 * AgentRunspacePool. The constructor then settles TempPath, asking the remote host when none was
 * given. Each command borrows a session from the pool and disposes it afterwards, which returns
 * the runspace for reuse. CheckAndUpdateAgent mirrors local assembly and extension files into
 * folders under TempPath, comparing them by name, size and write time. Disposing the client
 * disposes the pool.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Management.Automation;
using System.Management.Automation.Runspaces;
using System.Threading.Tasks;
using Privobex.IO;

[assembly: System.Runtime.CompilerServices.InternalsVisibleTo("Otter.Tests")]

namespace Privobex.Agents.PowerShell
{
    /// <summary>
    /// Agent implementation that executes commands on a remote PowerShell host.
    /// </summary>
    public sealed class PowerShellAgentClient : IDisposable, IRemoteProcessExecuter
    {
        /// <summary>
        /// Owned by this client: the constructor disposes it if resolving the temp path fails,
        /// Dispose disposes it, and every session is borrowed from it.
        /// </summary>
        private AgentRunspacePool pool;

        internal PowerShellAgentClient(AgentRunspacePool pool, string tempPath)
        {
            this.pool = pool;
            // Without a given temp path the remote host is queried here, which already uses the
            // pool; a failure disposes the pool so the runspace opened by Connect is not left
            // open, then rethrows.
            try
            {
                this.TempPath = !string.IsNullOrEmpty(tempPath) ? tempPath : this.GetDefaultTempPath();
            }
            catch
            {
                pool.Dispose();
                throw;
            }
        }

        public string TempPath { get; }

        /// <summary>
        /// PrivobexAgent in the remote user's temporary directory, as the agent program chooses for itself.
        /// </summary>
        private string GetDefaultTempPath()
        {
            using (var session = this.CreateBasicSession())
            {
                var output = session.PowerShell.AddScript("Join-Path ([System.IO.Path]::GetTempPath()) 'PrivobexAgent'").InvokeSync();
                // Errors are raised before Output[0] is read, so a failed script reports its own
                // error rather than an index error on empty output.
                output.ThrowIfAnyErrors();
                return (string)output.Output[0].BaseObject;
            }
        }

        public IFileOperationsExecuter GetFileOps() => new PowerShellFileOperationsExecuter(this);
        
        public IRemoteMethodExecuter GetRemoteService() => new PowerShellHostedService(this);

        public static PowerShellAgentClient Connect(PowerShellConnectionInfo connectionInfo)
        {
            if (connectionInfo == null)
                throw new ArgumentNullException(nameof(connectionInfo));

            var runspace = RunspaceFactory.CreateRunspace(connectionInfo.WSManConnectionInfo);
            try
            {
                // Opening here makes connection and authentication failures come from Connect; on
                // failure the runspace is disposed, any error from that disposal is swallowed, and
                // the original exception is rethrown.
                runspace.Open();
            }
            catch
            {
                try
                {
                    runspace?.Dispose();
                }
                catch
                {
                }

                throw;
            }

            // The opened runspace becomes the pool's first idle basic runspace; the pool keeps the
            // connection info so it can open more runspaces with the same settings.
            return new PowerShellAgentClient(new AgentRunspacePool(runspace, connectionInfo), connectionInfo.TempPath);
        }

        /// <summary>
        /// Connect runs synchronously on the calling thread, so the returned task is already
        /// complete and a connection error is thrown directly rather than stored in the task.
        /// </summary>
        public static Task<PowerShellAgentClient> ConnectAsync(PowerShellConnectionInfo connectionInfo) => Task.FromResult(Connect(connectionInfo));

        /// <summary>
        /// Mirrors two local file sets into paths combined from TempPath, Agent and bin or
        /// Extensions, creating each directory before listing it so the listing has a folder to
        /// read.
        /// </summary>
        public async Task CheckAndUpdateAgent(IEnumerable<string> assemblyFileNames, IEnumerable<string> extensionFileNames)
        {
            var fileOps = this.GetFileOps();

            var targetRootPath = fileOps.CombinePath(this.TempPath, "Agent");

            var targetAssemblyPath = fileOps.CombinePath(targetRootPath, "bin");
            await fileOps.CreateDirectoryAsync(targetAssemblyPath).ConfigureAwait(false);
            var localAssemblies = assemblyFileNames.Select(FileEx.GetInfo).ToList();
            // Entries that are not SlimFileInfo are dropped, so they are neither compared nor
            // deleted.
            var remoteAssemblies = (await fileOps.GetFileSystemInfosAsync(targetAssemblyPath, MaskingContext.Default).ConfigureAwait(false)).OfType<SlimFileInfo>();
            await SyncFilesAsync(fileOps, targetAssemblyPath, localAssemblies, remoteAssemblies).ConfigureAwait(false);

            var targetExtensionPath = fileOps.CombinePath(targetRootPath, "Extensions");
            await fileOps.CreateDirectoryAsync(targetExtensionPath).ConfigureAwait(false);
            var localExtensions = extensionFileNames.Select(FileEx.GetInfo).ToList();
            var remoteExtensions = (await fileOps.GetFileSystemInfosAsync(targetExtensionPath, MaskingContext.Default).ConfigureAwait(false)).OfType<SlimFileInfo>();
            await SyncFilesAsync(fileOps, targetExtensionPath, localExtensions, remoteExtensions).ConfigureAwait(false);
        }

        /// <summary>
        /// Deletes remote files with no local counterpart, then uploads each new or changed local
        /// file and stamps it with the local write time, so the next comparison by size and time
        /// finds it unchanged.
        /// </summary>
        private static async Task SyncFilesAsync(IFileOperationsExecuter fileOps, string targetPath, List<SlimFileInfo> localFiles, IEnumerable<SlimFileInfo> remoteFiles)
        {
            var diffs = FileDiffs.GetDiffs(localFiles, remoteFiles.OfType<SlimFileInfo>());
            if (diffs.Deleted.Length > 0)
                await fileOps.DeleteFilesAsync(diffs.Deleted.Select(f=>f.FullName).ToArray()).ConfigureAwait(false);

            foreach (var file in diffs.Modified)
            {
                var targetFileName = fileOps.CombinePath(targetPath, file.Name);
                // The remote file is opened with FileMode.Create, which creates or truncates it,
                // so a shorter new version leaves no trailing bytes from the old one.
                using (var src = FileEx.Open(file.FullName, FileMode.Open, FileAccess.Read, FileShare.Read, FileOptions.Asynchronous | FileOptions.SequentialScan))
                using (var target = await fileOps.OpenFileAsync(targetFileName, FileMode.Create, FileAccess.Write).ConfigureAwait(false))
                {
                    await src.CopyToAsync(target).ConfigureAwait(false);
                }

                // Runs after both streams are disposed, so the upload is finished before its time
                // is stamped.
                await fileOps.SetLastWriteTimeAsync(targetFileName, file.LastWriteTimeUtc).ConfigureAwait(false);
            }
        }

        /// <summary>
        /// Borrows a basic session for one invocation; each pair in args becomes a named parameter,
        /// errors become exceptions through ThrowIfAnyErrors, and the session is disposed,
        /// returning its runspace, even when invocation throws.
        /// </summary>
        internal async Task<IList<PSObject>> ExecuteCmdLetAsync(string cmdLet, params KeyValuePair<string, object>[] args)
        {
            using (var session = this.CreateBasicSession())
            {
                var ps = session.PowerShell;
                ps.AddCommand(cmdLet);
                foreach (var arg in args)
                    ps.AddParameter(arg.Key, arg.Value);

                var result = await PowerShellExtensions.InvokeAsync(ps).ConfigureAwait(false);
                result.ThrowIfAnyErrors();
                return result.Output;
            }
        }
        /// <summary>
        /// Same flow as ExecuteCmdLetAsync, but the named parameters bind to the script's param
        /// block, as GetEnvironmentVariableValueAsync does with $name.
        /// </summary>
        internal async Task<IList<PSObject>> ExecuteScriptAsync(string script, params KeyValuePair<string, object>[] args)
        {
            using (var session = this.CreateBasicSession())
            {
                var ps = session.PowerShell;
                ps.AddScript(script);
                foreach (var arg in args)
                    ps.AddParameter(arg.Key, arg.Value);

                var result = await PowerShellExtensions.InvokeAsync(ps).ConfigureAwait(false);
                result.ThrowIfAnyErrors();
                return result.Output;
            }
        }

        /// <summary>
        /// WinRM hosts are Windows machines; the temporary path is the one this client was given.
        /// </summary>
        public async Task<AgentEnvironmentInfo> GetEnvironmentInfoAsync()
        {
            var output = await this.ExecuteScriptAsync("[Environment]::OSVersion.VersionString; [System.Runtime.InteropServices.RuntimeInformation]::FrameworkDescription; [Environment]::MachineName").ConfigureAwait(false);
            // Takes the output object at index as text; when fewer objects came back, or one is
            // null, the value is null instead of an exception.
            string line(int index) => output.Count > index ? output[index]?.BaseObject?.ToString() : null;
            return new AgentEnvironmentInfo(PrivobexAgentPlatform.Windows, line(0), line(1), line(2), this.TempPath);
        }

        internal AgentPowerShellSession CreateBasicSession() => pool.OpenBasicSession();

        internal AgentPowerShellSession CreateHostedSession() => pool.OpenHostedSession();

        public void Dispose()
        {
            pool.Dispose();
        }

        async Task<string> IRemoteProcessExecuter.GetEnvironmentVariableValueAsync(string name)
        {
            if (string.IsNullOrEmpty(name))
                throw new ArgumentNullException(nameof(name));

            // The name travels as a parameter instead of being spliced into the script text; an
            // unset variable yields no string, so null is returned.
            var result = await ExecuteScriptAsync("param($name) [Environment]::GetEnvironmentVariable($name)", new KeyValuePair<string, object>("name", name)).ConfigureAwait(false);
            return result.FirstOrDefault()?.BaseObject as string;
        }
        IRemoteProcess IRemoteProcessExecuter.CreateProcess(RemoteProcessStartInfo startInfo)
        {
            if (startInfo == null)
                throw new ArgumentNullException(nameof(startInfo));
            
            return new PowerShellRemoteProcess(this, startInfo);
        }

        /// <summary>
        /// Compares file lists by Name with the dictionary's default, case-sensitive comparison,
        /// and a duplicate name in either list makes ToDictionary throw. Example: local a.dll and
        /// b.dll against remote a.dll, with the same size and time, and c.dll gives Modified =
        /// [b.dll] and Deleted = [c.dll].
        /// </summary>
        private sealed class FileDiffs
        {
            public SlimFileInfo[] Modified { get; private set; }

            public SlimFileInfo[] Deleted { get; private set; }

            public static FileDiffs GetDiffs(IEnumerable<SlimFileInfo> source, IEnumerable<SlimFileInfo> target)
            {
                var sourceFiles = source.ToDictionary(f => f.Name);
                var targetFiles = target.ToDictionary(f => f.Name);

                var modified = new List<SlimFileInfo>();
                var deleted = new List<SlimFileInfo>();
                foreach (var f in targetFiles)
                {
                    if (!sourceFiles.ContainsKey(f.Key))
                        deleted.Add(f.Value);
                }
                foreach (var f in sourceFiles)
                {
                    var t = targetFiles.GetValueOrDefault(f.Key);
                    // Any difference in write time counts, even when the remote copy is newer, so
                    // the local file always wins.
                    if (t == null || f.Value.Size != t.Size || f.Value.LastWriteTimeUtc != t.LastWriteTimeUtc)
                        modified.Add(f.Value);
                }

                return new FileDiffs { Modified = modified.ToArray(), Deleted = deleted.ToArray() };
            }
        }
    }
}
