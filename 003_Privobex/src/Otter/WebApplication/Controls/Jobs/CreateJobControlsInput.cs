/*
 * Holds the starting values for CreateJobControls, built from a plan name alone, a stored job
 * record or a job template. Default uses the private constructor, which sets empty server, role
 * and environment lists and nothing else.
 */
using System.Collections.Generic;
using System.Linq;
using Privobex.Otter.Data;
using Privobex.Otter.Jobs;

#nullable enable

namespace Privobex.Otter.WebApplication.Controls.Jobs
{
    internal sealed class CreateJobControlsInput
    {
        private CreateJobControlsInput()
        {
            this.Environments = Enumerable.Empty<string>();
            this.Servers = Enumerable.Empty<string>();
            this.ServerRoles = Enumerable.Empty<string>();
        }
        public CreateJobControlsInput(string planName)
            : this()
        {
            this.PlanName = planName;
        }
        public CreateJobControlsInput(DB.Outputs.Jobs_GetJob jobData)
        {
            // The lists are deferred LINQ Select projections over jobData and are enumerated only
            // when the tag boxes read them.
            this.Environments = jobData.Environments_Extended.Select(e => e.Environment_Name);
            this.Servers = jobData.Servers_Extended.Select(s => s.Server_Name);
            this.ServerRoles = jobData.ServerRoles_Extended.Select(r => r.ServerRole_Name);
            // Only the first job row is used. With no row, PlanName and JobName stay null and the
            // target falls back to Direct.
            var job = jobData.Jobs_Extended.FirstOrDefault();
            this.PlanName = job?.Plan_Name;
            this.JobName = job?.Job_Name;
            this.TargetCode = job?.JobTarget_Code ?? Data.Domains.JobTargetCode.Direct;
        }
        public CreateJobControlsInput(JobTemplate template)
        {
            this.Environments = template.EnvironmentNames;
            this.Servers = template.ServerNames;
            this.ServerRoles = template.RoleNames;
            this.PlanName = template.PlanName;
            this.JobName = template.JobName;
            // Servers targeting maps to Direct; any other targeting value maps to Indirect.
            this.TargetCode = template.Targeting == JobTemplateTargeting.Servers ? Data.Domains.JobTargetCode.Direct : Data.Domains.JobTargetCode.Indirect;
        }

        public IEnumerable<string> Environments { get; }
        public IEnumerable<string> Servers { get; }
        public IEnumerable<string> ServerRoles { get; }
        public string? PlanName { get; }
        public string? JobName { get; }
        public string TargetCode { get; }

        public static CreateJobControlsInput Default = new();
    }
}
