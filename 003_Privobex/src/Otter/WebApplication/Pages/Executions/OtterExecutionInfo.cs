/*
 * Adapts one extended execution row to the combined execution-page contract. Create maps the row's
 * id, codes, dates, server and drift flag, works out the current web user's permissions, and
 * builds the title. Properties it doesn't assign keep their defaults.
 */
using Privobex.Otter.Web.Security;
using System;
using static Privobex.Otter.Data.Tables;
using Privobex.Otter.WebApplication.Pages.Servers;
using Privobex.Otter.WebApplication.Security;
using Privobex.Common.WebApplication.Pages.Executions;
using Privobex.Security;

namespace Privobex.Otter.WebApplication.Pages.Executions
{
    internal sealed class OtterExecutionInfo : ICombinedExecutionPageInfo
    {
        public static ICombinedExecutionPageInfo Create(Executions_Extended exec)
        {
            // A null row yields null rather than an empty object, so callers must check for null.
            if (exec == null)
                return null;

            // Unassigned members stay at their defaults: ApplicationName, PlanName and JobId are
            // null, and Legacy is false. Both permission flags reflect the current web user at
            // creation time. ServerUrl is null when the row has no server id, and an execution
            // with id 42 gets the title "Execution #42".
            return new OtterExecutionInfo
            {
                Id = exec.Execution_Id,
                RunStateCode = exec.ExecutionRunState_Code,
                ModeCode = exec.ExecutionType_Code,
                StatusCode = exec.ExecutionStatus_Code,
                StartDate = exec.Start_Date,
                EndDate = exec.End_Date,
                CanCancel = WebUserContext.CanPerformTask(OtterSecuredTask.Jobs_Manage),
                CanReExecute = false,
                CanViewDebugLogs = WebUserContext.CanPerformTask(OtterSecuredTask.Executions_ViewDebugLogs),
                ServerName = exec.Server_Name,
                ServerUrl = exec.Server_Id == null? null : ServerDetailsPage.BuildUrl(exec.Server_Name),
                DriftDetected = (bool?)exec.DriftDetected_Indicator,
                PageTitle = "Execution #" + exec.Execution_Id
            };
        }
        /// <summary>
        /// Every setter is private, so only Create fills these values.
        /// </summary>
        public int? ApplicationId { get; private set; }
        public string ApplicationName { get; private set; }
        public string BuildNumber { get; private set; }
        public bool CanCancel { get; private set; }
        public bool CanReExecute { get; private set; }
        public bool CanViewDebugLogs { get; private set; }
        public string CreatedByUserName { get; private set; }
        public DateTime? CreatedOnDate { get; private set; }
        public DateTime? EndDate { get; private set; }
        public int? EnvironmentId { get; private set; }
        public string EnvironmentName { get; private set; }
        public int Id { get; private set; }
        public int? JobId { get; private set; }
        public bool Legacy { get; private set; }
        public string ModeCode { get; private set; }
        public string PlanName { get; private set; }
        public int? RaftId { get; private set; }
        public string ReleaseName { get; private set; }
        public string ReleaseNumber { get; private set; }
        public string RunStateCode { get; private set; }
        public DateTime StartDate { get; private set; }
        public string StatusCode { get; private set; }
        public bool? DriftDetected { get; private set; }
        public string ServerName { get; private set; }
        public string ServerUrl { get; private set; }
        public string PageTitle { get; private set; }
    }
}
