/*
 * Serves a raft as a zip download. The raft named by the id query argument is opened, written in
 * full to a temporary stream, and then copied to the response with an explicit length. Callers
 * need the asset-view task.
 */
using System;
using System.Threading.Tasks;
using Privobex.Extensibility.RaftRepositories;
using Privobex.IO;
using Privobex.Otter.Rafts;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.Handlers;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.Otter.WebApplication.SimpleHandlers;

/// <summary>
/// Streams a raft zip.
/// </summary>
[CanonicalUrl("/handlers/download-raft")]
[SecuredTaskRequired(OtterSecuredTask.Assets_View)]
internal sealed class DownloadRaftHandler : SimpleAsyncHandler
{
    [IdQueryStringArgument]
    public RaftId RaftId { get; set; }

    public static string BuildUrl(RaftId raftId) => HttpArgumentProvider.BuildUrl<DownloadRaftHandler>(
        (nameof(RaftId), raftId)
    );

    protected override async Task ProcessRequestAsync(AhHttpContext context)
    {
        // If the factory cannot resolve the raft id, the request ends with an exception before any
        // header is written.
        using var raft = Factory.CreateRaft(this.RaftId) ?? throw new InvalidOperationException("Raft not found.");

        context.Response.Clear();
        context.Response.AppendHeader("Content-Disposition", "attachment; filename=\"" + raft.RaftName + ".zip\"");
        context.Response.ContentType = MimeMapping.GetMimeMapping(".zip")!;

        // Buffering the whole zip first makes its byte count known for the Content-Length header.
        // Position must be reset to 0, or the copy would start at the end and send nothing.
        using var rubbishStream = TemporaryStream.Create(10000);
        await raft.SaveToZipAsync(rubbishStream);
        rubbishStream.Position = 0;

        context.Response.BufferOutput = false;
        context.Response.AppendHeader("Content-Length", rubbishStream.Length.ToString());
        await rubbishStream.CopyToAsync(context.Response.OutputStream);
    }
}
