/*
 * Renders an onboarding tutorial that guides a user through demo scripts, jobs, job templates,
 * demo servers and server roles, and creates those demo assets on request. An instance wraps one
 * page and lazily loads database and raft state into Lazy fields, so each query runs at most once
 * and every check within the instance sees the same snapshot. The public CreateOnboardingControls
 * finds, by reflection, a private overload for the page's runtime type, and otherwise falls back
 * to GetNextStep, which walks a fixed checklist and returns the box for the first unmet step.
 * Static helpers write embedded resource files as raft items, servers and roles inside database
 * transactions, and Ajax methods serve those same resources as downloads.
 */
using System.Net.Http;
using System.Reflection;
using Privobex.Extensibility.RaftRepositories;
using Privobex.Licensing;
using Privobex.Otter.Data;
using static Privobex.Otter.Data.Tables;
using Privobex.Otter.Extensions.Agents.Local;
using Privobex.Otter.Extensions.RaftRepositories;
using Privobex.Otter.Licensing;
using Privobex.Otter.Rafts;
using Privobex.Otter.WebApplication.Controls;
using Privobex.Otter.WebApplication.Pages;
using Privobex.Otter.WebApplication.Pages.Administration;
using Privobex.Otter.WebApplication.Pages.Administration.Licensing;
using Privobex.Otter.WebApplication.Pages.Jobs;
using Privobex.Otter.WebApplication.Pages.Jobs.JobTemplates;
using Privobex.Otter.WebApplication.Pages.Onboarding;
using Privobex.Otter.WebApplication.Pages.Scripts;
using Privobex.Otter.WebApplication.Pages.Servers;
using Privobex.Otter.WebApplication.Pages.ServerRoles;
using Privobex.Serialization;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.Handlers;
using static Privobex.Otter.WebApplication.Controls.PrivobexDotComLinks;

#nullable enable

namespace Privobex.Otter.WebApplication.Onboarding;

/// <summary>
/// One instance serves one page: the page reference drives overload dispatch and is used by
/// postback handlers, and the Lazy fields below cache what each step check reads. The cached values
/// are never refreshed, so handlers that change state redirect to the same URL and the guidance is
/// rebuilt on a new request.
/// </summary>
internal sealed class OnboardingUtil
{
    /// <summary>
    /// The page this instance was built for; its runtime type picks the CreateOnboardingControls
    /// overload, and postback handlers use it to close modals or redirect.
    /// </summary>
    private readonly OtterSimplePage page;
    /// <summary>
    /// All rafts, loaded on first use; only the dbraft factory reads this list.
    /// </summary>
    private readonly Lazy<IReadOnlyList<Privobex.Otter.Data.Tables.Rafts>> rafts;
    private readonly Lazy<DatabaseRaftRepository?> dbraft;
    /// <summary>
    /// Items of the default raft only, filtered by item type; DemoPsScript, DemoOtterScript and
    /// DemoJobTemplate search these two lists.
    /// </summary>
    private readonly Lazy<IReadOnlyList<RaftItemLoadResults>> scripts;
    private readonly Lazy<IReadOnlyList<RaftItemLoadResults>> jobTemplates;
    /// <summary>
    /// Every server, loaded once and shared by localHostServer, demoServers and the server-count
    /// checks, so all three read one query result.
    /// </summary>
    private readonly Lazy<IReadOnlyList<Servers_Slim>> allServers;
    /// <summary>
    /// Subset of allServers whose agent configuration is a LocalAgent with DemoMode set; see
    /// getDemoservers.
    /// </summary>
    private readonly Lazy<IReadOnlyList<Servers_Slim>> demoServers;
    private readonly Lazy<Servers_Slim?> localHostServer;
    private readonly Lazy<IReadOnlyList<Environments_Extended>> environments;
    private readonly Lazy<IReadOnlyList<ServerRoles_Extended>> serverRoles;
    /// <summary>
    /// Every server-to-role assignment row returned by ServerRoles_GetAllServerRoleServers, not
    /// limited to demo servers; the ServerDetailsPage overload filters it by server id and role id.
    /// </summary>
    private readonly Lazy<IReadOnlyList<ServerRoleServers_Slim>> demoServerRoleServers;
    /// <summary>
    /// The ten most recent job executions. The hasRun flags search only these, so a demo run that
    /// drops out of the last ten before any instance has seen it is no longer detected.
    /// </summary>
    private readonly Lazy<IReadOnlyList<Executions_Extended>> recentJobs;
    /// <summary>
    /// Each hasRun flag first trusts its OtterConfig.Onboarding value and otherwise searches
    /// recentJobs; see the constructor for how it is persisted.
    /// </summary>
    private readonly Lazy<bool> hasRunPsDemoJob;
    private readonly Lazy<bool> hasRunJobTemplateJob;
    private readonly Lazy<bool> hasRunOtterScriptDemoJob;

    /// <summary>
    /// Filters servers to those whose persisted agent configuration deserializes to a LocalAgent
    /// with DemoMode true. Passing null makes it query the database itself, which the static
    /// CreateDemoRolesAsync uses to get a list current at call time; instances pass their cached
    /// allServers instead.
    /// </summary>
    private static IReadOnlyList<Servers_Slim> getDemoservers(IEnumerable<Servers_Slim>? allServers = null)
    {
        var demoServers = new List<Servers_Slim>();

        foreach (var server in allServers ?? DB.Servers_GetServersSlim())
        {
            try
            {
                // Deserialization is attempted on every server; an exception from a server whose
                // configuration is some other agent type or unreadable is swallowed by the empty
                // catch, so that server is simply left out instead of failing the whole list.
                var agent = Persistence.DeserializeFromPersistedObjectXml<LocalAgent>(server.Agent_Configuration, false);
                // Comparing to true covers a null result from deserialization, which counts as not
                // a demo server.
                if (agent?.DemoMode == true)
                    demoServers.Add(server);
            }
            catch { }
        }
        // Wrapped read-only so callers of GetDemoServers cannot add to the cached list.
        return demoServers.AsReadOnly();
    }

    /// <summary>
    /// Nothing is queried here: each field gets a factory that runs on first Value access, and
    /// factories that read other Lazy fields (dbraft, localHostServer, demoServers and the hasRun
    /// flags) trigger those loads in turn.
    /// </summary>
    public OnboardingUtil(OtterSimplePage pageInContext)
    {
        this.page = pageInContext;

        // The collection expression materializes the query result, so the Count and First calls in
        // dbraft do not query again.
        this.rafts = new(() => [.. DB.Rafts_GetRafts()]);
        // Yields a DatabaseRaftRepository only when exactly one raft exists and it is the default
        // raft; with zero or two rafts, or a single non-default raft, the value is null. The
        // as-cast also gives null when the factory returns another repository type.
        this.dbraft = new(() =>
        {
            if (this.rafts.Value.Count != 1)
                return null;
            var r = this.rafts.Value.First();
            if (!r.IsDefaultRaft())
                return null;
            return Factory.CreateRaft(r) as DatabaseRaftRepository;
        });

        this.scripts = new(() => Privobex.Otter.Rafts.RaftItems.GetItems(RaftId.DefaultRaftId, RaftItemType.Script));
        this.jobTemplates = new(() => Privobex.Otter.Rafts.RaftItems.GetItems(RaftId.DefaultRaftId, RaftItemType.JobTemplate));
        this.allServers = new(() => [.. DB.Servers_GetServersSlim(null)]);
        // The name match ignores case, so a server named "LOCALHOST" also counts; FirstOrDefault
        // gives null when none exists, which keeps the job-creation hints on CreateJobTemplatePage
        // and CreateAdHocJobPage silent.
        this.localHostServer = new(() => this.allServers.Value.FirstOrDefault(s => s.Server_Name.Equals("localhost", StringComparison.OrdinalIgnoreCase)));
        // Reuses the already loaded server list rather than letting getDemoservers query the
        // database again.
        this.demoServers = new(() => getDemoservers(this.allServers.Value));
        this.environments = new(() => [.. DB.Environments_GetEnvironments()]);
        this.serverRoles = new(() => [.. DB.ServerRoles_GetServerRoles()]);
        this.demoServerRoleServers = new(() => [.. DB.ServerRoles_GetAllServerRoleServers()]);
        this.recentJobs = new(() => [.. DB.Jobs_GetJobHistory(10)]);
        // Once a run of the demo script is seen in recent history, the flag is written back to
        // OtterConfig, so later instances return true from the config check without touching job
        // history. The job name test uses == and is case-sensitive: a job named
        // "powershelldemo.ps1" is not counted.
        this.hasRunPsDemoJob = new(() =>
        {
            if (OtterConfig.Onboarding.HasRunPsDemoJob)
                return true;
            if (!this.recentJobs.Value.Any(j => j.Job_Name == "PowerShellDemo.ps1"))
                return false;

            OtterConfig.Onboarding.HasRunPsDemoJob = true;
            return true;
        });
        // Same pattern as hasRunPsDemoJob, keyed on the job name "Run PowerShellDemo.ps1", which
        // is also the name DemoJobTemplate looks up.
        this.hasRunJobTemplateJob = new(() =>
        {
            if (OtterConfig.Onboarding.HasRunJobTemplateJob)
                return true;
            if (!this.recentJobs.Value.Any(j => j.Job_Name == "Run PowerShellDemo.ps1"))
                return false;

            OtterConfig.Onboarding.HasRunJobTemplateJob = true;
            return true;
        });
        // Same pattern again, keyed on the demo OtterScript name that CreateDemoOtterScript
        // writes.
        this.hasRunOtterScriptDemoJob = new(() =>
        {
            if (OtterConfig.Onboarding.HasRunOtterScriptDemoJob)
                return true;
            if (!this.recentJobs.Value.Any(j => j.Job_Name == "OtterScriptDemo.otter"))
                return false;

            OtterConfig.Onboarding.HasRunOtterScriptDemoJob = true;
            return true;
        });

    }

