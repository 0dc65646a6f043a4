/*
 * Turns a stored job into a runnable plan and runs it, updating the job's state in the database
 * around the run. CreateJobExecutionAsync loads the job and its configuration, then builds an
 * OtterPlanExecuter on one of two paths: BuildRemediationExecuter, which builds configure-server
 * steps for each matched server, or BuildOrchestrationExecuter, which loads a raft item, wraps it
 * for server targeting and prepends variable assignments through AddVariables. Either builder
 * returns null when there is nothing valid to run, and then no execution object is created.
 * ExecuteInternalAsync marks the job running, runs the base execution, and then records a failed
 * or finished state.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Privobex.Diagnostics;
using Privobex.ExecutionEngine;
using Privobex.ExecutionEngine.Parser;
using Privobex.ExecutionEngine.Parser.Processor;
using Privobex.ExecutionEngine.Variables;
using Privobex.Extensibility.RaftRepositories;
using Privobex.Extensibility.ScriptLanguages;
using Privobex.Otter.Data;
using Privobex.Otter.Jobs;
using Privobex.Otter.Rafts;
using Privobex.Otter.Servers;
using Privobex.Otter.Service.PlanExecuter;

namespace Privobex.Otter.Service.Executions
{
    /// <summary>
    /// An execution tied to one job row. It is only created through CreateJobExecutionAsync,
    /// because the constructor is private and needs an executer that is already built.
    /// </summary>
    internal sealed class ActiveJobExecution : ActiveOtterScriptExecution
    {
        /// <summary>
        /// The loaded job row. Its ID, name and recurring flag are read again when job state is
        /// written during and after the run.
        /// </summary>
        private readonly Privobex.Otter.Data.Tables.Jobs_Extended job;

        /// <summary>
        /// Passes a display name of the form "Job #42" to the base execution, using the job's ID.
        /// </summary>
        private ActiveJobExecution(OtterPlanExecuter executer, Privobex.Otter.Data.Tables.Jobs_Extended job)
            : base(executer, "Job #" + job.Job_Id)
        {
            this.job = job;
        }

        /// <summary>
        /// The finally block always runs last; unless the catch recorded "F", it records "P" for a
        /// recurring job or "C" otherwise.
        /// </summary>
        protected override async Task ExecuteInternalAsync()
        {
            // Marks the job as running with no end time before any work starts, so the state is
            // set even if the base run throws at once.
            await DB.Executions_UpdateJobStateAsync(this.job.Job_Id, "R", null);

            var failed = false;
            try
            {
                // Any exception from the base run is caught below and not rethrown, so callers see
                // the task complete normally even when the job failed.
                await base.ExecuteInternalAsync();
            }
            catch (Exception ex)
            {
                this.LogError($"An unhandled exception occurred attempting to start job {job.Job_Name} (ID={job.Job_Id}): {ex}");
                failed = true;
                // Writes the failed state with the current UTC time. The failed flag set just
                // before this keeps the finally block from overwriting it.
                await DB.Executions_UpdateJobStateAsync(this.job.Job_Id, "F", DateTime.UtcNow);
            }
            finally
            {
                // A recurring job goes back to "P" after a successful run, and a one-off job goes
                // to "C". For example, a recurring job that ran without error ends in "P".
                string state = job.Recurring_Indicator ? "P" : "C";
                if (!failed)
                    await DB.Executions_UpdateJobStateAsync(this.job.Job_Id, state, DateTime.UtcNow);
            }
        }
        /// <summary>
        /// Returns null when the builder found nothing valid to run. Callers must handle that
        /// result, because no execution is created and this method writes no job state.
        /// </summary>
        public static async Task<ActiveExecution> CreateJobExecutionAsync(int executionId, ProvisionalLogger log, int jobId)
        {
            var job = await DB.Jobs_GetJobAsync(jobId).ConfigureAwait(false);
            var jobConfig = JobConfiguration.CreateFromJob(job);

            OtterPlanExecuter executer = null;
            // Only the Remediation job type takes the remediation path. Every other job type is
            // built as an orchestration.
            if (jobConfig.JobType == JobType.Remediation)
            {
                executer = await BuildRemediationExecuter(executionId, job, jobConfig, log);
            }
            else
            {
                executer = await BuildOrchestrationExecuter(executionId, job, jobConfig, log);
            }

            if (executer == null)
                return null;
            else
                return new ActiveJobExecution(executer, job);
        }

        /// <summary>
        /// Chooses servers by explicit names first, then by roles and/or environments, then all
        /// servers. It builds one configure step for each server, records the targeted servers
        /// against the execution, and wraps the steps in a "serverlock" context.
        /// </summary>
        private static async Task<OtterPlanExecuter> BuildRemediationExecuter(int executionId, Privobex.Otter.Data.Tables.Jobs_Extended job, JobConfiguration jobConfig, ProvisionalLogger log)
        {
            var planBlocks = new List<Statement>();

            IEnumerable<int> targetRoleIds = null;
            // Starts as the default raft name. It is replaced only when exactly one role is
            // requested and the search returns exactly one role. In that case it takes that role's
            // raft name, which is null if no raft is found.
            string roleName = RaftRepository2.DefaultName;

            using (var db = new DB.Context())
            {
                DB.Outputs.Servers_SearchServers serverSearch;

                if (jobConfig.ServerNames?.Count > 0)
                {
                    log.LogDebug("Remediating all roles on " + jobConfig.ServerNames.Count + " servers.");
                    serverSearch = await db.Servers_SearchServersAsync(null, null, string.Join(",", jobConfig.ServerNames), null, null);
                    // Every named server must be found, or the whole job is skipped. For example,
                    // three names that match only two servers log a warning and return null.
                    if (serverSearch.Servers_Extended.Count != jobConfig.ServerNames.Count)
                    {
                        log.LogWarning($"Only {serverSearch.Servers_Extended.Count} server(s) were found with those names, will not execute.");
                        return null;
                    }
                }
                else if (jobConfig.EnvironmentNames.Count > 0 || jobConfig.ServerRoleNames.Count > 0)
                {
                    log.LogDebug($"Remediating {(jobConfig.ServerRoleNames.Count == 0 ? "all" : jobConfig.ServerRoleNames.Count.ToString())} roles(s) in {(jobConfig.EnvironmentNames.Count == 0 ? "all" : jobConfig.EnvironmentNames.Count.ToString())} environment(s)...");
                    // An empty name list is turned into null by AH.NullIf, so that filter is
                    // passed as null instead of an empty string.
                    serverSearch = await db.Servers_SearchServersAsync(null, null, null, AH.NullIf(string.Join(",", jobConfig.ServerRoleNames), string.Empty), AH.NullIf(string.Join(",", jobConfig.EnvironmentNames), string.Empty));

                    log.LogDebug($"Found {serverSearch.Servers_Extended.Count} server(s) to target.");
                    // This is a deferred LINQ query. It is not evaluated here but is handed to the
                    // executer and enumerated later over the already-loaded role list. With no
                    // role names, every returned role ID is included.
                    targetRoleIds = from r in serverSearch.ServerRoles_Slim where jobConfig.ServerRoleNames.Count == 0 || jobConfig.ServerRoleNames.Contains(r.ServerRole_Name, StringComparer.OrdinalIgnoreCase) select r.ServerRole_Id;
                    if (jobConfig.ServerRoleNames.Count == 1 && serverSearch.ServerRoles_Slim.Count == 1)
                    {
                        var raft = DB.Rafts_GetRaft(serverSearch.ServerRoles_Slim.First().Raft_Id);
                        string name = raft?.Raft_Name;
                        roleName = name;
                    }
                }
                else
                {
                    serverSearch = await db.Servers_SearchServersAsync(null, null, null, null, null);
                    log.LogDebug($"Remediating all roles in all servers ({serverSearch.Servers_Extended.Count}).");
                }
                // Any branch can reach this point with zero servers. The job is then skipped
                // before any execution servers are recorded.
                if (serverSearch.Servers_Extended.Count == 0)
                {
                    log.LogWarning("No servers to target, so nothing to execute.");
                    return null;
                }

                var targetedServers = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                var targetedServerIds = new HashSet<int>();

                foreach (var server in serverSearch.Servers_Extended)
                {
                    // Joins this server's role links to the loaded roles. When role names were
                    // given, it keeps only roles whose names match case-insensitively, so the
                    // configure step covers only the requested roles.
                    var roles = (from sr in serverSearch.ServerRoleServers_Slim
                                 where sr.Server_Id == server.Server_Id
                                 from role in serverSearch.ServerRoles_Slim
                                 where role.ServerRole_Id == sr.ServerRole_Id
                                 where jobConfig.ServerRoleNames.Count == 0 || jobConfig.ServerRoleNames.Contains(role.ServerRole_Name, StringComparer.OrdinalIgnoreCase)
                                 select (Data.Tables.IServerRole)role).ToList();
                    // Same join for environments, with the environment-name filter applied. When
                    // more than one environment remains, the server gets no environment context,
                    // as the message below notes.
                    var envs = (from se in serverSearch.EnvironmentServers
                                where se.Server_Id == server.Server_Id
                                from env in serverSearch.Environments_Slim
                                where se.Environment_Id == env.Environment_Id
                                where jobConfig.EnvironmentNames.Count == 0 || jobConfig.EnvironmentNames.Contains(env.Environment_Name, StringComparer.OrdinalIgnoreCase)
                                select (Data.Tables.IEnvironment)env).ToList();
                    if (envs.Count > 1)
                    {
                        log.LogDebug($"Server \"{server.Server_Name}\" is targeted in {envs.Count} environments, so no environment context will be set.");
                    }

                    // A null step means this server has nothing to configure. It is then left out
                    // of the targeted sets and out of the plan.
                    var step = await ServerPlanBuilder.BuildConfigureServerStatementAsync(server, roles, log, true);
                    if (step != null)
                    {
                        targetedServers.Add(server.Server_Name);
                        targetedServerIds.Add(server.Server_Id);
                        planBlocks.Add(step);
                    }
                }

                // The IDs are sent as one comma-joined string. Both calls run only when at least
                // one server produced a step, which links those servers to this execution as their
                // latest.
                if (targetedServerIds.Any())
                {
                    var serverIds = string.Join(",", targetedServerIds);
                    DB.Executions_AddJobServers(executionId, serverIds);
                    DB.Executions_SetLatestOnServers(serverIds, executionId, executionId);
                }

                // Every server can return a null step even when servers were found. The job is
                // then skipped here.
                if (planBlocks.Count == 0)
                    return null;

                // Puts a NormalStatement ahead of all the server steps inside the locked block.
                planBlocks.Insert(0, new NormalStatement());
                var configPlan = new ScopedStatementBlock(new[] { new SetContextStatement("serverlock", null, new ScopedStatementBlock(planBlocks)) });
                // targetRoleIds is non-null only when the role/environment branch ran. The name
                // and ID branches leave it null.
                return new OtterPlanExecuter(executionId, configPlan, PlanExecutionMode.Remediate, jobConfig.Simulation, roleName, new OtterContext(null, null, null, job.Job_Id), targetedServers, log.GetMessages(), targetRoleIds);
            }
        }
        /// <summary>
        /// Loads the job's raft item and turns it into a root block by item type. It then wraps
        /// that block for server locking, parallel running and server or role iteration, and
        /// prepends raft and job variables.
        /// </summary>
        private static async Task<OtterPlanExecuter> BuildOrchestrationExecuter(int executionId, Privobex.Otter.Data.Tables.Jobs_Extended job, JobConfiguration jobConfig, ProvisionalLogger log)
        {
            var itemResult = await RaftItems.GetItemAsync(jobConfig.ScriptId, null);
            // Covers both a lookup error and an item that does not exist. When the error is null,
            // the logged reason falls back to "not found".
            if (itemResult.Error != null || !itemResult.Exists)
            {
                log.LogError($"Error processing job script \"{itemResult}\": {itemResult.Error ?? "not found"}.");
                return null;
            }

            ScopedStatementBlock rootStatement;
            // There are three supported item types: a script-runner script, an execution template,
            // and a script compiled from its text. Any other type logs an error and returns null.
            if (itemResult.RaftItemId.ItemType == RaftItemType.ScriptRunner)
            {
                ScriptInfo script = Scripting.GetScriptInfo(itemResult);
                if (script.LoadError != null)
                {
                    log.LogError($"There was an error loading script \"{jobConfig.ScriptId}\": {script.LoadError.Message}", script.LoadError);
                    return null;
                }

                ScriptStatementInfo scriptStatement = null;
                if (script.Parameters.Count == 0 && jobConfig.TemplateId != null)
                {
                    var template = JobTemplate.LoadFromRaft(jobConfig.TemplateId);
                    if (template.Valid)
                    {
                        var jobVariables = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                        var arguments = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                        var properties = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                        foreach (var variable in template.JobTemplate.JobVariables)
                        {
                            if (!jobConfig.Variables.TryGetValue(variable.Name, out string v))
                                continue;

                            Dictionary<string, string> d;
                            switch (variable.Usage)
                            {
                                case TemplateVariableUsage.Properties: d = properties; break;
                                case TemplateVariableUsage.Arguments: d = arguments; break;
                                case TemplateVariableUsage.Variable: d = jobVariables; break;
                                default: d = null; break;
                            }

                            if (d != null)
                                d[variable.Name] = v;
                        }
                    }
                }

                // Builds the call from the script's file name, the job's variables and the
                // language's call operation type. The language then turns it into the single
                // action statement of the root block.
                scriptStatement = scriptStatement ?? new ScriptStatementInfo(script.FileName, jobConfig.Variables, script.Language.CallOperationType);
                rootStatement = new ScopedStatementBlock(new[] { script.Language.GetActionStatement(scriptStatement) });
            }
            else if (itemResult.RaftItemId.ItemType == RaftItemType.ExecutionTemplate)
            {
                // The template is called by its scoped name, with the job variables as its
                // arguments.
                rootStatement = new ScopedStatementBlock(new[] { new CallTemplateStatement(QualifiedName.Parse(itemResult.RaftItemId.ToScopedString()), jobConfig.Variables) });
            }
            else if (itemResult.RaftItemId.ItemType == RaftItemType.Script)
            {
                using (var stream = itemResult.Item.OpenRead())
                {
                    // A using block accepts a null resource, so a stream that could not be opened
                    // reaches this check and returns null without an exception.
                    if (stream == null)
                    {
                        log.LogError($"Job script \"{itemResult}\" could not be opened.");
                        return null;
                    }

                    var result = Compiler.Compile(stream);
                    // A null script means compilation failed. All error messages are logged
                    // together, one per line.
                    if (result.Script == null)
                    {
                        log.LogError($"Job script \"{itemResult}\" compilation errors: " + string.Join(Environment.NewLine, result.Errors));
                        return null;
                    }

                    rootStatement = result.Script;
                }
            }
            else
            {
                log.LogError($"Job script \"{itemResult}\" is an unsupported type.");
                return null;
            }

            // The wrapping order matters: the server lock is innermost, the asynchronous directive
            // wraps it, and the server iteration added below wraps both. Each server's run
            // therefore takes the lock inside the parallel loop.
            if (jobConfig.ServerTargeting != JobServerTargeting.None)
                rootStatement = new ScopedStatementBlock(new[] { new SetContextStatement("serverlock", null, rootStatement) });

            if (jobConfig.Async)
            {
                log.LogDebug("Job will be run against servers in parallel (asynchronously).");
                rootStatement = new ScopedStatementBlock(new[] { new ExecutionDirectiveStatement(rootStatement, new ExecutionDirective { Asynchronous = true }) });
            }
            else
            {
                log.LogDebug("Job will be run against servers sequentially (not asynchronously).");
            }

            HashSet<string> targetedServers;
            // Roles take priority over environments, and environments over explicit server names.
            // When roles are given, environments only narrow the search and no separate
            // environment iteration is built.
            if (jobConfig.ServerRoleNames.Count > 0)
            {
                targetedServers = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

                log.LogDebug($"Searching servers in {jobConfig.ServerRoleNames.Count} roles(s) and/or {jobConfig.EnvironmentNames.Count} environment(s)...");
                var serverSearch = DB.Servers_SearchServers(null, null, null, AH.NullIf(string.Join(",", jobConfig.ServerRoleNames), string.Empty), AH.NullIf(string.Join(",", jobConfig.EnvironmentNames), string.Empty));
                var roleStatements = new List<Statement>(jobConfig.ServerRoleNames.Count);
                foreach (var roleName in jobConfig.ServerRoleNames)
                {
                    // Roles are matched case-insensitively against the search result. All role
                    // statements share the same rootStatement instance.
                    var role = serverSearch.ServerRoles_Slim.FirstOrDefault(r => r.ServerRole_Name.Equals(roleName, StringComparison.OrdinalIgnoreCase));
                    var servers =
                        from sr in serverSearch.ServerRoleServers_Slim
                        where sr.ServerRole_Id == role.ServerRole_Id
                        from server in serverSearch.Servers_Extended
                        where server.Server_Id == sr.Server_Id
                        select server;

                    var names = new List<string>();
                    foreach (var server in servers)
                    {
                        // A server is assigned to the first role that lists it. For example, with
                        // roles "web" then "db", a server in both is iterated only under "web" and
                        // is logged as already targeted for "db".
                        if (targetedServers.Add(server.Server_Name))
                            names.Add(server.Server_Name);
                        else
                            log.LogDebug("Server \"" + server.Server_Name + "\" was targeted in another role.");
                    }

                    if (names.Count > 0)
                    {
                        var nameString = string.Join(",", names);
                        log.LogDebug($"Found servers in role \"{roleName}\": " + nameString);
                        // Iterates the "server" context over a list such as "@(a,b)" and sets the
                        // "role" context before running the shared root block.
                        roleStatements.Add(new ContextIterationStatement("server", "@(" + nameString + ")", new ScopedStatementBlock(new[] { new SetContextStatement("role", roleName, rootStatement) })));
                    }
                    else
                    {
                        log.LogDebug($"No servers in \"{roleName}\" were found, or matched the environment filter.");
                    }
                }

                if (roleStatements.Count > 0)
                {
                    log.LogDebug($"Targeting {targetedServers.Count} server(s) using {roleStatements.Count} role(s).");
                    rootStatement = new ScopedStatementBlock(roleStatements);
                }
                else
                {
                    log.LogWarning("No servers were found based on the targeting, and nothing will run.");
                    // Targeting that matches no servers still produces an executer, with an empty
                    // plan and an empty targeted set. This differs from the no-targeting case
                    // below, where the set is null.
                    rootStatement = new ScopedStatementBlock(new Statement[0]);
                }
            }
            else if (jobConfig.EnvironmentNames.Count > 0)
            {
                log.LogDebug($"Searching servers in {jobConfig.EnvironmentNames.Count} environment(s)...");
                var serverSearch = DB.Servers_SearchServers(null, null, null, null, string.Join(",", jobConfig.EnvironmentNames));

                targetedServers = serverSearch.Servers_Extended.Select(s => s.Server_Name).ToHashSet(StringComparer.OrdinalIgnoreCase);

                if (targetedServers.Count > 0)
                {
                    var nameString = string.Join(",", targetedServers);
                    log.LogDebug($"Targeting servers: " + nameString);
                    rootStatement = new ScopedStatementBlock(new[] { new ContextIterationStatement("server", "@(" + nameString + ")", rootStatement) });
                }
                else
                {
                    log.LogWarning("No servers were found based on the targeting, and nothing will run.");
                    rootStatement = new ScopedStatementBlock(new Statement[0]);
                }
            }
            else if (jobConfig.ServerNames.Count > 0)
            {
                // Explicit server names are used as given, with case-insensitive duplicates
                // removed. They are not checked against the database, unlike in remediation.
                targetedServers = jobConfig.ServerNames.ToHashSet(StringComparer.OrdinalIgnoreCase);

                var nameString = string.Join(",", targetedServers);
                log.LogDebug($"Targeting servers: " + nameString);
                rootStatement = new ScopedStatementBlock(new[] { new ContextIterationStatement("server", "@(" + nameString + ")", rootStatement) });
            }
            else
            {
                log.LogDebug("No servers, server roles, or environments specified, and thus no servers will be targeted.");
                targetedServers = null;
            }

            using (var raft = Factory.CreateRaft(itemResult.RaftItemId.RaftId))
            {
                Dictionary<RuntimeVariableName, string> variables;
                try
                {
                    variables = new Dictionary<RuntimeVariableName, string>();
                    // Raft variables are added first, so a job variable with the same key replaces
                    // the raft's value.
                    foreach (var variable in await raft.GetVariablesAsync())
                    {
                        variables[variable.Key] = variable.Value;
                    }

                    foreach (var variable in jobConfig.Variables)
                    {
                        var v = ProcessedString.Parse(variable.Value).Value;
                        // The parsed value decides the variable's type: an array text value
                        // becomes Array, a map text value becomes Map, and anything else becomes
                        // Scalar. The raw string is stored, not the parsed value.
                        var type = v is ArrayTextValue ? RuntimeValueType.Array : v is MapTextValue ? RuntimeValueType.Map : RuntimeValueType.Scalar;
                        variables[new RuntimeVariableName(variable.Key, type)] = variable.Value;
                    }
                }
                catch (FormatException ex)
                {
                    // A job variable whose value cannot be parsed stops the whole job. The error
                    // is logged and null is returned.
                    log.LogError("Error initializing variables: " + ex.Message);
                    return null;
                }

                // Passes the script's raft name in the same position where remediation passes its
                // role name. No target role IDs are given for orchestration.
                return new OtterPlanExecuter(executionId, AddVariables(rootStatement, variables), PlanExecutionMode.Orchestrate, jobConfig.Simulation, jobConfig.ScriptId.RaftId.Name, new OtterContext(null, null, null, job.Job_Id), targetedServers, log.GetMessages(), null);
            }
        }
        /// <summary>
        /// Returns the same block unchanged when there are no variables. Otherwise it builds a new
        /// block with one assignment for each variable, in dictionary enumeration order, followed
        /// by the original statements and templates. The assignments therefore run before any plan
        /// statement reads them.
        /// </summary>
        internal static ScopedStatementBlock AddVariables(ScopedStatementBlock configPlan, IReadOnlyDictionary<RuntimeVariableName, string> variables)
        {
            if (variables == null || variables.Count == 0)
                return configPlan;

            // The capacity is the exact final count: for example, 2 variables and 3 statements
            // give 5.
            var statements = new List<Statement>(configPlan.Statements.Count + variables.Count);

            foreach (var variable in variables)
            {
                statements.Add(new AssignVariableStatement(variable.Key, variable.Value));
            }

            statements.AddRange(configPlan.Statements);

            // The templates are carried over so template calls inside the plan still resolve in
            // the new block.
            return new ScopedStatementBlock(statements, configPlan.Templates.Values);
        }
    }
}
