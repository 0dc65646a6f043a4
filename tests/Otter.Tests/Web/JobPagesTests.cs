using System.Text;
using System.Text.RegularExpressions;
using Privobex.Data;
using Privobex.Extensibility.RaftRepositories;
using Privobex.Otter;
using Privobex.Otter.Data;
using Privobex.Otter.Jobs;
using Privobex.Otter.Rafts;
using Privobex.Serialization;
using Xunit;

namespace Otter.Tests.Web;

/// <summary>
/// Jobs as the pages and the API make and show them: rerun links of the history and the rerun from a template, a job
/// scheduled for later or run now, the execution log, remediation asked for through the API, now or later, and a job
/// template's page as its dialogs change or rename it.
/// </summary>
[Collection(WebAppCollection.Name)]
public class JobPagesTests(WebAppFixture app)
{
    private readonly string name = "t" + Guid.NewGuid().ToString("N")[..8];

    [Fact]
    public async Task HistoryRerunLinkLeadsToTheAdHocJobPage()
    {
        var configuration = new JobConfiguration { ScriptId = new RaftItemId(RaftId.DefaultRaftId, RaftItemType.Script, this.name + ".otter") };
        DB.Jobs_CreateNonRecurringJob(this.name, Persistence.SerializeToPersistedObjectXml(configuration));

        Assert.Contains($"href=\"/jobs/create-job?ScriptId=Default%3A%3AScript%3A%3A{this.name}.otter&amp;Recurring=False", (await app.GetAsync("/jobs/history")).Html);
    }

    [Fact]
    public async Task HistoryServerFilterOffersEachServerByItsId()
    {
        var serverId = DB.Servers_CreateOrUpdateServer(this.name, Domains.ServerRoutineConfigurationUsage.None);

        Assert.Matches($"<option[^>]* value=\"{serverId}\"[^>]*>{this.name}</option>", (await app.GetAsync("/jobs/history")).Html);
    }

    [Fact]
    public async Task RecurringJobSavedWithALegacyScheduleShowsItsSchedule()
    {
        var schedule = """<Privobex.Otter.Schedules.Schedule Assembly="OtterCoreEx"><Properties TimeOfDay="08:30:00" DaysOfWeek="Monday" /></Privobex.Otter.Schedules.Schedule>""";
        DB.Jobs_CreateRecurringJob(this.name, $"""<Privobex.Otter.Jobs.JobConfiguration Assembly="Otter.Core"><Properties><LegacySchedule>{schedule}</LegacySchedule></Properties></Privobex.Otter.Jobs.JobConfiguration>""");

        var html = (await app.GetAsync("/jobs/upcoming-and-recurring")).Html;

        Assert.Contains("weekly (Monday) at 08:30", html[html.IndexOf(this.name)..]);
    }

    [Fact]
    public async Task AdHocJobForLaterIsQueuedForTheTimePicked()
    {
        RaftItems.WriteItem(RaftItemType.Script, this.name + ".otter", "Log-Information hello;");
        var later = new Dictionary<string, string> { ["dp3~dp0~dp0~dp0"] = "later", ["dp3~dp0~dp1~dp0~dp0"] = "2030-01-02", ["dp3~dp0~dp1~dp0~dp2"] = "03:04", ["dp5~dp0~dp0"] = "None" };

        await app.PostFormAsync($"/jobs/create-job?ScriptId=Default::Script::{this.name}.otter&Recurring=false", later, "Create Job");

        Assert.Equal(new DateTime(2030, 1, 2, 3, 4, 0).ToUniversalTime(), DB.Jobs_GetJobHistory(1, null, null).Single().Start_Date);
    }

