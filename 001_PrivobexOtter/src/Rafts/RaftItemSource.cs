using System.Runtime.CompilerServices;
using Privobex.ExecutionEngine;
using Privobex.Extensibility.RaftRepositories;
using Privobex.Otter.Data;
using Privobex.Security;

namespace Privobex.Otter.Rafts;
#pragma warning disable ASPNETCONFIG

/// <summary>
/// A class used for accessing Rafts and their items.
/// </summary>
public sealed class RaftItemSource : IDisposable
{
    private readonly bool fetch;
    private bool disposed;
    private readonly Dictionary<int, RaftRepository2> rafts = [];

    /// <summary>
    /// Initializes a new instance of the <see cref="RaftItemSource"/> class.
    /// </summary>
    public RaftItemSource()
    {
    }
    /// <summary>
    /// Initializes a new instance of the <see cref="RaftItemSource"/> class.
    /// </summary>
    /// <param name="fetch">Value indicating whether a raft is synchronized when it is first opened.</param>
    public RaftItemSource(bool fetch) => this.fetch = fetch;

    /// <summary>
    /// Deletes the item with the specified raft-relative identifier.
    /// </summary>
    /// <param name="itemId">Raft-relative identifier of item to delete.</param>
    public void DeleteItem(RaftItemId itemId)
    {
        // Unlike GetItem, a missing raft throws here instead of returning a result.
        var raft = this.GetRaft(itemId)
            ?? throw new InvalidOperationException($"Raft for item \"{itemId}\" was not found.");
        raft.DeleteRaftItem(itemId.ItemType, itemId.ItemName);
        // The delete is committed under the current user at once, so each call makes its own
        // commit.
        raft.Commit(UserContext.Current.UserInfo);
    }
    /// <summary>
    /// Deletes an item.
    /// </summary>
    /// <param name="itemType">Type of item to delete.</param>
    /// <param name="scopedName">Scoped name of item to delete.</param>
    public void DeleteItem(RaftItemType itemType, string scopedName) => this.DeleteItem(RaftItemId.Parse(itemType, scopedName));

    /// <summary>
    /// Deletes an item asynchronously.
    /// </summary>
    /// <param name="itemId">Raft-relative identifier of the item to delete.</param>
    /// <returns>
    /// A task representing the asynchronous operation.
    /// </returns>
    public async Task DeleteItemAsync(RaftItemId itemId)
    {
        var raft = this.GetRaft(itemId)
            ?? throw new InvalidOperationException($"Raft for item \"{itemId}\" was not found.");
        // The commit runs only after the delete completes; an exception from the delete skips the
        // commit.
        await raft.DeleteRaftItemAsync(itemId.ItemType, itemId.ItemName).ConfigureAwait(false);
        await raft.CommitAsync(UserContext.Current.UserInfo).ConfigureAwait(false);
    }
    /// <summary>
    /// Deletes an item asynchronously.
    /// </summary>
    /// <param name="itemType">Type of item to delete.</param>
    /// <param name="scopedName">Scoped name of item to delete.</param>
    /// <returns>
    /// A task representing the asynchronous operation.
    /// </returns>
    public Task DeleteItemAsync(RaftItemType itemType, string scopedName) => this.DeleteItemAsync(RaftItemId.Parse(itemType, scopedName));

    /// <summary>
    /// Gets a raft item by specifying the identifier of raft and the item name and type.
    /// </summary>
    /// <param name="itemId">Raft-relative identifier of item to read.</param>
    /// <param name="version">Specific version identifier, or null to read the most recent version.</param>
    /// <returns>
    /// Item load result object.
    /// </returns>
    public RaftItemLoadResults GetItem(RaftItemId itemId, string? version = null) => this.GetItemInternal(itemId, version);
    /// <summary>
    /// Gets an item from the specified raft.
    /// </summary>
    /// <param name="itemType">Type of item to return.</param>
    /// <param name="scopedName">Scoped name of item to return.</param>
    /// <param name="version">Specific version identifier, or null to get the most recent version.</param>
    /// <returns>
    /// Raft item load results object.
    /// </returns>
    public RaftItemLoadResults GetItem(RaftItemType itemType, string scopedName, string? version = null) => this.GetItemInternal(RaftItemId.Parse(itemType, scopedName), version);