    /// <summary>
    /// True only when all three environments exist with these exact, case-sensitive names and all
    /// six named servers are among the demo servers. A server named DemoIntSv1 whose agent is not
    /// in demo mode does not count. The names match those CreateDemoServers creates, so after a
    /// successful creation this reads true on the next request.
    /// </summary>
    private bool DemoInfrastructureExists
    {
        get
        {
            // test 1: tests environmentes exists
            if (this.environments.Value.Any(e => "Integration".Equals(e.Environment_Name)))
                if (this.environments.Value.Any(e => "Testing".Equals(e.Environment_Name)))
                    if (this.environments.Value.Any(e => "Production".Equals(e.Environment_Name)))
                        if (this.demoServers.Value.Any(e => "DemoIntSv1".Equals(e.Server_Name)))
                            if (this.demoServers.Value.Any(e => "DemoTestSv1".Equals(e.Server_Name)))
                                if (this.demoServers.Value.Any(e => "DemoTestSv2".Equals(e.Server_Name)))
                                    if (this.demoServers.Value.Any(e => "DemoProdSv1".Equals(e.Server_Name)))
                                        if (this.demoServers.Value.Any(e => "DemoProdSv2".Equals(e.Server_Name)))
                                            if (this.demoServers.Value.Any(e => "DemoProdSv3".Equals(e.Server_Name)))
                                                return true;

            return false;
        }
    }

    /// <summary>
    /// Requires the demo infrastructure, then requires that no demo server has routine
    /// configuration usage code "V" or "N". CreateDemoServers creates every demo server with "V",
    /// so this stays false until each one is changed; the bulk button on ServerDetailsPage sets "M"
    /// on all of them, after which it turns true. A single demo server still at "V", such as one
    /// added later by hand, keeps it false.
    /// </summary>
    private bool DemoServersCanRemediate
    {
        get
        {
            if (this.DemoInfrastructureExists)
                return !this.demoServers.Value.Any(s => s.RoutineConfigurationUsage_Code == "V" || s.RoutineConfigurationUsage_Code == "N");

            return false;
        }
    }

    /// <summary>
    /// Each of these three re-scans the cached list on every access and returns the first match, so
    /// repeated reads cost a list scan but no query. Callers read Exists and RaftItemId straight
    /// from the result.
    /// </summary>
    private RaftItemLoadResults DemoPsScript => this.scripts.Value.FirstOrDefault(itm => itm.RaftItemId.ItemType == RaftItemType.Script && itm.ItemName == "PowerShellDemo.ps1");
    /// <summary>
    /// Matched on Name rather than ItemName; "Run PowerShellDemo.ps1" is also the job name
    /// hasRunJobTemplateJob looks for.
    /// </summary>
    private RaftItemLoadResults DemoJobTemplate => this.jobTemplates.Value.FirstOrDefault(j => j.Name == "Run PowerShellDemo.ps1");
    private RaftItemLoadResults DemoOtterScript => this.scripts.Value.FirstOrDefault(itm => itm.RaftItemId.ItemType == RaftItemType.Script && itm.ItemName == "OtterScriptDemo.otter");

    /// <summary>
    /// Role lookups by exact, case-sensitive name, null when missing; the names are those
    /// CreateDemoRolesAsync passes to ServerRoles_CreateOrUpdateServerRole.
    /// </summary>
    private ServerRoles_Extended? DemoRole_SecurePorts => this.serverRoles.Value.FirstOrDefault(r => "demo-secure-ports".Equals(r.ServerRole_Name));
    private ServerRoles_Extended? DemoRole_ProfitCalcApp => this.serverRoles.Value.FirstOrDefault(r => "demo-profitcalc-app".Equals(r.ServerRole_Name));
    private bool DemoRolesExists => this.DemoRole_ProfitCalcApp != null && this.DemoRole_ProfitCalcApp != null;

    /// <summary>
    /// Reads an embedded resource as text. This overload of GetManifestResourceStream scopes the
    /// name by the namespace of the given type, so "PowerShellDemo.ps1" is looked up under this
    /// class's namespace. A missing resource yields a null stream, and the StreamReader constructor
    /// then throws.
    /// </summary>
    private static string GetFileContents(string fileName)
    {
        var type = typeof(OnboardingUtil);
        using var stream = type.Assembly.GetManifestResourceStream(type, fileName);
        using var streamReader = new StreamReader(stream!);
        return streamReader.ReadToEnd();
    }

    /// <summary>
    /// Sends a resource as an attachment, appending ".txt" to the suggested name, so
    /// "PowerShellDemo.ps1" downloads as "PowerShellDemo.ps1.txt". The header and content type are
    /// set before the body is written.
    /// </summary>
    private static void DownloadFile(AhHttpContext context, string fileName)
    {
        context.Response.AppendHeader("content-disposition", "attachment; filename=" + fileName + ".txt");
        context.Response.ContentType = "application/octet-stream";
        context.Response.Write(GetFileContents(fileName));
    }

    /// <summary>
    /// Four Ajax endpoints, each bound to one fixed resource name; the two .otter configuration
    /// names are the same resources CreateDemoRolesAsync writes as role configuration scripts.
    /// </summary>
    [AjaxMethod]
    public static void DownloadDemoPsScript(AhHttpContext context) => DownloadFile(context, "PowerShellDemo.ps1");
    [AjaxMethod]
    public static void DownloadDemoOtterScript(AhHttpContext context) => DownloadFile(context, "OtterScriptDemo.otter");
    [AjaxMethod]
    public static void DownloadSecurePortsConfiguration(AhHttpContext context) => DownloadFile(context, "demo-secure-ports.otter");
    [AjaxMethod]
    public static void DownloadProtifCalcAppConfiguration(AhHttpContext context) => DownloadFile(context, "demo-profitcalc-app.otter");