    [Fact]
    public async Task AdHocJobToRunNowIgnoresTheDateLeftInThePicker()
    {
        RaftItems.WriteItem(RaftItemType.Script, this.name + ".otter", "Log-Information hello;");
        var now = new Dictionary<string, string> { ["dp3~dp0~dp0~dp0"] = "now", ["dp3~dp0~dp1~dp0~dp0"] = "2030-01-02", ["dp3~dp0~dp1~dp0~dp2"] = "03:04", ["dp5~dp0~dp0"] = "None" };

        await app.PostFormAsync($"/jobs/create-job?ScriptId=Default::Script::{this.name}.otter&Recurring=false", now, "Create Job");

        Assert.True(DB.Jobs_GetJobHistory(1, null, null).Single().Start_Date < DateTime.UtcNow.AddMinutes(1));
    }

    [Fact]
    public async Task ExecutionDetailsShowEachLogEntryOnce()
    {
        var executionId = DB.Jobs_CreateNonRecurringJob(this.name, "<Job />");
        DB.Executions_BeginExecution(executionId);
        var root = DB.Executions_CreateLogScope(executionId, (VarBinaryInput)Array.Empty<byte>(), null, DateTime.UtcNow);
        DB.Executions_AddLogEntry(executionId, root, 10, (VarBinaryInput)Encoding.UTF8.GetBytes(this.name), DateTime.UtcNow);
        var nested = DB.Executions_CreateLogScope(executionId, (VarBinaryInput)Encoding.UTF8.GetBytes("nested"), root, DateTime.UtcNow);
        DB.Executions_AddLogEntry(executionId, nested, 20, (VarBinaryInput)Encoding.UTF8.GetBytes("warning"), DateTime.UtcNow);
        DB.Executions_CompleteLogScope(executionId, nested, null);
        DB.Executions_CompleteExecution(executionId, null, "W");

        Assert.Single(Regex.Matches((await app.GetAsync("/executions/execution-details?ExecutionId=" + executionId)).Html, this.name));
    }

    [Fact]
    public async Task RemediationThroughTheApiQueuesARemediationJob()
    {
        DB.ApiKeys_CreateOrUpdateApiKey(this.name, null, """<Privobex.Otter.ApiKeys.ApiKey Assembly="Otter.Core"><Properties AllowConfigurationManagementApi="True" /></Privobex.Otter.ApiKeys.ApiKey>""");
        DB.Servers_CreateOrUpdateServer(this.name, "M", Agent_Configuration: """<Privobex.Otter.Extensions.Agents.Local.LocalAgent Assembly="Otter.Core"><Properties /></Privobex.Otter.Extensions.Agents.Local.LocalAgent>""");

        using var response = await app.Client.PostAsync($"/api/configuration/remediate/server/{this.name}?key={this.name}", null);

        var execution = DB.Executions_GetExecution(int.Parse(await response.Content.ReadAsStringAsync()));
        Assert.Equal(JobType.RemediateDrift, JobConfiguration.CreateFromJob(DB.Jobs_GetJob(execution.Job_Id)).JobType);
    }

    [Fact]
    public async Task RemediationThroughTheApiStartsAtTheTimeAsked()
    {
        DB.ApiKeys_CreateOrUpdateApiKey(this.name, null, """<Privobex.Otter.ApiKeys.ApiKey Assembly="Otter.Core"><Properties AllowConfigurationManagementApi="True" /></Privobex.Otter.ApiKeys.ApiKey>""");
        DB.Servers_CreateOrUpdateServer(this.name, "M", Agent_Configuration: """<Privobex.Otter.Extensions.Agents.Local.LocalAgent Assembly="Otter.Core"><Properties /></Privobex.Otter.Extensions.Agents.Local.LocalAgent>""");

        using var response = await app.Client.PostAsync($"/api/configuration/remediate/server/{this.name}?key={this.name}&start=2030-01-02T03:04:00", null);

        Assert.Equal(new DateTime(2030, 1, 2, 3, 4, 0).ToUniversalTime(), DB.Executions_GetExecution(int.Parse(await response.Content.ReadAsStringAsync())).Start_Date);
    }

