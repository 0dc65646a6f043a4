/*
 * Shows a server's or server role's configuration plan inside a div, as one titled box per
 * environment. A constructor finds the item's raft, falling back to the default raft. Initialize
 * then checks the user's view and manage permissions over the environments of the server or role
 * context, and opens the raft. A pipeline raft yields one box per environment in its
 * environment-to-raft map; any other raft yields a single box with no environment. Each box shows
 * a viewer with versions and edit links when the plan exists, a create link when it does not, or
 * an error.
 */
using System;
using System.Linq;
using System.Web.UI;
using Privobex.Otter.Data;
using Privobex.Extensibility.RaftRepositories;
using Privobex.Otter.Extensions.RaftRepositories;
using static Privobex.Otter.Data.Tables;
using Privobex.Otter.WebApplication.Pages.Plans;
using Privobex.Otter.WebApplication.Pages.Plans.Editor;
using Privobex.Security;
using Privobex.Otter.WebApplication.Security;
using Privobex.Web;
using Privobex.Web.ClientResources;
using Privobex.Web.Controls;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using static Privobex.Otter.Data.DB;

namespace Privobex.Otter.WebApplication.Controls
{
    public class ConfigurationPlanView : Div
    {
        /// <summary>
        /// At most one of serverId and serverRoleId is set, depending on which constructor ran;
        /// both are passed to the plan editor URL.
        /// </summary>
        private int? serverId;
        private int? serverRoleId;
        private readonly ClientResourceManager resourceManager;

        public ConfigurationPlanView(Servers_Extended server, ClientResourceManager resourceManager)
        {
            if (server == null)
                throw new ArgumentNullException("server");

            // The item's own raft wins and the default raft is used only when it has none; when
            // neither exists, an error box replaces the view.
            var raftId = server.Raft_Id ?? Factory.GetDefaultRaftId();

            if (raftId == null)
            {
                this.InitializeError("Server");
                return;
            }

            // These fields are set only past the error return, so on the error path serverId stays
            // null and resourceManager is never assigned.
            this.serverId = server.Server_Id;
            this.resourceManager = resourceManager;

            this.Initialize(raftId.Value, RaftItemType.ServerConfig, server.Server_Name);
        }

        public ConfigurationPlanView(ServerRoles_Extended role, ClientResourceManager resourceManager)
        {
            if (role == null)
                throw new ArgumentNullException("role");

            // Same fallback as the server constructor; here the role name becomes the raft item
            // name.
            var raftId = role.Raft_Id ?? Factory.GetDefaultRaftId();

            if (raftId == null)
            {
                this.InitializeError("Server role");
                return;
            }

            this.serverRoleId = role.ServerRole_Id;
            this.resourceManager = resourceManager;

            this.Initialize(raftId.Value, RaftItemType.RoleConfig, role.ServerRole_Name);
        }

        /// <summary>
        /// Returns the base resources whenever the base gives any; the code editor resource is
        /// supplied only when the base returns null.
        /// </summary>
        protected override System.Collections.Generic.IEnumerable<ClientResource> GetClientResources()
        {
            return
                base.GetClientResources() ??
                new[]
                {
                    PrivobexLibWebCR.inedojq_codeeditor
                };
        }