    /// <summary>
    /// Writes the embedded demo script into the raft under the same name DemoPsScript searches for,
    /// so on the next load the first checklist step reads as complete.
    /// </summary>
    public static void CreateDemoPsScript()
    {
        Privobex.Otter.Rafts.RaftItems.WriteItem(RaftItemType.Script, "PowerShellDemo.ps1", GetFileContents("PowerShellDemo.ps1"));
    }
    /// <summary>
    /// Same as CreateDemoPsScript for the demo OtterScript, whose name DemoOtterScript and
    /// hasRunOtterScriptDemoJob search for.
    /// </summary>
    public static void CreateDemoOtterScript()
    {
        Privobex.Otter.Rafts.RaftItems.WriteItem(RaftItemType.Script, "OtterScriptDemo.otter", GetFileContents("OtterScriptDemo.otter"));
    }
    /// <summary>
    /// Creates the six demo servers that DemoInfrastructureExists checks for, all in one database
    /// transaction: an exception rolls back and is rethrown, otherwise the work is committed.
    /// Environments and servers are read once before the transaction begins, and those snapshots
    /// drive every upsert below.
    /// </summary>
    public static void CreateDemoServers()
    {
        var db = new DB.Context();
        var environments = db.Environments_GetEnvironments();
        var servers = db.Servers_GetServersSlim();

        db.BeginTransaction();
        try
        {
            upsertServer("DemoIntSv1", envName: "Integration", DemoConfiguration.GetFirewallRules_Desired());

            upsertServer("DemoTestSv1", envName: "Testing", DemoConfiguration.GetFirewallRules_Desired());
            upsertServer("DemoTestSv2", envName: "Testing", DemoConfiguration.GetFirewallRules_Desired());

            // DemoProdSv1 alone is seeded with the rule set from GetFirewallRules_Undesired; the
            // other five get the desired rules.
            upsertServer("DemoProdSv1", envName: "Production", DemoConfiguration.GetFirewallRules_Undesired());
            upsertServer("DemoProdSv2", envName: "Production", DemoConfiguration.GetFirewallRules_Desired());
            upsertServer("DemoProdSv3", envName: "Production", DemoConfiguration.GetFirewallRules_Desired());


            // Local helper that resolves or creates the environment, skips servers that already
            // exist, and otherwise creates a demo-mode server with its configuration rows. The
            // environment snapshot is not refreshed, so if "Testing" was missing, both Testing
            // servers call Environments_CreateOrUpdateEnvironment with that name.
            void upsertServer(string svrName, string envName, IEnumerable<DemoConfiguration.DemoRule> rules)
            {
                var envId = environments.FirstOrDefault(e => e.Environment_Name.Equals(envName, StringComparison.OrdinalIgnoreCase))?.Environment_Id;

                // Runs before the existence check below, so a missing environment is created even
                // when the server itself already exists.
                if (envId == null)
                    envId = db.Environments_CreateOrUpdateEnvironment(envName, null, null);

                // An existing server with this name, in any letter case, is left as it is,
                // including its agent, environment and configuration rows, so repeated calls add
                // only what is missing.
                if (servers.Any(s => svrName.Equals(s.Server_Name, StringComparison.OrdinalIgnoreCase)))
                    return;

                // DemoMode is what getDemoservers looks for, so a server created here is counted
                // as a demo server.
                var agent = new LocalAgent()
                {
                    DemoMode = true
                };
                // New demo servers start with routine configuration usage "V", which keeps
                // DemoServersCanRemediate false until that setting is changed. The environment id
                // is passed as a one-item CSV.
                var svrId = db.Servers_CreateOrUpdateServer(svrName, RoutineConfigurationUsage_Code: "V",
                    EnvironmentIds_Csv: envId.ToString()!,
                    Agent_Configuration: Persistence.SerializeToPersistedObjectXml(agent)!
                );
                db.Servers_UpdateServerStatus(svrId, "R", null);

                // Clears any configuration rows stored under this server name, then writes one row
                // per rule keyed by the rule's configuration type and key.
                db.DemoServerConfigurations_DeleteConfigurations(svrName);
                foreach (var rule in rules)
                {
                    var key = rule.GetConfigurationKey();
                    db.DemoServerConfigurations_SetConfiguration(svrName, rule.GetConfigurationType(), key, rule.GenerateSerializeToPersistedObjectXml()!);
                }
            }
        }
        catch
        {
            db.RollbackTransaction();
            throw;
        }
        db.CommitTransaction();
    }

    /// <summary>
    /// Creates or updates the requested demo roles, assigns each to every demo server found at call
    /// time, writes its configuration script, and triggers a configuration run for that role. With
    /// both flags false the transaction is opened and committed with nothing done. An exception,
    /// including one from the awaited trigger, rolls back and is rethrown.
    /// </summary>
    public static async Task CreateDemoRolesAsync(bool securePorts = false, bool profitCalcApp = false)
    {
        var db = new DB.Context();
        // Passing null makes getDemoservers query the database, since this static method has no
        // cached list.
        var servers = getDemoservers(null);

        db.BeginTransaction();
        try
        {
            if (securePorts)
            {
                int? serverRoleId = upsertServerRole("demo-secure-ports", "Ensures that unsecure, inbound ports like HTTP are blocked on Windows Firewall, and secure ports are open.");
                // The trigger is awaited while the transaction is still open, before the commit at
                // the end of the method.
                await OtterServiceMessenger.TriggerRoutineConfigurationRunnerAsync(default, serverRoleId, default);
            }

            if (profitCalcApp)
            {
                int? serverRoleId = upsertServerRole("demo-profitcalc-app", "Ensures that the IIS Application Pool and Website Configuration for an aplication named \"ProfitCalc\" exists.");
                await OtterServiceMessenger.TriggerRoutineConfigurationRunnerAsync(default, serverRoleId, default);
            }

            // Joins the demo server ids into a CSV, for example ids 4, 7 and 9 become "4,7,9";
            // with no demo servers the string is empty. The configuration script comes from the
            // embedded resource named after the role plus ".otter" and is written as a
            // RoleConfigurationScript raft item under the role name.
            int? upsertServerRole(string name, string desc)
            {
                var svrRoleId = db.ServerRoles_CreateOrUpdateServerRole(name, desc, ServerIds_Csv: string.Join(",", servers.Select(s => s.Server_Id.ToString())));
                using var stream = typeof(OnboardingUtil).Assembly.GetManifestResourceStream(typeof(OnboardingUtil), name + ".otter")!;
                using var sr = new StreamReader(stream);
                Privobex.Otter.Rafts.RaftItems.WriteItem(RaftItemType.RoleConfigurationScript, name, sr.ReadToEnd());
                return svrRoleId;
            }
        }
        catch
        {
            db.RollbackTransaction();
            throw;
        }
        db.CommitTransaction();

    }

    /// <summary>
    /// Returns the cached demo server list; the first call triggers the server query if nothing
    /// else has.
    /// </summary>
    public IEnumerable<Servers_Slim> GetDemoServers()
    {
        return this.demoServers.Value;
    }

    /// <summary>
    /// Returns an empty control when onboarding is disabled. Otherwise it looks up a non-public
    /// instance overload of this name taking one parameter of the page's runtime type, for example
    /// the ListScriptsPage overload for a ListScriptsPage. The public method takes no parameters,
    /// so the lookup cannot return itself.
    /// </summary>
    public SimplePageControl CreateOnboardingControls()
    {
        if (OtterConfig.Onboarding.OnboardingDisabled)
            return new SimplePageControl();

        var method = this.GetType().GetMethod("CreateOnboardingControls", BindingFlags.NonPublic | BindingFlags.Instance, null, new[] { this.page.GetType() }, null);
        if (method != null)
        {
            // The overloads are iterators, so Invoke only creates the sequence; its body,
            // including config writes such as BuiltInDemoComplete, runs when the sequence is
            // enumerated.
            var p = method.Invoke(this, [this.page]);
            return new SimplePageControl(p);
        }
        else
        {
            // Pages without a dedicated overload get the generic next-step box.
            return this.GetNextStep();
        }
    }
    /// <summary>
    /// Returns the box for the first unmet tutorial step, switched to show its navigation guidance
    /// instead of its on-page action text, because this box is shown on whatever page called it.
    /// </summary>
    private SimplePageControl GetNextStep()
    {
        var ctl = getBox();
        ctl.ShowGuidanceInsteadOfActionText = true;
        return ctl;

        // Checks steps strictly in order and stops at the first unmet one, so later state is never
        // consulted while an earlier step is open. For example, with the demo script created and
        // its ad-hoc job run but no job template, the result is Create_a_Job_Template even if demo
        // servers already exist.
        OnboardingInfoBox getBox()
        {
            var psScript = this.DemoPsScript;
            if (!psScript.Exists)
                return OnboardingInfoBox.Create_Demo_PowerShell_Script();

            if (!this.hasRunPsDemoJob.Value)
                return OnboardingInfoBox.Run_Demo_PowerShell_With_Job();

            psScript = this.DemoJobTemplate;
            if (!psScript.Exists)
                return OnboardingInfoBox.Create_a_Job_Template();

            if (!this.hasRunJobTemplateJob.Value)
                return OnboardingInfoBox.Run_Job_Using_Job_Template();

            psScript = this.DemoOtterScript;

            if (!psScript.Exists)
                return OnboardingInfoBox.Create_an_OtterScript_Orchestration();

            if (!this.hasRunOtterScriptDemoJob.Value)
                return OnboardingInfoBox.Run_OtterScript_Orchestration_With_Job();

            if (!this.DemoInfrastructureExists)
                return OnboardingInfoBox.Add_Demo_Servers();

            if (this.DemoRole_SecurePorts == null)
                return OnboardingInfoBox.Create_DemoSecurePorts_Role();

            // Assignment is judged by count alone: with six demo servers the role must report six
            // assigned servers; five sends the user to Assign_DemoSecurePorts_to_Demo_Servers.
            if (this.DemoRole_SecurePorts.Servers_Count == this.demoServers.Value.Count)
            {
                // State "U" is checked before "D"; any other state falls through to the ProfitCalc
                // steps.
                if (this.DemoRole_SecurePorts.ConfigurationState_Code == "U")
                    return OnboardingInfoBox.Scan_for_Configuration_on_Demo_Servers();

                if (this.DemoRole_SecurePorts.ConfigurationState_Code == "D")
                    return OnboardingInfoBox.Fix_Configuration_on_Drifted_Demo_Servers();


                if (this.DemoRole_ProfitCalcApp == null)
                    return OnboardingInfoBox.Create_DemoProfitCalcApp_Role();

                // For the ProfitCalc role the order is state "U" first, then the demo servers'
                // remediation setting, then state "D"; only when none of these applies does the
                // final dashboard box appear.
                if (this.DemoRole_ProfitCalcApp.Servers_Count == this.demoServers.Value.Count)
                {
                    if (this.DemoRole_ProfitCalcApp.ConfigurationState_Code == "U")
                        return OnboardingInfoBox.Scan_for_Configuration_on_Demo_Servers();

                    if (!this.DemoServersCanRemediate)
                        return OnboardingInfoBox.Set_Demo_Servers_to_Remediate_Configuration_Drift_OnDemand();

                    if (this.DemoRole_ProfitCalcApp.ConfigurationState_Code == "D")
                        return OnboardingInfoBox.Remediate_Drift_On_Demo_Servers();

                    return OnboardingInfoBox.View_Dashboard_To_Complete_Demo();
                }
                else
                {
                    return OnboardingInfoBox.Assign_DemoProfitCalcApp_to_Demo_Servers();

                }
            }
            else
            {
                return OnboardingInfoBox.Assign_DemoSecurePorts_to_Demo_Servers();
            }
        }
    }