    /// <summary>
    /// Gets a raft item by specifying the identifier of raft and the item name and type.
    /// </summary>
    /// <param name="itemId">Raft-relative identifier of item to read.</param>
    /// <param name="version">Specific version identifier, or null to read the most recent version.</param>
    /// <returns>
    /// Task containing item load result object.
    /// </returns>
    public Task<RaftItemLoadResults> GetItemAsync(RaftItemId itemId, string? version = null) => this.GetItemInternalAsync(itemId, version);
    /// <summary>
    /// Gets an item from the specified raft.
    /// </summary>
    /// <param name="itemType">Type of item to return.</param>
    /// <param name="scopedName">Scoped name of item to return.</param>
    /// <param name="version">Specific version identifier, or null to get the most recent version.</param>
    /// <returns>
    /// Task containing raft item load results object.
    /// </returns>
    public Task<RaftItemLoadResults> GetItemAsync(RaftItemType itemType, string scopedName, string? version = null) => this.GetItemInternalAsync(RaftItemId.Parse(itemType, scopedName), version);

    /// <summary>
    /// Gets all items in the specified item type in the specified raft.
    /// </summary>
    /// <param name="raftId">Identifier of raft.</param>
    /// <param name="itemType">Type of item to enumerate.</param>
    /// <param name="additionalitemTypes">Additional item types to enumerate.</param>
    /// <returns>
    /// Item load result objects.
    /// </returns>
    public IEnumerable<RaftItemLoadResults> GetItems(RaftId raftId, RaftItemType itemType, params RaftItemType[] additionalitemTypes) => this.GetItemsInternal(raftId, AdaptItemTypesToArray(itemType, additionalitemTypes));
    /// <summary>
    /// Gets all items of the specified type in the specified raft.
    /// </summary>
    /// <param name="raftId">Identifier of raft to enumerate.</param>
    /// <param name="itemType">Type of item to return.</param>
    /// <param name="additionalitemTypes">Additional item types to enumerate.</param>
    /// <returns>
    /// Task contraining the items.
    /// </returns>
    public async Task<IEnumerable<RaftItemLoadResults>> GetItemsAsync(RaftId raftId, RaftItemType itemType, params RaftItemType[] additionalitemTypes)
    {
            List<RaftItemLoadResults> results = [];
        // The full sequence is buffered into a list, so any enumeration exception is thrown from
        // this task rather than later.
        await foreach (var item in this.GetItemsInternalAsync(raftId, AdaptItemTypesToArray(itemType, additionalitemTypes)).ConfigureAwait(false))
            results.Add(item);
        return results;
    }

    /// <summary>
    /// Gets all items of the specified type from all available rafts.
    /// </summary>
    /// <param name="itemType">Type of item to enumerate.</param>
    /// <param name="additionalItemTypes">Additional item types to enumerate.</param>
    /// <returns>
    /// Item load result objects.
    /// </returns>
    public IEnumerable<RaftItemLoadResults> GetAllItems(RaftItemType itemType, params RaftItemType[] additionalItemTypes)
    {
            IEnumerable<RaftItemLoadResults> all = [];
        // The list of rafts is read now, but each raft's items are read only when the result is
        // enumerated, so this source must not be disposed before then.
        foreach (var raft in DB.Rafts_GetRafts())
        all = all.Concat(FaultyEnum.YieldBreak(this.GetItems(raft.RaftId(), itemType, additionalItemTypes)));
        return all;
    }
    /// <summary>
    /// Gets all items of the specified type from all available rafts.
    /// </summary>
    /// <param name="itemType">Type of item to enumerate.</param>
    /// <param name="additionalItemTypes">Additional item types to enumerate.</param>
    /// <returns>
    /// Task containing the items.
    /// </returns>
    public async Task<IEnumerable<RaftItemLoadResults>> GetAllItemsAsync(RaftItemType itemType, params RaftItemType[] additionalItemTypes)
    {
            var results = Enumerable.Empty<RaftItemLoadResults>();
        var rafts = await DB.Rafts_GetRaftsAsync().ConfigureAwait(false);
        foreach (var raft in rafts)
        {
            try
            {
                // GetItemsAsync buffers the raft's items, so a raft that fails anywhere is skipped
                // as a whole and adds nothing.
                var result = await this.GetItemsAsync(raft.RaftId(), itemType, additionalItemTypes).ConfigureAwait(false);
                results = results.Concat(result);
            }
            catch (Exception)
            {
            }
        }
        return results;
    }

