/*
 * Every minute, loads pending jobs, keeps those that are due, and creates one execution for each
 * of them in the same database context. A job is due when its schedule, if it has one, says it
 * should run given its last run, and its start date, if set, is already past. Orchestration jobs
 * get ExecutionOnly mode and all other job types get CollectionAndExecution.
 */
using System;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Gibraltar.Agent;
using Privobex.Agents;
using Privobex.Diagnostics;
using Privobex.Documentation;
using Privobex.Otter.Data;
using Privobex.Otter.Data.Domains;
using Privobex.Otter.Extensibility.Operations;
using Privobex.Otter.Extensions;
using Privobex.Otter.Schedules;
using Privobex.Serialization;

namespace Privobex.Otter.Service.PlanExecuter
{
    [DisplayName("Job Dispatcher")]
    [Description("Initiates executions as required for any jobs that are ready to run.")]
    internal sealed class JobDispatcherRunner : TaskRunnerWithLoupe
    {
        public override TimeSpan? TimedInterval => new TimeSpan(0, 1, 0);

        protected override async Task RunAsync(CancellationToken cancellationToken, object args)
        {
            this.LogDebug("Getting list of jobs to run...");

            // The time is captured once, so every job's start date is compared against the same
            // instant.
            var now = DateTime.UtcNow;

            using (var db = new DB.Context())
            {
                var jobs = (await db.Jobs_GetJobsAsync(jobStateCode: JobStateCode.Pending)).Select(job => new
                {
                    job,
                    schedule = job.Schedule_Configuration != null ? (Schedule)Persistence.DeserializeFromPersistedObjectXml(job.Schedule_Configuration) : null
                })
                .Where(a =>
                {
                    if (a.schedule != null)
                    {
                        // The stored last-run date is given a zero offset, so it is treated as
                        // UTC; a job that has never run passes null.
                        if (!a.schedule.ShouldRun(a.job.LastRun_Date.HasValue ? (DateTimeOffset?)new DateTimeOffset(a.job.LastRun_Date.Value, TimeSpan.Zero) : null))
                        {
                            return false;
                        }
                    }

                    if (a.job.Start_Date.HasValue)
                    {
                        // The start date must be strictly earlier than now; a job with neither a
                        // schedule nor a start date is always selected.
                        return a.job.Start_Date.Value < now;
                    }

                    return true;
                })
                .Select(a => a.job)
                .ToList();

                this.LogDebug($"Found {jobs.Count} jobs that are ready to run.");

                foreach (var job in jobs)
                {
                    // Executions are created one at a time, in list order, each awaited before the
                    // next.
                    await db.Executions_CreateExecutionAsync(
                        jobTypeCode: job.JobType_Code == JobTypeCode.Orchestration ? ExecutionMode.ExecutionOnly : ExecutionMode.CollectionAndExecution,
                        jobId: job.Job_Id,
                        simulation: job.Simulation_Indicator
                    );
                }
            }
        }
    }
}
