/*
 * Shows the configuration plan for one server role. The view first finds the role's raft, using
 * the role's own raft or else the default raft. If neither gives an id, it shows an error box with
 * a "configure rafts" link. Otherwise it opens a database context to check view and manage
 * permissions and to load the raft. It stops with an empty view if the user cannot view plans or
 * the raft is not found. The plan named after the role is then looked up inside a raft object from
 * Factory.CreateRaft. A found plan gets a viewer with versions and edit links. A missing plan gets
 * an info box with a create link. Any exception during the lookup becomes an error box carrying
 * the raft name and message.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Privobex.Diagnostics;
using Privobex.Extensibility.RaftRepositories;
using Privobex.Otter.WebApplication.Controls;
using Privobex.Otter.WebApplication.Pages.Plans.Editor;
using Privobex.Otter.WebApplication.Pages.Rafts;
using Privobex.Otter.Rafts;
using Privobex.Otter.Security;
using static Privobex.Otter.Data.DB;
using Tables = Privobex.Otter.Data.Tables;
using Privobex.Otter.Web.Security;
using Privobex.Security;
using Privobex.Web.ClientResources;
using Privobex.Web.Controls;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.Otter.WebApplication.Pages.ServerRoles
{
    [PageTitle("Desired Configuration")]
    [CanonicalUrl("/roles/role/desired-configuration")]
    [SecuredTaskRequired(OtterSecuredTask.Servers_View)]
    internal sealed class ServerRoleDesiredConfigurationPage : ServerRolePageBase
    {
        /// <summary>
        /// The role name is passed in the "ServerRoleName" query argument.
        /// </summary>
        public static string BuildUrl(string serverRoleName) => HttpArgumentProvider.BuildUrl<ServerRoleDesiredConfigurationPage>(Arg("ServerRoleName", serverRoleName));

        protected override IEnumerable<ISimpleControl> BuildMainContentControls()
        {
            // The page body is this single plan view.
            yield return new ConfigurationPlanView(this.ServerRole, this.ClientResourceManager);
        }

        private sealed class ConfigurationPlanView : Div
        {
            /// <summary>
            /// This stays null on the error path. Otherwise it is passed to the environment query
            /// and to the plan editor URLs so the editor knows the role.
            /// </summary>
            private int? serverRoleId;
            private readonly ClientResourceManager resourceManager;

            public ConfigurationPlanView(Tables.ServerRoles_Extended role, ClientResourceManager resourceManager)
            {
                // A null role is rejected at once instead of failing when its fields are read.
                if (role == null)
                    throw new ArgumentNullException(nameof(role));

                // The default raft is used only when the role has none, and the error path runs
                // only if this still yields null.
                int? raftId = role.Raft_Id ?? (int?)RaftId.DefaultRaftId;
                if (raftId == null)
                {
                    // This produces "Server role is not associated with a raft, and there is no
                    // default raft."
                    this.InitializeError("Server role");
                    // Returning here skips Initialize, so the view holds only the error box.
                    return;
                }

                this.serverRoleId = role.ServerRole_Id;
                this.resourceManager = resourceManager;
                // The plan's item name is the role name, so each role's plan is found by that name
                // within the raft.
                this.Initialize(raftId.Value, RaftItemType.Plan, role.ServerRole_Name);
            }

            protected override IEnumerable<ClientResource> GetClientResources()
            {
                // The base may return null, so an empty sequence stands in before the code editor
                // resource is added.
                return (base.GetClientResources() ?? Enumerable.Empty<ClientResource>()).Concat(new ClientResource[] { PrivobexLibWebCR.inedojq_codeeditor });
            }
            private void InitializeError(string itemName)
            {
                this.Controls.Add(
                    new TitledContainer(
                        new TitledContainerHeading(
                            "Configuration Plan",
                            new A()
                            {
                                Visible = WebUserContext.CanPerformTask(OtterSecuredTask.Assets_Manage, null),
                                InnerText = "configure rafts",
                                Href = ListRaftsPage.BuildUrl()
                            }
                        ),
                        Privobex.Web.Controls.InfoBox.Error(itemName, " is not associated with a raft, and there is no default raft.")
                    )
                );
            }
            private void Initialize(int raftId, RaftItemType type, string itemName)
            {
                this.Classes.Add("configuration-plan-view");

                // These locals are set inside the database block below and then read by the local
                // function through capture.
                bool canView;
                bool canManage;
                List<int> environments;
                Tables.Rafts raft;

                // The local function uses canManage, type, itemName and the enclosing view's
                // fields, so it must be called after the permission checks have run.
                void initRaftControls(Tables.Rafts data)
                {
                    try
                    {
                        // This builds an id from the raft's id, the Plan type and the role name.
                        var planId = new RaftItemId(new RaftId(data.Raft_Id), type, itemName);
                        var planInfo = RaftItems.GetItem(planId);

                        // Editing is offered only when the user may manage plans and the plan is
                        // either missing, so it can be created, or not read-only. For example,
                        // canManage true with an existing read-only plan gives false, which hides
                        // "edit".
                        var canManageRaft = canManage && (!planInfo.Exists || !planInfo.IsReadOnly);

                        // The versions link shows only when the plan has a version. The " | "
                        // separator shows only when both the versions link and the edit link are
                        // visible.
                        if (planInfo.Exists)
                            this.Controls.Add(
                                new TitledContainer(
                                    new TitledContainerHeading(
                                        " Configuration Plan",
                                        new A(ListRaftItemVersionsPage.BuildUrl(planId, ListRaftItemVersionsViewSource.ConfigurationPlan), "versions")
                                        {
                                            Visible = !string.IsNullOrEmpty(planInfo.ItemVersion)
                                        },
                                        new Span(" | ")
                                        {
                                            Visible = canManageRaft && !string.IsNullOrEmpty(planInfo.ItemVersion)
                                        },
                                        new PopupHyperlink
                                        {
                                            InnerText = "edit",
                                            Href = PlanEditorPage.BuildUrl(planId, null, serverRoleId),
                                            Visible = canManageRaft
                                        }
                                    ),
                                    new PlanViewer(this.resourceManager)
                                    {
                                        RaftId = planId.RaftId,
                                        PlanName = itemName,
                                        PlanType = type
                                    }
                                )
                            );
                        else
                            this.Controls.Add(
                                new TitledContainer(
                                    new TitledContainerHeading(
                                        " Configuration Plan",
                                        new PopupHyperlink
                                        {
                                            Visible = canManageRaft,
                                            InnerText = "create",
                                            Href = PlanEditorPage.BuildUrl(planId.RaftId, type, itemName, null, serverRoleId)
                                        }
                                    ),
                                    Privobex.Web.Controls.InfoBox.Info(
                                        $"There is no configuration plan for {itemName}. ",
                                        canManageRaft ? "Click \"create\" in the upper-right corner of this box to add one." : ""
                                    )
                                )
                            );
                    }
                    catch (Exception ex)
                    {
                        // A failure while fetching or rendering the plan is shown inside the view
                        // rather than ending the page.
                        this.Controls.Add(
                            new TitledContainer(
                                new TitledContainerHeading(" Configuration Plan"),
                                Privobex.Web.Controls.InfoBox.Error(
                                    new P("There was an error retrieving the plan from the " + data.Raft_Name + " raft:"),
                                    new P(ex.Message)
                                )
                            )
                        );
                    }
                }

                // The database context is disposed before any raft work begins. When canView is
                // false, the short-circuit skips the raft query and the view keeps only its CSS
                // class.
                using (var context = new Context())
                {
                    environments = context.Environments_GetEnvironmentsForContext(null, this.serverRoleId).Select(e => e.Environment_Id).ToList();
                    canView = WebUserContext.CanPerformTask(OtterSecuredTask.ConfigurationPlans_View);
                    // Manage permission is read here but applied only inside the local function,
                    // and only together with the plan's read-only state.
                    canManage = WebUserContext.CanPerformTask(OtterSecuredTask.ConfigurationPlans_Manage);

                    // ensure the user has permission and raft is assigned
                    if (!canView || (raft = context.Rafts_GetRaft(raftId)) == null)
                        return;
                }

                // The raft object from the factory is disposed when this block ends, after
                // initRaftControls returns.
                using (Factory.CreateRaft(raft))
                {
                    initRaftControls(raft);
                }
            }
        }
    }
}
