#nullable enable
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Privobex.IO;

namespace Privobex.Agents;

/// <summary>
/// File operations on an agent's machine (Windows paths). Each call is one request; an opened file is read whole, or
/// written back whole when the returned stream is closed.
/// </summary>
public class RemoteFileOperationsExecuter : IFileOperationsExecuter
{
    private readonly PrivobexAgentClient client;

    public RemoteFileOperationsExecuter(PrivobexAgentClient client) => this.client = client ?? throw new ArgumentNullException(nameof(client));

    public virtual char DirectorySeparator => '\\';
    /// <summary>
    /// CRLF for the backslash separator; LF when a subclass uses '/'.
    /// </summary>
    public string NewLine => this.DirectorySeparator == '\\' ? "\r\n" : "\n";

    public string CombinePath(string path1, string path2)
    {
        if (string.IsNullOrEmpty(path1))
            return path2 ?? string.Empty;
        if (string.IsNullOrEmpty(path2))
            return path1;
        // A path2 that is rooted is returned as is. It is rooted when it starts with a separator
        // or has a drive colon such as "C:". For example, ("/a", "/b") gives "/b".
        if (path2[0] is '/' or '\\' || (path2.Length > 1 && path2[1] == ':'))
            return path2;

        // Trailing separators of either kind are trimmed first. For example, (@"C:\", "b") gives
        // @"C:\b" and ("/", "b") gives "/b".
        return path1.TrimEnd('/', '\\') + this.DirectorySeparator + path2;
    }