        private void InitializeError(string itemName)
        {
            // The configure-rafts link is visible only to users allowed the Admin_ConfigureOtter
            // task.
            this.Controls.Add(new TitledContainer(new TitledContainerHeading("Configuration Plan", new A { InnerText = "configure rafts", Href = Pages.Rafts.ListRaftsPage.BuildUrl(), Visible = WebUserContext.CanPerformTask(OtterSecuredTask.Admin_ConfigureOtter) }),
                InfoBox.Error(itemName, " is not associated with a raft, and there is no default raft.")
            ));
        }
        private void Initialize(int raftId, RaftItemType type, string itemName)
        {
            this.Classes.Add("configuration-plan-view");

            // Assigned by the permission check below before initRaftControls first runs; the local
            // function reads it for every environment.
            bool canManage;
            // Builds one titled box for one environment. Environment is null for non-pipeline
            // rafts, which leaves the heading as " Configuration Plan" because null concatenates
            // as empty. Any exception becomes an error box, so one failing environment does not
            // stop the others.
            void initRaftControls(string environment, Rafts data)
            {
                try
                {
                    // Opens a separate raft instance for this environment's raft record, disposed
                    // once the box is built.
                    using (var raft = Factory.CreateRaft(data, OpenRaftOptions.Active | OpenRaftOptions.OverrideEnvironment))
                    {
                        if (raft == null)
                        {
                            this.Controls.Add(
                                new TitledContainer(
                                    new TitledContainerHeading(environment + " Configuration Plan"),
                                    InfoBox.Error(new P("Raft " + data.Raft_Name + " not found."))
                                )
                            );
                        }
                        else
                        {
                            // Set before the item is opened, so the environment is in effect when
                            // the plan is read.
                            if (raft is PipelineRaftRepository plraft)
                                plraft.SetEnvironment(environment);

                            // Blocks on the async open. A null stream means the plan does not
                            // exist yet, which selects the create branch below.
                            using (var stream = raft.OpenRaftItemAsync(type, itemName, System.IO.FileMode.Open, System.IO.FileAccess.Read).GetAwaiter().GetResult())
                            {
                                // Editing needs both the manage permission across all context
                                // environments and a raft that is not read-only.
                                var editPermission = canManage && !raft.IsReadOnly;
                                if (stream != null)
                                {
                                    // Example: environment "Test" gives the heading "Test
                                    // Configuration Plan"; the " | " separator shows only when
                                    // both the versions and edit links are visible.
                                    this.Controls.Add(
                                        new TitledContainer(
                                            new TitledContainerHeading(
                                                environment + " Configuration Plan",
                                                new A(RaftItemVersionsPage.BuildUrl(raftId, type, itemName, environment), "versions")
                                                {
                                                    Visible = raft.SupportsVersioning
                                                },
                                                new Span(" | ") { Visible = editPermission && raft.SupportsVersioning },
                                                new PopupHyperlink
                                                {
                                                    InnerText = "edit",
                                                    Href = PlanEditorPage.BuildUrl(raft.RaftId, type, itemName, this.serverId, this.serverRoleId, null, environment),
                                                    Visible = editPermission
                                                }
                                            ),
                                            new PlanViewer(this.resourceManager)
                                            {
                                                RaftId = raft.RaftId,
                                                PlanName = itemName,
                                                PlanType = type,
                                                EnvironmentName = environment
                                            }
                                        )
                                    );
                                }
                                else
                                {
                                    // The create link opens the same editor URL as edit, and the
                                    // hint text is added only when the user can actually use that
                                    // link.
                                    this.Controls.Add(
                                        new TitledContainer(
                                            new TitledContainerHeading(
                                                environment + " Configuration Plan",
                                                new PopupHyperlink
                                                {
                                                    Visible = editPermission,
                                                    InnerText = "create",
                                                    Href = PlanEditorPage.BuildUrl(raft.RaftId, type, itemName, this.serverId, this.serverRoleId, null, environment)
                                                }
                                            ),
                                            InfoBox.Info("There is no " + environment + " configuration plan for " + itemName + ". ",
                                                editPermission ? "Click \"create\" in the upper-right corner of this box to add one." : ""
                                            )
                                        )
                                    );
                                }
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Only the exception message is shown, after a line naming the raft.
                    this.Controls.Add(
                        new TitledContainer(
                            new TitledContainerHeading(environment + " Configuration Plan"),
                            InfoBox.Error(
                                new P("There was an error retrieving the plan from the " + data.Raft_Name + " raft:"),
                                new P(ex.Message)
                            )
                        )
                    );
                }
            }

            Rafts selectedRaft;
            using(var db = new Context())
            {
                // These are the environments of this server or role context; viewing and managing
                // each require the task in all of them.
                var environmentIds = db.Environments_GetEnvironmentsForContext(serverId, serverRoleId, null, null).Select(e => e.Environment_Id).ToList();
                var canView = WebUserContext.CanPerformTaskInAllEnvironments(OtterSecuredTask.ConfigurationPlans_View, environmentIds);
                canManage = WebUserContext.CanPerformTaskInAllEnvironments(OtterSecuredTask.ConfigurationPlans_Manage, environmentIds);

                // Without view permission, or when the raft record is missing, the control stays
                // an empty div.
                if (!canView)
                    return;

                selectedRaft = db.Rafts_GetRaft(raftId);
                
                if (selectedRaft == null)
                    return;
            }

            // This instance only decides between pipeline and single raft and supplies the
            // environment map; each box opens its own.
            using (var raft = Factory.CreateRaft(selectedRaft, OpenRaftOptions.Active | OpenRaftOptions.OverrideEnvironment))
            {
                // Raft records are keyed by name ignoring case, so map values match regardless of
                // casing; names that collide under that comparison make ToDictionary throw.
                var rafts = new Context(false).Rafts_GetRafts().ToDictionary(r => r.Raft_Name, StringComparer.OrdinalIgnoreCase);

                if (raft is PipelineRaftRepository plraft)
                {
                    foreach(var env in plraft.GetEnvironmentRaftMap(null))
                    {
                        // An environment whose mapped raft name has no record is skipped and gets
                        // no box.
                        if (rafts.TryGetValue(env.Value, out var envRaft))
                            initRaftControls(env.Key, envRaft);
                    }
                }
                else
                {
                    initRaftControls(null, selectedRaft);
                }
            }
        }
    }
}
