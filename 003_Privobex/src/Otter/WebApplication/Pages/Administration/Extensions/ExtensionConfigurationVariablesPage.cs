/*
 * Lists a named extension's configuration variables with their stored values and scopes, and links
 * each one to the edit modal. The extension name must match an installed extension, compared
 * case-insensitively. Each declared variable's stored rows are loaded up front. The table then
 * gets a placeholder Global row showing the default when no global value exists, followed by one
 * row per non-empty stored value. Each such row can be deleted through an AJAX call that refreshes
 * the table. ExpandScopes turns a row's server, environment and role ids into links.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Privobex.Data;
using Privobex.Otter.Data;
using static Privobex.Otter.Data.Tables;
using Privobex.Security;
using Privobex.Otter.Variables;
using Privobex.Otter.WebApplication.Controls;
using Privobex.Otter.WebApplication.Pages.Variables;
using Privobex.Web.Controls;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.Otter.WebApplication.Pages.Administration.Extensions
{
    [SecuredTaskRequired(OtterSecuredTask.Admin_ConfigureOtter)]
    [CanonicalUrl("/administration/extensions/extension/variables")]
    internal sealed class ExtensionConfigurationVariablesPage : OtterSimplePageBase
    {
        [QueryStringArgument]
        public string ExtensionName { get; set; }

        public static string BuildUrl(string extensionName)
        {
            return HttpArgumentProvider.BuildUrl<ExtensionConfigurationVariablesPage>(
                SimplePageBase.Arg(nameof(ExtensionName), extensionName)
            );
        }

        /// <summary>
        /// Invoked from the table's delete buttons; it deletes by row id with no further check
        /// here.
        /// </summary>
        [Privobex.Web.Handlers.AjaxMethod]
        private static void DeleteVariable(int id)
        {
            DB.Variables_DeleteVariable(id);
        }

        protected override void CreateChildControls()
        {
            base.Title = this.ExtensionName + " Extension Configuration Variables";

            // Throws rather than rendering a page for an unknown or mistyped extension name.
            var extension = ExtensionsManager.GetExtensions().FirstOrDefault(e => string.Equals(e.Name, this.ExtensionName, StringComparison.OrdinalIgnoreCase));
            if (extension == null)
                throw new InvalidOperationException("Invalid extension name.");

            // ToList materialises every declared variable's stored rows before the table is built;
            // each row is kept both raw (for ids and scopes) and wrapped as an OtterVariable (for
            // value, scope and sensitivity).
            var vars = ExtensionConfigurationVariable.GetExtensionVariables(this.ExtensionName)
                .Select(ecv => new
                {
                    ecv.Name,
                    ecv.DefaultValue,
                    Variables = ecv.GetConfigurationVariables()
                        .Select(cv => new { Variable = new OtterVariable(cv), Data = cv })
                        .ToList()
                })
                .ToList();

            var tblVariables = new StyledTable(new StyledTableHeaderRow("Name", "Value", "Scope", ""))
            {
                ID = "tblVariables"
            };

            foreach (var ecv in vars)
            {
                // A placeholder Global row appears when no global row exists or its value is
                // empty; it shows the declared default, or "not set", and its link opens the modal
                // with no id, so saving creates a new row.
                if (string.IsNullOrEmpty(ecv.Variables.FirstOrDefault(v => v.Variable.Scope == OtterVariableScope.Global)?.Variable.UnprocessedValue))
                {
                    tblVariables.Rows.Add(
                        new StyledTableRow(
                            new ModalHyperLink(EditExtensionConfigurationVariablePage.BuildUrl(ecv.Name), "$" + ecv.Name) { UpdateOnClose = tblVariables },
                            new I(ecv.DefaultValue ?? "not set"),
                            new InlineButtonContainer("Global"),
                            ""
                        )
                    );
                }

                // Rows are sorted by name, then by scope.
                foreach (var cv in ecv.Variables.OrderBy(v => v.Variable.Name.ToString()).ThenBy(v => v.Variable.Scope))
                {
                    // Rows with empty values are not listed.
                    if (!string.IsNullOrEmpty(cv.Variable.UnprocessedValue))
                    {
                        tblVariables.Rows.Add(
                    new StyledTableRow(
                                new ModalHyperLink(EditExtensionConfigurationVariablePage.BuildUrl(ecv.Name, cv.Data.Variable_Id), "$" + ecv.Name) { UpdateOnClose = tblVariables },
                                cv.Variable.Sensitive ? (object)new I("(hidden)") : cv.Variable.UnprocessedValue,
                                new InlineButtonContainer(ExpandScopes(cv.Data)) { Small = true },
                                new ActionButtonContainer(new SmallDeleteActionButton(ActionHandlerDirective.Create<int>(DeleteVariable, cv.Data.Variable_Id), "Deleting a variable may affect plan executions. Are you sure you want to delete this variable?") { UpdateOnClose = tblVariables })
                            ));
                    }
                }
            }

            var endpointsOrOffers = "offers";

            this.MainContent.Add(
                new Banner(
                    new BannerSection(
                        new Breadcrumb
                        {
                            { "Administration", AdministrationOverviewPage.BuildUrl() },
                            { "Extensions", ExtensionsOverviewPage.BuildUrl() },
                        },
                        new H1(this.Title)
                    )
                ),
                new ContentContainer(
                    new ExtensionDetailsPage.ExtensionDetailsTabs(extension, ExtensionDetailsPage.ExtensionDetailsTabs.SelectedTab.Configuration),
                    InfoBox.Info(
                        new P("The " + this.ExtensionName + " extension " + endpointsOrOffers + " configuration through variables. Editing the values on this page will simply ", "create or update ", new A(SystemVariablesOverviewPage.BuildUrl(), "configuration variables"), ".")
                    ),
                    tblVariables
                )
            );
        }

        /// <summary>
        /// Lazy iterator: each scope lookup runs only when the button container enumerates it. For
        /// example, Server_Id 3 with the other ids null yields one server link and no "Global".
        /// </summary>
        private static IEnumerable<object> ExpandScopes(Privobex.Otter.Data.Tables.Variables v)
        {
            bool global = true;

            if (v.Server_Id != null)
            {
                global = false;

                var server = DB.Servers_GetServerSlim(serverId: v.Server_Id);
                yield return new ServerButtonLink(server);
            }

            if (v.Environment_Id != null)
            {
                global = false;

                var env = DB.Environments_GetEnvironment(v.Environment_Id);
                yield return new EnvironmentButtonLink(env);
            }

            if (v.ServerRole_Id != null)
            {
                global = false;

                var role = DB.ServerRoles_GetServerRole(v.ServerRole_Id);
                yield return new ServerRoleButtonLink(role);
            }

            // Reached as Global only when the row has no server, environment or role id.
            if (global)
            {
                yield return new Span("Global");
            }
        }
    }
}
