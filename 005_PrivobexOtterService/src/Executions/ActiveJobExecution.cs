/*
 * Turns a stored job into a running script execution and keeps the job's state current while it
 * runs. CreateJobExecutionAsync loads the job, reads its configuration and picks one of two
 * builders: a drift-remediation builder that creates one configure-server statement per matching
 * server, or an orchestration builder that wraps a raft script, template or plan in server, role
 * and parallel blocks. Each builder returns an OtterScriptExecuter, or null when there is nothing
 * to run, and a null result means no execution object is created. ExecuteInternalAsync then runs
 * the executer and sets the job state to "R" at the start and to a final state at the end.
 */
using Privobex.Diagnostics;
using Privobex.ExecutionEngine;
using Privobex.ExecutionEngine.Parser.Processor;
using Privobex.ExecutionEngine.Variables;
using Privobex.Extensibility.RaftRepositories;
using Privobex.Extensibility.ScriptLanguages;
using Privobex.Otter.Data;
using static Privobex.Otter.Data.Tables;
using Privobex.Otter.Jobs;
using Privobex.Otter.Rafts;
using Privobex.Otter.Servers;
using Privobex.Otter.Service.PlanExecuter;

namespace Privobex.Otter.Service.Executions;

/// <summary>
/// Execution for one job, built only through CreateJobExecutionAsync. The job row it holds supplies
/// the id used for state updates and the recurring flag read when the run ends.
/// </summary>
internal sealed class ActiveJobExecution : ActiveOtterScriptExecution
{
    /// <summary>
    /// Private, so every instance comes from a non-null executer built by CreateJobExecutionAsync.
    /// The base name is "Job #" followed by the id, so job 42 is named "Job #42".
    /// </summary>
    private ActiveJobExecution(OtterScriptExecuter executer, Jobs_Extended job)
        : base(executer, "Job #" + job.Job_Id)
    {
        this.Job = job;
    }

    internal Jobs_Extended Job { get; }

    protected override async Task ExecuteInternalAsync()
    {
        // The state is set to "R" before the base run starts, so it is already in place while the
        // script executes.
        await DB.Executions_UpdateJobStateAsync(this.Job.Job_Id, "R");

        // Records whether the catch block ran. Without it, the finally block would replace the "F"
        // state written after an exception with "P" or "C".
        var failed = false;
        try
        {
            await base.ExecuteInternalAsync();
        }
        catch (Exception ex)
        {
            LogSink.LogError(this, $"An unhandled exception occurred attempting to start job {this.Job.Job_Name} (ID={this.Job.Job_Id}): {ex}");
            failed = true;
            await DB.Executions_UpdateJobStateAsync(this.Job.Job_Id, "F", DateTime.UtcNow);
        }
        finally
        {
            // A recurring job ends in "P", any other job in "C". The state is only written when no
            // exception was caught.
            var newState = this.Job.Recurring_Indicator ? "P" : "C";
            // Unless the job failed, it ends as "P" if it is recurring or "C" if not.
            if (!failed)
                await DB.Executions_UpdateJobStateAsync(this.Job.Job_Id, newState, DateTime.UtcNow);
        }
    }

    /// <summary>
    /// Returns null when the chosen builder finds nothing to run, such as no matching servers, a
    /// script that will not load or bad variables. The messages gathered in log are handed to the
    /// executer when one is built.
    /// </summary>
    public static async Task<ActiveExecution?> CreateJobExecutionAsync(int executionId, ProvisionalLogger log, int jobId)
    {
        var job = await DB.Jobs_GetJobAsync(jobId).ConfigureAwait(false);

        var jobConfig = JobConfiguration.CreateFromJob(job);

        // A RemediateDrift job brings servers back to their configured roles. Every other job
        // type runs the chosen script, template or plan.
        var executer = jobConfig.JobType == JobType.RemediateDrift /* remediation job*/
            ? await BuildRemediationExecuter(executionId, job, jobConfig, log)
            : await BuildOrchestrationExecuter(executionId, job, jobConfig, log);

        // A null executer is passed on as a null execution, so the caller gets no execution and no
        // job state is changed.
        return executer == null
            ? null
            : new ActiveJobExecution(executer, job);
    }