    /// <summary>
    /// Sends a HEAD request and writes nothing on a success status. Otherwise it writes an error
    /// box quoting the numeric status and reason phrase, for example "407 Proxy Authentication
    /// Required", with a button that opens proxy settings and refreshes on close. Exceptions from
    /// SendAsync are not caught here. The HomePage overload renders it through an
    /// AjaxDelegateRenderer in its invalid-license branch.
    /// </summary>
    [AjaxMethod]
    [Privobex.Licensing.LicenseNotRequired]
    private static async Task CheckForInternet(AhHttpContext context)
    {
        var client = SDK.CreateHttpClient();
        using var request = new HttpRequestMessage(HttpMethod.Head, "https://connectivity-check.example/health");
        using var response = await client.SendAsync(request);
        if (response.IsSuccessStatusCode)
            return;

        var text = $"{(int)response.StatusCode} {response.ReasonPhrase}";

        var ctl = new InfoBox(InfoBoxType.Error,
            [
                new H2("Error accessing Privobex.com"),
                new P("Although outside internet access isn't required to use Otter, we recommend enabling it while you're just getting started."),
                new P("The specific error message was: " + text + ". This is typically caused by default proxy settings."),
                new ActionButtonContainer(new OpenModalButtonLink(Otter.WebApplication.Pages.Administration.ProxyConfigurationPage.BuildUrl(), "Edit Proxy Settings") { RefreshOnClose = true })
            ]
        );
        // The box is rendered straight into the response output, since an Ajax method returns no
        // control.
        ctl.WriteHtml(new(context.Response.Output));
    }


    /// <summary>
    /// Lists twelve steps in two columns of six; each item gets the "complete" class from the same
    /// checks GetNextStep uses, except the fix and remediate items, which require role state "C".
    /// Returns an empty control when onboarding is disabled.
    /// </summary>
    public SimplePageControl CreateOnboardingProgressControl()
    {
        if (OtterConfig.Onboarding.OnboardingDisabled)
            return new SimplePageControl();

        var step1 = new[] { new Li("Create Demo PowerShell Script") { Class = this.DemoPsScript.Exists ? "complete" : "" }, new Li("Run Demo PowerShell Script with ad-hoc job") { Class = this.hasRunPsDemoJob.Value ? "complete" : "" }, new Li("Create a Job Template") { Class = this.DemoJobTemplate.Exists ? "complete" : "" }, new Li("Run Job with Job Template") { Class = this.hasRunJobTemplateJob.Value ? "complete" : "" }, new Li("Create an OtterScript Orchestration") { Class = this.DemoOtterScript.Exists ? "complete" : "" }, new Li("Run OtterScript Orchestration With Job") { Class = this.hasRunOtterScriptDemoJob.Value ? "complete" : "" } };
        var ul1 = new Ul(step1) { Class = "onboarding" };
        var step2 = new[] { new Li("Add Demo Servers") { Class = this.DemoInfrastructureExists ? "complete" : "" }, new Li("Create \"demo-secure-ports\" Role") { Class = this.DemoRole_SecurePorts != null ? "complete" : "" }, new Li("Fix Configuration on Drifted Demo Servers") { Class = this.DemoRole_SecurePorts?.ConfigurationState_Code == "C" ? "complete" : "" }, new Li("Create \"demo-profitcalc-app\" Role") { Class = this.DemoRole_ProfitCalcApp != null ? "complete" : "" }, new Li("Set Servers to Remediate Drift On-demand") { Class = this.DemoServersCanRemediate ? "complete" : "" }, new Li("Remediate Drift On Demo Servers") { Class = this.DemoRole_ProfitCalcApp?.ConfigurationState_Code == "C" ? "complete" : "" } };
        var ul2 = new Ul(step2) { Class = "onboarding" };
        return new TwoColumnContainer(new TitledContainer("Onboarding Progress", new TwoColumnContainer(ul1, ul2)), new Div(new Img("/resources/images/otters/main.svg")))
        {
            Class = "two-column-container onboarding",
        };
    }

    /// <summary>
    /// Dashboard overload with three exclusive cases: no license key shows a request-or-enter box
    /// and stops; an invalid license shows an activation box plus the internet check and stops; a
    /// valid license shows the welcome box and then either the next step with progress, or the
    /// completion box.
    /// </summary>
    private IEnumerable<SimplePageControl> CreateOnboardingControls(HomePage _)
    {
        // 1) display license info
        if (string.IsNullOrWhiteSpace(LicensingInformation.Current.RawLicenseKey))
        {
            yield return new InfoBox(InfoBoxType.Warning, [
                new H2("Otter has been installed successfully, but requires a license key"),
                new P(["A license key is required to use Otter. You can automatically request a Otter Free or free 30-day trial of Otter Enterprise key by clicking ", new I("Request A License Key"), ". If you already have a license key or would like to purchase a new license key, please visit ", HelpatPrivobex("Help at Privobex.com"), " and then enter it by clicking ", new I("Enter a License Key"), ". See our ", LicenseSelfServiceKb1810("KB#1810 MyPrivobex: Self-Service Licensing and Renewal Guide"), " for more information."]),
                new ActionButtonContainer(
                    new OpenModalButtonLink(ChangeLicenseKeyPage.BuildUrl(), "Enter a License Key") { RefreshOnClose = true },
                    new OpenModalButtonLink(RequestLicenseKeyPage.BuildUrl(), "Request a License Key") { RefreshOnClose = true }
                )
            ]);
            yield break;
        }

        if (!LicensingInformation.Current.IsValid)
        {
            yield return new InfoBox(InfoBoxType.Warning, [
                new H2("Otter has been installed successfully, but..."),
                new P([
                    "Your license key wasn't be automatically activated. This can happen if Otter can't talk to privobex.com (see the box below), or sometimes the activation process timed out, and this page was displayed instead. You can ",
                    new A("try refreshing"){ Href = HomePage.BuildUrl() },
                    " this page, or manually activating the license. You can also activate the license by clicking the ",
                    new A("Settings"){ Href = AdministrationOverviewPage.BuildUrl() },
                    " gear and going to ",
                    new A("License Key and Activation"){ Href = LicensingOverviewPage.BuildUrl() },
                    ". You can also ",
                    PrivobexDocsLink.LicenseActivation("License Activation"),
                    " in our documentation."
                ]),
                new ActionButtonContainer(new OpenModalButtonLink(AutoActivatePage.BuildUrl(), "Activate License...") { RefreshOnClose = true })
            ]);
            yield return new SimplePageControl(new AjaxDelegateRenderer(CheckForInternet) { LoadingContent = new InfoBlock("Checking for internet access...") { BlockType = InfoBlockType.Information, Solid = false } });

            yield break;
        }

        yield return new InfoBox(InfoBoxType.Success,
        [
                new H2("Welcome to Otter!"),
                new P("To help you get started with learning Otter, we've created an interactive demo/tutorial that showcases the basic features and usecases of Otter. These guided steps will automatically be hidden once you've completed the last step, or you can go to Admin > Onboarding Dashboard to disable the demo experience completely.")
        ]);

        // The demo counts as finished only when the ProfitCalc role reports state "C"; a missing
        // role also takes the first branch.
        if (this.DemoRole_ProfitCalcApp?.ConfigurationState_Code != "C")
        {
            yield return this.GetNextStep();
            yield return this.CreateOnboardingProgressControl();
        }
        else
        {
            // Persisted as a side effect of enumeration, so every render that reaches this branch
            // writes the flag again.
            OtterConfig.Onboarding.BuiltInDemoComplete = true;
            yield return new OnboardingInfoBox(
                false,
                "Congratulations! The Built-in Demo is Complete",
                "From here, the Onboarding Help will be hidden, and you can delete any of the servers, scripts, and job templates before adding your own. If you'd like, you can navigate to Admin > Onboarding Dashboard to recreate these demo assets at any time.",
                null,
                null,
                "congrats.svg"
            );
        }
    }

