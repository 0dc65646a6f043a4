/*
 * Serves as a base for execution pages that take an ExecutionId from the query string and load
 * that execution's extended record through a lazily built value. ExecutionInfo reads that value,
 * and the nested ExecutionData turns such a record into display strings and state flags using
 * FormatTimeSpan.
 */
using System;
using Privobex.Otter.Data;
using Privobex.Otter.Web;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

#nullable enable

namespace Privobex.Otter.WebApplication.Pages.Executions;

internal abstract class ExecutionPageBase : OtterSimplePage
{
    /// <summary>
    /// Built once in the constructor; its lambdas read ExecutionId only when invoked, so a value
    /// bound after construction is the one queried.
    /// </summary>
    private LazyAsync<Tables.Executions_Extended> getExecution;

    protected ExecutionPageBase()
    {
        this.getExecution = new(
            () => DB.Executions_GetExecution(this.ExecutionId),
            () => DB.Executions_GetExecutionAsync(this.ExecutionId)
        );
    }

    [QueryStringArgument]
    public int ExecutionId { get; set; }

    public Tables.Executions_Extended ExecutionInfo => this.getExecution.Value;

    /// <summary>
    /// Example: 5.67s gives "5.7s", 125s gives "2min 5s", 3725s gives "1h 2min".
    /// </summary>
    protected static string FormatTimeSpan(TimeSpan time)
    {
        var totalSeconds = time.TotalSeconds;

        if (totalSeconds < 60)
            return $"{totalSeconds:G2}s";

        var totalMinutes = time.TotalMinutes;
        if (totalMinutes < 60)
            return $"{(int)totalMinutes}min {time.Seconds}s";

        return $"{(int)time.TotalHours}h {time.Minutes}min";
    }

    public sealed class ExecutionData
    {
        public ExecutionData(Tables.Executions_Extended execution)
        {
            this.startTime = WUtil.FormatUtcDateTime(execution.Start_Date);
            this.createdBy = execution.CreatedBy_User_Name ?? "SYSTEM";

            this.endTime = WUtil.FormatUtcDateTime(execution.End_Date);
            // A missing End_Date means the run time is measured up to the current UTC time.
            this.runTime = ExecutionPageBase.FormatTimeSpan((execution.End_Date ?? DateTime.UtcNow) - execution.Start_Date);
            this.relativeRunTime = AH.RelativeDate(execution.Start_Date, DateTime.UtcNow);

            this.status = ExecutionData.GetConflatedStatus(execution.ExecutionRunState_Code, execution.ExecutionStatus_Code);
            // Duration makes the gap absolute, so a pending run whose start is more than a second
            // away from now, in either direction, sets this flag.
            this.futureExecution = execution.ExecutionRunState_Code == "P" && (execution.Start_Date - DateTime.UtcNow).Duration() > TimeSpan.FromSeconds(1);
            // Set for a pending run whose start passed over 20 seconds ago.
            this.possiblyFrozenExecution = execution.ExecutionRunState_Code == "P" && execution.Start_Date.AddSeconds(20) < DateTime.UtcNow;
        }

        public string startTime { get; }
        public string endTime { get; }
        public string runTime { get; }
        public string relativeRunTime { get; }
        public string status { get; }
        public bool futureExecution { get; }
        public bool possiblyFrozenExecution { get; }

        public string createdBy { get; }

        private static string GetConflatedStatus(string runState, string? status)
        {
            // Only run state "C" shows the execution status name; any other state shows its run
            // state name.
            if (runState == "C")
                return Domains.ExecutionStatus.GetName(status);
            return Domains.ExecutionRunState.GetName(runState);
        }
    }
}
