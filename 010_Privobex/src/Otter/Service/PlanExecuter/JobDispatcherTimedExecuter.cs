/*
 * Periodically finds pending jobs whose schedule and start date allow them to run, and starts each
 * as a background task keyed by job id unless a task for that id is still running. Each task
 * reloads the job, builds a plan executer, runs it while it is registered in the running list,
 * then records the job's new state. Configuration jobs get one server-context block per targeted
 * server, built from that server's roles. Orchestration jobs compile a plan from a raft and wrap
 * it according to how many servers the job names. State moves to Running before the run, then to
 * Pending for scheduled jobs or Completed otherwise, and to Faulted when an exception escapes
 * setup or cleanup.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Privobex.Data;
using Privobex.Diagnostics;
using Privobex.ExecutionEngine;
using Privobex.ExecutionEngine.Parser;
using Privobex.ExecutionEngine.Parser.Processor;
using Privobex.ExecutionEngine.Variables;
using Privobex.Otter.Data;
using Privobex.Otter.Data.DB.Outputs;
using Privobex.Otter.Data.Tables;
using Privobex.Otter.PlanExecuter;
using Privobex.Otter.Extensibility.RaftRepositories;
using Privobex.Otter.Schedules;
using Privobex.Serialization;
using Privobex.TimedExecuter;

namespace Privobex.Otter.Service.PlanExecuter
{
    internal sealed class JobDispatcherTimedExecuter : PlanTimedExecuterBase
    {
        public override bool AllowTrigger => true;

        protected override int Throttle => 60;

        protected override async Task ExecuteAsync(CancellationToken cancellationToken, object args)
        {
            this.LogDebug("Getting list of jobs to run...");

            // One timestamp is taken per pass; it is used for the start-date test and passed with
            // every state update this pass triggers.
            var now = DateTime.UtcNow;

            var pendingJobs = await new DB.Context(false).Jobs_GetJobsAsync(null, Domains.JobStateCode.Pending).ConfigureAwait(false);

            // A job is startable when it has no schedule or its schedule says it should run, given
            // the last run date read as UTC or null if it never ran, and when its start date is
            // null or strictly earlier than now; a start date exactly equal to now waits for a
            // later pass.
            var startableJobs = pendingJobs
                .Select(j => new
                {
                    job = j,
                    schedule = j.Schedule_Configuration != null ? (Schedule)Persistence.DeserializeFromPersistedObjectXml(j.Schedule_Configuration) : null
                })
                .Where(
                    a => (a.schedule == null || a.schedule.ShouldRun(a.job.LastRun_Date != null ? new System.DateTimeOffset(a.job.LastRun_Date.Value, TimeSpan.Zero) : default(System.DateTimeOffset?))) && (a.job.Start_Date != null ? a.job.Start_Date < now : true)
                )
                .Select(a => a.job).ToList();

            this.LogDebug($"Found {startableJobs.Count} jobs that are ready to run.");

            foreach (var job in startableJobs)
            {
                // A previous run of the same job may still be in progress, and starting it again
                // would run the job twice at once.
                if (this.IsTaskRunning(job.Job_Id))
                    continue;

                this.StartBackgroundTask(job.Job_Id, c => BeginJob(c, job, now), "Executing job", new JobLogContext(job));
            }
        }

        /// <summary>
        /// The job row from the pending list decides the job type and the final state; the full
        /// details used to build the executer are loaded again by id.
        /// </summary>
        private static async Task BeginJob(BackgroundTaskContext<int> context, Jobs_Extended job, DateTime now)
        {
            try
            {
                var jobInfo = await new DB.Context(false).Jobs_GetJobAsync(job.Job_Id).ConfigureAwait(false);
                ServicePlanExecuter executer;

                // Every type other than Configuration, not only orchestration, takes the
                // raft-script path.
                if (job.JobType_Code != Domains.JobTypeCode.Configuration)
                    executer = BuildOrchestrationExecuter(jobInfo, context);
                else
                    executer = BuildConfigurationExecuter(jobInfo, context);

                // A null executer means the raft, the plan or the compile failed, or no server
                // yielded a plan. Throwing here skips the finally below and lands in the outer
                // catch, which marks the job Faulted.
                if (executer == null)
                    throw new InvalidOperationException("Job failed when attempting to build an executer.");

                try
                {
                    try
                    {
                        AddToRunningList(executer);

                        context.LogInformation($"Beginning execution for {job.Job_Name} job...");

                        // The executer is already in the running list before the state becomes
                        // Running.
                        await new DB.Context(false).Executions_UpdateJobStateAsync(job.Job_Id, Domains.JobStateCode.Running).ConfigureAwait(false);
                        await executer.RunAsync().ConfigureAwait(false);

                        context.LogInformation($"Execution for {job.Job_Name} Job completed successfully.");
                    }
                    catch (Exception ex)
                    {
                        // Run failures are logged and swallowed, so the job still ends Pending or
                        // Completed here, not Faulted.
                        context.LogWithDetails(MessageLevel.Error, $"An unhandled exception occurred during execution of job {job.Job_Name} (ID={job.Job_Id}): {ex.Message}", ex.ToString());
                    }
                }
                finally
                {
                    RemoveFromRunningList(executer);
                    // Pools are released only when the run got an execution id.
                    if (executer.ExecutionId != null)
                        Execution.ResourcePools.ResourcePoolManager.Instance.ReleaseAllForExecution(executer.ExecutionId.Value);

                    // A scheduled job goes back to Pending so a later pass can start it again when
                    // its schedule allows.
                    var finalState = (job.Schedule_Id != null) ? Domains.JobStateCode.Pending : Domains.JobStateCode.Completed;
                    await new DB.Context(false).Executions_UpdateJobStateAsync(job.Job_Id, finalState, now).ConfigureAwait(false);
                }
            }
            catch (Exception ex)
            {
                context.LogWithDetails(MessageLevel.Error, $"An unhandled exception occurred attempting to start job {job.Job_Name} (ID={job.Job_Id}): {ex.Message}", ex.ToString());
                // If this update throws as well, the exception leaves the background task
                // unhandled here.
                await new DB.Context(false).Executions_UpdateJobStateAsync(job.Job_Id, Domains.JobStateCode.Faulted, now).ConfigureAwait(false);
            }
        }

        private static ServicePlanExecuter BuildConfigurationExecuter(Jobs_GetJob jobInfo, BackgroundTaskContext<int> context)
        {
            // First throws when the details hold no job row; that exception reaches BeginJob's
            // outer catch.
            var job = jobInfo.Jobs_Extended.First();

            IEnumerable<Servers_Extended> targetServers;
            // Servers named on the job take precedence; otherwise the servers are resolved from
            // the job's roles and environments.
            if (jobInfo.Servers_Extended.Count > 0)
            {
                context.LogDebug($"Configuration job is targeting {jobInfo.Servers_Extended.Count} servers by name.");
                targetServers = jobInfo.Servers_Extended;
            }
            else
            {
                context.LogDebug("Configuration job is targeting servers by roles and environments.");
                targetServers = DB.Jobs_GetServersForExecution(job.Job_Id);
            }

            // Each server's roles are loaded; when the job lists roles, only the server's roles
            // that match one are kept. For example, a server with roles A and B and a job listing
            // B gets a plan for B only, and a job listing no roles gets A and B. Servers whose
            // plan comes back null are dropped.
            var servers = (from server in targetServers
                           let allRoles = DB.Servers_GetServer(server.Server_Id).ServerRoles_Extended
                           let filteredroles = allRoles.Join(
                               jobInfo.ServerRoles_Extended,
                               srole => srole.ServerRole_Id,
                               jsr => jsr.ServerRole_Id,
                               (srole, jsr) => srole
                           )
                           let roles = jobInfo.ServerRoles_Extended.Any() ? filteredroles : allRoles
                           let serverPlan = BuildConfigurationPlan(server, roles.ToList(), context)
                           where serverPlan != null
                           select new SetContextStatement("server", server.Server_Name, serverPlan)
                           {
                               Description = server.Server_Name
                           }).ToList();

            // No server produced a plan, so there is nothing to run.
            if (servers.Count == 0)
                return null;

            var script = new ScopedStatementBlock(servers);
            var otterContext = new OtterContext().WithJob(job.Job_Id);
            var serverNames = servers.Select(s => s.ContextValue);

            // Configuration runs get an empty variable set, unlike orchestration runs, which
            // receive the raft's variables.
            return new ServicePlanExecuter(script, PlanExecutionMode.Configuration, job.Simulation_Indicator, job.Raft_Name, new Dictionary<RuntimeVariableName, string>(), otterContext, serverNames);
        }
        private static ServicePlanExecuter BuildOrchestrationExecuter(Jobs_GetJob jobInfo, BackgroundTaskContext<int> context)
        {
            var job = jobInfo.Jobs_Extended.First();
            int jobId = job.Job_Id;
            // The job's plan name is looked up as an Operation item in the raft.
            var type = RaftItemType.Operation;
            IReadOnlyDictionary<RuntimeVariableName, string> raftVariables;
            ScriptProcessorOutput scriptProcessorOutput;

            // Raft_Id.Value throws when the job has no raft id, and BeginJob's outer catch then
            // marks the job Faulted.
            using (var raft = RaftRepository.OpenRaft(job.Raft_Id.Value))
            {
                if (raft == null)
                {
                    context.LogWithDetails(MessageLevel.Error, "Error processing job script " + job.Plan_Name, $"Raft \"{job.Raft_Name}\" could not be opened.");
                    return null;
                }

                using (var stream = raft.OpenRaftItem(type, job.Plan_Name, FileMode.Open, FileAccess.Read))
                {
                    if (stream == null)
                    {
                        context.LogWithDetails(MessageLevel.Error, "Error processing job script " + job.Plan_Name, $"A \"{type}\" named \"{job.Plan_Name}\" could not be opened in raft \"{job.Raft_Name}\".");
                        return null;
                    }

                    scriptProcessorOutput = Compiler.Compile(stream);
                }

                // Variables are read while the raft is still open, before the using block disposes
                // it.
                raftVariables = raft.GetVariables();
            }

            // A null script means compilation failed; all compiler errors go into one log entry,
            // one per line.
            if (scriptProcessorOutput.Script == null)
            {
                context.LogWithDetails(MessageLevel.Error, "Error processing job script " + job.Plan_Name, string.Join(Environment.NewLine, scriptProcessorOutput.Errors));
                return null;
            }

            ScopedStatementBlock script;
            // The wrapping depends on how many servers the job names: none runs the script as is,
            // one sets the server context once, and several iterate over the server names.
            if (jobInfo.Servers_Extended.Count == 0)
            {
                context.LogDebug($"Job {jobId} has no servers, server roles, or environments defined.");
                script = scriptProcessorOutput.Script;
            }
            else if (jobInfo.Servers_Extended.Count == 1)
            {
                context.LogDebug($"Job {jobId} targets {jobInfo.Servers_Extended.Count} servers by name.");
                script = new ScopedStatementBlock(new Statement[]
                {
                    new SetContextStatement("server", jobInfo.Servers_Extended[0].Server_Name, scriptProcessorOutput.Script)
                });
            }
            else
            {
                // For example, three named servers build an array of three names, and each
                // iteration runs the script asynchronously with that name as the server context.
                context.LogDebug($"Job {jobId} targets {jobInfo.Servers_Extended.Count} indirectly.");
                script = new ScopedStatementBlock(new Statement[]
                {
                    new ContextIterationStatement("server", new ProcessedString(new ArrayTextValue(jobInfo.Servers_Extended.Select(s => new LiteralTextValue(s.Server_Name)))).ToString(), new ScopedStatementBlock(new Statement[]
                    {
                        new ExecutionDirectiveStatement(scriptProcessorOutput.Script, new ExecutionDirective { Asynchronous = true })
                    }))
                });
            }

            IEnumerable<string> selectedServers;
            // The executer gets the named servers, or every server in the database when the job
            // names none.
            if (jobInfo.Servers_Extended.Count > 0)
                selectedServers = jobInfo.Servers_Extended.Select(s => s.Server_Name);
            else
                selectedServers = DB.Servers_GetServers().Select(s => s.Server_Name);

            var otterContext = new OtterContext().WithJob(jobId);
            return new ServicePlanExecuter(script, PlanExecutionMode.Orchestration, job.Simulation_Indicator, job.Raft_Name, raftVariables, otterContext, selectedServers);
        }
    }
}