    /// <summary>
    /// Shows a completed box for each finished script step and the open box for the first
    /// unfinished one, then stops. The template-job step is handed to GetNextStep, whose guidance
    /// points to the jobs page where that step is done.
    /// </summary>
    private IEnumerable<SimplePageControl> CreateOnboardingControls(Pages.Scripts.ListScriptsPage _)
    {
        if (!this.DemoPsScript.Exists)
        {
            yield return OnboardingInfoBox.Create_Demo_PowerShell_Script();
            yield break;
        }
        yield return OnboardingInfoBox.Create_Demo_PowerShell_Script(true);

        if (!this.hasRunPsDemoJob.Value)
        {
            yield return OnboardingInfoBox.Run_Demo_PowerShell_With_Job();
            yield break;
        }
        yield return OnboardingInfoBox.Run_Demo_PowerShell_With_Job(true);

        if (!this.DemoJobTemplate.Exists)
        {
            yield return OnboardingInfoBox.Create_a_Job_Template();
            yield break;
        }
        yield return OnboardingInfoBox.Create_a_Job_Template(true);

        if (!this.hasRunJobTemplateJob.Value)
        {
            yield return this.GetNextStep();
            yield break;
        }

        if (!this.DemoOtterScript.Exists)
        {
            yield return OnboardingInfoBox.Create_an_OtterScript_Orchestration();
            yield break;
        }
        yield return OnboardingInfoBox.Create_an_OtterScript_Orchestration(true);

        if (!this.hasRunOtterScriptDemoJob.Value)
        {
            yield return OnboardingInfoBox.Run_OtterScript_Orchestration_With_Job();
            yield break;
        }
        yield return OnboardingInfoBox.Run_OtterScript_Orchestration_With_Job(true);



        yield return this.GetNextStep();
    }

    /// <summary>
    /// When the demo template exists, shows its run step as open or done; GetNextStep follows only
    /// after it is done or when no template exists.
    /// </summary>
    private IEnumerable<SimplePageControl> CreateOnboardingControls(Pages.Jobs.ListJobsPage _)
    {
        if (this.DemoJobTemplate.Exists)
        {
            if (!this.hasRunJobTemplateJob.Value)
            {
                yield return OnboardingInfoBox.Run_Job_Using_Job_Template();
                yield break;
            }
            else
            {
                yield return OnboardingInfoBox.Run_Job_Using_Job_Template(true);
            }
        }

        yield return this.GetNextStep();
    }
    /// <summary>
    /// The completed-jobs page adds nothing beyond the generic next step.
    /// </summary>
    private IEnumerable<SimplePageControl> CreateOnboardingControls(ListCompletedJobsPage _)
    {
        yield return this.GetNextStep();
    }

    /// <summary>
    /// Shows a hint only when building a template from the demo script, no demo template exists yet
    /// and a localhost server exists. If localhost exists and there is exactly one server, that
    /// server is localhost, so the default options suffice; with more servers the user is told to
    /// enter localhost.
    /// </summary>
    private IEnumerable<SimplePageControl> CreateOnboardingControls(Pages.Jobs.JobTemplates.CreateJobTemplatePage p)
    {

        if (p.ScriptId == null)
            yield break;

        if (p.ScriptId == this.DemoPsScript.RaftItemId)
        {
            if (this.DemoJobTemplate.Exists)
                yield break;

            if (this.localHostServer.Value == null)
                yield break;

            if (this.allServers.Value.Count == 1)
            {
                yield return new OnboardingModalInfoBox(@"Click ""Create Job Template"" with the default options");
            }
            else
            {
                yield return new OnboardingModalInfoBox(@"Enter ""localhost"" as the server, then click ""Create Job Template""");
            }
        }
    }
    private IEnumerable<SimplePageControl> CreateOnboardingControls(JobTemplateOverviewPage _)
    {
        // Reads the page from the field and casts it, since the parameter is discarded; the
        // null-conditional chain gives null, and so no boxes, when the template has no job
        // configuration or script.
        var p = (JobTemplateOverviewPage)this.page;
        if (p.RaftTemplateInfo.JobTemplate?.JobConfiguration?.ScriptId?.ItemName == "PowerShellDemo.ps1")
        {
            yield return InfoBox.Success(new H2("PowerShell Demo Job Template Created"), new P("Otter parses your PowerShell script's Comment-based Help to identify parameters and their type. The Demo script has two simple parameters, which you can see below. You can also add other variables, which will then be passed into the script."));
            yield return GetNextStep();
        }
    }

    /// <summary>
    /// Hints for the ad-hoc job form, shown only until the matching demo job has been seen: the
    /// localhost hint for the demo script, as on CreateJobTemplatePage, and a targeting hint for
    /// the demo OtterScript.
    /// </summary>
    private IEnumerable<SimplePageControl> CreateOnboardingControls(CreateAdHocJobPage p)
    {
        if (p.ScriptId == null)
            yield break;

        if (p.ScriptId == this.DemoPsScript.RaftItemId && !this.hasRunPsDemoJob.Value)
        {
            // Leaving here when no localhost exists ends the whole sequence, including the
            // OtterScript check below.
            if (this.localHostServer.Value == null)
                yield break;

            if (this.allServers.Value.Count == 1)
            {
                yield return new OnboardingModalInfoBox(@"Click ""Create Job"" with the default options");
            }
            else
            {
                yield return new OnboardingModalInfoBox(@"Enter ""localhost"" as the server, then click Create");
            }
        }

        if (p.ScriptId == this.DemoOtterScript.RaftItemId && !this.hasRunOtterScriptDemoJob.Value)
            yield return new OnboardingModalInfoBox(@"Change ""Server targeting"" to ""Custom server targeting"", then click Create");
    }
    /// <summary>
    /// Hints only on the form for the demo template and only until a job from it has been seen;
    /// DemoJobTemplate.RaftItemId is the key compared.
    /// </summary>
    private IEnumerable<SimplePageControl> CreateOnboardingControls(CreateJobFromTemplatePage p)
    {

        if (p.JobTemplateId != this.DemoJobTemplate.RaftItemId)
            yield break;

        if (!this.hasRunJobTemplateJob.Value)
            yield return new OnboardingModalInfoBox("Enter $YourName, check $EnableCuteMode, then click Create Job");
    }

    /// <summary>
    /// Job type picker: points to the demo template while it exists and has not yet been run.
    /// </summary>
    private IEnumerable<SimplePageControl> CreateOnboardingControls(SelectJobTypePage _)
    {

        if (this.DemoJobTemplate.Exists && !this.hasRunJobTemplateJob.Value)
        {
            yield return new OnboardingModalInfoBox(@"Select ""Run PowerShellDemo.ps1"" from the list below");
            yield break;
        }
    }

