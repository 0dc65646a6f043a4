/*
 * Starts a one-off job from a named job template through the API and writes back the new job's id,
 * which the status endpoint takes as its token. The template must allow API use, and if it names
 * an API key, the caller's key must match it and allow triggering. Every query-string and form
 * field except "template" and "key" becomes a template variable. The job is stored from the
 * template's configuration, and then the execution dispatcher is started.
 */
using System.Diagnostics.CodeAnalysis;
using System.Text.Encodings.Web;
using Privobex.Serialization;
using Privobex.Web;
using Privobex.Web.HttpArgs;
using Privobex.Web.Handlers.Api;
using Privobex.Diagnostics;
using Privobex.Otter.ApiKeys;
using Privobex.Otter.Data;
using static Privobex.Otter.Data.Domains;
using Privobex.Otter.Jobs;
using Privobex.Web.Controls;
using Privobex.Web.Handlers;
using Privobex.Web.PageFree;

namespace Privobex.Otter.WebApplication.SimpleHandlers;

[CanonicalUrl("/api/jobs/trigger")]
internal sealed class JobTriggerHandler : ApiKeySecuredHandler
{
    /// <summary>
    /// Builds an absolute URL from the current request's scheme, host and port, with the template
    /// name escaped, so a name like "a b" becomes "a%20b".
    /// </summary>
    public static string BuildUrl(string template) => AhHttpContext.Current.Request.Url.GetLeftPart(UriPartial.Authority) + "/api/jobs/trigger?template=" + Uri.EscapeDataString(template);

    protected override Task ProcessRequestInternalAsync(AhHttpContext context, LoggedResponseStream output, WrappedApiKey apiKey)
    {
        StandardApiHandler.EnsureMethod(context, "GET", "POST");

        var request = context.Request;
        string? templateName = request.QueryString["template"] ?? request.Form["template"];
        if(string.IsNullOrWhiteSpace(templateName))
        {
            throw new HttpException(400, "Missing \"template\" argument.");
        }

        JobTemplateLoadResults loadResults = JobTemplate.LoadFromRaft(templateName);
        JobTemplate? template = loadResults.JobTemplate;
        if(template is null)
        {
            throw new HttpException(404, $"Job template \"{templateName}\" not found.");
        }
        else if(!template.TemplateUsage.HasFlag(JobTemplateUsage.Api))
        {
            throw new HttpException(403, "API trigger is not enabled for this template.");
        }

        // Same order as the status handler: missing key text gives 400; an unknown key, a
        // mismatched key, or one without trigger permission gives 403.
        if(!string.IsNullOrEmpty(template.RestrictToApiKey))
        {
            if(apiKey.KeyText is null)
            {
                throw new HttpException(400, "The specified job template requires an API key to trigger jobs.");
            }
            else if(apiKey.Key is null)
            {
                throw new HttpException(403, "The specified API key was not found in the system.");
            }
            else if(template.RestrictToApiKey != apiKey.KeyText)
            {
                throw new HttpException(403, "The specified API key does not match the key specified in the job template.");
            }
            else if(!apiKey.Key.CanTriggerJobs())
            {
                throw new HttpException(403, "The specified API key was found in the system, but does not permit triggering jobs.");
            }
        }

        // Keys ignore case, and the form is read after the query string, so form values win. For
        // example, ?Env=dev with form env=prod stores "prod" under the first key, "Env".
        var variableValues = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        ExtractVariables(request.QueryString, variableValues);
        ExtractVariables(request.Form, variableValues);

        try
        {
            var configuration = template.JobConfiguration;
            foreach(var value in variableValues)
            {
                configuration.Variables[value.Key] = value.Value;
            }

            // The template id's scoped string is passed in two argument positions, and the
            // returned value is used as an execution id to find the job.
            int? executionId = DB.Jobs_CreateNonRecurringJob(
                loadResults.JobTemplateId.ToScopedString(),
                Persistence.SerializeToPersistedObjectXml(configuration),
                loadResults.JobTemplateId.ToScopedString(),
                null,
                "API",
                null
            );

            // Runs only after the job row exists, so the dispatcher can find the new job.
            OtterServiceMessenger.RunExecuter("Execution Dispatcher");

            var execution = DB.Executions_GetExecution(executionId);

            using var writer = new StreamWriter(output, PrivobexLib.UTF8Encoding, 4096, leaveOpen: true);
            writer.Write(execution.Job_Id);
        }
        catch(Exception ex)
        {
            throw new HttpException(500, "Error creating job: " + ex.Message);
        }

        return Task.CompletedTask;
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

    private static void ExtractVariables(System.Collections.Specialized.NameValueCollection input, Dictionary<string, string> output)
    {
        // The "template" and "key" fields are skipped with a case-insensitive match, so TEMPLATE=x
        // never becomes a variable.
        foreach(string key in input.Keys)
        {
            if(!string.Equals(key, "template", StringComparison.OrdinalIgnoreCase) && !string.Equals(key, "key", StringComparison.OrdinalIgnoreCase))
            {
                output[key] = input[key];
            }
        }
    }
}
