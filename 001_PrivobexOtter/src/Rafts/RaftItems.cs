/*
 * Gives static, one-call access to raft items. Each method opens its own RaftItemSource, performs
 * one read, listing, write or delete, and disposes the source when it returns. Single-item reads,
 * writes and deletes create the source with fetch: true, while listings use the default. Every
 * returned result is detached, so its content is copied into memory before the source is disposed.
 * Overloads that take a type and a scoped name first call RaftItemId.Parse, so an invalid name
 * throws FormatException before any source is opened.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Privobex.Extensibility.RaftRepositories;
using Privobex.Otter.Data;

#nullable enable

namespace Privobex.Otter.Rafts
{
    public static class RaftItems
    {
        public static RaftItemLoadResults GetItem(RaftItemId itemId, string? version = null)
        {
            using var client = new RaftItemSource(fetch: true); 
            var item = client.GetItem(itemId, version);
            // Detach runs inside the using scope, while the source is still open.
            return item.Detach();
        }
        public static RaftItemLoadResults GetItem(RaftItemType itemType, string scopedName, string? version = null)
        {
            return GetItem(RaftItemId.Parse(itemType, scopedName), version);
        }

        public static async Task<RaftItemLoadResults> GetItemAsync(RaftItemId itemId, string? version = null)
        {
            using var client = new RaftItemSource(fetch: true); 
            var item = await client.GetItemAsync(itemId, version).ConfigureAwait(false);
            return item.Detach();
        }
        /// <summary>
        /// This overload is not async, so a bad scoped name throws from the call itself rather than
        /// from the returned task. The same holds for the other Task-returning overloads below.
        /// </summary>
        public static Task<RaftItemLoadResults> GetItemAsync(RaftItemType itemType, string scopedName, string? version = null)
        {
            return GetItemAsync(RaftItemId.Parse(itemType, scopedName), version);
        }

        public static IReadOnlyList<RaftItemLoadResults> GetItems(RaftId raftId, RaftItemType itemType, params RaftItemType[] additionalItemTypes)
        {
            using var client = new RaftItemSource();
            // The collection expression enumerates and detaches every item before the source is
            // disposed. Returning the lazy Select instead would run it only after disposal.
            return [.. client.GetItems(raftId, itemType, additionalItemTypes).Select(i => i.Detach())];
        }
        public static async Task<IReadOnlyList<RaftItemLoadResults>> GetItemsAsync(RaftId raftId, RaftItemType itemType, params RaftItemType[] additionalItemTypes)
        {
            using var client = new RaftItemSource();
            var items = await client.GetItemsAsync(raftId, itemType, additionalItemTypes).ConfigureAwait(false);
            return [.. items.Select(i => i.Detach())];
        }

        public static IReadOnlyList<RaftItemLoadResults> GetAllItems(RaftItemType itemType, params RaftItemType[] additionalItemTypes)
        {
            var rafts = DB.Rafts_GetRafts();
            using var client = new RaftItemSource();
            // One source serves every raft that the database returns, in that order. The spread
            // runs the whole SelectMany before disposal.
            return [.. rafts.SelectMany(r => client.GetItems(r.RaftId(), itemType, additionalItemTypes)).Select(i => i.Detach())];
        }
        public static async Task<IReadOnlyList<RaftItemLoadResults>> GetAllItemsAsync(RaftItemType itemType, params RaftItemType[] additionalItemTypes)
        {
            var results = new List<RaftItemLoadResults>();

            using var client = new RaftItemSource();
            var dbRafts = await DB.Rafts_GetRaftsAsync().ConfigureAwait(false);
            // Rafts are handled one at a time, each awaited before the next, and all share one
            // source.
            foreach (var raftInfo in dbRafts)
            {
                var items = await client.GetItemsAsync(raftInfo.RaftId(), itemType, additionalItemTypes).ConfigureAwait(false);
                results.AddRange(items.Select(i => i.Detach()));
            }

            return results;
        }

        public static void DeleteItem(RaftItemId itemId)
        {
            // Delete and write use a source that fetches, as single-item reads do; the listing
            // methods do not.
            using var client = new RaftItemSource(fetch: true);
            client.DeleteItem(itemId);
        }
        public static void DeleteItem(RaftItemType itemType, string scopedName)
        {
            DeleteItem(RaftItemId.Parse(itemType, scopedName));
        }
        public static async Task DeleteItemAsync(RaftItemId itemId)
        {
            using var client = new RaftItemSource(fetch: true);
            await client.DeleteItemAsync(itemId).ConfigureAwait(false);
        }
        public static Task DeleteItemAsync(RaftItemType itemType, string scopedName)
        {
            return DeleteItemAsync(RaftItemId.Parse(itemType, scopedName));
        }

        public static void WriteItem(RaftItemId itemId, string content)
        {
            using var client = new RaftItemSource(fetch: true);
            // The content string is passed to the source unchanged.
            client.WriteItem(itemId, content);
        }
        public static void WriteItem(RaftItemType itemType, string scopedName, string contents)
        {
            WriteItem(RaftItemId.Parse(itemType, scopedName), contents);
        }
        public static async Task WriteItemAsync(RaftItemId itemId, string content)
        {
            using var client = new RaftItemSource(fetch: true);
            await client.WriteItemAsync(itemId, content).ConfigureAwait(false);
        }
        public static Task WriteItemAsync(RaftItemType itemType, string scopedName, string contents)
        {
            return WriteItemAsync(RaftItemId.Parse(itemType, scopedName), contents);
        }
    }
}
