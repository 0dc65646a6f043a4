/*
 * Writes a job execution's log as plain text, shown inline or sent as a download. The execution
 * id, minimum level and download flag come from the query string in the shape BuildUrl emits.
 * Entries are read from the database, filtered by level, and passed through WriteEntries and
 * WriteEntry, which prefix each line with a level tag and timestamp.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Privobex.Data;
using Privobex.Diagnostics;
using Privobex.Otter.Data;
using static Privobex.Otter.Data.Tables;
using Privobex.Otter.Web.Security;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.Handlers;
using Privobex.Web.PageFree;

namespace Privobex.Otter.WebApplication.SimpleHandlers;

/// <summary>
/// Streams the log for a job execution.
/// </summary>
[CanonicalUrl("/executions/logs")]
[SecuredTaskRequired(OtterSecuredTask.Executions_View)]
internal sealed class ExecutionLogHandler : SimpleAsyncHandler
{
    /// <summary>
    /// The level is sent as its integer value and the flag as the bool's text, "True" or "False",
    /// which ProcessRequestAsync compares to "true" ignoring case.
    /// </summary>
    public static string BuildUrl(int executionId, MessageLevel level = default, bool download = false) 
        => $"/executions/logs?executionId={executionId}&level={(int)level}&download={download}";

    protected override async Task ProcessRequestAsync(AhHttpContext context)
    {
        using var db = new DB.Context();
        var execution = await db.Executions_GetExecutionAsync(AH.ParseInt(context.Request.QueryString["executionId"]));
        if (execution == null)
            throw new HttpException(400, "The specified executionId is invalid.");

        // A missing or non-numeric level parses to null and falls back to 0.
        var minimumLevel = AH.ParseInt(context.Request.QueryString["level"]) ?? 0;
        var download = string.Equals(context.Request.QueryString["download"], "true", StringComparison.OrdinalIgnoreCase);

        if (download)
        {
            context.Response.ContentType = "application/octet-stream";
            context.Response.AppendHeader("Content-Disposition", $"attachment; filename=\"exec-log-{execution.Execution_Id}.txt\"");
        }
        else
        {
            context.Response.ContentType = "text/plain";
        }

        var viewAllLogs = WebUserContext.CanPerformTask(OtterSecuredTask.Executions_ViewDebugLogs);

        // The final argument is true only when the user holds the debug-log task and the requested
        // minimum is no higher than Debug. The Where then drops entries below the minimum.
        var entries = db.Executions_GetLogEntries(execution.Execution_Id, null, null, viewAllLogs && minimumLevel <= (int)MessageLevel.Debug)
            .Where(e => e.LogEntry_Level >= minimumLevel);

        using var stream = context.GetOutputStreamWithCompression();

        WriteEntries(stream, entries);
    }

    private static void WriteEntries(Stream output, IEnumerable<ScopedExecutionLogEntries> entries)
    {
        // leaveOpen keeps the compressed output stream open when the writer is disposed, since the
        // caller's using disposes that stream itself. Flush pushes the buffered text out before
        // that happens.
        using var writer = new StreamWriter(output, PrivobexLib.UTF8Encoding, 65536, leaveOpen: true);
        foreach (var entry in entries)
        {
            WriteEntry(writer, entry);
        }

        writer.Flush();
    }
    private static void WriteEntry(TextWriter writer, ScopedExecutionLogEntries entry)
    {
        // The prefix is chosen by the first threshold the level does not exceed, so a level
        // between Debug and Information is tagged INFO. A level above Error gets no prefix at all.
        if (entry.LogEntry_Level <= (int)MessageLevel.Debug)
        {
            writer.Write("DEBUG: ");
        }
        else if (entry.LogEntry_Level <= (int)MessageLevel.Information)
        {
            writer.Write("INFO : ");
        }
        else if (entry.LogEntry_Level <= (int)MessageLevel.Warning)
        {
            writer.Write("WARN : ");
        }
        else if (entry.LogEntry_Level <= (int)MessageLevel.Error)
        {
            writer.Write("ERROR: ");
        }

        // The "u" format writes the date as a sortable universal-time string ending in Z.
        writer.Write(entry.LogEntry_Date.ToString("u"));
        writer.Write(" - ");
        writer.WriteLine(PrivobexLib.UTF8Encoding.GetString(entry.LogEntry_Text));
    }
}
