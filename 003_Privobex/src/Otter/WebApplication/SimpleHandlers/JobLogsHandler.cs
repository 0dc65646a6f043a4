/*
 * Returns the log of a job's latest execution as plain text for API clients. The token argument,
 * taken from the query string or the form, is the job id, and the job must have been triggered by
 * a template. When that template restricts access to one API key, the caller's key must match it
 * and allow viewing job statuses. Each log entry is written as one line with a level tag. The two
 * overrides let the API-key base class record requests and resolve keys by name from the database.
 */
using Privobex.Diagnostics;
using Privobex.IO;
using Privobex.Otter.ApiKeys;
using Privobex.Otter.Data;
using static Privobex.Otter.Data.Tables;
using Privobex.Otter.Jobs;
using Privobex.Web;
using Privobex.Web.Handlers;
using Privobex.Web.Handlers.Api;
using Privobex.Web.PageFree;
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace Privobex.Otter.WebApplication.SimpleHandlers;

[CanonicalUrl("/api/jobs/logs")]
internal sealed class JobLogsHandler : ApiKeySecuredHandler
{
    protected override async Task ProcessRequestInternalAsync(AhHttpContext context, LoggedResponseStream output, WrappedApiKey apiKey)
    {
        // Only GET and POST are accepted.
        StandardApiHandler.EnsureMethod(context, "GET", "POST");

        var request = context.Request;

        var jobIdStr = request.QueryString["token"] ?? request.Form["token"];
        if (string.IsNullOrWhiteSpace(jobIdStr))
        {
            throw new HttpException(400, "Missing \"token\" argument.");
        }

        // Zero, negative and non-numeric tokens all get the same 400 as an unknown job or
        // template.
        if (!int.TryParse(jobIdStr, out var jobId) || jobId <= 0)
        {
            throw new HttpException(400, "Invalid \"token\" argument.");
        }

        var job = DB.Jobs_GetJob(jobId);
        if (job?.TriggeredBy_Template_Name == null)
        {
            throw new HttpException(400, "Invalid \"token\" argument.");
        }

        var template = JobTemplate.LoadFromRaft(job.TriggeredBy_Template_Name).JobTemplate;
        if (template == null)
        {
            throw new HttpException(400, "Invalid \"token\" argument.");
        }

        // Templates without a restricting key skip all key checks. With one, missing key text is a
        // 400, while an unknown, mismatched or under-privileged key is a 403, checked in that
        // order.
        if (!string.IsNullOrEmpty(template.RestrictToApiKey))
        {
            if (apiKey.KeyText == null)
            {
                throw new HttpException(400, "The specified job template requires an API key to view job logs.");
            }
            if (apiKey.Key == null)
            {
                throw new HttpException(403, "The specified API key was not found in the system.");
            }
            if (template.RestrictToApiKey != apiKey.KeyText)
            {
                throw new HttpException(403, "The specified API key does not match the key specified in the job template.");
            }

            if (!apiKey.Key.CanViewJobStatuses())
            {
                throw new HttpException(403, "The specified API key was found in the system, but does not permit viewing job statuses or logs.");
            }
        }

        // Only this job's executions are kept, and the one with the latest start date is used. A
        // job that exists but has no execution gets an empty response body.
        var execution = (await DB.Executions_GetExecutionsAsync()).Where(e => e.Job_Id == jobId).OrderByDescending(e => e.Start_Date).FirstOrDefault();
        if (execution == null)
        {
            var idJob = await DB.Jobs_GetJobAsync(jobId);
            if (idJob == null)
            {
                throw new HttpException(400, "Invalid \"token\" argument.");
            }

            return;
        }

        // leaveOpen leaves the logged output stream open when the writer is disposed.
        using var writer = new StreamWriter(output, PrivobexLib.UTF8Encoding, 4096, leaveOpen: true);

        var entries = await DB.Executions_GetLogEntriesAsync(execution.Execution_Id);
        foreach (var e in entries)
        {
            // Tags compare with strict less-than against the next level up, so any level at or
            // above Error is ERROR and anything below Information is DEBUG.
            var level = e.LogEntry_Level < (int)MessageLevel.Information ? "DEBUG: " :
                    e.LogEntry_Level < (int)MessageLevel.Warning ? " INFO: " :
                    e.LogEntry_Level < (int)MessageLevel.Error ? " WARN: " :
                    "ERROR: ";

            await writer.WriteAsync(level + PrivobexLib.UTF8Encoding.GetString(e.LogEntry_Text) + Environment.NewLine);
        }
    }

    protected override Task LogRequestAsync(LogRequestInput request)
    {
        return DB.ApiKeys_LogRequestAsync(request.ApiKey, request.RequestDate.UtcDateTime, request.RequestUrl, request.RequestMethod, request.RequestIpAddress, request.ResponseStatusCode, request.RequestBody, request.ResponseBody);
    }
    protected override bool TryGetApiKey(string name, out IApiKeyData? key)
    {
        key = DB.ApiKeys_GetApiKeyByName(name);
        return key != null;
    }
}