    /// <summary>
    /// Builds a remediation run: it finds the target servers, builds one configure statement per
    /// server for its selected roles and wraps them all in a single "serverlock" context. Server
    /// names take precedence over environments and roles, and with no filter at all every server is
    /// searched.
    /// </summary>
    private static async Task<OtterScriptExecuter?> BuildRemediationExecuter(int executionId, Jobs_Extended job, JobConfiguration jobConfig, ProvisionalLogger log)
    {
        // This raft name is used unless exactly one role is both requested and found, in which
        // case the role's own raft replaces it.
        string? raftName = RaftRepository2.DefaultName;
        using var db = new DB.Context();

        IEnumerable<int>? roleIds = null;
        DB.Outputs.Servers_SearchServers serverSearch;

        if (jobConfig.ServerNames.Count > 0)
        {
            //names were given, target them with all roles
            LogSink.LogDebug(log, $"Remediating all roles on {jobConfig.ServerNames.Count} servers.");
            var serverNamesList = string.Join(",", jobConfig.ServerNames);
            serverSearch = await db.Servers_SearchServersAsync(Server_NamesCsv: serverNamesList);

            // Every named server must be found. For example, three names that match only two
            // servers stop the run and return null, rather than remediating a partial set.
            if (serverSearch.Servers_Extended.Count != jobConfig.ServerNames.Count)
            {
                LogSink.LogWarning(log, $"Only {serverSearch.Servers_Extended.Count} server(s) were found with those names, will not execute.");
                return null;
            }
        }
        else if (jobConfig.EnvironmentNames.Count > 0 || jobConfig.ServerRoleNames.Count > 0)
        {
            //search for the servers in the environments and roles given
            var envname = jobConfig.EnvironmentNames.Count > 0 ? jobConfig.EnvironmentNames.Count.ToString() : "all";
            var roleName = jobConfig.ServerRoleNames.Count > 0 ? jobConfig.ServerRoleNames.Count.ToString() : "all";
            LogSink.LogDebug(log, $"Remediating {roleName} roles(s) in {envname} environment(s)...");

            var roleNames = string.Join(",", jobConfig.ServerRoleNames);
            var environmentNames = string.Join(",", jobConfig.EnvironmentNames);
            // Empty CSV strings become null, so a filter with no names is passed as null rather
            // than as an empty list.
            serverSearch = await db.Servers_SearchServersAsync(
                Has_ServerRole_NamesCsv: roleNames.NullIf(string.Empty),
                In_Environment_NamesCsv: environmentNames.NullIf(string.Empty)
            );

            LogSink.LogDebug(log, $"Found {serverSearch.Servers_Extended.Count} server(s) to target.");
            // Keeps every role from the search when no role names were given, or otherwise only
            // the named roles, compared without regard to case. Their ids go to the executer.
            var serversToTarget = serverSearch.ServerRoles_Slim
                .Where(role => jobConfig.ServerRoleNames.Count == 0 || jobConfig.ServerRoleNames.Contains(role.ServerRole_Name, StringComparer.OrdinalIgnoreCase));

            roleIds = serversToTarget.Select(role => role.ServerRole_Id);

            // Needs both one requested role and one role in the search results. If the raft lookup
            // returns nothing, raftName becomes null.
            if (jobConfig.ServerRoleNames.Count == 1 && serverSearch.ServerRoles_Slim.Count == 1)
            {
                var roleRaftName = DB.Rafts_GetRaft(serverSearch.ServerRoles_Slim.First().Raft_Id)?.Raft_Name;
                raftName = roleRaftName;
            }
        }
        else
        {
            //if nothing was selected, assume everything
            serverSearch = await db.Servers_SearchServersAsync();
            LogSink.LogDebug(log, $"Remediating all roles in all servers ({serverSearch.Servers_Extended.Count}).");
        }

        // This check covers all three branches, including a search with no filter that returns no
        // servers.
        if (serverSearch.Servers_Extended.Count == 0)
        {
            LogSink.LogWarning(log, $"No servers to target, so nothing to execute.");
            return null;
        }

        var roleStatements = new List<Statement>();
        var targeted = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var targetedServers = new HashSet<int>();

        foreach (var server in serverSearch.Servers_Extended)
        {
            
            // Joins the server's role links to the loaded role rows. A role is kept only when no
            // role names were configured or its name is in the list.
            var roles = serverSearch.ServerRoleServers_Slim
                .Where(sr => sr.Server_Id == server.Server_Id) //server is targeted with role
                .SelectMany(sr => serverSearch.ServerRoles_Slim, (sr, role) => new { sr, role })
                .Where(a => a.role.ServerRole_Id == a.sr.ServerRole_Id) //loaded role object
                .Where(a => jobConfig.ServerRoleNames.Count == 0 || jobConfig.ServerRoleNames.Contains(a.role.ServerRole_Name, StringComparer.OrdinalIgnoreCase)) //role is remediated
                .Select(a => (IServerRole)a.role)
                .ToList();

            // Gathers the server's environments that pass the environment filter. The count only
            // decides whether the message below is logged.
            var environments = serverSearch.EnvironmentServers
                .Where(se => se.Server_Id == server.Server_Id) //se is server's environment
                .SelectMany(se => serverSearch.Environments_Slim, (se, env) => new { se, env })
                .Where(a => a.se.Environment_Id == a.env.Environment_Id) //have env for targeted se
                .Where(a => jobConfig.EnvironmentNames.Count == 0 || jobConfig.EnvironmentNames.Contains(a.env.Environment_Name, StringComparer.OrdinalIgnoreCase)) //env is targeted
                .Select(a => a.env)
                .ToList();

            if(environments.Count > 1)
                LogSink.LogDebug(log, $"Server \"{server.Server_Name}\" is targeted in {environments.Count} environments, so no environment context will be set.");

            // A null result means the server gets no statement. It is then left out of the
            // targeted names, the recorded server ids and the root block.
            var serverRoleContext = await ServerPlanBuilder.BuildConfigureServerStatementAsync(server, roles, log, true);

            if (serverRoleContext != null)
            {
                targeted.Add(server.Server_Name);
                targetedServers.Add(server.Server_Id);
                roleStatements.Add(serverRoleContext);
            }
        }

        //set deployed version on target servers
        if (targetedServers.Any())
        {
            var targetedServersStr = string.Join(",", targetedServers);
            DB.Executions_AddJobServers(executionId, targetedServersStr);
            DB.Executions_SetLatestOnServers(targetedServersStr, executionId, executionId);            
        }
        // Reached when every server's configure statement was null. Any server rows recorded above
        // stay recorded.
        if (roleStatements.Count == 0)
            return null;


        // The NormalStatement goes first, ahead of the per-server statements. It is added only
        // after the empty check, so a block holding just this statement is never built.
        roleStatements.Insert(0, new NormalStatement());
        // All per-server statements run inside one "serverlock" context, nested as serverlock,
        // then block, then the server statements.
        var rootStatement = new ScopedStatementBlock(new SetContextStatement("serverlock", null, new ScopedStatementBlock(roleStatements)));
        var context = new OtterContext(jobId: job.Job_Id);
        // Remediation uses CollectAndExecute mode and passes the role ids, while orchestration
        // uses ExecuteOnly and passes no role ids.
        return new OtterScriptExecuter(executionId, rootStatement, PlanExecutionMode.CollectAndExecute, jobConfig.Simulation, raftName, context, targeted, log.GetMessages(), roleIds);
    }

