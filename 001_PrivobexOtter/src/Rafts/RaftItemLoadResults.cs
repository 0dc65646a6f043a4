/*
 * Holds the outcome of loading one raft item. A private field holds either the loaded RaftItem2 or
 * an ErrorInfo, and each accessor answers by testing that field's runtime type. A successful
 * result also copies the raft's read-only and versioning flags. Detach replaces a live item with a
 * DetachedRaftItem, whose content and metadata are copied into memory, and keeps the same id and
 * flags.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using Privobex.Extensibility.RaftRepositories;
using Privobex.Extensibility.ScriptLanguages;

namespace Privobex.Otter.Rafts
{
    public readonly partial struct RaftItemLoadResults
    {
        /// <summary>
        /// This field is static, so all instances share it; its keys compare ignoring case.
        /// </summary>
        private static readonly Dictionary<string, ScriptLanguageInfo> scriptingProviders = new(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// This is null only in a default-constructed struct. In that case Exists is false, and
        /// Error, Item, Name and ScopedName are all null.
        /// </summary>
        private readonly object data;

        public RaftItemLoadResults(RaftRepository2 raft, RaftItem2 raftItem)
        {
            if (raft is null)
                throw new ArgumentNullException(nameof(raft));
            if (raftItem is null)
                throw new ArgumentNullException(nameof(raftItem));

            // The target-typed new builds the RaftId from both the raft's id and its name.
            this.RaftItemId = RaftItemId.FromRaftItem(raftItem, new(raft.RaftId, raft.RaftName));
            this.data = raftItem;
            this.IsReadOnly = raft.IsReadOnly;
            this.SupportsVersioning = raft.SupportsVersioning;
        }
        /// <summary>
        /// Error results leave IsReadOnly and SupportsVersioning false.
        /// </summary>
        public RaftItemLoadResults(RaftItemId raftItemId, string loadError)
        {
            if (raftItemId is null)
                throw new ArgumentNullException(nameof(raftItemId));
            if (loadError is null)
                throw new ArgumentNullException(nameof(loadError));

            this.RaftItemId = raftItemId;
            this.data = new ErrorInfo(raftItemId.ItemName, loadError);
        }
        /// <summary>
        /// With no RaftItemId, ScopedName falls back to the name stored in ErrorInfo.
        /// </summary>
        public RaftItemLoadResults(string itemName, string loadError)
        {
            if (itemName is null)
                throw new ArgumentNullException(nameof(itemName));
            if (loadError is null)
                throw new ArgumentNullException(nameof(loadError));

            this.RaftItemId = null;
            this.data = new ErrorInfo(itemName, loadError);
        }
        /// <summary>
        /// Detach uses this to swap in the copied item while keeping the id and both flags.
        /// </summary>
        private RaftItemLoadResults(RaftItemLoadResults original, RaftItem2 raftItem)
        {
            this.RaftItemId = original.RaftItemId;
            this.data = raftItem;
            this.IsReadOnly = original.IsReadOnly;
            this.SupportsVersioning = original.SupportsVersioning;
        }

        public RaftItemId? RaftItemId { get; }
        public bool IsReadOnly { get; }
        public bool SupportsVersioning { get; }

        public RaftItem2? Item => this.data as RaftItem2;
        /// <summary>
        /// Takes the loaded item's name first, then the id's name, then the error's name. ItemName
        /// below reads only the item, so it is null for errors.
        /// </summary>
        public string? Name => this.Item?.ItemName ?? this.RaftItemId?.ItemName ?? (this.data as ErrorInfo)?.Name;
        public string? ScopedName => this.RaftItemId?.ToScopedString() ?? this.Name;
        public override string? ToString() => this.ScopedName;
        public string? ScriptDisplayName => GetScriptDisplayName(this.RaftItemId) ?? this.Name;
        public string? Error => (this.data as ErrorInfo)?.Message;
        public bool Exists => this.data is RaftItem2;
        public string? ModifiedByUser => this.Item?.ModifiedByUser;
        /// <summary>
        /// Without an item this is default(DateTimeOffset), not a real write time.
        /// </summary>
        public DateTimeOffset LastWriteTime => this.Item?.LastWriteTime ?? default;
        public string? ItemVersion => this.Item?.ItemVersion;
        public string? ItemName => this.Item?.ItemName;

        public RaftItemLoadResults Detach()
        {
            // Error results, default results and already detached results are returned unchanged,
            // so calling Detach repeatedly copies the content only once.
            if (this.data is DetachedRaftItem || this.data is not RaftItem2 raftItem)
                return this;

            return new RaftItemLoadResults(this, new DetachedRaftItem(raftItem));
        }

        private sealed class ErrorInfo
        {
            public string Name { get; }
            public string Message { get; }
            public ErrorInfo(string itemName, string loadError)
            {
                this.Name = itemName;
                this.Message = loadError;
            }
        }

        /// <summary>
        /// All content is read once, at construction. ReadAllBytes then returns that stored array
        /// itself, and OpenRead wraps it in a non-writable MemoryStream. Text is decoded with
        /// PrivobexLib.UTF8Encoding.
        /// </summary>
        private sealed class DetachedRaftItem : RaftItem2
        {
            private readonly byte[] data;
            public DetachedRaftItem(RaftItem2 item) : base(item.ItemType, item.ItemName)
            {
                this.LastWriteTime = item.LastWriteTime;
                this.ItemVersion = item.ItemVersion;
                this.ModifiedByUser = item.ModifiedByUser;
                this.data = item.ReadAllBytes();
            }
            public override DateTimeOffset LastWriteTime { get; }
            public override string? ItemVersion { get; }
            public override string? ModifiedByUser { get; }
            public override long? ItemSize => this.data.Length;

            public override Stream OpenRead() => new MemoryStream(this.data, false);
            public override TextReader OpenTextReader() => new StreamReader(this.OpenRead(), PrivobexLib.UTF8Encoding);
            public override byte[] ReadAllBytes() => this.data;
            public override string ReadAllText() => PrivobexLib.UTF8Encoding.GetString(this.data);
        }
    }
}
