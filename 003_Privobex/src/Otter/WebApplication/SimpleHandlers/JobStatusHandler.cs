/*
 * Serves job status lookups over the API: a positive numeric "token" names a job, and the response
 * body is a single plain-text status word. The job's template is loaded to decide whether the
 * caller's API key must match it and allow viewing statuses. The status comes from the job's most
 * recent execution by start date. LogRequestAsync and TryGetApiKey pass the base handler's key
 * logging and key lookup through to the database by name.
 */
using System.Data;
using System.Diagnostics.CodeAnalysis;
using Privobex.Data;
using Privobex.Otter.ApiKeys;
using Privobex.Otter.Data;
using static Privobex.Otter.Data.Domains;
using Privobex.Otter.Jobs;
using Privobex.Web;
using Privobex.Web.Handlers;
using Privobex.Web.Handlers.Api;
using Privobex.Web.PageFree;

namespace Privobex.Otter.WebApplication.SimpleHandlers;

[CanonicalUrl("/api/jobs/status")]
internal sealed class JobStatusHandler : ApiKeySecuredHandler
{
    protected override async Task ProcessRequestInternalAsync(AhHttpContext context, LoggedResponseStream output, WrappedApiKey apiKey)
    {
        // Both GET and POST work, and the token is read from the query string first and from the
        // form only when the query string has none.
        StandardApiHandler.EnsureMethod(context, "GET", "POST");

        AhHttpRequest request = context.Request;
        string tokenString = request.QueryString["token"] ?? request.Form["token"];
        if(string.IsNullOrWhiteSpace(tokenString))
        {
            throw new HttpException(400, "Missing \"token\" argument.");
        }
        // The token is the numeric job id, so "abc", "0" or "-3" all fail here with the same 400
        // as an unknown job.
        if(!int.TryParse(tokenString, out int jobId) || jobId <= 0)
        {
            throw new HttpException(400, "Invalid \"token\" argument.");
        }

        var job = DB.Jobs_GetJob(jobId);
        // A job whose triggering template name is null is reported like a missing job, since the
        // template is needed for the key check below.
        if(job?.TriggeredBy_Template_Name is null)
        {
            throw new HttpException(400, "Invalid \"token\" argument.");
        }

        JobTemplate? template = JobTemplate.LoadFromRaft(job.TriggeredBy_Template_Name).JobTemplate;
        if(template is null)
        {
            throw new HttpException(400, "Invalid \"token\" argument.");
        }

        // The checks run in this order, so a request with no key text gets 400, while an unknown
        // key, a key that does not match, or one without the view permission gets 403.
        if(!string.IsNullOrEmpty(template.RestrictToApiKey))
        {
            if(apiKey.KeyText is null)
            {
                throw new HttpException(400, "The specified job template requires an API key to view job logs.");
            }
            else if(apiKey.Key is null)
            {
                throw new HttpException(403, "The specified API key was not found in the system.");
            }
            else if(template.RestrictToApiKey != apiKey.KeyText)
            {
                throw new HttpException(403, "The specified API key does not match the key specified in the job template.");
            }
            else if(!apiKey.Key.CanViewJobStatuses())
            {
                throw new HttpException(403, "The specified API key was found in the system, but does not permit viewing job statuses or logs.");
            }
        }

        var executions = await DB.Executions_GetExecutionsAsync();
        var lastExecution = executions
            .Where(e => e.Job_Id == jobId)
            .OrderByDescending(e => e.Start_Date)
            .FirstOrDefault();
        // For example, no execution yet gives "Pending"; a latest run state other than "C" gives
        // that state's name; run state "C" with status "S" gives "Succeeded"; any other status
        // gives its name.
        string status;
        if(lastExecution is null)
        {
            var dbJob = await DB.Jobs_GetJobAsync(jobId);
            if(dbJob is null)
            {
                throw new HttpException(400, "Invalid \"token\" argument.");
            }

            status = "Pending";
        }
        else if(lastExecution.ExecutionRunState_Code != "C")
        {
            status = ExecutionRunState.GetName(lastExecution.ExecutionRunState_Code);
        }
        else if(lastExecution.ExecutionStatus_Code != "S")
        {
            status = ExecutionStatus.GetName(lastExecution.ExecutionStatus_Code);
        }
        else
        {
            status = "Succeeded";
        }

        // With leaveOpen set, disposing the writer flushes the status text but leaves the base
        // handler's output stream open.
        using var writer = new StreamWriter(output, PrivobexLib.UTF8Encoding, 4096, leaveOpen: true);
        writer.Write(status);
    }

    protected override Task LogRequestAsync(LogRequestInput request)
    {
        return DB.ApiKeys_LogRequestAsync(request.ApiKey, request.RequestDate.UtcDateTime, request.RequestUrl!, request.RequestMethod, request.RequestIpAddress, request.ResponseStatusCode, request.RequestBody, request.ResponseBody);
    }

    protected override bool TryGetApiKey(string name, [MaybeNullWhen(false)] out IApiKeyData key)
    {
        key = DB.ApiKeys_GetApiKeyByName(name);
        return key is not null;
    }
}
