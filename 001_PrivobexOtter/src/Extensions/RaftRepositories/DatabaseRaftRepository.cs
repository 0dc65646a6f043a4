/*
 * Stores raft items in a database through a Context whose procedures create, read, version, rename
 * and delete items keyed by raft id, type code and name. Every operation reaches the database
 * through DbContext, which returns a caller-supplied context if one was set and otherwise creates
 * one lazily and begins a transaction on it. Reads and writes therefore share that context's
 * transaction until Commit commits it. Variables and projects are not stored: their reads return
 * empty and their writes do nothing.
 */
using System.Collections.Immutable;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using Privobex.Data;
using Privobex.ExecutionEngine;
using Privobex.Extensibility.RaftRepositories;
using Privobex.Extensibility.UserDirectories;
using static Privobex.Otter.Data.DB;
using static Privobex.Otter.Data.Tables;
using Privobex.Serialization;

namespace Privobex.Otter.Extensions.RaftRepositories;

[DisplayName("Database")]
[Description("This is the default raft repository, and persists all information in Otter's database.")]
[PersistFrom("Privobex.Otter.Extensions.RaftRepositories.DatabaseRaftRepository,OtterCore")]
public sealed class DatabaseRaftRepository : RaftRepository2
{
    /// <summary>
    /// Deferred so that no context is created or transaction begun until DbContext is first read
    /// with no external context set; GetDBContext runs at most once.
    /// </summary>
    private readonly Lazy<Context> db;
    /// <summary>
    /// When set, it takes precedence over the lazy context and is not disposed by this class.
    /// </summary>
    private Context? externaldb;

    public DatabaseRaftRepository()
    {
        this.db = new Lazy<Context>(this.GetDBContext);
    }
    public DatabaseRaftRepository(int raftId)
        : this()
    {
        this.RaftId = raftId;
    }

    public override bool SupportsVersioning => true;

    public Context DbContext
    {
        get
        {
            return this.externaldb ?? this.db.Value;
        }
        set
        {
            // Only the lazy context is checked, so an external context may be replaced by another
            // one, but once any operation has created the lazy context, switching would split work
            // across two contexts.
            if (this.db.IsValueCreated)
                throw new InvalidOperationException("Cannot set DbContext after accessing methods.");

            this.externaldb = value ?? throw new ArgumentNullException(nameof(value));
        }
    }

    /// <summary>
    /// Variables are not persisted: GetVariables always returns an empty map, SetVariable discards
    /// its input and DeleteVariable always reports false.
    /// </summary>
    public override IReadOnlyDictionary<RuntimeVariableName, string?> GetVariables() => ImmutableDictionary<RuntimeVariableName, string?>.Empty;
    public override void SetVariable(RuntimeVariableName name, string? value)
    {
    }
    public override bool DeleteVariable(RuntimeVariableName name) => false;

