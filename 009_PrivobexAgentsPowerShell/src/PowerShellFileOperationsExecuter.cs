/*
 * Carries out file-system operations through a PowerShell agent client. Each method first checks
 * its arguments locally. It then becomes either a single cmdlet call (Test-Path, New-Item,
 * Copy-Item, Move-Item, Remove-Item, Get-ChildItem, Get-ItemProperty, Set-ItemProperty) or a
 * stored script with named parameters, both sent through the one shared agent. Results come back
 * as PSObject lists: existence checks read a single boolean, while listings and attribute queries
 * rebuild FileAttributes flags from a comma-separated Attributes string. Copy and move calls check
 * for the source first, so each makes two round trips. OpenFileAsync alone opens its own session,
 * creates a FileStream inside it and hands that session to a buffered stream.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Management.Automation;
using System.Threading.Tasks;
using Privobex.Agents.FileSystem;
using Privobex.IO;

namespace Privobex.Agents.PowerShell
{
    internal sealed class PowerShellFileOperationsExecuter : IFileOperationsExecuter
    {
        /// <summary>
        /// Every operation, including the session created by OpenFileAsync, goes through this one
        /// client.
        /// </summary>
        private PowerShellAgentClient agent;

        public PowerShellFileOperationsExecuter(PowerShellAgentClient agent)
        {
            this.agent = agent;
        }

        /// <summary>
        /// Fixed to a backslash, whatever the separator of the local machine.
        /// </summary>
        public char DirectorySeparator => '\\';
        /// <summary>
        /// Taken from the local process, not asked of the agent.
        /// </summary>
        public string NewLine => Environment.NewLine;

        public string CombinePath(string path1, string path2)
        {
            return PathEx.Combine(this.DirectorySeparator, path1, path2);
        }

        public Task<string> GetBaseWorkingDirectoryAsync()
        {
            // Worked out locally from the agent's TempPath with the local Path.Combine, with no
            // remote call; "Temp" is appended, so a TempPath of C:\T gives C:\T\Temp on Windows.
            return Task.FromResult(Path.Combine(this.agent.TempPath, "Temp"));
        }

        public Task CreateDirectoryAsync(string path)
        {
            if (string.IsNullOrEmpty(path))
                throw new ArgumentNullException(nameof(path));

            // Force lets the call succeed when the directory already exists and creates missing
            // parent directories as well.
            return this.agent.ExecuteCmdLetAsync(
                "New-Item",
                Arg("Path", path),
                Arg("ItemType", "Directory"),
                Arg("Force", true)
            );
        }
        public async Task<bool> DirectoryExistsAsync(string path)
        {
            if (string.IsNullOrEmpty(path))
                throw new ArgumentNullException(nameof(path));

            var results = await this.agent.ExecuteCmdLetAsync(
                "Test-Path",
                Arg("Path", path),
                Arg("PathType", "Container")
            ).ConfigureAwait(false);

            // Anything other than exactly one boolean result, such as an empty result list, is
            // read as "not a directory" rather than as an error.
            if (results.Count != 1 || !(results[0].BaseObject is bool))
                return false;

            return (bool)results[0].BaseObject;
        }
        public async Task<bool> FileExistsAsync(string path)
        {
            if (string.IsNullOrEmpty(path))
                throw new ArgumentNullException(nameof(path));

            // Leaf limits the test to files, so a directory at this path gives false.
            var results = await this.agent.ExecuteCmdLetAsync(
                "Test-Path",
                Arg("Path", path),
                Arg("PathType", "Leaf")
            ).ConfigureAwait(false);

            if (results.Count != 1 || !(results[0].BaseObject is bool))
                return false;

            return (bool)results[0].BaseObject;
        }
        public async Task ClearDirectoryAsync(string path)
        {
            if (string.IsNullOrEmpty(path))
                throw new ArgumentNullException(nameof(path));

            await this.agent.ExecuteCmdLetAsync(
                "Remove-Item",
                Arg("Path", this.CombinePath(path, "*")),
                Arg("Recurse", true)
            ).ConfigureAwait(false);
        }
        public async Task CopyFileAsync(string sourcePath, string targetPath, bool overwrite)
        {
            if (string.IsNullOrEmpty(sourcePath))
                throw new ArgumentNullException(nameof(sourcePath));
            if (string.IsNullOrEmpty(targetPath))
                throw new ArgumentNullException(nameof(targetPath));

            // The existence check is a separate round trip before the copy; a missing source
            // throws FileNotFoundException without a message.
            if (!await this.FileExistsAsync(sourcePath).ConfigureAwait(false))
                throw new FileNotFoundException();

            await this.agent.ExecuteCmdLetAsync(
                "Copy-Item",
                Arg("Path", sourcePath),
                Arg("Destination", targetPath),
                Arg("Force", overwrite)
            ).ConfigureAwait(false);
        }
        public async Task CreateZipFileAsync(string sourcePath, string targetFileName)
        {
            if (string.IsNullOrEmpty(sourcePath))
                throw new ArgumentNullException(nameof(sourcePath));
            if (string.IsNullOrEmpty(targetFileName))
                throw new ArgumentNullException(nameof(targetFileName));

            // The stored script gets sourceDir and fileName as named parameters; the zip itself is
            // built by that script on the agent's side.
            await this.agent.ExecuteScriptAsync(
                Scripts.CreateZip,
                Arg("sourceDir", sourcePath),
                Arg("fileName", targetFileName)
            ).ConfigureAwait(false);
        }
        public async Task DeleteDirectoriesAsync(string[] directoryNames)
        {
            if (directoryNames == null)
                throw new ArgumentNullException(nameof(directoryNames));
            // An empty array returns at once, without a remote call.
            if (directoryNames.Length == 0)
                return;

            await this.agent.ExecuteCmdLetAsync(
                "Remove-Item",
                Arg("Path", directoryNames),
                Arg("Recurse", true)
            ).ConfigureAwait(false);
        }
        public async Task DeleteFilesAsync(string[] fileNames)
        {
            if (fileNames == null)
                throw new ArgumentNullException(nameof(fileNames));
            if (fileNames.Length == 0)
                return;

            await this.agent.ExecuteCmdLetAsync(
                "Remove-Item",
                Arg("Path", fileNames)
            ).ConfigureAwait(false);
        }
        public async Task ExtractZipFileAsync(string sourceFileName, string targetPath, bool overwrite)
        {
            if (string.IsNullOrEmpty(sourceFileName))
                throw new ArgumentNullException(nameof(sourceFileName));
            if (string.IsNullOrEmpty(targetPath))
                throw new ArgumentNullException(nameof(targetPath));

            // Extraction, including how overwrite is applied, is left to the stored script.
            await this.agent.ExecuteScriptAsync(
                Scripts.ExtractZip,
                Arg("sourceFileName", sourceFileName),
                Arg("targetPath", targetPath),
                Arg("overwrite", overwrite)
            ).ConfigureAwait(false);
        }
        public async Task FileCopyBatchAsync(string sourceDirName, string[] sourceFileNames, string destDirName, string[] destFileNames, bool overwrite, bool createDirectory)
        {
            if (string.IsNullOrEmpty(sourceDirName))
                throw new ArgumentNullException(nameof(sourceDirName));
            if (sourceFileNames == null)
                throw new ArgumentNullException(nameof(sourceFileNames));
            if (string.IsNullOrEmpty(destDirName))
                throw new ArgumentNullException(nameof(destDirName));
            if (destFileNames == null)
                throw new ArgumentNullException(nameof(destFileNames));
            // The two arrays are paired by index, so sourceFileNames[i] is copied to
            // destFileNames[i]; for that reason their lengths must match.
            if (sourceFileNames.Length != destFileNames.Length)
                throw new ArgumentException("Source and destination file name arrays must be the same length.");

            await this.agent.ExecuteScriptAsync(
                Scripts.FileCopyBatch,
                Arg("sourceDirName", sourceDirName),
                Arg("sourceFileNames", sourceFileNames),
                Arg("destDirName", destDirName),
                Arg("destFileNames", destFileNames),
                Arg("overwrite", overwrite),
                Arg("createDirectory", createDirectory)
            ).ConfigureAwait(false);
        }
        public async Task<FileAttributes> GetAttributesAsync(string path)
        {
            if (string.IsNullOrEmpty(path))
                throw new ArgumentNullException(nameof(path));

            var results = await this.agent.ExecuteCmdLetAsync(
                "Get-ItemProperty",
                Arg("Path", path),
                Arg("Name", "Attributes")
            ).ConfigureAwait(false);

            var firstResult = results.FirstOrDefault();
            // No result at all is taken to mean the item does not exist.
            if (firstResult == null)
                throw new FileNotFoundException();

            // The Attributes property is read as text such as "ReadOnly, Archive", which gives
            // ReadOnly | Archive. A single name passes through Aggregate unchanged, and a name
            // that is not a FileAttributes member makes Enum.Parse throw.
            return ((string)firstResult.Properties["Attributes"].Value)
                .Split(',')
                .Select(a => (FileAttributes)Enum.Parse(typeof(FileAttributes), a.Trim()))
                .Aggregate((a1, a2) => a1 | a2);
        }
        public async Task<SlimDirectoryInfo> GetDirectoryInfoAsync(string path)
        {
            if (string.IsNullOrEmpty(path))
                throw new ArgumentNullException(nameof(path));

            // Only one remote call, the existence test, is made here; no properties are read from
            // the directory.
            if (!await DirectoryExistsAsync(path).ConfigureAwait(false))
                return null;

            // The timestamp is the time of this call, and the attributes are just Directory.
            return new SlimDirectoryInfo(path, DateTime.UtcNow, FileAttributes.Directory);
        }
        public async Task<SlimFileInfo> GetFileInfoAsync(string path)
        {
            if (string.IsNullOrEmpty(path))
                throw new ArgumentNullException(nameof(path));

            // A missing file gives null, not an exception.
            if (!await this.FileExistsAsync(path).ConfigureAwait(false))
                return null;

            // On a file path, Get-ChildItem returns that file itself, which gives the single
            // object read below.
            var results = await this.agent.ExecuteCmdLetAsync(
                "Get-ChildItem",
                Arg("Path", path)
            ).ConfigureAwait(false);

            if (results.Count != 1)
                return null;

            // The dynamic binding reads the properties by name at run time; a missing property or
            // a type that does not match the cast throws at this point.
            dynamic ps = results[0];

            return new SlimFileInfo(
                (string)ps.FullName,
                (DateTime)ps.LastWriteTimeUtc,
                (long)ps.Length,
                ((string)ps.Attributes)
                    .Split(',')
                    .Select(a => (FileAttributes)Enum.Parse(typeof(FileAttributes), a.Trim()))
                    .Aggregate((a1, a2) => a1 | a2)
            );
        }
        public async Task<IList<SlimFileSystemInfo>> GetFileSystemInfosAsync(string path, MaskingContext mask)
        {
            if (string.IsNullOrEmpty(path))
                throw new ArgumentNullException(nameof(path));
            if (mask == null)
                throw new ArgumentNullException(nameof(mask));

            // The whole listing, recursive when mask.Recurse is set, comes back from the agent
            // before any filtering happens.
            var results = await this.agent.ExecuteCmdLetAsync(
                "Get-ChildItem",
                Arg("Path", path),
                Arg("Recurse", mask.Recurse)
            ).ConfigureAwait(false);

            var infos = new List<SlimFileSystemInfo>();
            foreach (var i in results)
            {
                var slimmerInfo = ConvertFileInfo(i);
                // The mask is tested locally against each item's full path, so files and
                // directories are both kept when they match.
                if (mask.IsMatch(slimmerInfo.FullName))
                    infos.Add(slimmerInfo);
            }

            return infos;
        }

        public async Task MoveDirectoryAsync(string sourceDirName, string destDirName)
        {
            if (string.IsNullOrEmpty(sourceDirName))
                throw new ArgumentNullException(nameof(sourceDirName));
            if (string.IsNullOrEmpty(destDirName))
                throw new ArgumentNullException(nameof(destDirName));

            // Only an existing directory may be moved; a file at the source path also counts as
            // missing here.
            if (!await this.DirectoryExistsAsync(sourceDirName).ConfigureAwait(false))
                throw new FileNotFoundException();

            await this.agent.ExecuteCmdLetAsync(
                "Move-Item",
                Arg("Path", sourceDirName),
                Arg("Destination", destDirName)
            ).ConfigureAwait(false);
        }
        public async Task MoveFileAsync(string sourceFileName, string targetFileName, bool overwrite)
        {
            if (string.IsNullOrEmpty(sourceFileName))
                throw new ArgumentNullException(nameof(sourceFileName));
            if (string.IsNullOrEmpty(targetFileName))
                throw new ArgumentNullException(nameof(targetFileName));

            if (!await this.FileExistsAsync(sourceFileName).ConfigureAwait(false))
                throw new FileNotFoundException();

            await this.agent.ExecuteCmdLetAsync(
                "Move-Item",
                Arg("Path", sourceFileName),
                Arg("Destination", targetFileName),
                Arg("Force", overwrite)
            ).ConfigureAwait(false);
        }

        public async Task<Stream> OpenFileAsync(string path, FileMode fileMode, FileAccess fileAccess)
        {
            if (string.IsNullOrEmpty(path))
                throw new ArgumentNullException(nameof(path));

            AgentPowerShellSession session = null;
            try
            {
                // This session is kept apart from the agent's cmdlet calls because the opened
                // stream lives in it. The catch block disposes it on any failure; on success it
                // passes to the returned stream.
                session = this.agent.CreateBasicSession();
                var ps = session.PowerShell;
                // Single quotes are doubled because this is how a PowerShell single-quoted string
                // escapes them. The enum values are written by name, so FileMode.Open becomes
                // [System.IO.FileMode]::Open. The new FileStream is left in the session variable
                // $s.
                ps.AddScript(string.Format("$s = New-Object -TypeName System.IO.FileStream -ArgumentList @('{0}', [System.IO.FileMode]::{1}, [System.IO.FileAccess]::{2})", path.Replace("'", "''"), fileMode, fileAccess));

                var invokeCompletion = new PSDataCollection<PSObject>();

                // BeginInvoke and EndInvoke are bridged into an awaitable task; invokeCompletion
                // takes any output the script writes.
                var invokeTask = Task.Factory.FromAsync(ps.BeginInvoke<PSObject, PSObject>(null, invokeCompletion), ps.EndInvoke).ConfigureAwait(false);

                await invokeTask;

                // The script's errors go to the error stream and raise no exception, so they are
                // checked here: a single error is rethrown as its own exception, several are
                // wrapped in one AggregateException, and none means the open succeeded.
                if (ps.Streams.Error.Count == 1)
                    throw ps.Streams.Error[0].Exception;
                if (ps.Streams.Error.Count > 1)
                    throw new AggregateException(ps.Streams.Error.Select(e => e.Exception));

                // Reads and writes to the remote stream are batched through a 64 KiB buffer.
                return new BufferedStream(new PowerShellFileStream(session, fileAccess), 65536);
            }
            catch
            {
                session?.Dispose();
                // A bare throw keeps the original stack trace after the session has been disposed.
                throw;
            }
        }
        public async Task SetAttributesAsync(string path, FileAttributes fileAttributes)
        {
            if (string.IsNullOrEmpty(path))
                throw new ArgumentNullException(nameof(path));

            await this.agent.ExecuteCmdLetAsync(
                "Set-ItemProperty",
                Arg("Path", path),
                Arg("Name", "Attributes"),
                Arg("Value", fileAttributes.ToString().Replace('|', ','))
            ).ConfigureAwait(false);
        }

        public async Task SetLastWriteTimeAsync(string path, DateTime lastModified)
        {
            if (string.IsNullOrEmpty(path))
                throw new ArgumentNullException(nameof(path));

            await this.agent.ExecuteCmdLetAsync(
                "Set-ItemProperty",
                Arg("Path", path),
                Arg("Name", "LastWriteTimeUtc"),
                Arg("Value", lastModified)
            ).ConfigureAwait(false);
        }

        /// <summary>
        /// Builds the named-parameter pairs the agent takes. Switch parameters such as Force and
        /// Recurse are given as booleans, and arrays go as single values.
        /// </summary>
        private static KeyValuePair<string, object> Arg(string key, object value)
        {
            return new KeyValuePair<string, object>(key, value);
        }
        private static SlimFileSystemInfo ConvertFileInfo(PSObject obj)
        {
            // Dynamic access reads the PowerShell object's properties by name at run time.
            dynamic ps = obj;
            
            string fullName = (string)ps.FullName;
            long length = (long)ps.Length;
            var lastWrite = (DateTime)ps.LastWriteTimeUtc;

            var attrs = ((string)ps.Attributes)
                .Split(',')
                .Select(a => (FileAttributes)Enum.Parse(typeof(FileAttributes), a.Trim()))
                .Aggregate((a1, a2) => a1 | a2);

            // The Directory flag decides the result type: a directory becomes SlimDirectoryInfo
            // and keeps its attributes, while anything else becomes SlimFileInfo with its length.
            if ((attrs & FileAttributes.Directory) != 0)
                return new SlimDirectoryInfo(fullName, lastWrite, attrs);
            
            return new SlimFileInfo(
                fullName,
                lastWrite,
                length,
                attrs
            );
        }
    }
}
