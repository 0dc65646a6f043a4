/*
 * Lists every variable in a table showing its prefixed name and its value, or "(hidden)" for
 * sensitive ones. Each row also has scope links and a delete button. Editing a row, adding a
 * variable and editing as JSON all open modals. These modals, and the delete button, refresh the
 * table div when they close through UpdateOnClose. Deletion goes through the DeleteVariable Ajax
 * method with the row's id.
 */
using System.Collections.Generic;
using ButtonLinks = Privobex.Web.Controls.ButtonLinks;
using SimpleHtml = Privobex.Web.Controls.SimpleHtml;
using System.Linq;
using Privobex.Data;
using Privobex.Otter.Data;
using static Privobex.Otter.Data.Tables;
using Privobex.Otter.WebApplication.Controls;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.Layout;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.Otter.WebApplication.Pages.Variables
{
    [CanonicalUrl("/variables")]
    [PageTitle("System Variables")]
    [SecuredTaskRequired(OtterSecuredTask.Variables_Manage)]
    internal sealed class SystemVariablesPage : OtterSimplePage
    {
        /// <summary>
        /// Assigned first in CreateChildControls because the row links and delete buttons use it as
        /// their refresh target.
        /// </summary>
        private SimpleHtml.Div ctlVariables;

        public static string BuildUrl() => HttpArgumentProvider.BuildUrl<SystemVariablesPage>();

        /// <summary>
        /// Called by each row's delete button through ActionHandlerDirective, with that row's
        /// Variable_Id bound as the argument.
        /// </summary>
        [Privobex.Web.Handlers.AjaxMethod]
        private static void DeleteVariable(int id)
        {
            DB.Variables_DeleteVariable(Variable_Id: id);
        }

        protected override void CreateChildControls()
        {
            // The fixed ID gives the refresh target a stable element id across requests.
            this.ctlVariables = new SimpleHtml.Div { ID = "divVariablesTable" };
            this.ctlVariables.Controls.Add(
                new StyledTable(
                    new StyledTableHeaderRow("Name", "Value", "Scope", ""),
                    from v in DB.Variables_GetVariables()
                    select new StyledTableRow(
                        new ModalHyperLink { 
                            Href = CreateOrEditVariablePage.BuildUrl(v.Variable_Id), 
                            InnerText = PrefixedVariableName(v), 
                            UpdateOnClose = this.ctlVariables 
                        },
                        v.Sensitive_Indicator ? new SimpleHtml.I("(hidden)") : PrivobexLib.UTF8Encoding.GetString(v.Variable_Value),
                        new InlineButtonContainer(ExpandScopes(v)) { Small = true },
                        new ActionButtonContainer(
                            new SmallDeleteActionButton(
                                ActionHandlerDirective.Create<int>(DeleteVariable, v.Variable_Id),
                                "Deleting a variable may affect plan executions. Are you sure you want to delete this variable?"
                            ) { UpdateOnClose = this.ctlVariables }
                        )
                    )
                )
            );

            AhControls.Add(this.MainContent, 
                new OtterAdminBanner(this.Title),
                new ContentContainer(
                    new BorderBox(this.ctlVariables),
                    new ActionButtonContainer(
                        new LeftAlignedButtonContainer(new ButtonLinks.OpenModalButtonLink { Href = EditJsonVariablesPage.BuildUrl(), InnerText = "Edit as JSON", UpdateOnClose = this.ctlVariables, Class = "button solid grey" }), 
                        new ButtonLinks.OpenModalButtonLink { Href = CreateOrEditVariablePage.BuildUrl(), InnerText = "Add Variable", UpdateOnClose = this.ctlVariables }
                    )
                )
            );
        }

        private static string PrefixedVariableName(Privobex.Otter.Data.Tables.Variables v) => (v.ValueType_Code switch { "S" => '$', "V" => '@', "M" => '%', _ => '?' }) + v.Variable_Name;

        /// <summary>
        /// Yields a link for each non-null scope id in the order server, environment, server role,
        /// with one database lookup each. This runs per table row.
        /// </summary>
        private static IEnumerable<object> ExpandScopes(Privobex.Otter.Data.Tables.Variables v)
        {
            var global = true;

            if (v.Server_Id != null)
            {
                global = false;
                var s = DB.Servers_GetServerSlim(v.Server_Id);
                yield return new ServerButtonLink(s);
            }
            if (v.Environment_Id != null)
            {
                global = false;
                var e = DB.Environments_GetEnvironment(v.Environment_Id);

                yield return new EnvironmentButtonLink(e);
            }
            if (v.ServerRole_Id != null)
            {
                global = false;
                var r = DB.ServerRoles_GetServerRole(v.ServerRole_Id);
                yield return new ServerRoleButtonLink(r);
            }

            // "Global" is shown only when none of the three scope ids is set.
            if (global)
                yield return new SimpleHtml.Span("Global");
        }
    }
}
