/*
 * Lists the configuration variables an extension declares, with one row for each stored non-empty
 * value and a placeholder row when no global value is set. The extension name from the query
 * string must match an installed extension, ignoring case, or the page throws. Each row links to
 * the edit modal, and each stored row has a delete button that calls DeleteVariable. The link and
 * the button both refresh the table when they close. Scope cells come from ExpandScopes, which
 * turns a stored row's server, environment and role ids into button links.
 */
using System;
using System.Linq;
using DataTables = Privobex.Otter.Data.Tables;
using Otter = Privobex.Otter;
using Privobex.Otter.Variables;
using Privobex.Otter.WebApplication.Controls;
using Privobex.Otter.WebApplication.Security;
using Privobex.Web.Controls;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.Controls.Layout;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.Common.WebApplication.Pages.Administration.Extensions
{
    [SecuredTaskRequired(SecuredTask.Admin_ConfigureOtter)]
    [CanonicalUrl("/administration/extensions/extension/variables")]
    internal sealed class ExtensionConfigurationVariablesPage : SharedSimplePage
    {
        [QueryStringArgument]
        public string ExtensionName { get; set; }

        public static string BuildUrl(string extensionName)
        {
            return HttpArgumentProvider.BuildUrl<ExtensionConfigurationVariablesPage>(
                Arg(nameof(ExtensionName), extensionName)
            );
        }

        protected override void CreateChildControls()
        {
            this.Title = this.ExtensionName + " Extension Configuration Variables";

            var extension = Otter.ExtensionsManager.GetExtensions().FirstOrDefault(e => string.Equals(e.Name, this.ExtensionName, StringComparison.OrdinalIgnoreCase));
            if (extension == null)
                throw new InvalidOperationException("Invalid extension name.");

            // Pairs each declared variable with its stored rows, each wrapped in an OtterVariable
            // that supplies scope, value and sensitivity. ToList runs the queries once, before the
            // loops below read them repeatedly.
            var configVariables = (
                from ecv in ExtensionConfigurationVariable.GetExtensionVariables(this.ExtensionName)
                select new
                {
                    Name = ecv.Name,
                    DefaultValue = ecv.DefaultValue,
                    ConfigVariables = (
                        from cv in ecv.GetConfigurationVariables()
                        select new
                        {
                            Data = cv,
                            Variable = new OtterVariable(cv)
                        }
                    ).ToList()
                }).ToList();

            var tblVariables = new StyledTable(new StyledTableHeaderRow("Name", "Value", "Scope", ""))
            {
                ID = "tblVariables"
            };

            foreach (var v in configVariables)
            {
                // When the first stored global row is missing or empty, this adds a row showing
                // the declared default (or "not set"). That row links to the edit page without an
                // id, so saving there creates a new row.
                if (string.IsNullOrEmpty(v.ConfigVariables.FirstOrDefault(cv => cv.Variable.Scope == OtterVariableScope.Global)?.Variable.UnprocessedValue))
                    tblVariables.Rows.Add(new StyledTableRow(
                        new ModalHyperLink(EditExtensionConfigurationVariablePage.BuildUrl(v.Name), "$" + v.Name) { UpdateOnClose = tblVariables },
                        new I(v.DefaultValue ?? "not set"),
                        new InlineButtonContainer("Global"),
                        ""
                    ));

                // Stored rows are ordered by name, then by scope. Rows with empty values are
                // skipped, so an empty global row leaves only the placeholder above.
                foreach (var value in v.ConfigVariables.OrderBy(v2 => v2.Variable.Name.ToString()).ThenBy(v2 => v2.Variable.Scope))
                {
                    if (!string.IsNullOrEmpty(value.Variable.UnprocessedValue))
                    {
                        tblVariables.Rows.Add(new StyledTableRow(
                            new ModalHyperLink(EditExtensionConfigurationVariablePage.BuildUrl(v.Name, value.Data.Variable_Id), "$" + v.Name) { UpdateOnClose = tblVariables },
                            value.Variable.Sensitive ? (object)new I("(hidden)") : value.Variable.UnprocessedValue,
                            new InlineButtonContainer(ExpandScopes(value.Data)) { Small = true },
                            new ActionButtonContainer(
                                new SmallDeleteActionButton(
                                    ActionHandlerDirective.Create<int>(DeleteVariable, value.Data.Variable_Id),
                                    "Deleting a variable may affect plan executions. Are you sure you want to delete this variable?"
                                )
                                {
                                    UpdateOnClose = tblVariables
                                }
                            )
                        ));
                    }
                }
            }

            var verb = "offers";

            this.MainContent.Add(
                new Banner(
                    new BannerSection(
                        new Breadcrumb
                        {
                            { "Administration", AdminOverviewBuildUrl() },
                            { "Extensions", ExtensionsOverviewPage.BuildUrl() }
                        },
                        new H1(this.Title)
                    )
                ),
                new ContentContainer(
                    new ExtensionDetailsPage.ExtensionDetailsTabs(extension, ExtensionDetailsPage.ExtensionDetailsTabs.SelectedTab.Configuration),
                    InfoBox.Info(
                        new P($"The {this.ExtensionName} extension {verb} configuration through variables. Editing the values on this page will simply ", "create or update ", new A(Otter.WebApplication.Pages.Variables.SystemVariablesOverviewPage.BuildUrl(), "configuration variables"), ".")
                    ),
                    tblVariables
                )
            );
        }

        /// <summary>
        /// Reached through the delete button's action directive with that row's id. The button's
        /// UpdateOnClose then refreshes the table.
        /// </summary>
        [Privobex.Web.Handlers.AjaxMethod]
        private static void DeleteVariable(int id) => Otter.Data.DB.Variables_DeleteVariable(id);
        /// <summary>
        /// Lazy iterator, so its database lookups run only when the scope container enumerates it.
        /// It yields one link for each scope that is set, in the order server, environment, server
        /// role, and a plain "Global" span only when none is set. For example, a row with Server_Id
        /// and ServerRole_Id gives a server link and then a role link.
        /// </summary>
        private static System.Collections.Generic.IEnumerable<object> ExpandScopes(DataTables.Variables v)
        {
            bool global = true;

            if (v.Server_Id != null)
            {
                global = false;
                // The server button is built from the first extended row of that server's lookup.
                var server = Otter.Data.DB.Servers_GetServer(v.Server_Id).Servers_Extended.First();
                yield return new ServerButtonLink(server);
            }

            if (v.Environment_Id != null)
            {
                global = false;
                var env = Otter.Data.DB.Environments_GetEnvironment(v.Environment_Id);
                yield return new EnvironmentButtonLink(env);
            }

            if (v.ServerRole_Id != null)
            {
                global = false;
                var role = Otter.Data.DB.ServerRoles_GetServerRole(v.ServerRole_Id);
                yield return new ServerRoleButtonLink(role);
            }

            if (global)
                yield return new Span("Global");
        }
    }
}