    [Fact]
    public async Task JobTemplateDialogRendersItsSectionAndTheUnsavedChangesBoxAgain()
    {
        var id = new RaftItemId(RaftId.DefaultRaftId, RaftItemType.JobTemplate, this.name);
        RaftItems.WriteItem(RaftItemType.Script, this.name + ".otter", "Log-Information hello;");
        RaftItems.WriteItem(id, new JobTemplate { JobConfiguration = { ScriptId = new RaftItemId(RaftId.DefaultRaftId, RaftItemType.Script, this.name + ".otter") } }.ToJson());
        var page = "/jobs/templates/template?TemplateId=" + Uri.EscapeDataString(id.ToString());
        var (_, html) = await app.GetAsync(page);
        var targets = Regex.Match(html, @"edit-details[^>]*partialrender:\{selector:&#39;#(\w+),#(\w+)&#39;");
        var dialog = "/jobs/templates/edit-details?TemplateId=" + Uri.EscapeDataString(id.ToString());
        var description = Regex.Match((await app.GetAsync(dialog)).Html, "<textarea[^>]*name=\"([^\"]+)\"").Groups[1].Value;

        await app.PostFormAsync(dialog, new() { [description] = "second" }, "Save Details");

        Assert.True(targets.Success, "the edit details link renders its section and the unsaved-changes box again");
        Assert.Contains($"getElementById('{targets.Groups[2].Value}')", html);
        Assert.Contains("second", await PartialRenderAsync(page, targets.Groups[1].Value));
        Assert.Contains("Commit Changes", await PartialRenderAsync(page, targets.Groups[2].Value));
    }

    [Fact]
    public async Task RerunFromATemplateKeepsTheArgumentsOfTheEarlierJob()
    {
        var scriptId = new RaftItemId(RaftId.DefaultRaftId, RaftItemType.Script, this.name + ".otter");
        var id = new RaftItemId(RaftId.DefaultRaftId, RaftItemType.JobTemplate, this.name);
        RaftItems.WriteItem(RaftItemType.Script, this.name + ".otter", "Log-Information hello;");
        RaftItems.WriteItem(id, new JobTemplate { TemplateUsage = JobTemplateUsage.Autonomous, JobConfiguration = { ScriptId = scriptId, Arguments = "now" } }.ToJson());
        var earlier = new JobConfiguration { ScriptId = scriptId, Arguments = "earlier" };
        var executionId = DB.Jobs_CreateNonRecurringJob(this.name, Persistence.SerializeToPersistedObjectXml(earlier), this.name).Value;

        await app.PostFormAsync($"/jobs/from-template?JobTemplateId={Uri.EscapeDataString(id.ToString())}&JobId={DB.Executions_GetExecution(executionId).Job_Id}", [], "Rerun Job");

        var rerun = DB.Jobs_GetJobHistory(null, null, null).Single(e => e.Execution_Id > executionId);
        Assert.Equal("earlier", JobConfiguration.CreateFromJob(DB.Jobs_GetJob(rerun.Job_Id)).Arguments);
    }

    [Fact]
    public async Task RenamingATemplateToTheNameOfAnotherKeepsTheOther()
    {
        var id = new RaftItemId(RaftId.DefaultRaftId, RaftItemType.JobTemplate, this.name);
        var other = new RaftItemId(RaftId.DefaultRaftId, RaftItemType.JobTemplate, this.name + "-other");
        RaftItems.WriteItem(id, new JobTemplate { Description = "renamed" }.ToJson());
        RaftItems.WriteItem(other, new JobTemplate { Description = "kept" }.ToJson());

        await app.PostFormAsync("/jobs/templates/rename?TemplateId=" + Uri.EscapeDataString(id.ToString()), new() { ["dp0~dp0"] = other.ItemName }, "Rename");

        Assert.Equal("kept", JobTemplate.LoadFromRaft(other).JobTemplate!.Description);
    }

    private async Task<string> PartialRenderAsync(string path, string id)
    {
        using var request = new HttpRequestMessage(HttpMethod.Get, path) { Headers = { { "ah-partialrender", id } } };
        using var response = await app.Client.SendAsync(request);
        return await response.Content.ReadAsStringAsync();
    }
}
