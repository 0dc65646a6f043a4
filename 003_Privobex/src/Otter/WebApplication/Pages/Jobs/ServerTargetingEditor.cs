/*
 * Builds the form control for choosing which servers a job runs against: by server name, by
 * environment, by role within environments, or custom targeting inside the script. The constructor
 * reads environments, server-to-environment links and roles from the database. It offers only the
 * servers and environments where the current user may manage jobs, and it shows each tag box only
 * for the targeting modes that use it. The properties read and write the selected mode and tag
 * selections. WriteToInstance copies them onto a job configuration, and Validate checks that the
 * chosen mode has the selections it needs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Privobex.Data;
using Privobex.Extensibility.RaftRepositories;
using static Privobex.PrivobexLib.Util;
using static Privobex.Otter.Data.Tables;
using Privobex.Otter.Jobs;
using Privobex.Otter.Rafts;
using Privobex.Otter.Web.Security;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.SimpleHtml;
using static Privobex.Otter.Data.DB;

namespace Privobex.Otter.WebApplication.Pages.Jobs
{
    internal sealed class ServerTargetingEditor : SimplePageControl, ISimpleValidator
    {
        private readonly Select ddlServerTargets;
        private readonly TagTextBox2 lstServers;
        private readonly TagTextBox2 lstServerRoles;
        private readonly TagTextBox2 lstEnvironments;
        /// <summary>
        /// A reference to the custom option is kept so that CustomTargetingEnabled can hide or show
        /// it after construction.
        /// </summary>
        private readonly Option optCustomServerTargeting;

        public ServerTargetingEditor(JobConfiguration initialValues = null)
        {
            this.ddlServerTargets = new Select(
                new Option("Specific servers by name", JobServerTargeting.Servers.ToString()),
                new Option("All servers in environment(s)", JobServerTargeting.Environments.ToString()),
                new Option("Specify roles and environments", JobServerTargeting.EnvironmentRoles.ToString()),
                this.optCustomServerTargeting = new Option("Custom server targeting (use \"for server\" in OtterScript)", JobServerTargeting.Custom.ToString())
            )
            {
                ["data-ahvalidator"] = "{}"
            };

            using (var db = new Context())
            {
                var allEnvironments = db.Environments_GetEnvironments();
                var environments = allEnvironments.ToSortedList(e => e.Environment_Id);
                // The result maps each server id to the environment objects it belongs to. It is
                // looked up by id in the sorted list, so a server linked to several environments
                // yields several entries.
                var environmentServers = db.EnvironmentServers_GetEnvironmentServers().ToLookup(s => s.Server_Id, s => environments[s.Environment_Id]);
                var roleServers = db.ServerRoles_GetAllServerRoleServers();

                // A server is offered only if the user may manage jobs in at least one of that
                // server's environments, as given by the lookup built above.
                var servers = Servers_GetServers().Where(s => WebUserContext.CanPerformTaskInAnyEnvironments(OtterSecuredTask.Jobs_Manage, environmentServers[s.Server_Id])).ToList();

                this.lstServers = new TagTextBox2(servers.Select(s => s.Server_Name));
                // When the only visible server is the local server (named "localhost" by its page,
                // in any case), it is preselected so a single-server install needs no extra input.
                if (servers.Count==1 && string.Equals(servers[0].Server_Name, "localhost", StringComparison.OrdinalIgnoreCase))
                {
                    this.lstServers.SelectedTags.Add(servers[0].Server_Name);
                }

                this.lstServerRoles = new TagTextBox2(db.ServerRoles_GetServerRolesSlim().Select(s => s.ServerRole_Name));
                // Environments are filtered one by one with the environment's own id, rather than
                // through server membership.
                this.lstEnvironments = new TagTextBox2(allEnvironments.Where(e => WebUserContext.CanPerformTask(OtterSecuredTask.Jobs_Manage, e.Environment_Id)).Select(e => e.Environment_Name));

                // The environments field appears for two modes, Environments and EnvironmentRoles.
                // The servers and roles fields each appear for one mode only.
                this.Controls.Add(
                    new SlimFormField("Server targeting:", this.ddlServerTargets),
                    new Hideable(new SlimFormField("Servers:", this.lstServers))
                    {
                        Hideable.ShowIf(this.ddlServerTargets, JobServerTargeting.Servers.ToString())
                    },
                    new Hideable(new SlimFormField("Servers roles:", this.lstServerRoles))
                    {
                        Hideable.ShowIf(this.ddlServerTargets, JobServerTargeting.EnvironmentRoles.ToString())
                    },
                    new Hideable(new SlimFormField("Environments:", this.lstEnvironments))
                    {
                        Hideable.ShowIf(this.ddlServerTargets, JobServerTargeting.EnvironmentRoles.ToString()),
                        Hideable.ShowIf(this.ddlServerTargets, JobServerTargeting.Environments.ToString()),
                    }
                );

                if (initialValues != null)
                {
                    // Custom targeting stays available unless the script is an orchestration plan
                    // whose name lacks the ".otter" suffix. For example, a plan named
                    // "deploy.otter" keeps it, and a plan named "deploy" hides it. With no
                    // ScriptId, the comparison is against null, so the option stays visible.
                    this.CustomTargetingEnabled = initialValues.ScriptId?.ItemType != RaftItemType.OrchestrationPlan || initialValues.ScriptId?.ItemName?.EndsWith(".otter") == true;
                    this.ServerTargeting = initialValues.ServerTargeting;
                    this.ServerNames = initialValues.ServerNames.ToList();
                    this.ServerRoleNames = initialValues.ServerRoleNames.ToList();
                    this.EnvironmentNames = initialValues.EnvironmentNames.ToList();
                }
            }
        }

        /// <summary>
        /// All three lists are reset first, and then only the lists used by the selected mode are
        /// filled. Custom targeting therefore leaves all three empty, and stale names from other
        /// modes are never carried over. ToList gives the configuration its own lists instead of
        /// the live tag collections.
        /// </summary>
        internal void WriteToInstance(JobConfiguration jobConfig)
        {
            jobConfig.ServerTargeting = this.ServerTargeting;
            jobConfig.ServerNames = new List<string>();
            jobConfig.ServerRoleNames = new List<string>();
            jobConfig.EnvironmentNames = new List<string>();

            if (jobConfig.ServerTargeting == JobServerTargeting.Servers)
            {
                jobConfig.ServerNames = this.ServerNames.ToList();
            }
            else if (jobConfig.ServerTargeting == JobServerTargeting.EnvironmentRoles)
            {
                jobConfig.ServerRoleNames = this.ServerRoleNames.ToList();
                jobConfig.EnvironmentNames = this.EnvironmentNames.ToList();
            }
            else if (jobConfig.ServerTargeting == JobServerTargeting.Environments)
            {
                jobConfig.EnvironmentNames = this.EnvironmentNames.ToList();
            }
        }

        public JobServerTargeting ServerTargeting
        {
            // An empty or unparsable selected value is treated as Custom rather than raising an
            // error.
            get => Enum.TryParse<JobServerTargeting>(this.ddlServerTargets.SelectedValue, out var value) ? value : JobServerTargeting.Custom;
            set => this.ddlServerTargets.SelectedValue = value.ToString();
        }
        public ICollection<string> ServerNames
        {
            get => this.lstServers.SelectedTags;
            set
            {
                // The setter clears the tag box's own collection and adds the new names, so
                // callers replace the selection rather than append to it.
                this.lstServers.SelectedTags.Clear();
                this.lstServers.SelectedTags.AddRange(value);
            }
        }
        public ICollection<string> ServerRoleNames
        {
            get => this.lstServerRoles.SelectedTags;
            set
            {
                this.lstServerRoles.SelectedTags.Clear();
                this.lstServerRoles.SelectedTags.AddRange(value);
            }
        }
        public ICollection<string> EnvironmentNames
        {
            get => this.lstEnvironments.SelectedTags;
            set
            {
                this.lstEnvironments.SelectedTags.Clear();
                this.lstEnvironments.SelectedTags.AddRange(value);
            }
        }
        public Select ServerTargetsSelectList => this.ddlServerTargets;

        public bool CustomTargetingEnabled
        {
            get => this.optCustomServerTargeting.Visible;
            set => this.optCustomServerTargeting.Visible = value;
        }
        public bool NonExistentItemTargetingEnabled
        {
            // The getter reports only the servers box. The setter applies the same value to all
            // three tag boxes.
            get => this.lstServers.AllowTagCreation;
            set
            {
                this.lstServers.AllowTagCreation = value;
                this.lstServerRoles.AllowTagCreation = value;
                this.lstEnvironments.AllowTagCreation = value;
            }
        }
        /// <summary>
        /// Only the list required by the selected mode is checked. For example, in EnvironmentRoles
        /// mode an empty environment list still passes, and Custom mode always takes the default
        /// result.
        /// </summary>
        public ValidationResults Validate()
        {
            var targeting = this.ServerTargeting;
            ValidationResults results;

            if (targeting == JobServerTargeting.Servers && !this.ServerNames.Any())
                results = new ValidationResults(false, "Servers are required.");
            else if (targeting == JobServerTargeting.EnvironmentRoles && !this.ServerRoleNames.Any())
                results = new ValidationResults(false, "Server Roles are required.");
            else if (targeting == JobServerTargeting.Environments && !this.EnvironmentNames.Any())
                results = new ValidationResults(false, "Environments are required.");
            else
                results = default;
            
            // A failing result is serialized as JSON onto the select element's
            // data-ahvalidationresults attribute, next to the data-ahvalidator attribute set in
            // the constructor.
            if (!results.IsValid)
                this.ddlServerTargets.Attributes["data-ahvalidationresults"] = Privobex.PrivobexLib.Util.JavaScript.ToJson(results);

            return results;
        }

        /// <summary>
        /// Validation is synchronous, so the async interface method just wraps its result in a
        /// completed task.
        /// </summary>
        Task<ValidationResults> ISimpleValidator.ValidateAsync() => Task.FromResult(this.Validate());
    }
}
