/*
 * Tags log entries with one job. The job id is fixed at construction, the environment, server and
 * role ids can be set afterwards, and header notifications stay off.
 */
using Privobex.Otter.Data.Tables;
using Privobex.Otter.Diagnostics;

namespace Privobex.Otter.Service.PlanExecuter
{
    internal sealed class JobLogContext : IOtterLogContext
    {
        public JobLogContext(Jobs_Extended job)
        {
            this.JobId = job.Job_Id;
        }

        public int? EnvironmentId { get; set; }
        public int? JobId { get; }
        public int? ServerId { get; set; }
        public int? ServerRoleId { get; set; }
        public bool ShowHeaderNotification => false;
    }
}
