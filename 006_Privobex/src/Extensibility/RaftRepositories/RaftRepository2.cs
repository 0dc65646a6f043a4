#nullable enable
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Privobex.Documentation;
using Privobex.ExecutionEngine;
using Privobex.Extensibility.UserDirectories;

namespace Privobex.Extensibility.RaftRepositories;

/// <summary>
/// A store of raft items. A repository reads and writes its items with the synchronous members; the asynchronous ones call
/// them unless a repository overrides them. Changes become permanent on <see cref="Commit"/>.
/// </summary>
public abstract class RaftRepository2 : IDisposable
{
    public const string DefaultName = "Default";

    public int RaftId { get; set; }
    public string? RaftName { get; set; }
    /// <summary>
    /// In the base class only OpenRaftItemAsync checks this; WriteRaftItem and DeleteRaftItem do
    /// not, so a read-only repository has to refuse writes itself.
    /// </summary>
    public virtual bool IsReadOnly => false;
    public virtual bool SupportsVersioning => false;

    public virtual RichDescription GetDescription() => new(this.GetType().Name);

    public abstract IEnumerable<RaftItem2> GetRaftItems();
    /// <summary>
    /// Filters the full list in memory; override when the store can query by type.
    /// </summary>
    public virtual IEnumerable<RaftItem2> GetRaftItems(RaftItemType type) => this.GetRaftItems().Where(i => i.ItemType == type);
    public abstract RaftItem2? GetRaftItem(RaftItemType type, string name, string? version);
    public RaftItem2? GetRaftItem(RaftItemType type, string name) => this.GetRaftItem(type, name, null);
    /// <summary>
    /// Without versioning the current item is its only version; empty when the item is absent.
    /// </summary>
    public virtual IEnumerable<RaftItem2> GetRaftItemVersions(RaftItemType type, string name)
    {
        var item = this.GetRaftItem(type, name, null);
        return item == null ? [] : [item];
    }
    public abstract void WriteRaftItem(RaftItemType type, string name, byte[]? content, DateTimeOffset? timestamp = null, string? userName = null);
    public abstract void DeleteRaftItem(RaftItemType type, string name);