    /// <summary>
    /// Script job type picker: for the demo script, first steers to an ad-hoc run, then, once that
    /// run is seen, to creating a job template; for the demo OtterScript, steers to an ad-hoc run
    /// until one is seen.
    /// </summary>
    private IEnumerable<SimplePageControl> CreateOnboardingControls(SelectScriptJobTypePage p)
    {

        if (p.ScriptId == null)
            yield break;

        if (p.ScriptId == this.DemoPsScript.RaftItemId)
        {
            if (!this.hasRunPsDemoJob.Value)
            {
                yield return new OnboardingModalInfoBox(@"Select ""Run as Ad-hoc Job"" from the list below");
                yield break;
            }

            if (!this.DemoJobTemplate.Exists)
            {
                yield return new OnboardingModalInfoBox(@"Select ""Create a Job Template"" from the list below");
                yield break;
            }
        }

        if (p.ScriptId == this.DemoOtterScript.RaftItemId && !this.hasRunOtterScriptDemoJob.Value)
        {
            yield return new OnboardingModalInfoBox(@"Select ""Run as Ad-hoc Job"" from the list below");
            yield break;
        }
    }
    /// <summary>
    /// Add-script modal: offers a one-click create for the demo PowerShell script first, then for
    /// the demo OtterScript, hiding the normal item pick list while the offer stands. Once both
    /// exist it yields nothing and the pick list stays visible.
    /// </summary>
    private IEnumerable<SimplePageControl> CreateOnboardingControls(AddScriptPage _)
    {
        {
            OnboardingInfoBox? psBox;
            if (!this.DemoPsScript.Exists)
            {
                psBox = new OnboardingInfoBox(
                    false,
                    "Create Demo PowerShell Script",
                    "This page normally displays types of scripts you can create in Otter. To help you get started, there is a built-in, basic PowerShell script that you can use to learn Otter's features. You can easily delete it later.",
                    null,
                    null,
                    null
                );
                // "Show all Options" reveals the hidden pick list in the browser; the postback
                // button creates the script and closes the modal, passing true.
                psBox.Controls.Add(new ActionButtonContainer([
                    new ButtonLink("#", "Show all Options") { Attributes = { { "onclick", "$('.item-pick-list').show();" } } },
                    new PostBackButtonLink("Create Demo PowerShell Script", () =>
                        {
                            CreateDemoPsScript();
                            this.page.CloseModalWindow(true);
                        })
                ]));

                // The hide script is yielded ahead of the box so the pick list is hidden as soon
                // as the page loads.
                yield return new SimplePageControl(HideItemPickListScript());
                yield return psBox;
                yield break;
            }

            OnboardingInfoBox? otterBox;
            if (!this.DemoOtterScript.Exists)
            {
                otterBox = new OnboardingInfoBox(
                    false,
                    "Create Demo OtterScript Orchestration",
                    "To help you learn Otter's orchestration feature, there's also a built-in, basic OtterScript that will show you how to call the Demo PowerShell Script. You can easily delete it later.",
                    null,
                    null,
                    null
                );
                otterBox.Controls.Add(new ActionButtonContainer([
                    new ButtonLink("#", "Show all Options") { Attributes = { { "onclick", "$('.item-pick-list').show();" } } },
                    new PostBackButtonLink("Create Demo OtterScript", () =>
                        {
                            CreateDemoOtterScript();
                            page.CloseModalWindow(true);
                        })
                ]));

                yield return new SimplePageControl(HideItemPickListScript());
                yield return otterBox;
                yield break;
            }

            yield break;
        }
    }


    /// <summary>
    /// Servers list: offers a button that creates all demo infrastructure and reloads the same URL,
    /// so the guidance is rebuilt from fresh queries instead of this instance's cached values. Once
    /// the infrastructure exists, shows that step as done plus the next step.
    /// </summary>
    private IEnumerable<SimplePageControl> CreateOnboardingControls(Pages.Servers.ListServersPage _)
    {
        if (!this.DemoInfrastructureExists)
        {
            var ctlCreateDemos = OnboardingInfoBox.Add_Demo_Servers();
            ctlCreateDemos.Controls.Add(new ActionButtonContainer(new PostBackButtonLink("Create Demo Infrastructure", () =>
            {
                CreateDemoServers();
                this.page.Context.Response.Redirect(this.page.Context.Request.RawUrl);
            })));
            yield return ctlCreateDemos;
        }
        else
        {
            yield return OnboardingInfoBox.Add_Demo_Servers(true);
            yield return this.GetNextStep();
        }
    }
    /// <summary>
    /// Roles list: before demo servers exist it defers to GetNextStep; then it offers creating
    /// demo-secure-ports, waits for that role to reach state "C", then offers demo-profitcalc-app,
    /// each create button reloading the page afterwards.
    /// </summary>
    private IEnumerable<SimplePageControl> CreateOnboardingControls(Pages.ServerRoles.ListServerRolesPage _)
    {
        if (!this.DemoInfrastructureExists)
        {
            yield return this.GetNextStep();
            yield break;
        }

        if (this.DemoRole_SecurePorts == null)
        {
            var ctlCreateDemos = OnboardingInfoBox.Create_DemoSecurePorts_Role();
            ctlCreateDemos.Controls.Add(new ActionButtonContainer(new PostBackButtonLink("Create Demo Role", async () =>
            {
                await CreateDemoRolesAsync(securePorts: true);
                this.page.Context.Response.Redirect(this.page.Context.Request.RawUrl);
            })));
            yield return ctlCreateDemos;
            yield break;
        }
        yield return OnboardingInfoBox.Create_DemoSecurePorts_Role(true);

        // Any state other than "C", including "U" and "D", sends the user through GetNextStep for
        // assignment, scanning or fixing first.
        if (this.DemoRole_SecurePorts.ConfigurationState_Code != "C")
        {
            yield return this.GetNextStep();
            yield break;
        }

        if (this.DemoRole_ProfitCalcApp == null)
        {
            var ctlCreateDemos = OnboardingInfoBox.Create_DemoProfitCalcApp_Role();
            ctlCreateDemos.Controls.Add(new ActionButtonContainer(new PostBackButtonLink("Create Demo Role", async () =>
            {
                await CreateDemoRolesAsync(profitCalcApp: true);
                this.page.Context.Response.Redirect(this.page.Context.Request.RawUrl);
            })));
            yield return ctlCreateDemos;
            yield break;
        }

        yield return OnboardingInfoBox.Create_DemoProfitCalcApp_Role(true);

        yield return this.GetNextStep();
    }
    /// <summary>
    /// Role details page: acts only when the shown role is one of the two demo roles, matched by
    /// id. Assignment is again judged by comparing counts with the demo server list.
    /// </summary>
    private IEnumerable<SimplePageControl> CreateOnboardingControls(ServerRoleDetailsPage p)
    {
        if (this.DemoRole_SecurePorts?.ServerRole_Id == p.ServerRole.ServerRole_Id)
        {
            if (this.DemoRole_SecurePorts.Servers_Count != this.demoServers.Value.Count)
            {
                yield return OnboardingInfoBox.Assign_DemoSecurePorts_to_Demo_Servers();
                yield break;
            }

            yield return OnboardingInfoBox.Assign_DemoSecurePorts_to_Demo_Servers(true);
            yield return GetNextStep();
        }
        else if (this.DemoRole_ProfitCalcApp?.ServerRole_Id == p.ServerRole.ServerRole_Id)
        {

            if (this.DemoRole_ProfitCalcApp.Servers_Count != this.demoServers.Value.Count)
            {
                yield return OnboardingInfoBox.Assign_DemoProfitCalcApp_to_Demo_Servers();
                yield break;
            }
            yield return OnboardingInfoBox.Assign_DemoProfitCalcApp_to_Demo_Servers(true);


            // The remediation setting is checked before drift state, in the same order as
            // GetNextStep.
            if (!this.DemoServersCanRemediate)
            {
                yield return GetNextStep();
                yield break;
            }

            if (this.DemoRole_ProfitCalcApp.ConfigurationState_Code != "C")
            {
                yield return OnboardingInfoBox.Remediate_Drift_On_Demo_Servers();
                yield break;
            }
            yield return GetNextStep();


        }
    }

