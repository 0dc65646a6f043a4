/*
 * Every minute, finds recurring jobs that are not in state "D" and whose latest execution is not
 * in state "X" or "P". For each such job whose cron schedule fires within the current window, it
 * creates a job execution. The window runs from the time this run was expected to the time the
 * next run is expected. Because each window ends where the next begins, consecutive runs cover
 * back-to-back spans.
 */
using Privobex.Diagnostics;
using Privobex.Otter.Data;
using Privobex.Otter.Jobs;
using Quartz;

namespace Privobex.Otter.Service.TaskRunners;

[DisplayName("Job Dispatcher")]
[Description("Initiates executions as required for any recurring jobs that are ready to run.")]
internal sealed class RecurringJobDispatcherRunner : TaskRunner
{
    /// <summary>
    /// The start of the next window. It is set to the current time at initialization and advanced
    /// at the start of each run.
    /// </summary>
    private DateTimeOffset expectedNextRunTime;

    public override TimeSpan TimedInterval => new(0, 1, 0);

    protected override Task InitializeAsync(CancellationToken cancellationToken)
    {
        this.expectedNextRunTime = DateTimeOffset.Now;
        return base.InitializeAsync(cancellationToken);
    }

    protected override async Task RunAsync(object? args, CancellationToken cancellationToken)
    {
        var expectedNow = this.expectedNextRunTime;
        // This is advanced before jobs are evaluated, so GetNextRunTime compares against the end
        // of this run's window.
        this.expectedNextRunTime = DateTimeOffset.Now + this.TimedInterval;

        this.LogDebug("Getting list of recurring jobs to run...");

        var ready = (from job in await DB.Jobs_GetJobsAsync("P", null, null)
                     let jobConfig = JobConfiguration.CreateFromJob(job)
                     where job.Recurring_Indicator
                     where job.JobState_Code != "D"
                     where job.Latest_ExecutionRunState_Code is not "X" and not "P"
                     select (job, jobConfig)).ToList();

        this.LogDebug($"Found {ready.Count} jobs that are ready to run.");

        foreach (var (job, jobConfig) in ready)
        {
            var jobTime = this.GetNextRunTime(expectedNow, jobConfig);
            if (jobTime != null)
            {
                this.LogDebug($"Scheduled job {job.Job_Name} #{job.Job_Id} ready to run at {jobTime}.");

                // The execution is dated at the scheduled fire time in UTC, not at the moment this
                // runner noticed it.
                var result = await DB.Executions_CreateExecutionAsync("J", jobTime.Value.UtcDateTime, null, null, null, job.Job_Id, null, null, null, null);
                var execId = result.Value;

                this.LogDebug($"Execution (id={execId}) created for scheduled job {job.Job_Name} #{job.Job_Id}.");
            }
        }
    }

    private DateTimeOffset? GetNextRunTime(DateTimeOffset expectedNow, JobConfiguration jobConfig)
    {
        // Only the first fire time at or after expectedNow is computed, so at most one execution
        // per job is created per run. For example, the schedule "0 0/5 * * * ?" with a window of
        // 10:04 to 10:05:30 returns 10:05.
        var fireTimes = TriggerUtils.ComputeFireTimes((Quartz.Spi.IOperableTrigger)TriggerBuilder.Create().WithCronSchedule(jobConfig.CronSchedule).StartAt(expectedNow).Build(), null, 1);
        if (!fireTimes.Any())
            return null;

        if (fireTimes[0] < this.expectedNextRunTime)
            return fireTimes[0];
        else
            return null;
    }
}
