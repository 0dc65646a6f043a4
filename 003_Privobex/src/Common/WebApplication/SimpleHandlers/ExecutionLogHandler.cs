/*
 * Serves an execution's log as plain text or as a file download. It loads the execution named by
 * the executionId query value and checks the viewing privilege. It then filters entries by a
 * minimum level and writes one line per entry, compressing into memory first when the client
 * supports gzip. BuildUrl produces the query string this handler parses.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading.Tasks;
using System.Web;
using Privobex.Common.WebApplication.SimpleHandlers.Api;
using Privobex.Data;
using Privobex.Diagnostics;
using Privobex.Otter.Data;
using Privobex.Otter.WebApplication.Security;
using Privobex.Web;
using Privobex.Web.PageFree;

namespace Privobex.Common.WebApplication.SimpleHandlers
{
    [CanonicalUrl("/executions/logs")]
    internal sealed class ExecutionLogHandler : SharedApiHandler
    {
        /// <summary>
        /// The bool is formatted as True or False, which the handler's case-insensitive comparison
        /// with "true" accepts, and the level is sent as its integer value. Example: BuildUrl(42,
        /// download: true) gives executionId=42, the Debug level number and download=True.
        /// </summary>
        public static string BuildUrl(int executionId, MessageLevel level = MessageLevel.Debug, bool download = false)
        {
            return $"/executions/logs?executionId={executionId}&level={(int)level}&download={download}";
        }

        protected override async Task ProcessRequestInternalAsync(HttpContext context)
        {
            using (var db = new DB.Context())
            {
                // The execution is looked up before the privilege check, so an unknown id yields
                // 400 whatever the user's rights.
                var execution = await db.Executions_GetExecutionAsync(AH.ParseInt(context.Request.QueryString["executionId"]));

                if (execution == null)
                    throw new HandlerException(400, "The specified executionId is invalid.");

                WebUserContext.ValidatePrivileges(SecuredTask.Executions_Logs_View, null);

                // An absent or unparsable level falls back to Debug.
                var minimumLevel = AH.ParseInt(context.Request.QueryString["level"]) ?? (int)MessageLevel.Debug;

                if (string.Equals(context.Request.QueryString["download"], "true", StringComparison.OrdinalIgnoreCase))
                {
                    context.Response.ContentType = "application/octet-stream";
                    context.Response.AppendHeader("Content-Disposition", $"attachment; filename=\"exec-log-{execution.Execution_Id}.txt\"");
                }
                else
                {
                    context.Response.ContentType = "text/plain";
                }

                // Advanced entries are requested only for users with the advanced privilege and
                // only when the minimum level is 0 or below. The level filter then runs over the
                // returned rows in memory, lazily while they are written.
                bool allDetails = WebUserContext.CanPerformTask(SecuredTask.Executions_Logs_Advanced_View, null);
                var entries = db.Executions_GetLogEntries(execution.Execution_Id, null, null, (YNIndicator)(allDetails && minimumLevel <= 0))
                    .Where(e => e.LogEntry_Level >= minimumLevel);

                if (context.CompressionSupported())
                {
                    using (var stream = new MemoryStream())
                    {
                        // The GZip stream must be disposed before stream.Length is read, because
                        // disposal writes its final block; the true argument keeps the
                        // MemoryStream open for the copy.
                        using (var gzipStream = new GZipStream(stream, CompressionMode.Compress, true))
                        {
                            WriteEntries(gzipStream, entries);
                        }
                        
                        context.Response.AppendHeader("Content-Encoding", "gzip");
                        context.Response.AppendHeader("Content-Length", stream.Length.ToString());
                        context.Response.BufferOutput = false;
                        stream.Position = 0;

                        await stream.CopyToAsync(context.Response.OutputStream);
                    }
                }
                else
                {
                    WriteEntries(context.Response.OutputStream, entries);
                }

                context.Response.Flush();
            }
        }

        private static void WriteEntries(Stream output, IEnumerable<Tables.ScopedExecutionLogEntries> entries)
        {
            // leaveOpen keeps the target open because the caller owns it, whether it is the GZip
            // stream or the response stream.
            using (var writer = new StreamWriter(output, PrivobexLib.UTF8Encoding, bufferSize: 65536, leaveOpen: true))
            {
                foreach (var entry in entries)
                {
                    WriteEntry(writer, entry);
                }

                writer.Flush();
            }
        }

        private static void WriteEntry(TextWriter writer, Tables.ScopedExecutionLogEntries entry)
        {
            // Thresholds are checked from lowest upward, so each entry gets the first label its
            // level fits; levels above Error get no prefix.
            if (entry.LogEntry_Level <= (int)MessageLevel.Debug)
                writer.Write("DEBUG: ");
            else if (entry.LogEntry_Level <= (int)MessageLevel.Information)
                writer.Write("INFO : ");
            else if (entry.LogEntry_Level <= (int)MessageLevel.Warning)
                writer.Write("WARN : ");
            else if (entry.LogEntry_Level <= (int)MessageLevel.Error)
                writer.Write("ERROR: ");

            // Format "u" is the universal sortable pattern yyyy-MM-dd HH:mm:ssZ; the entry text is
            // stored as bytes and decoded as UTF-8.
            writer.Write(entry.LogEntry_Date.ToString("u"));
            writer.Write(" - ");
            writer.WriteLine(PrivobexLib.UTF8Encoding.GetString(entry.LogEntry_Text));
        }
    }
}
