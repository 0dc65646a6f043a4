/*
 * Runs every minute and creates a job execution for each eligible recurring job whose cron
 * schedule fires within the current time window. Each run's window starts at the end time stored
 * by the previous run, so consecutive windows abut. A fire time is taken as due when it falls
 * before the new end time. Jobs are filtered by flag and state codes before their schedules are
 * checked.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Privobex.Diagnostics;
using Privobex.Otter.Data;
using Privobex.Otter.Jobs;

namespace Privobex.Otter.Service.TaskRunners
{
    [DisplayName("Job Dispatcher")]
    [Description("Initiates executions as required for any recurring jobs that are ready to run.")]
    internal sealed class RecurringJobDispatcherRunner : TaskRunnerWithLoupe
    {
        /// <summary>
        /// This holds the end of the current scheduling window. It is set at initialization and
        /// advanced at the start of each run.
        /// </summary>
        private DateTimeOffset expectedNextRunTime;

        public override TimeSpan? TimedInterval => TimeSpan.FromMinutes(1);

        protected override Task InitializeAsync(CancellationToken cancellationToken)
        {
            // The first run's window therefore starts when the runner is initialized.
            this.expectedNextRunTime = DateTimeOffset.Now;
            return base.InitializeAsync(cancellationToken);
        }

        protected override async Task RunAsync(CancellationToken cancellationToken, object args)
        {
            // The old end time becomes this window's start, and the new end time is now plus one
            // minute. These assignments must happen before GetNextRunTime, which compares against
            // the updated field.
            var expectedNow = this.expectedNextRunTime;
            this.expectedNextRunTime = DateTimeOffset.Now + this.TimedInterval.Value;

            this.LogDebug("Getting list of recurring jobs to run...");
            // A job is kept only if it is flagged recurring, its state code is not "D", and its
            // latest execution run state is neither "X" nor "P".
            var recurringJobConfigs = (await DB.Jobs_GetJobsAsync("P", null, null))
                .Select(job => new
                {
                    job,
                    jobConfig = JobConfiguration.CreateFromJob(job)
                })
                .Where(a => (bool)a.job.Recurring_Indicator)
                .Where(a => a.job.JobState_Code != "D")
                .Where(a => a.job.Latest_ExecutionRunState_Code != "X" && a.job.Latest_ExecutionRunState_Code != "P")
                .Select(a => (a.job, a.jobConfig))
                .ToList();

            this.LogDebug($"Found {recurringJobConfigs.Count} jobs that are ready to run.");

            foreach (var (job, jobConfig) in recurringJobConfigs)
            {
                var nextRun = this.GetNextRunTime(expectedNow, jobConfig);
                if (nextRun != null)
                {
                    this.LogDebug($"Scheduled job {job.Job_Name} #{job.Job_Id} ready to run at {nextRun}.");
                    // The execution is created with its scheduled fire time in UTC rather than the
                    // current time.
                    var execId = (await DB.Executions_CreateExecutionAsync("J", nextRun.Value.UtcDateTime, null, null, null, job.Job_Id, null, null, null, null)).Value;
                    this.LogDebug($"Execution (id={execId}) created for scheduled job {job.Job_Name} #{job.Job_Id}.");
                }
            }
        }

        private DateTimeOffset? GetNextRunTime(DateTimeOffset expectedNow, JobConfiguration jobConfig)
        {
            // Quartz computes a single fire time for a cron trigger that starts at the window
            // start.
            var nextRuns = Quartz.TriggerUtils.ComputeFireTimes(
                (Quartz.Spi.IOperableTrigger)Quartz.TriggerBuilder.Create().WithCronSchedule(jobConfig.CronSchedule).StartAt(expectedNow).Build(), 
                null, 
                1
            );

            if (nextRuns.Count == 0)
                return null;

            // Suppose the previous run ended its window at 10:01 and this run sets the new end to
            // 10:02:02. A job firing at 10:02 is due. A job next firing at 10:05 returns null and
            // is considered again by a later run.
            if (nextRuns[0] < this.expectedNextRunTime)
                return nextRuns[0];
            else
                return null;
        }
    }
}