    /// <summary>
    /// Builds the root statement from the job's raft item, then wraps it for server locking,
    /// parallel running and targeting. Raft variables and job variables are prepended as
    /// assignments. Any load, compile or variable error returns null.
    /// </summary>
    private static async Task<OtterScriptExecuter?> BuildOrchestrationExecuter(int executionId, Jobs_Extended job, JobConfiguration jobConfig, ProvisionalLogger log)
    {
        var script = await Rafts.RaftItems.GetItemAsync(jobConfig.ScriptId);
        // Both a load error and a missing item stop the build. The message shows the error text,
        // or "not found." when there is no error.
        if (script.Error != null || !script.Exists)
        {
            LogSink.LogError(log, $"Error processing job script \"{script}\": {script.Error ?? "not found."}");
            return null;
        }

        ScopedStatementBlock? rootStatement;
        if (script.RaftItemId.ItemType == RaftItemType.Script)
        {
            var scriptInfo = Scripting.GetScriptInfo(script);
            if (scriptInfo.LoadError != null)
            {
                LogSink.LogError(log, $"There was an error loading script \"{jobConfig.ScriptId}\": {scriptInfo.LoadError.Message}", scriptInfo.LoadError);
                return null;
            }

            ScriptStatementInfo? callStatementInfo = null;
            // Only runs when the script declares no parameters and a template id is set. Template
            // variables with no value in the job configuration are skipped, and the rest are
            // sorted into one of three dictionaries by their usage.
            if (scriptInfo.Parameters.Count == 0 && jobConfig.TemplateId != null)
            {
                //no parameter are known in the script, but there is a template.
                // fix for #8318 and #13643 is to retrieve them here
                var tResults = JobTemplate.LoadFromRaft(jobConfig.TemplateId);
                if (tResults.Valid)
                {
                    var callVars = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                    var jobVars = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                    var scriptVars = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                    foreach (var v in tResults.JobTemplate.JobVariables)
                    {
                        if (jobConfig.Variables.TryGetValue(v.Name, out var value))
                            switch (v.Usage)
                            {
                                case TemplateVariableUsage.Input: scriptVars[v.Name] = value; break;
                                case TemplateVariableUsage.Arguments: callVars[v.Name] = value; break;
                                case TemplateVariableUsage.Environment: jobVars[v.Name] = value; break;
                            }
                    }
                }
            }

            // When no other call info was set, the call is built from the script's file name, all
            // job variables and the language's call operation type.
            callStatementInfo ??= new ScriptStatementInfo(
                scriptInfo.FileName,
                jobConfig.Variables,
                scriptInfo.Language.CallOperationType
            );

            // A script whose name ends in ".otter" is compiled directly instead of being called
            // through its language. Each job variable then becomes an assignment placed before the
            // compiled statements.
            if (script.ItemName.EndsWith(".otter"))
            {
                //note this isn't really supported, but fill-in-ish
                var parsedScript = ProcessScript(script, ref log);
                if (parsedScript == null)
                    return null;

                if (callStatementInfo.Parameters.Count > 0)
                {
                    var statements = new List<Statement>();
                    foreach (var p in callStatementInfo.Parameters)
                    {
                        // The type comes from the first character of the value: "@(a,b)" becomes a
                        // vector, "%(k:v)" a map, and "abc" a scalar.
                        var vtype = p.Value.StartsWith('@') ? RuntimeValueType.Vector : p.Value.StartsWith('%') ? RuntimeValueType.Map : RuntimeValueType.Scalar;
                        statements.Add(new AssignVariableStatement(new RuntimeVariableName(p.Key, vtype), p.Value));
                    }

                    // The compiled script's templates are passed to the new block so that they
                    // stay available after the assignments are prepended.
                    rootStatement = new ScopedStatementBlock(statements.Concat(parsedScript.Statements), parsedScript.Templates.Values);
                }
                else
                {
                    rootStatement = parsedScript;
                }
            }
            else
            {
                rootStatement = new ScopedStatementBlock(scriptInfo.Language.GetActionStatement(callStatementInfo, null));
            }
        }
        else if (script.RaftItemId.ItemType == RaftItemType.Template)
        {
            // A template item becomes a single call to that template by its scoped name, with the
            // job variables as arguments.
            rootStatement = new ScopedStatementBlock(new CallTemplateStatement(QualifiedName.Parse(script.RaftItemId.ToScopedString()), jobConfig.Variables, null));
        }
        else if (script.RaftItemId.ItemType == RaftItemType.Plan)
        {
            rootStatement = ProcessScript(script, ref log);
            if (rootStatement == null)
                return null;
        }
        else
        {
            LogSink.LogError(log, $"Job script \"{script}\" is an unsupported type.");
            return null;
        }

        // if the job is targeted at servers, wrap the root statement in a context block
        if (jobConfig.ServerTargeting != JobServerTargeting.DoNotTarget)
        {
            rootStatement = new ScopedStatementBlock(new SetContextStatement("serverlock", null, rootStatement));
        }

        if (jobConfig.Async)
        {
            LogSink.LogDebug(log, "Job will be run against servers in parallel (asynchronously).");
            // The asynchronous directive wraps the root before targeting, so each per-server copy
            // built below holds the same directive.
            rootStatement = new ScopedStatementBlock(new Privobex.ExecutionEngine.ExecutionDirectiveStatement(rootStatement, new ExecutionDirective { Asynchronous = true }));
        }
        else
        {
            LogSink.LogDebug(log, "Job will be run against servers sequentially (not asynchronously).");
        }

        // Targeting precedence: roles with an optional environment filter, then environments
        // alone, then explicit server names. With none of these the set stays null.
        HashSet<string>? targetedServers;
        if (jobConfig.ServerRoleNames.Count > 0)
        {
            // role targeting (which supercedes environments)
            targetedServers = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            LogSink.LogDebug(log, $"Searching servers in {jobConfig.ServerRoleNames.Count} roles(s) and/or {jobConfig.EnvironmentNames.Count} environment(s)...");
            var taggings = string.Join(",", jobConfig.ServerRoleNames).NullIf(string.Empty);
            var environments = string.Join(",", jobConfig.EnvironmentNames).NullIf(string.Empty);
            var serverSearch = DB.Servers_SearchServers(Has_ServerRole_NamesCsv: taggings, In_Environment_NamesCsv: environments);

            var statements = new List<Statement>(jobConfig.ServerRoleNames.Count);
            foreach (var roleName in jobConfig.ServerRoleNames)
            {
                // don't cross-apply a server role server relationship with the server table; just remediate to the roles on the servers
                var role = serverSearch.ServerRoles_Slim.FirstOrDefault(r => r.ServerRole_Name.Equals(roleName, StringComparison.OrdinalIgnoreCase));
                var serversInRole = serverSearch.ServerRoleServers_Slim
                    .Where(svrl => role != null && svrl.ServerRole_Id == role.ServerRole_Id)
                    .SelectMany(svrl => serverSearch.Servers_Extended, (svrl, server) => new { svrl, server })
                    .Where(a => a.server.Server_Id == a.svrl.Server_Id) //go from rel => server
                    .Select(a => a.server);

                var serverNames = new List<string>();
                foreach (var realServer in serversInRole)
                {
                    // A server that belongs to several listed roles runs only under the first of
                    // those roles. For example, with roles A and B both holding web1, web1 is
                    // given A's context and is only logged under B.
                    if (targetedServers.Add(realServer.Server_Name))
                    {
                        // a new server
                        serverNames.Add(realServer.Server_Name);
                    }
                    else
                    {
                        LogSink.LogDebug(log, $"Server \"" + realServer.Server_Name + "\" was targeted in another role.");
                    }
                }

                if (serverNames.Count > 0)
                {
                    var serverListing = string.Join(",", serverNames);
                    LogSink.LogDebug(log, $"Found servers in role \"" + roleName + "\": " + serverListing);

                    // things are back to normal from here on!
                    statements.AddRange(ProduceServerParallelizationStatements(serverNames, new ScopedStatementBlock(new SetContextStatement("role", roleName, rootStatement))));
                }
                else
                {
                    LogSink.LogDebug(log, $"No servers in \"" + roleName + "\" were found, or matched the environment filter.");
                }
            }

            if (statements.Count > 0)
            {
                LogSink.LogDebug(log, $"Targeting {targetedServers.Count} server(s) using {statements.Count} role(s).");
                rootStatement = new ScopedStatementBlock(statements);
            }
            else
            {
                LogSink.LogWarning(log, $"No servers were found based on the targeting, and nothing will run.");
                // An empty block is still returned and executed, so the run goes ahead with
                // nothing in it instead of failing.
                rootStatement = new ScopedStatementBlock(Array.Empty<Statement>());
            }
        }
        else if (jobConfig.EnvironmentNames.Count > 0)
        {
            // environment targeting
            LogSink.LogDebug(log, $"Searching servers in {jobConfig.EnvironmentNames.Count} environment(s)...");
            var environments = string.Join(",", jobConfig.EnvironmentNames);
            var serverSearch = DB.Servers_SearchServers(In_Environment_NamesCsv: environments);
            // there's no need to cross-apply an environment server relationship with the server table; key thing is the server ID, and don't regularly query on environment names
            targetedServers = serverSearch.Servers_Extended.Select(s => s.Server_Name).ToHashSet(StringComparer.OrdinalIgnoreCase);
            if (targetedServers.Count > 0)
            {
                var serverListing = string.Join(",", targetedServers);
                LogSink.LogDebug(log, $"Targeting servers: " + serverListing);
                rootStatement = new ScopedStatementBlock(ProduceServerParallelizationStatements(targetedServers, rootStatement));
            }
            else
            {
                LogSink.LogWarning(log, $"No servers were found based on the targeting, and nothing will run.");
                rootStatement = new ScopedStatementBlock(Array.Empty<Statement>());
            }
        }
        else if (jobConfig.ServerNames.Count > 0)
        {
            // explicit server targeting
            targetedServers = jobConfig.ServerNames.ToHashSet(StringComparer.OrdinalIgnoreCase);
            var serverListing = string.Join(",", targetedServers);
            LogSink.LogDebug(log, $"Targeting servers: " + serverListing);
            rootStatement = new ScopedStatementBlock(ProduceServerParallelizationStatements(targetedServers, rootStatement));
        }
        else
        {
            // server lock at minimum, but may not target anything
            LogSink.LogDebug(log, "No servers, server roles, or environments specified, and thus no servers will be targeted.");
            // Null means no server set is passed to the executer, though the serverlock wrapper
            // may still apply.
            targetedServers = null;
        }

        // The raft is the one that holds the script. It is disposed once its variables have been
        // read.
        var raft = Factory.CreateRaft(script.RaftItemId.RaftId);
        Dictionary<RuntimeVariableName, string> variables;
        using (raft)
        {
            variables = [];
            try
            {
                foreach (var kvp in await raft.GetVariablesAsync())
                {
                    variables[kvp.Key] = kvp.Value;
                }

                // Job variables are written after raft variables. A job variable with the same
                // name and type replaces the raft value.
                foreach (var var in jobConfig.Variables)
                {
                    var processed = ProcessedString.Parse(var.Value).Value;
                    // The type is worked out by parsing the value, not from its first character as
                    // in the .otter branch. A value that cannot be parsed throws FormatException.
                    var t = processed is ArrayTextValue ? RuntimeValueType.Vector : processed is MapTextValue ? RuntimeValueType.Map : RuntimeValueType.Scalar;
                    variables[new RuntimeVariableName(var.Key, t)] = var.Value;
                }
            }
            catch (FormatException ex)
            {
                LogSink.LogError(log, "Error initializing variables: " + ex.Message);
                return null;
            }
        }

        // The raft name comes from the script id, not from the item that was loaded. The variable
        // assignments are added to the final, fully wrapped root.
        return new OtterScriptExecuter(
            executionId,
            InjectVariablesIntoScriptOrPlan(rootStatement, variables),
            PlanExecutionMode.ExecuteOnly,
            jobConfig.Simulation,
            jobConfig.ScriptId.RaftId.Name,
            new OtterContext(jobId: job.Job_Id), 
            targetedServers,
            log.GetMessages()
        );
    }
    /// <summary>
    /// Places one assignment per variable ahead of the plan's statements and carries over its
    /// templates. Null or empty variables return the same instance unchanged.
    /// </summary>
    internal static ScopedStatementBlock InjectVariablesIntoScriptOrPlan(ScopedStatementBlock configPlan, IReadOnlyDictionary<RuntimeVariableName, string> variables)
    {
        if (variables == null || variables.Count == 0)
            return configPlan;

        var newStatements = new List<Statement>(configPlan.Statements.Length + variables.Count);
        foreach (var v in variables)
        {
            newStatements.Add(new AssignVariableStatement(v.Key, v.Value));
        }

        newStatements.AddRange(configPlan.Statements);
        return new ScopedStatementBlock(newStatements, configPlan.Templates.Values);
    }