    /// <summary>
    /// Server details page for a demo server, in two stages: the first covers the demo-secure-ports
    /// assignment on this server and the manual fix through the mock terminal; the second covers
    /// demo-profitcalc-app, the remediation setting and the remediation result. The second stage is
    /// reached only when the first neither stops nor finds the secure-ports role still in state
    /// "D".
    /// </summary>
    private IEnumerable<SimplePageControl> CreateOnboardingControls(ServerDetailsPage p)
    {
        {
            // Non-demo servers, matched case-insensitively by name, get no guidance here.
            var demoSv = this.demoServers.Value.FirstOrDefault(s => s.Server_Name.Equals(p.ServerName, StringComparison.OrdinalIgnoreCase));
            if (demoSv == null)
                yield break;

            // Servers at usage "N" get nothing, so the "N" test in the second stage never sees
            // such a server.
            if (demoSv.RoutineConfigurationUsage_Code == "N")
                yield break;

            // this step is displayed for all server
            var demoSvrRoleReation = this.demoServerRoleServers.Value.Where(s => s.Server_Id == demoSv.Server_Id)
                .FirstOrDefault(s => s.ServerRole_Id == this.DemoRole_SecurePorts?.ServerRole_Id);
            // A null result also covers a missing secure-ports role: its id then reads as null and
            // no row matches, so the user is sent to the next step.
            if (demoSvrRoleReation == null)
            {
                yield return this.GetNextStep();
                yield break;
            }

            if (demoSvrRoleReation.ConfigurationState_Code == "U")
            {
                yield return OnboardingInfoBox.Scan_for_Configuration_on_Demo_Servers();
                yield break;
            }

            if (demoSvrRoleReation.ConfigurationState_Code == "D")
            {
                var ctlInfoBox = new OnboardingInfoBox(
            false,
            "Fix Configuration on this server",
            "This servers is \"drifted\", which means the current (actual) configuration doesn't match the desired configuration defined in the \"demo-secure-ports\" role. Normally this would require using Remote Desktop or SSH to log-in and fix the configuration, but since this a demo, we've created a demo (mock) terminal that you can use.  Once you've fixed the configuration, have Otter check it again.");

                // Opens the mock terminal for this server in a popup window named after the
                // server.
                var ctlLogin = new PopupButtonLink
                {
                    Href = AhTermPage.BuildUrl(demoSv.Server_Name),
                    Target = demoSv.Server_Name,
                    Controls = { new Img("/Resources/Images/Icons/servericon.svg") }
                };
                ctlLogin.Controls.Add(" Remote Log-in");
                ctlInfoBox.Controls.Add(ctlLogin);

                yield return ctlInfoBox;
                yield break;
            }

            // This server's row is neither "U" nor "D" here, so it is shown as fixed.
            yield return new OnboardingInfoBox(true, "Manually fixed configuration on this server", "");

            // The role is non-null here, since a row matching its id was found above.
            if (this.DemoRole_SecurePorts!.ConfigurationState_Code == "D")
            {
                yield return this.GetNextStep();
                yield break;
            }
        }

        {
            // A role-wide "U" state is checked before anything specific to this server.
            if (this.DemoRole_ProfitCalcApp?.ConfigurationState_Code == "U")
            {
                yield return OnboardingInfoBox.Scan_for_Configuration_on_Demo_Servers();
                yield break;
            }

            // Same lookup as the first stage, which already returned when it was null, so the
            // non-null assertions below hold.
            var demoSv = this.demoServers.Value.FirstOrDefault(s => s.Server_Name.Equals(p.ServerName, StringComparison.OrdinalIgnoreCase));
            var demoProCalSvr = this.demoServerRoleServers.Value.Where(s => s.Server_Id == demoSv!.Server_Id)
                .FirstOrDefault(s => s.ServerRole_Id == this.DemoRole_ProfitCalcApp?.ServerRole_Id);
            if (demoProCalSvr == null)
            {
                yield return this.GetNextStep();
                yield break;
            }

            // Only this server's own setting is checked here; the box that follows checks all demo
            // servers through DemoServersCanRemediate.
            if (demoSv!.RoutineConfigurationUsage_Code == "V" || demoSv.RoutineConfigurationUsage_Code == "N")
            {
                yield return OnboardingInfoBox.Set_Demo_Servers_to_Remediate_Configuration_Drift_OnDemand();
                yield break;
            }
            yield return new OnboardingInfoBox(true, "Set configuration drift to \"Remediate On-Demand\"", "");

            if (!this.DemoServersCanRemediate)
            {
                var ctlChange1 = new OnboardingInfoBox(false, "Set Other Demo Servers to Remediate Configuration Drift On-demand", "To save you a bunch of clicks in the demo, we added a button to change this setting on all demo servers.", null, null, "ninja.svg");
                // Sets usage "M" on every cached demo server, one update call per server and
                // outside any transaction, then reloads the page so DemoServersCanRemediate is
                // recomputed.
                ctlChange1.Controls.Add(new ActionButtonContainer(new PostBackButtonLink("Change All Demo Servers to Remediate On-demand", () =>
                {
                    foreach (var demoSvr in this.demoServers.Value)
                    {
                        DB.Servers_CreateOrUpdateServer(demoSvr.Server_Name, RoutineConfigurationUsage_Code: "M", Server_Id: demoSvr.Server_Id);
                    }
                    this.page.Context.Response.Redirect(this.page.Context.Request.RawUrl);
                })));
                yield return ctlChange1;
                yield break;
            }

            // Any ProfitCalc state other than "C" on this server defers to GetNextStep.
            if (demoProCalSvr.ConfigurationState_Code != "C")
            {
                yield return this.GetNextStep();
                yield break;
            }
            yield return new OnboardingInfoBox(true, "Remediated drift on this server", "");
            yield return this.GetNextStep();
        }
    }

    /// <summary>
    /// jQuery ready handler that hides the item pick list on the add-script page; the "Show all
    /// Options" button shows it again.
    /// </summary>
    internal static JavascriptBlock HideItemPickListScript()
    {
        return new JavascriptBlock(@"$(function(){$('.item-pick-list').hide();});");
    }


    /// <summary>
    /// Info box with a ballot-box heading, a body and two alternative hint paragraphs: an action
    /// text for the page where the step is done and a guidance text for elsewhere. The action
    /// paragraph is visible by default and guidance hidden; a completed box becomes a success box
    /// with the body, both hints and any image hidden.
    /// </summary>
    private sealed class OnboardingInfoBox : InfoBox
    {
        private readonly SimplePageControl ctlAction, ctlGuidance;

        public bool ShowGuidanceInsteadOfActionText
        {
            get
            {
                return this.ctlAction.Visible;
            }
            // Setting true hides the action container and shows the guidance container. The inner
            // paragraphs keep the visibility fixed by the constructor, so a completed box or a
            // missing text still shows nothing.
            set
            {
                this.ctlAction.Visible = !value;
                this.ctlGuidance.Visible = value;
            }
        }



        /// <summary>
        /// For example, complete false with an image name gives an information box with an empty
        /// ballot box, the body, the action hint, and an image from the otters folder, with "
        /// with-otters" added to the class.
        /// </summary>
        public OnboardingInfoBox(bool complete, string headingText, string bodyText, string? actionText = null, string? guidanceText = null, string? imageName = null)
        {
            this.ctlAction = new();
            this.ctlAction.Controls.Add(
                new P(new Span(actionText) { Class = "todo action" })
                {
                    Visible = !complete && !string.IsNullOrEmpty(actionText)
                });

            this.ctlGuidance = new() { Visible = false };
            this.ctlGuidance.Controls.Add(
                new P(new Span(guidanceText) { Class = "todo nextstep" })
                {
                    Visible = !complete && !string.IsNullOrEmpty(guidanceText)
                });

            this.BoxType = complete ? InfoBoxType.Success : InfoBoxType.Information;
            // U+FE0E after each ballot character asks for text presentation rather than an emoji
            // glyph.
            this.Controls.Add(
                new H2(
                    new Span(complete ? "☑\uFE0E " : "☐\uFE0E ") { Style = "font-family: \"Segoe UI Symbol\";" },
                    headingText),
                new P(bodyText) { Visible = !complete },
                this.ctlAction,
                this.ctlGuidance
            );

            this.Class += " onboarding";

            if (!complete && !string.IsNullOrEmpty(imageName))
            {
                this.Controls.Add(new Img("/resources/images/otters/" + imageName));
                this.Class += " with-otters";
            }
        }

        /// <summary>
        /// The factories below pair each step's heading and body with its two hint texts and image;
        /// passing true renders the same step as done.
        /// </summary>
        public static OnboardingInfoBox Create_Demo_PowerShell_Script(
            bool completed = false
        )
        {
            return new OnboardingInfoBox(
                completed,
                "Create Demo PowerShell script",
                "Otter is designed to run scripts, so let's get started by adding a script. We've already got a demo script prepared, so don't worry about searching for one you'd like Otter to run.",
                "click the \"Add Script\" button",
                "navigate to \"Scripts\" to create a script",
                "powershell.svg"
            );
        }

        public static OnboardingInfoBox Run_Demo_PowerShell_With_Job(
            bool completed = false
        )
        {
            return new OnboardingInfoBox(
                completed,
                "Run Demo PowerShell With Ad-hoc Job",
                "Otter can run your scripts on an as-needed basis with ad-hoc jobs, where you can select which server(s) to run the script against, when to run the script, and some other options.",
                """click the "green play" button next to the demo script""",
                "navigate to \"Scripts\" to run a script with an ad-hoc job",
                "run-powershell.svg"
            );
        }