    /// <summary>
    /// The synchronous listing runs on the thread pool and is fully materialized with ToList before
    /// the first item is yielded; the token only keeps the task from starting.
    /// </summary>
    public virtual async IAsyncEnumerable<RaftItem2> GetRaftItemsAsync([EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
        foreach (var item in await Task.Run(() => this.GetRaftItems().ToList(), cancellationToken).ConfigureAwait(false))
            yield return item;
    }
    public virtual async IAsyncEnumerable<RaftItem2> GetRaftItemsAsync(RaftItemType type, [EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
        foreach (var item in await Task.Run(() => this.GetRaftItems(type).ToList(), cancellationToken).ConfigureAwait(false))
            yield return item;
    }
    /// <summary>
    /// Same pattern: the synchronous lookup on the thread pool.
    /// </summary>
    public virtual Task<RaftItem2?> GetRaftItemAsync(RaftItemType type, string name, string? version, CancellationToken cancellationToken = default)
        => Task.Run(() => this.GetRaftItem(type, name, version), cancellationToken);
    public Task<RaftItem2?> GetRaftItemAsync(RaftItemType type, string name) => this.GetRaftItemAsync(type, name, null);
    public virtual async IAsyncEnumerable<RaftItem2> GetRaftItemVersionsAsync(RaftItemType type, string name, [EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
        foreach (var item in await Task.Run(() => this.GetRaftItemVersions(type, name).ToList(), cancellationToken).ConfigureAwait(false))
            yield return item;
    }
    public virtual Task WriteRaftItemAsync(RaftItemType type, string name, byte[]? content, DateTimeOffset? timestamp = null, string? userName = null, CancellationToken cancellationToken = default)
        => Task.Run(() => this.WriteRaftItem(type, name, content, timestamp, userName), cancellationToken);
    /// <summary>
    /// Writes text as the item's content (UTF-8).
    /// </summary>
    public void WriteRaftItem(RaftItemType type, string name, string? content, DateTimeOffset? timestamp = null, string? userName = null)
        => this.WriteRaftItem(type, name, content == null ? null : Encoding.UTF8.GetBytes(content), timestamp, userName);
    /// <summary>
    /// Null content stays null instead of becoming an empty array; GetBytes adds no BOM.
    /// </summary>
    public Task WriteRaftItemAsync(RaftItemType type, string name, string? content, DateTimeOffset? timestamp = null, string? userName = null, CancellationToken cancellationToken = default)
        => this.WriteRaftItemAsync(type, name, content == null ? null : Encoding.UTF8.GetBytes(content), timestamp, userName, cancellationToken);
    /// <summary>
    /// The whole stream is copied into memory first, because the write takes a byte array; the
    /// caller's stream is read but not disposed.
    /// </summary>
    public async Task WriteRaftItemAsync(RaftItemType type, string name, Stream content, DateTimeOffset? timestamp = null, string? userName = null, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(content);
        using var buffer = new MemoryStream();
        await content.CopyToAsync(buffer, cancellationToken).ConfigureAwait(false);
        await this.WriteRaftItemAsync(type, name, buffer.ToArray(), timestamp, userName, cancellationToken).ConfigureAwait(false);
    }
    public virtual Task DeleteRaftItemAsync(RaftItemType type, string name, CancellationToken cancellationToken = default)
        => Task.Run(() => this.DeleteRaftItem(type, name), cancellationToken);

    /// <summary>
    /// Opens an item for reading (its content) or writing (a buffer that replaces the item's content when disposed).
    /// </summary>
    public async Task<Stream> OpenRaftItemAsync(RaftItemType type, string name, FileMode fileMode, FileAccess fileAccess, string? version = null)
    {
        ArgumentException.ThrowIfNullOrEmpty(name);

        // The item is fetched for every mode, including writes, because CreateNew, Open and
        // Truncate depend on whether it exists.
        var item = await this.GetRaftItemAsync(type, name, version).ConfigureAwait(false);
        // Reads ignore fileMode; a missing item always throws FileNotFoundException.
        if (fileAccess == FileAccess.Read)
            return item?.OpenRead() ?? throw new FileNotFoundException($"Raft item {name} ({type}) was not found.", name);

        // Checked after the read branch, so read-only rafts still serve reads.
        if (this.IsReadOnly)
            throw new InvalidOperationException($"Raft {this.RaftName} is read-only.");

        // Nothing is written yet; the item changes only when the returned stream is disposed, so
        // writes to an undisposed stream are lost.
        var buffer = new WriteBackStream(this, type, name);
        // Unlisted cases (Create, Truncate on an existing item, CreateNew, OpenOrCreate or Append
        // on a missing one) start from an empty buffer that replaces the old content.
        switch (fileMode)
        {
            case FileMode.CreateNew when item != null:
                throw new IOException($"Raft item {name} ({type}) already exists.");
            case FileMode.Open or FileMode.Truncate when item == null:
                throw new FileNotFoundException($"Raft item {name} ({type}) was not found.", name);
            // The existing content is copied in. Append stays at the end so writes add to it; the
            // other modes rewind. The length is kept, so writing fewer bytes leaves the old tail.
            case FileMode.Open or FileMode.OpenOrCreate or FileMode.Append when item != null:
                await using (var existing = item.OpenRead())
                    await existing.CopyToAsync(buffer).ConfigureAwait(false);
                if (fileMode != FileMode.Append)
                    buffer.Position = 0;
                break;
        }

        return buffer;
    }

    /// <summary>
    /// Writes every item to a zip archive as &lt;item type&gt;/&lt;item name&gt;, the layout of a directory raft.
    /// </summary>
    public async Task SaveToZipAsync(Stream output, CancellationToken cancellationToken = default)
    {
        // leaveOpen is true: disposing the archive finishes the zip but leaves output open for the
        // caller.
        using var zip = new System.IO.Compression.ZipArchive(output, System.IO.Compression.ZipArchiveMode.Create, true);
        await foreach (var item in this.GetRaftItemsAsync(cancellationToken).ConfigureAwait(false))
        {
            // The folder is the enum name of the item type.
            var entry = zip.CreateEntry(item.ItemType + "/" + item.ItemName);
            entry.LastWriteTime = item.LastWriteTime;
            using var source = item.OpenRead();
            // In Create mode only one entry can be open at a time; both streams are disposed at
            // the end of each pass, before the next entry.
            using var target = entry.Open();
            await source.CopyToAsync(target, cancellationToken).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// No variables by default; each call returns a new empty dictionary.
    /// </summary>
    public virtual IReadOnlyDictionary<RuntimeVariableName, string?> GetVariables() => new Dictionary<RuntimeVariableName, string?>();
    public Task<IReadOnlyDictionary<RuntimeVariableName, string?>> GetVariablesAsync() => Task.Run(this.GetVariables);
    /// <summary>
    /// Unsupported unless overridden; DeleteVariable instead reports false.
    /// </summary>
    public virtual void SetVariable(RuntimeVariableName name, string? value) => throw new NotSupportedException($"{this.GetType().Name} does not store variables.");
    public virtual bool DeleteVariable(RuntimeVariableName name) => false;

    public virtual RaftRepository2 GetProjectScopedRaftRepository(string project) => throw new NotSupportedException($"{this.GetType().Name} has no projects.");
    public virtual IEnumerable<string> GetProjects(bool recursive) => [];

    /// <summary>
    /// No-op by default, for repositories whose writes take effect immediately.
    /// </summary>
    public virtual void Commit(IUserDirectoryUser user)
    {
    }
    public virtual Task CommitAsync(IUserDirectoryUser user) => Task.Run(() => this.Commit(user));

    public void Dispose()
    {
        this.Dispose(true);
        GC.SuppressFinalize(this);
    }
    protected virtual void Dispose(bool disposing)
    {
    }

    /// <summary>
    /// The buffer OpenRaftItemAsync returns for writing; disposal writes its whole content back as
    /// the item.
    /// </summary>
    private sealed class WriteBackStream(RaftRepository2 raft, RaftItemType type, string name) : MemoryStream
    {
        /// <summary>
        /// Keeps the item from being written twice when Dispose is repeated or follows
        /// DisposeAsync.
        /// </summary>
        private bool written;

        protected override void Dispose(bool disposing)
        {
            // Only on explicit disposal, never from a finalizer.
            if (disposing && !this.written)
            {
                this.written = true;
                // Stamped with the current local time; no user name is passed.
                raft.WriteRaftItem(type, name, this.ToArray(), DateTimeOffset.Now);
            }

            base.Dispose(disposing);
        }
        public override async ValueTask DisposeAsync()
        {
            if (!this.written)
            {
                this.written = true;
                await raft.WriteRaftItemAsync(type, name, this.ToArray(), DateTimeOffset.Now).ConfigureAwait(false);
            }

            // The base DisposeAsync ends in Dispose(true), where the flag, already set, prevents a
            // second write.
            await base.DisposeAsync().ConfigureAwait(false);
        }
    }
}
