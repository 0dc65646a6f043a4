/*
 * Base for execution pages that read a required ExecutionId from the query string. The subclass's
 * GetExecutionInfo is loaded lazily, on first read of ExecutionInfo. ExecutionData turns that info
 * into display strings and flags: formatted times, run time, a combined status, and pending-state
 * hints.
 */
using System;
using Privobex.Otter.Data.Domains;
using Privobex.Otter.Data.Tables;
using Privobex.Web.Controls;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.Common.WebApplication.Pages.Executions
{
    internal abstract class ExecutionPageBase : SharedSimplePage
    {
        private Lazy<ICombinedExecutionPageInfo> getExecutionInfo;

        public ExecutionPageBase()
        {
            // The Lazy makes GetExecutionInfo run at most once per page instance, on the first
            // read of ExecutionInfo rather than during construction.
            this.getExecutionInfo = new Lazy<ICombinedExecutionPageInfo>(this.GetExecutionInfo);
        }

        [QueryStringArgument]
        public int ExecutionId { get; set; }

        public ICombinedExecutionPageInfo ExecutionInfo => this.getExecutionInfo.Value;
        public abstract ICombinedExecutionPageInfo GetExecutionInfo();

        /// <summary>
        /// Uses seconds under a minute, for example 42.3 gives "42s" through the
        /// two-significant-digit G2 format. Under an hour it uses minutes and seconds, so 125
        /// seconds gives "2min 5s". Otherwise it uses whole hours and minutes, such as "3h 4min".
        /// </summary>
        protected static string FormatTimeSpan(TimeSpan time)
        {
            double totalSeconds = time.TotalSeconds;
            if (totalSeconds < 60)
                return $"{totalSeconds:G2}s";

            var totalMinutes = time.TotalMinutes;
            if (totalMinutes < 60)
                return $"{(int)totalMinutes}min {time.Seconds}s";

            return $"{(int)time.TotalHours}h {time.Minutes}min";
        }

        public sealed class ExecutionData
        {
            public ExecutionData(ICombinedExecutionPageInfo execution)
            {
                this.environmentName = execution.EnvironmentName;
                this.startTime = SharedSimplePage.FormatUtcDateTime(execution.StartDate);
                this.endTime = SharedSimplePage.FormatUtcDateTime(execution.EndDate);
                // A missing EndDate is replaced by the current UTC time, so a running execution
                // shows its elapsed time so far.
                this.runTime = FormatTimeSpan(((execution.EndDate) ?? DateTime.UtcNow) - execution.StartDate);
                this.relativeRunTime = AH.RelativeDate(execution.StartDate, DateTime.UtcNow);

                this.status = GetConflatedStatus(execution.RunStateCode, execution.StatusCode);
                // Duration makes the gap absolute, so any pending execution whose start differs
                // from now by more than one second in either direction sets this flag.
                this.futureExecution = execution.RunStateCode == ExecutionRunState.Pending && execution.StartDate.Subtract(DateTime.UtcNow).Duration() > TimeSpan.FromSeconds(1);
                // Set when a pending execution's start time is more than 20 seconds in the past.
                this.possiblyFrozenExecution = execution.RunStateCode == ExecutionRunState.Pending && execution.StartDate.AddSeconds(20) < DateTime.UtcNow;

                this.createdBy = string.IsNullOrEmpty(execution.CreatedByUserName) ? null : SharedSimplePage.FormatFriendlyUserActionTime(execution.CreatedByUserName, execution.CreatedOnDate, Otter.Web.DateTimeFormat.FullDateLocalTime);
                this.driftDetected = execution.DriftDetected;
                this.serverName = execution.ServerName;
                this.serverUrl = execution.ServerUrl;
            }

            public string applicationName { get; }
            public string environmentName { get; }
            public string startTime { get; }
            public string endTime { get; }
            public string runTime { get; }
            public string relativeRunTime { get; }
            public string status { get; }
            public bool futureExecution { get; }
            public bool possiblyFrozenExecution { get; }
            public string createdBy { get; }
            public bool? driftDetected { get; }
            public string serverName { get; }
            public string serverUrl { get; }

            /// <summary>
            /// Once completed, the execution's status name is shown, such as its success or
            /// failure. Before that, the run-state name is shown instead.
            /// </summary>
            private static string GetConflatedStatus(string runState, string status)
            {
                return runState == ExecutionRunState.Completed
                    ? ExecutionStatus.GetName(status)
                    : ExecutionRunState.GetName(runState);
            }
        }
    }
}