    public Task<string> GetBaseWorkingDirectoryAsync() => this.CallAsync<string>(nameof(GetBaseWorkingDirectoryAsync));
    public Task CreateDirectoryAsync(string path) => this.CallAsync<object>(nameof(CreateDirectoryAsync), path);
    public Task<bool> DirectoryExistsAsync(string path) => this.CallAsync<bool>(nameof(DirectoryExistsAsync), path);
    public Task<bool> FileExistsAsync(string path) => this.CallAsync<bool>(nameof(FileExistsAsync), path);
    public Task ClearDirectoryAsync(string path) => this.CallAsync<object>(nameof(ClearDirectoryAsync), path);
    public Task CopyFileAsync(string sourcePath, string targetPath, bool overwrite) => this.CallAsync<object>(nameof(CopyFileAsync), sourcePath, targetPath, overwrite);
    public Task CreateZipFileAsync(string sourcePath, string targetFileName) => this.CallAsync<object>(nameof(CreateZipFileAsync), sourcePath, targetFileName);
    /// <summary>
    /// Cast to object so that the array is one argument, not spread into the params array.
    /// </summary>
    public Task DeleteDirectoriesAsync(string[] directoryNames) => this.CallAsync<object>(nameof(DeleteDirectoriesAsync), (object)directoryNames);
    public Task DeleteFilesAsync(string[] fileNames) => this.CallAsync<object>(nameof(DeleteFilesAsync), (object)fileNames);
    public Task ExtractZipFileAsync(string sourceFileName, string targetPath, bool overwrite) => this.CallAsync<object>(nameof(ExtractZipFileAsync), sourceFileName, targetPath, overwrite);
    public Task FileCopyBatchAsync(string sourceDirName, string[] sourceFileNames, string destDirName, string[] destFileNames, bool overwrite, bool createDirectory)
        => this.CallAsync<object>(nameof(FileCopyBatchAsync), sourceDirName, sourceFileNames, destDirName, destFileNames, overwrite, createDirectory);
    public Task<FileAttributes> GetAttributesAsync(string path) => this.CallAsync<FileAttributes>(nameof(GetAttributesAsync), path);
    public Task<SlimDirectoryInfo?> GetDirectoryInfoAsync(string path) => this.CallAsync<SlimDirectoryInfo?>(nameof(GetDirectoryInfoAsync), path);
    public Task<SlimFileInfo?> GetFileInfoAsync(string path) => this.CallAsync<SlimFileInfo?>(nameof(GetFileInfoAsync), path);
    public async Task<IList<SlimFileSystemInfo>> GetFileSystemInfosAsync(string path, MaskingContext mask)
    {
        ArgumentNullException.ThrowIfNull(mask);
        var r = await this.client.RequestAsync("fs.list", w =>
        {
            w.Write(path);
            w.Write(mask.Recurse);
        }).ConfigureAwait(false);

        var items = new List<SlimFileSystemInfo>();
        for (int i = r.ReadInt32(); i > 0; i--)
        {
            bool isFile = r.ReadBoolean();
            var name = r.ReadString();
            // The entry time arrives as UTC ticks.
            var time = new DateTime(r.ReadInt64(), DateTimeKind.Utc);
            long size = r.ReadInt64();
            var attributes = (FileAttributes)r.ReadInt32();
            // The mask is applied here after every entry has been transferred; only the Recurse
            // flag reaches the agent.
            if (mask.IsMatch(name))
                items.Add(isFile ? new SlimFileInfo(name, time, size, attributes) : new SlimDirectoryInfo(name, time, attributes));
        }

        return items;
    }
    public Task MoveDirectoryAsync(string sourceDirName, string destDirName) => this.CallAsync<object>(nameof(MoveDirectoryAsync), sourceDirName, destDirName);
    public Task MoveFileAsync(string sourceFileName, string targetFileName, bool overwrite) => this.CallAsync<object>(nameof(MoveFileAsync), sourceFileName, targetFileName, overwrite);
    public async Task<Stream> OpenFileAsync(string path, FileMode fileMode, FileAccess fileAccess)
    {
        ArgumentException.ThrowIfNullOrEmpty(path);

        byte[]? content = null;
        // Existing content is fetched when the mode keeps it, or for read-only access. The flag
        // sent is true for Open or read-only access.
        if (fileMode is FileMode.Open or FileMode.OpenOrCreate or FileMode.Append || fileAccess == FileAccess.Read)
        {
            var r = await this.client.RequestAsync("fs.read", w =>
            {
                w.Write(path);
                w.Write(fileMode is FileMode.Open || fileAccess == FileAccess.Read);
            }).ConfigureAwait(false);
            // A false reply means no content. For read-only access that gives an empty stream.
            content = r.ReadBoolean() ? r.ReadBytes() : null;
        }

        if (fileAccess == FileAccess.Read)
            return new MemoryStream(content ?? [], false);

        // CreateNew is checked with a separate request before the stream is handed out.
        if (fileMode == FileMode.CreateNew && await this.FileExistsAsync(path).ConfigureAwait(false))
            throw new IOException($"The file {path} already exists.");

        var stream = new WriteBackStream(this.client, path);
        // Create, CreateNew and Truncate start empty even if the file exists.
        if (content != null && fileMode is FileMode.Open or FileMode.OpenOrCreate or FileMode.Append)
        {
            stream.Write(content);
            // Append leaves the position at the end, so writes follow the old content. The other
            // modes rewind to overwrite from the start.
            if (fileMode != FileMode.Append)
                stream.Position = 0;
        }

        return stream;
    }
    public Task SetAttributesAsync(string path, FileAttributes fileAttributes) => this.CallAsync<object>(nameof(SetAttributesAsync), path, fileAttributes);
    /// <summary>
    /// Local times are converted to UTC; Utc and Unspecified values go unchanged.
    /// </summary>
    public Task SetLastWriteTimeAsync(string path, DateTime lastModified) => this.CallAsync<object>(nameof(SetLastWriteTimeAsync), path, lastModified.Kind == DateTimeKind.Local ? lastModified.ToUniversalTime() : lastModified);

    private async Task<T> CallAsync<T>(string method, params object?[] args)
    {
        var r = await this.client.RequestAsync("fs", w =>
        {
            w.Write(method);
            w.WriteStrings(args.Select(AgentWire.ToJson).ToArray());
        }).ConfigureAwait(false);

        // A JSON null is returned as null even for a non-nullable T.
        return (T)AgentWire.FromJson(r.ReadString(), typeof(T))!;
    }

    private sealed class WriteBackStream(PrivobexAgentClient client, string path) : MemoryStream
    {
        /// <summary>
        /// Guards the single write-back when both Dispose and DisposeAsync run. It is set before
        /// the request, so a failed write-back is not retried.
        /// </summary>
        private bool written;

        public override async ValueTask DisposeAsync()
        {
            await this.WriteBackAsync().ConfigureAwait(false);
            await base.DisposeAsync().ConfigureAwait(false);
        }
        protected override void Dispose(bool disposing)
        {
            if (disposing)
                this.WriteBackAsync().GetAwaiter().GetResult();

            base.Dispose(disposing);
        }

        private async Task WriteBackAsync()
        {
            if (this.written)
                return;

            this.written = true;
            var content = this.ToArray();
            await client.RequestAsync("fs.write", w =>
            {
                w.Write(path);
                w.WriteBytes(content);
            }).ConfigureAwait(false);
        }
    }
}