        public static OnboardingInfoBox Create_a_Job_Template(
            bool completed = false
        )
        {
            return new OnboardingInfoBox(
                completed,
                "Create a Job Template",
                "Job templates are used to create jobs and will restrict which servers scripts are run on, as well as provide variable prompts before running the script.",
                """click the "green play" button next to the demo script""",
                "navigate to \"Scripts\" to create a job template based on a script",
                "template.svg"
            );
        }

        public static OnboardingInfoBox Run_Job_Using_Job_Template(
            bool completed = false
        )
        {
            return new OnboardingInfoBox(
                completed,
                "Run Job With Job Template",
                "Job templates are used to create jobs and will restrict which servers scripts are run on, as well as provide variable prompts before running the script.",
                "click the \"Create Job\" button",
                "navigate to \"Jobs\" to create a job from a job template",
                "run-template.svg"
            );
        }


        public static OnboardingInfoBox Create_an_OtterScript_Orchestration(
            bool completed = false
        )
        {
            return new OnboardingInfoBox(
                completed,
                "Create an OtterScript Orchestration",
                "You can also create scripts in OtterScript, a language purposely designed for complex, multi-server orchestrations and configuration. We've created a basic, demo OtterScript Orchestration that will run the demo PowerShell script.",
                "click the \"Add Script\" button",
                "navigate to \"Scripts\" to run a script as a job",
                "orchestrate.svg"
            );
        }

        public static OnboardingInfoBox Run_OtterScript_Orchestration_With_Job(
            bool completed = false
        )
        {
            return new OnboardingInfoBox(
                completed,
                "Run OtterScript Orchestration With Ad-hoc Job",
                """OtterScript Orchestrations can also be run with ad-hoc jobs. Unlike PowerShell or Shell scripts, you can target different parts of your script to target different servers, and easily run other scripts. """,
                """click the "green play" button next to the demo OtterScript""",
                "navigate to \"Scripts\" to create a job template based on a script",
                "run-orchestration.svg"
            );
        }
        /// <summary>
        /// Action text is null here and for the two role-creation boxes, so on their own pages no
        /// action hint appears; the servers and roles list overloads add a postback button instead.
        /// </summary>
        public static OnboardingInfoBox Add_Demo_Servers(
            bool completed = false
        )
        {
            return new OnboardingInfoBox(
                completed,
                "Add Demo Servers",
                "It's a lot easier to learn Otter when there are demo (fake) servers you can target with jobs and configuration drift. This way, you don't have to connect Otter to a real server just yet. You can easily delete these demo servers later.",
                null,
                "navigate to \"Servers\" to add demo servers",
                "add-server.svg"
            );
        }

        public static OnboardingInfoBox Create_DemoSecurePorts_Role(
            bool completed = false
        )
        {
            return new OnboardingInfoBox(
                completed,
                "Create \"demo-secure-ports\" Server Role",
                "Server roles are used to define a desired state of configuration that can be compared against a server's actual (current) configuration. The demo-secure-ports server role is meant to be applied to the demo servers you created, and contains a simple OtterScript Configuration that ensures that insecure ports like HTTP are blocked, and secure ports are open. You can easily this server role later.",
                null,
                "navigate to \"Roles\" to create the demo role",
                "server-role.svg"
            );
        }

        public static OnboardingInfoBox Assign_DemoSecurePorts_to_Demo_Servers(
            bool completed = false
        )
        {
            return new OnboardingInfoBox(
                completed,
                "Assign \"demo-secure-ports\" to Demo Servers",
                "When you assign a server role to server, Otter will use that server role's OtterScript Configuration to collect and compare the server's current (actual) configuration against the desired configuration, and report any differences as \"drift\".",
                """click the "assign role" role and select all demo servers""",
                """navigate to the "demo-secure-ports" role, then assign servers""",
                "assign-server-role.svg"
            );
        }

        /// <summary>
        /// Shared by both demo roles whenever their state is "U".
        /// </summary>
        public static OnboardingInfoBox Scan_for_Configuration_on_Demo_Servers(
            bool completed = false
        )
        {
            return new OnboardingInfoBox(
                completed,
                "Scan for Configuration on Demo Servers",
                "Otter routinely scans servers to compare their current configuration against their assigned roles' desired configuration. You can also scan them manually, on-demand.",
                "click the \"Check Configuration\" button",
                "navigate to the role with \"Unknown\" configuration, then click check configuration",
                "drift.svg"
            );
        }

        public static OnboardingInfoBox Fix_Configuration_on_Drifted_Demo_Servers(
            bool completed = false
        )
        {
            return new OnboardingInfoBox(
                completed,
                "Fix Configuration on Drifted Demo Servers",
                "Some of the demo servers are \"drifted\", which means their current (actual) configuration doesn't match the desired configuration defined in the \"demo-secure-ports\" role. Normally this would require using Remote Desktop or SSH to log-in and fix the configuration, but since this a demo, we've created a demo (mock) terminal that you can use.  Once you've fixed the configuration, have Otter check it again.",
                "navigate to other servers and fix drift in the same manner",
                "navigate to drifted server, then log-in to fix the configuration",
                "fix-remediate.svg"
            );
        }

        public static OnboardingInfoBox Create_DemoProfitCalcApp_Role(
            bool completed = false
        )
        {
            return new OnboardingInfoBox(
                completed,
                "Create \"demo-profitcalc-app\" Server Role",
                "Server roles can also be used to prepare environments for applications. The \"demo-profitcalc-app\" has an OtterScript Configuration that describes an IIS Application Pool and Website, and Otter can automatically configure those components on servers through drift remediation. ",
                null,
                "navigate to \"Roles\" to create the demo role",
                "profitcalc-role.svg"
            );
        }
        public static OnboardingInfoBox Assign_DemoProfitCalcApp_to_Demo_Servers(
            bool completed = false
        )
        {
            return new OnboardingInfoBox(
                completed,
                "Assign \"demo-profitcalc-app\" to Demo Servers",
                "After assigning this role to the demo servers, you can use the detected configuration drift to create the application environments.",
                """click the "assign role" role and select all demo servers""",
                """navigate to the "demo-profitcalc-app" role, then assign servers""",
                "assign-profitcalc-role.svg"
            );
        }

        public static OnboardingInfoBox Set_Demo_Servers_to_Remediate_Configuration_Drift_OnDemand(
            bool completed = false
        )
        {
            return new OnboardingInfoBox(
                completed,
                "Set Demo Servers to Remediate Configuration Drift On-demand",
                "The Demo Servers are configured to verify/report drift. When you change it to remediate on-demand, you'll be able to schedule a server for configuration remediation.",
                """click on "change" next to the Configuration Drift setting""",
                """navigate to "Servers", find "verify/report only" servers, then change configuration drift setting""",
                "set-remediation.svg"
            );
        }


        public static OnboardingInfoBox Remediate_Drift_On_Demo_Servers(
            bool completed = false
        )
        {
            return new OnboardingInfoBox(
                completed,
                "Remediate Drift on \"demo-profitcalc-app\" Role",
                "Some of the demo servers are \"drifted\", which means their current (actual) configuration doesn't match the desired configuration defined in the \"demo-profitcalc-app\" role. However, instead of remotely logging-in to the server to fix it, Otter can automatically remediate the drift (i.e. reconfigure the server).",
                "click the \"Remediate Drift\" button to have Otter will re-configure the server for you",
                """navigate to "Roles", then the "demo-profitcalc-app" role, then remediate configuration across all servers""",
                "fix-remediate-role.svg"
            );
        }

        /// <summary>
        /// Always built as not complete, so it keeps its body, image and hint texts.
        /// </summary>
        public static OnboardingInfoBox View_Dashboard_To_Complete_Demo()
        {
            return new OnboardingInfoBox(
                false,
                "View Otter's Dashboard to Complete Demo",
                "Congratulations! You've completed all steps in the built-in demonstration. The Dashboard has some additional information to guide you to the next steps to using Otter.",
                null,
                "click the Otter logo in the top-left to return to the dashboard",
                "congrats.svg"
            );
        }

    }


    /// <summary>
    /// Plain information box whose only content is a heading carrying one instruction, used on
    /// modal forms to say what to click next.
    /// </summary>
    private sealed class OnboardingModalInfoBox : InfoBox
    {
        public OnboardingModalInfoBox(string instructions)
        {
            this.Controls.Add(new H2(instructions));
            this.BoxType = InfoBoxType.Information;
        }
    }
}
