/*
 * Sends one item of a raft as a file attachment. The raft id, item type and item name come from
 * query arguments, and BuildUrl builds matching URLs from either a RaftItem2 or its separate
 * parts. The handler opens the raft, looks up the item, then streams its contents straight into
 * the response.
 */
using System;
using System.Threading.Tasks;
using Privobex.Extensibility.RaftRepositories;
using Privobex.Otter.Rafts;
using Privobex.Otter.Web.Controls;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.Handlers;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.Otter.WebApplication.SimpleHandlers;

/// <summary>
/// Downloads a raft item to the HTTP response.
/// </summary>
[CanonicalUrl("/handlers/download-raft-item")]
[SecuredTaskRequired(OtterSecuredTask.Assets_View)]
internal sealed class DownloadRaftItemHandler : SimpleAsyncHandler
{
    [QueryStringArgument]
    public int RaftId { get; set; }
    [QueryStringArgument]
    public RaftItemType ItemType { get; set; }
    [QueryStringArgument]
    public string ItemName { get; set; }
    [QueryStringArgument(IsOptional = true)]
    public string EnvironmentName { get; set; }

    /// <summary>
    /// Forwards the item's own type and name to the four-argument overload.
    /// </summary>
    public static string BuildUrl(int raftId, RaftItem2 item, string environmentName)
        => BuildUrl(raftId, item.ItemType, item.ItemName, environmentName);
    public static string BuildUrl(int raftId, RaftItemType itemType, string itemName, string environmentName)
        => HttpArgumentProvider.BuildUrl<DownloadRaftItemHandler>(
            (nameof(RaftId), raftId), 
            (nameof(ItemType), itemType),
            (nameof(ItemName), itemName)
        );

    protected override async Task ProcessRequestAsync(AhHttpContext context)
    {
        using var raft = Factory.CreateRaft(this.RaftId) ?? throw new InvalidOperationException("Raft not found.");
        // A missing raft and a missing item both end in an exception, so the response is cleared
        // and headers are written only once the item exists.
        var item = await raft.GetRaftItemAsync(this.ItemType, this.ItemName) ?? throw new InvalidOperationException("Raft item not found.");

        context.Response.Clear();
        context.Response.AddHeader("Content-Disposition", "attachment; filename=\"" + this.ItemName + "\"");
        // The content type is looked up from the item name, the same name that is offered as the
        // download's file name.
        context.Response.ContentType = MimeMapping.GetMimeMapping(this.ItemName);
#pragma warning disable IDE0063 // Use simple 'using' statement
        using (var stream = item.OpenRead())
            stream.CopyTo(context.Response.OutputStream);
#pragma warning restore IDE0063 // Use simple 'using' statement
    }
}
