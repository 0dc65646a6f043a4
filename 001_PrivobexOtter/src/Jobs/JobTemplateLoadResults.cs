using System;
using Privobex.Extensibility.RaftRepositories;
using Privobex.Otter.Rafts;

namespace Privobex.Otter.Jobs
{
    /// <summary>
    /// Holds either a loaded template or an error message. The item is kept in data when it exists;
    /// otherwise data holds the error string.
    /// </summary>
    public readonly struct JobTemplateLoadResults
    {
        private readonly object data;
        private readonly object jobTemplate;

        /// <summary>
        /// Initializes a new instance of the <see cref="JobTemplateLoadResults"/> class with a specified raft item being load and a potentially loaded template.
        /// </summary>
        /// <param name="loadResults">Item being loaded.</param>
        /// <param name="templateOrError">Loaded template.</param>
        public JobTemplateLoadResults(RaftItemLoadResults loadResults, object templateOrError)
        {
            // The second argument may be a JobTemplate or an error string; Valid and Error tell
            // them apart by type.
            this.data = loadResults.Item;
            this.jobTemplate = templateOrError;
            this.JobTemplateId = loadResults.RaftItemId;
        }
        /// <summary>
        /// Initializes a new instance of the <see cref="JobTemplateLoadResults"/> class with a specified raft item being load and a potentially loaded template.
        /// </summary>
        /// <param name="raft">Raft containing the item.</param>
        /// <param name="raftItem">Item being loaded.</param>
        /// <param name="templateOrError">Loaded template.</param>
        public JobTemplateLoadResults(RaftRepository2 raft, RaftItem2 raftItem, object templateOrError)
        {
            if (raft == null)
                throw new ArgumentNullException(nameof(raft));
            if (raftItem == null)
                throw new ArgumentNullException(nameof(raftItem));
            if (templateOrError == null)
                throw new ArgumentNullException(nameof(templateOrError));

            this.data = raftItem;
            this.jobTemplate = templateOrError;
            // Builds the identifier from the repository's id and name together with the item.
            this.JobTemplateId = RaftItemId.FromRaftItem(raftItem, new RaftId(raft.RaftId, raft.RaftName));
        }
        /// <summary>
        /// Initializes a new instance of the <see cref="JobTemplateLoadResults"/> class with a raft item identifier and the error that occurred while parsing it.
        /// </summary>
        /// <param name="raftItemId">ID of item being loaded.</param>
        /// <param name="loadError">Error that occurred during load.</param>
        public JobTemplateLoadResults(RaftItemId raftItemId, string loadError)
        {
            // Both arguments must be non-null, so Error always returns text for results built
            // here.
            if (raftItemId == null)
                throw new ArgumentNullException(nameof(raftItemId));
            if (loadError == null)
                throw new ArgumentNullException(nameof(loadError));

            // The error goes into data, so Exists is false and Item is null for this result.
            this.JobTemplateId = raftItemId;
            this.data = loadError;
            this.jobTemplate = null;
        }

        /// <summary>
        /// Gets identifier of the job template.
        /// </summary>
        public RaftItemId JobTemplateId { get;  }
        /// <summary>
        /// Gets the job template that was loaded.
        /// </summary>
        public JobTemplate JobTemplate => this.jobTemplate as JobTemplate;
        /// <summary>
        /// Gets the raft item pointed to by the <see cref="JobTemplateId"/> property.
        /// </summary>
        public RaftItem2 Item => this.data as RaftItem2;
        /// <summary>
        /// Gets the name of the job template or raft.
        /// </summary>
        public string Name => this.JobTemplateId.ItemName;
        /// <summary>
        /// Gets the scoped name of the item.
        /// </summary>
        public string ScopedName => this.JobTemplateId?.ToScopedString();
        /// <summary>
        /// Gets the error that occurred while loading the item.
        /// </summary>
        public string Error => this.data as string ?? this.jobTemplate as string;
        /// <summary>
        /// Gets a bool value indicating if the item was successfully loaded.
        /// </summary>
        public bool Valid => this.jobTemplate is JobTemplate;
        /// <summary>
        /// Gets a bool value indicating if the item actually exists.
        /// </summary>
        public bool Exists => this.data is RaftItem2;
        /// <summary>
        /// Gets the last time the item was written to.
        /// </summary>
        public DateTimeOffset LastWriteTime => this.Item?.LastWriteTime ?? default(DateTimeOffset);
        /// <summary>
        /// Gets the name of the user who last modified the item.
        /// </summary>
        public string ModifiedByUser => this.Item?.ModifiedByUser;
        /// <summary>
        /// Gets the version of the item.
        /// </summary>
        public string Version => this.Item?.ItemVersion;
    }
}