    /// <summary>
    /// Writes an item to a raft, creating it if needed.
    /// </summary>
    /// <param name="itemId">Raft-relative identifier of item to overwrite.</param>
    /// <param name="content">Text to write to the raft item.</param>
    public void WriteItem(RaftItemId itemId, string content)
    {
        var raft = this.GetRaft(itemId)
            ?? throw new InvalidOperationException($"Raft {itemId.RaftId} not found.");
        // Overwrites or creates the item; the two trailing arguments are passed as null.
        raft.WriteRaftItem(itemId.ItemType, itemId.ItemName, content, null, null);
        // Each write is committed separately under the current user.
        raft.Commit(UserContext.Current.UserInfo);
    }
    /// <summary>
    /// Writes an item to the specified raft.
    /// </summary>
    /// <param name="itemType">Type of item to write.</param>
    /// <param name="scopedName">Scoped name of the item to write.</param>
    /// <param name="contents">Contents of item to write.</param>
    public void WriteItem(RaftItemType itemType, string scopedName, string contents) => this.WriteItem(RaftItemId.Parse(itemType, scopedName), contents);

    /// <summary>
    /// Writes an item to a raft, creating it if needed.
    /// </summary>
    /// <param name="itemId">Raft-relative identifier of item to overwrite.</param>
    /// <param name="content">Text to write to the raft item.</param>
    /// <returns>
    /// A task representing the asynchronous operation.
    /// </returns>
    public async Task WriteItemAsync(RaftItemId itemId, string content)
    {
        // The raft lookup, including any first synchronization, runs synchronously before the
        // first await.
        var raft = this.GetRaft(itemId) ?? throw new InvalidOperationException($"Raft {itemId.RaftId} not found.");
        await raft.WriteRaftItemAsync(itemId.ItemType, itemId.ItemName, content, null, null).ConfigureAwait(false);
        await raft.CommitAsync(UserContext.Current.UserInfo).ConfigureAwait(false);
    }
    /// <summary>
    /// Writes an item to the specified raft.
    /// </summary>
    /// <param name="itemType">Type of item to write.</param>
    /// <param name="scopedName">Scoped name of the item to write.</param>
    /// <param name="contents">Contents of item to write.</param>
    /// <returns>
    /// A task representing the asynchronous operation.
    /// </returns>
    public Task WriteItemAsync(RaftItemType itemType, string scopedName, string contents) => this.WriteItemAsync(RaftItemId.Parse(itemType, scopedName), contents);

    /// <summary>
    /// Disposes any open raft resources.
    /// </summary>
    public void Dispose()
    {
        // Repeated calls do nothing; cached rafts are disposed only once.
        if (!this.disposed)
        {
            foreach (var raft in this.rafts.Values)
            {
                raft.Dispose();
            }

            // Clearing the cache keeps disposed repositories from being handed out again.
            this.rafts.Clear();
            this.disposed = true;
        }
    }