    private static ScopedStatementBlock? ProcessScript(RaftItemLoadResults script, ref ProvisionalLogger log)
    {
        // The stream is disposed once compiling finishes. A null stream is logged and treated as a
        // failure.
        using (var s = script.Item.OpenRead())
        {
            if (s == null)
            {
                LogSink.LogError(log, $"Job script \"{script}\" could not be opened.");
                return null;
            }

            var output = Privobex.ExecutionEngine.Parser.Compiler.Compile(s);
            // A null script means compiling failed, and every error is logged on its own line.
            if (output.Script == null)
            {
                LogSink.LogError(log, $"Job script \"{script}\" compilation errors: " + string.Join(Environment.NewLine, output.Errors));
                return null;
            }

            return output.Script;
        }
    }

    /// <summary>
    /// options to run against each server individually
    /// </summary>
    internal static IEnumerable<Statement> ProduceServerParallelizationStatements(IEnumerable<string> serversToTarget, ScopedStatementBlock rootStatement)
    {
        // The sequence is lazy, so statements are only created as it is enumerated. Enumerating it
        // again creates new blocks.
        foreach (var server in serversToTarget)
        {
            // Each server gets an anonymous block that sets the "server" context around the shared
            // root and uses the server name as its description.
            var anonymous = new AnonymousBlockStatement(new ScopedStatementBlock(new SetContextStatement("server", server, rootStatement)));
            anonymous.Description = server;
            yield return anonymous;
        }
    }
}
