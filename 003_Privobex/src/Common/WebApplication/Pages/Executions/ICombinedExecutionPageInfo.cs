/*
 * Sets out, as read-only properties, what an execution page shows: identity, run-state, mode and
 * status codes, start and end times, creator, environment, application, release, build, raft, job,
 * plan, server name and link, drift result, the cancel, re-execute and debug-log permission flags,
 * and the page title. Nullable members let an execution have no such link.
 * OtterExecutionInfo.Create fills in one implementation.
 */
using System;

namespace Privobex.Common.WebApplication.Pages.Executions
{
    internal interface ICombinedExecutionPageInfo
    {
        int Id { get; }
        string RunStateCode { get; }
        string ModeCode { get; }
        string StatusCode { get; }
        DateTime StartDate { get; }
        DateTime? EndDate { get; }
        DateTime? CreatedOnDate { get; }
        string CreatedByUserName { get; }
        int? EnvironmentId { get; }
        string EnvironmentName { get; }
        int? ApplicationId { get; }
        string ApplicationName { get; }
        string ReleaseName { get; }
        string ReleaseNumber { get; }
        string BuildNumber { get; }
        int? RaftId { get; }
        int? JobId { get; }
        string PlanName { get; }
        bool Legacy { get; }
        bool CanViewDebugLogs { get; }
        bool CanCancel { get; }
        bool CanReExecute { get; }
        bool? DriftDetected { get; }
        string ServerName { get; }
        string ServerUrl { get; }

        string PageTitle { get; }
    }
}