    /// <summary>
    /// Item contents are included, and the rows are converted and collected into a list before
    /// returning.
    /// </summary>
    public override IEnumerable<RaftItem2> GetRaftItems()
        => this.DbContext.Rafts_GetRaftItems(Raft_Id: this.RaftId, IncludeContents_Indicator: true).Select(ToRaftItem).ToList();
    public override IEnumerable<RaftItem2> GetRaftItems(RaftItemType type)
        => this.DbContext.Rafts_GetRaftItems(Raft_Id: this.RaftId, RaftItemType_Code: (int)type, IncludeContents_Indicator: true).Select(ToRaftItem).ToList();
    /// <summary>
    /// The cancellation token is not passed to the query; the whole result set is awaited before
    /// the first item is yielded.
    /// </summary>
    public override async IAsyncEnumerable<RaftItem2> GetRaftItemsAsync([EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
        foreach (var item in await this.DbContext.Rafts_GetRaftItemsAsync(Raft_Id: this.RaftId, IncludeContents_Indicator: true).ConfigureAwait(false))
            yield return ToRaftItem(item);
    }
    public override async IAsyncEnumerable<RaftItem2> GetRaftItemsAsync(RaftItemType type, [EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
        foreach (var item in await this.DbContext.Rafts_GetRaftItemsAsync(Raft_Id: this.RaftId, RaftItemType_Code: (int)type, IncludeContents_Indicator: true).ConfigureAwait(false))
            yield return ToRaftItem(item);
    }

    /// <summary>
    /// The current row is looked up first. With a stored version number of 3, a null or "3" version
    /// returns that row; "2" searches the item's history for a number whose ToString equals "2";
    /// "02" matches nothing and yields null.
    /// </summary>
    public override RaftItem2? GetRaftItem(RaftItemType type, string name, string? version)
    {
        var item = this.GetDbRaftItem(type, name);
        if (item == null)
            return null;

        if (version == null || version == item.RaftItemVersion_Number.ToString())
            return ToRaftItem(item);


        var versionData = this.DbContext.Rafts_GetRaftItemVersions(RaftItem_Id: item.RaftItem_Id).FirstOrDefault(v => v.RaftItemVersion_Number.ToString() == version);
        if (versionData == null)
            return null;

        // Built from the history row, with the name taken from the current row.
        return new DatabaseRaftItem2(type, item.RaftItem_Name, versionData);
    }
    public override async Task<RaftItem2?> GetRaftItemAsync(RaftItemType type, string name, string? version, CancellationToken cancellationToken = default)
    {
        var item = await this.GetDbRaftItemAsync(type, name).ConfigureAwait(false);
        if (item == null)
            return null;

        if (version == null || version == item.RaftItemVersion_Number.ToString())
            return ToRaftItem(item);


        var versionData = (await this.DbContext.Rafts_GetRaftItemVersionsAsync(RaftItem_Id: item.RaftItem_Id).ConfigureAwait(false)).FirstOrDefault(v => v.RaftItemVersion_Number.ToString() == version);
        if (versionData == null)
            return null;

        return new DatabaseRaftItem2(type, item.RaftItem_Name, versionData);
    }

    /// <summary>
    /// Returns an empty sequence when the item is missing; otherwise each history row is wrapped
    /// with the current item's name and type.
    /// </summary>
    public override IEnumerable<RaftItem2> GetRaftItemVersions(RaftItemType type, string name)
    {
        var item = this.GetDbRaftItem(type, name);
        if (item == null)
            return [];

        return this.DbContext.Rafts_GetRaftItemVersions(RaftItem_Id: item.RaftItem_Id)
            .Select(v => new DatabaseRaftItem2(type, item.RaftItem_Name, v))
            .ToList();
    }
    public override async IAsyncEnumerable<RaftItem2> GetRaftItemVersionsAsync(RaftItemType type, string name, [EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
        var item = await this.GetDbRaftItemAsync(type, name).ConfigureAwait(false);
        if (item == null)
            yield break;

        foreach (var v in await this.DbContext.Rafts_GetRaftItemVersionsAsync(RaftItem_Id: item.RaftItem_Id).ConfigureAwait(false))
            yield return new DatabaseRaftItem2(type, item.RaftItem_Name, v);
    }

    /// <summary>
    /// Create-or-update keyed by raft id, type code and name. The timestamp defaults to now and is
    /// stored as UTC; the user name falls back from the argument to the current user's name and
    /// then to "SYSTEM"; null content is stored as an empty byte array.
    /// </summary>
    public override void WriteRaftItem(RaftItemType type, string name, byte[]? content, DateTimeOffset? timestamp = null, string? userName = null)
    {
        this.DbContext.Rafts_CreateOrUpdateRaftItem(
            Raft_Id: this.RaftId,
            RaftItemType_Code: (int)type,
            RaftItem_Name: name,
            ModifiedOn_Date: (timestamp ?? DateTimeOffset.Now).UtcDateTime,
            ModifiedBy_User_Name: userName ?? Privobex.Security.UserContext.Current?.UserInfo?.Name ?? "SYSTEM",
            Content_Bytes: content ?? []);
    }
    /// <summary>
    /// Same defaults as WriteRaftItem; the cancellation token is not passed on.
    /// </summary>
    public override Task WriteRaftItemAsync(RaftItemType type, string name, byte[]? content, DateTimeOffset? timestamp = null, string? userName = null, CancellationToken cancellationToken = default)
    {
        return this.DbContext.Rafts_CreateOrUpdateRaftItemAsync(
            Raft_Id: this.RaftId,
            RaftItemType_Code: (int)type,
            RaftItem_Name: name,
            ModifiedOn_Date: (timestamp ?? DateTimeOffset.Now).UtcDateTime,
            ModifiedBy_User_Name: userName ?? Privobex.Security.UserContext.Current?.UserInfo?.Name ?? "SYSTEM",
            Content_Bytes: content ?? []);
    }

    public override void DeleteRaftItem(RaftItemType type, string name)
    {
        var item = this.GetDbRaftItem(type, name);
        if (item != null)
        {
            // The stored type code and name from the lookup are passed, rather than the arguments,
            // and PurgeHistory_Indicator is false, so earlier versions stay in the history. A missing item
            // is silently ignored.
            this.DbContext.Rafts_DeleteRaftItem(
                Raft_Id: this.RaftId,
                RaftItemType_Code: item.RaftItemType_Code,
                RaftItem_Name: item.RaftItem_Name,
                PurgeHistory_Indicator: false
            );

        }
    }
    /// <summary>
    /// Mirrors DeleteRaftItem: the stored type code and name are used, history is kept and a
    /// missing item is ignored.
    /// </summary>
    public override async Task DeleteRaftItemAsync(RaftItemType type, string name, CancellationToken cancellationToken = default)
    {
        var item = await this.GetDbRaftItemAsync(type, name).ConfigureAwait(false);
        if (item != null)
        {
            await this.DbContext.Rafts_DeleteRaftItemAsync(
                Raft_Id: this.RaftId,
                RaftItemType_Code: item.RaftItemType_Code,
                RaftItem_Name: item.RaftItem_Name,
                PurgeHistory_Indicator: false
            ).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Not part of the base contract. The type is used only for the lookup; the rename itself is
    /// keyed by the item id. A missing item is ignored.
    /// </summary>
    public async Task RenameRaftItemAsync(RaftItemType type, string name, string newName)
    {
        var item = await this.GetDbRaftItemAsync(type, name).ConfigureAwait(false);
        if (item != null)
        {
            await this.DbContext.Rafts_RenameRaftItemAsync(
                RaftItem_Id: item.RaftItem_Id, 
                RaftItem_Name: newName
            ).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Project scoping is not supported, so GetProjects always returns an empty sequence.
    /// </summary>
    public override RaftRepository2 GetProjectScopedRaftRepository(string project) => throw new NotSupportedException();
    public override IEnumerable<string> GetProjects(bool recursive) => [];
    /// <summary>
    /// The user argument is ignored. If no context has been created yet, reading DbContext creates
    /// one and begins a transaction before committing it.
    /// </summary>
    public override void Commit(IUserDirectoryUser user)
    {
        this.DbContext.CommitTransaction();
    }

    /// <summary>
    /// Only the lazily created context is disposed; an external context is left to whoever supplied
    /// it.
    /// </summary>
    protected override void Dispose(bool disposing)
    {
        if (disposing && this.db.IsValueCreated)
            this.db.Value.Dispose();

        base.Dispose(disposing);
    }

    /// <summary>
    /// The transaction is begun here so that every operation through the lazy context runs in one
    /// transaction until Commit.
    /// </summary>
    private Context GetDBContext()
    {
        var context = new Context();
        context.BeginTransaction();
        return context;
    }

    private static RaftItem2 ToRaftItem(RaftItems_Extended item) => new DatabaseRaftItem2(item);

    private RaftItems_Extended? GetDbRaftItem(RaftItemType type, string name)
#pragma warning disable CS8604 // Possible null reference argument for parameter 'raftItemName' in 'IEnumerable<RaftItems_Extended> Context.Rafts_GetRaftItems(int? raftId, int? raftItemTypeCode, string raftItemName, YNIndicator? includeContents)'.
        => this.DbContext.Rafts_GetRaftItems(this.RaftId, (int)type, name, IncludeContents_Indicator: true).FirstOrDefault();
#pragma warning restore CS8604 // Possible null reference argument for parameter 'raftItemName' in 'IEnumerable<RaftItems_Extended> Context.Rafts_GetRaftItems(int? raftId, int? raftItemTypeCode, string raftItemName, YNIndicator? includeContents)'.
    /// <summary>
    /// Async counterpart of GetDbRaftItem with the same filter and first-or-null result.
    /// </summary>
    private async Task<RaftItems_Extended?> GetDbRaftItemAsync(RaftItemType type, string name)
#pragma warning disable CS8604 // Possible null reference argument for parameter 'raftItemName' in 'Task<IEnumerable<RaftItems_Extended>> Context.Rafts_GetRaftItemsAsync(int? raftId, int? raftItemTypeCode, string raftItemName, YNIndicator? includeContents)'.
        => (await this.DbContext.Rafts_GetRaftItemsAsync(this.RaftId, (int)type, name, IncludeContents_Indicator: true).ConfigureAwait(false)).FirstOrDefault();
#pragma warning restore CS8604 // Possible null reference argument for parameter 'raftItemName' in 'Task<IEnumerable<RaftItems_Extended>> Context.Rafts_GetRaftItemsAsync(int? raftId, int? raftItemTypeCode, string raftItemName, YNIndicator? includeContents)'.
}