    /// <summary>
    /// Failures are reported inside the result object, so callers of GetItem never see an exception
    /// from lookup or reading.
    /// </summary>
    private RaftItemLoadResults GetItemInternal(RaftItemId itemId, string? version = null)
    {
        try
        {
            var raft = this.GetRaft(itemId);
            if (raft == null)
                return new RaftItemLoadResults(itemId, $"Raft for item \"{itemId}\" was not found.");
            // A null, empty or whitespace version reads the most recent version.
            var item = string.IsNullOrWhiteSpace(version) ? raft.GetRaftItem(itemId.ItemType, itemId.ItemName) : raft.GetRaftItem(itemId.ItemType, itemId.ItemName, version);
            if (item == null)
                return new RaftItemLoadResults(itemId, $"Item \"{itemId}\" was not found.");
            return new RaftItemLoadResults(raft, item);
        }
        catch (Exception ex)
        {
            return new RaftItemLoadResults(itemId, ex.Message);
        }
    }
    /// <summary>
    /// Same rules as GetItemInternal: a missing raft, missing item or any exception becomes a
    /// result holding the message.
    /// </summary>
    private async Task<RaftItemLoadResults> GetItemInternalAsync(RaftItemId itemId, string? version = null)
    {
        try
        {
            var raft = this.GetRaft(itemId);
            if (raft == null)
                return new RaftItemLoadResults(itemId, $"Raft for item \"{itemId}\" was not found.");
            var item = string.IsNullOrWhiteSpace(version) ? await raft.GetRaftItemAsync(itemId.ItemType, itemId.ItemName).ConfigureAwait(false) : await raft.GetRaftItemAsync(itemId.ItemType, itemId.ItemName, version).ConfigureAwait(false);
            if (item == null)
                return new RaftItemLoadResults(itemId, $"Item \"{itemId}\" was not found.");
            return new RaftItemLoadResults(raft, item);
        }
        catch (Exception ex)
        {
            return new RaftItemLoadResults(itemId, ex.Message);
        }
    }
    private IEnumerable<RaftItemLoadResults> GetItemsInternal(RaftId raftId, RaftItemType[] itemTypes)
    {
        // A null or empty type list is rejected; because this is an iterator, the exception only
        // surfaces when enumeration starts.
        if (itemTypes == null || itemTypes.Length == 0)
            throw new ArgumentNullException(nameof(itemTypes));
        var raft = this.GetRaft(raftId) ?? throw new InvalidOperationException($"Raft \"{raftId}\" was not found.");
        // With more than one type the whole raft is read once and filtered here; with a single
        // type only that type is read, and the filter below still applies.
        var items = itemTypes.Length > 1 ? raft.GetRaftItems() : raft.GetRaftItems(itemTypes[0]);
        foreach (var item in items)
            if (Array.IndexOf(itemTypes, item.ItemType) >= 0)
                yield return new RaftItemLoadResults(raft, item);
    }
    private async IAsyncEnumerable<RaftItemLoadResults> GetItemsInternalAsync(RaftId raftId, RaftItemType[] itemTypes, [EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
        // As an async iterator, this check and the raft lookup run on the first MoveNextAsync, not
        // when the method is called.
        if (itemTypes == null || itemTypes.Length == 0)
            throw new ArgumentNullException(nameof(itemTypes));
        var raft = this.GetRaft(raftId) ?? throw new InvalidOperationException($"Raft \"{raftId}\" was not found.");
        if (itemTypes.Length == 1)
        {
            // The single-type path relies on the repository returning only that type and does not
            // filter.
            await foreach (var item in raft.GetRaftItemsAsync(itemTypes[0], cancellationToken).ConfigureAwait(false))
                yield return new RaftItemLoadResults(raft, item);
        }
        else
        {
            await foreach (var item in raft.GetRaftItemsAsync(cancellationToken).ConfigureAwait(false))
                if (Array.IndexOf(itemTypes, item.ItemType) >= 0)
                    yield return new RaftItemLoadResults(raft, item);
        }
    }

    /// <summary>
    /// Only the raft part of the item identifier selects the cached repository.
    /// </summary>
    private RaftRepository2? GetRaft(RaftItemId raftItemId) => this.GetRaft(raftItemId.RaftId);
    private RaftRepository2? GetRaft(RaftId raftId)
    {
        // The lock covers lookup, creation, caching and the first synchronization, so concurrent
        // callers for one raft share a single repository and wait for its sync to finish.
        lock (this.rafts)
        {
            if (this.rafts.TryGetValue(raftId.Id, out var raft))
                return raft;
            // A null from the factory is not cached, so a later call for the same raft tries to
            // create it again.
            raft = Factory.CreateRaft((string)raftId);
            if (raft == null)
                return null;
            // The raft is cached before it is synchronized, so if synchronization throws, later
            // calls return the cached raft without another sync attempt.
            this.rafts.Add(raftId.Id, raft);
            if (this.fetch)
            {
                // Only rafts that implement ISyncRaft are synchronized; others are used as opened.
                // The async sync is blocked on here because the caller holds the lock.
                if (raft is ISyncRaft syncRaft)
                    syncRaft.SynchronizeAsync().GetAwaiter().GetResult();
            }

            return raft;
        }
    }

    /// <summary>
    /// Puts the required type first, followed by the extras. For example, A with [B, C] gives [A,
    /// B, C]; A with null or [] gives [A].
    /// </summary>
    private static RaftItemType[] AdaptItemTypesToArray(RaftItemType itemType, RaftItemType[] additionalItemTypes)
    {
        if (additionalItemTypes?.Length > 0)
        {
            var itemTypes = new RaftItemType[additionalItemTypes.Length + 1];
                itemTypes[0] = itemType;
            Array.Copy(additionalItemTypes, 0, itemTypes, 1, additionalItemTypes.Length);
            return itemTypes;
        }
        else
            return [itemType];
    }

    /// <summary>
    /// Utility class for iterating that properly faults over failed enumerations
    /// </summary>
    private static class FaultyEnum
    {
        /// <summary>
        /// Wraps the sequence so that any exception from getting the enumerator or moving to the
        /// next element ends the sequence instead of propagating.
        /// </summary>
        public static IEnumerable<T> YieldBreak<T>(IEnumerable<T> enumerable)
        {
            using var enumerator = new FaultyEnumerator<T>(enumerable);
            while (enumerator.MoveNext())
            {
                yield return enumerator.Current;
            }
        }

        /// <summary>
        /// A soon-to-be-obsolete class that attempts to emulator ignoring and then breaking because underlying collection is now invalid
        /// </summary>
        /// <typeparam name="T">Type of IEnumerator</typeparam>
        private sealed class FaultyEnumerator<T> : IEnumerator<T>
        {
            private readonly IEnumerator<T> wrapped;
            private T? current;
            /// <summary>
            /// Once set, MoveNext always returns false and Reset does nothing.
            /// </summary>
            private bool faulted;

            public FaultyEnumerator(IEnumerator<T> enumerator) => this.wrapped = enumerator ?? throw new ArgumentNullException(nameof(enumerator));
            public FaultyEnumerator(IEnumerable<T> enumerable)
            {
                if (enumerable == null)
                    throw new ArgumentNullException(nameof(enumerable));
                try
                {
                    // GetEnumerator may throw for a sequence that is already invalid; the wrapper
                    // then yields nothing.
                    this.wrapped = enumerable.GetEnumerator();
                }
                catch
                {
                    this.faulted = true;
                }
            }

            public T Current => this.current!;
            object System.Collections.IEnumerator.Current => this.current!;

            /// <summary>
            /// Exceptions from disposing the wrapped enumerator are swallowed, including the case
            /// where no enumerator was obtained.
            /// </summary>
            void IDisposable.Dispose()
            {
                try
                {
                    this.wrapped.Dispose();
                }
                catch
                {
                }
            }
            public bool MoveNext()
            {
                if (this.faulted) return false;
                try
                {
                    if (this.wrapped.MoveNext())
                    {
                        this.current = this.wrapped.Current;
                        return true;
                    }
                }
                catch
                {
                    // An exception here ends the sequence; elements already returned stay with the
                    // caller.
                    this.faulted = true;
                }
                return false;
            }
            void System.Collections.IEnumerator.Reset()
            {
                if (this.faulted) return;
                try
                {
                    this.wrapped.Reset();
                }
                catch
                {
                    this.faulted = true;
                }
            }
        }
    }
}
