/*
 * Offers a modal to start a one-off drift remediation job for one server or one server role, with
 * an optional environment filter, a start time and a simulation mode. ValidatePrivileges admits
 * users who can manage jobs in general, or in an environment tied to the requested server or role.
 * CreateChildControls resolves the ids to names and builds the form. On postback it creates the
 * job and records it as the latest execution on the target inside one database transaction, then
 * wakes the execution dispatcher.
 */
using System;
using System.Linq;
using Privobex.ExecutionEngine;
using Privobex.Otter.Data;
using Privobex.Otter.Jobs;
using Privobex.Otter.Web.Security;
using Privobex.Otter.WebApplication.Security;
using Privobex.Security;
using Privobex.Serialization;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.Otter.WebApplication.Pages.Jobs
{
    [CanonicalUrl("/jobs/create-remediating")]
    [ModalPage]
    [PageTitle("Remediate Drift")]
    sealed class CreateRemediatingJobPage : OtterSimplePage, Security.IPrivilegesValidator
    {
        /// <summary>
        /// Either id selects the remediation target; when both are given, the server takes
        /// precedence for the job name and for the latest-execution record.
        /// </summary>
        [QueryStringArgument(IsOptional = true)]
        public int? ServerId { get; set; }
        [QueryStringArgument(IsOptional = true)]
        public int? ServerRoleId { get; set; }

        public static string BuildUrl(int? serverId = null, int? serverRoleId = null)
            => HttpArgumentProvider.BuildUrl<CreateRemediatingJobPage>(Arg(nameof(ServerId), serverId), Arg(nameof(ServerRoleId), serverRoleId));

        /// <summary>
        /// Checks run from broadest to narrowest: general job-management rights first, then rights
        /// in any environment linked to the given server, then to the given role. Rights in any
        /// environment at all count only when neither id is given. Falling through every check
        /// throws a denial naming the current user.
        /// </summary>
        public void ValidatePrivileges()
        {
            if (WebUserContext.CanPerformTask(OtterSecuredTask.Jobs_Manage)) 
                return;
            if (WebUserContext.CanPerformTask(OtterSecuredTask.Jobs_Manage))
                return;

            if (this.ServerId is not null)
            {
                var environments = DB.Environments_GetEnvironmentsForContext(this.ServerId);
                var environmentIds = environments.Select(e => e.Environment_Id);

                if (WebUserContext.CanPerformTaskInAnyEnvironments(OtterSecuredTask.Jobs_Manage, environmentIds))
                    return;
            }

            if (this.ServerRoleId is not null)
            {
                var environments = DB.Environments_GetEnvironmentsForContext(ServerRole_Id: this.ServerRoleId);
                var environmentIds = environments.Select(e => e.Environment_Id);

                if (WebUserContext.CanPerformTaskInAnyEnvironments(OtterSecuredTask.Jobs_Manage, environmentIds))
                    return;
            }

            // A request that names a server or role the user lacks rights for never reaches this
            // broader check.
            if (this.ServerRoleId is null && this.ServerId is null)
            {
                var environments = DB.Context.Default.Environments_GetEnvironments();
                var environmentIds = environments.Select(e => e.Environment_Id).ToList();

                if (WebUserContext.CanPerformTaskInAnyEnvironments(OtterSecuredTask.Jobs_Manage, environmentIds))
                    return;
            }

            throw new SecuredTaskDeniedException(
                OtterSecuredTask.Jobs_Manage,
                WebUserContext.UserInfo.Name
            );
        }

        protected override void CreateChildControls()
        {
            // Ids that match no record yield null names.
            var serverName = (this.ServerId != null ? DB.Servers_GetServerSlim(this.ServerId, null)?.Server_Name : null);
            var serverRoleName = (this.ServerRoleId != null ? DB.ServerRoles_GetServerRole(this.ServerRoleId, null)?.ServerRole_Name : null);
            // With neither a server nor a role resolved there is nothing to remediate, so the
            // modal closes.
            if (serverName == null && serverRoleName == null)
            {
                this.CloseModalWindow();
                return;
            }

            var ctlEnvironmentFilter = new Controls.EnvironmentTagTextBox()
            {
                DefaultText = "all environments"
            };

            var ctlRunOnceSchedule = new RunOnceScheduleSelector();
            var chkSimulation = new AhCheckboxInput
            {
                LabelText = "Simulate (do not make any changes to drifted systems)"
            };
            var remediateDriftActionLink = new PostBackButtonLink("Remediate Drift", () =>
            {
                // A server target uses environment-and-roles matching and a role-only target uses
                // exclusive matching; the filter's selected names become the environment list.
                var jobConfig = new JobConfiguration()
                {
                    Async = true,
                    JobType = JobType.RemediateDrift,
                    ServerTargeting = this.ServerId.HasValue ? JobServerTargeting.EnvironmentAndRoles : JobServerTargeting.EnvironmentAndRolesExclusively,
                    EnvironmentNames = ctlEnvironmentFilter.SelectedEnvironmentNames,
                    Simulation = chkSimulation.Checked
                };
                // Only names that resolved are added, so a server-only request leaves the role
                // list empty of additions.
                if (serverName != null)
                    jobConfig.ServerNames.Add(serverName);
                if (serverRoleName != null)
                    jobConfig.ServerRoleNames.Add(serverRoleName);

                // Creating the job and marking it as the latest execution share one transaction.
                // Any exception rolls both back and is rethrown, and the commit runs only after
                // both steps succeed.
                using (var cn = new DB.Context())
                {
                    cn.BeginTransaction();
                    try
                    {
                        // The name uses the server when known, else the role; for example, server
                        // "web01" gives "Remediate drift on web01".
                        var jobId = cn.Jobs_CreateNonRecurringJob(
                            Job_Name: $"Remediate drift on {serverName ?? serverRoleName}",
                            Job_Configuration: Persistence.SerializeToPersistedObjectXml(jobConfig),
                            Start_Date: ctlRunOnceSchedule.StartDate?.ToUniversalTime(),
                            CreatedBy_User_Name: UserContext.Current?.UserInfo?.Name
                        );
                        // The else branch needs ServerRoleId set, and the earlier
                        // close-on-no-names check ensures that: a null ServerId with a resolved
                        // role name means the role id was given.
                        if (this.ServerId != null)
                            cn.Executions_SetLatestOnServers(this.ServerId.ToString(), jobId, jobId);
                        else
                            cn.Executions_SetLatestOnServerRole(this.ServerRoleId.Value, jobId);
                    }
                    catch
                    {
                        cn.RollbackTransaction();
                        throw;
                    }
                    cn.CommitTransaction();
                }

                // Ensure the job runs
                OtterServiceMessenger.RunExecuter("Execution Dispatcher");

                this.CloseModalWindow(true);
            });

            if (this.ServerId != null)
            {
                this.MainContent.Add(
                    new SlimFormField("Server:", new Controls.ServerButtonLink(serverName))
                );
            }

            // The environment filter is shown only for role-only requests; with a server present
            // it stays hidden, but its value still goes into the configuration.
            if (this.ServerRoleId != null)
            {
                MainContent.Add(
                    new SlimFormField("Server role:", new Controls.ServerButtonLink(serverRoleName)),
                    new SlimFormField("Environment filter:", ctlEnvironmentFilter)
                    {
                        Visible = (this.ServerId == null)
                    }
                );
            }

            MainContent.Add(
                ctlRunOnceSchedule,
                new SlimFormField("Options:", chkSimulation),
                new ActionButtonContainer(
                    remediateDriftActionLink,
                    new CloseModalButtonLink()
                )
            );
        }
    }
}
