/*
 * Renders a titled box listing the variables reachable from a given context, with add, edit and
 * delete controls gated by the user's rights. The constructor resolves the environments the
 * context covers, checks view and manage permission across all of them, and builds one VariableRow
 * per variable. Deletion goes through an Ajax method that re-derives the environments from the
 * stored variable and validates manage rights before deleting. VariableContext adapts a variable
 * record to IOtterContext so the same environment lookup serves both paths.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web.UI;
using Privobex.Otter.Data;
using Privobex.Otter.Data.Tables;
using Privobex.Otter.Variables;
using Privobex.Otter.WebApplication.Security;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.Controls;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Handlers;
using Privobex.Security;

namespace Privobex.Otter.WebApplication.Controls
{
    internal sealed class VariableSummary : Div
    {
        public VariableSummary(OtterContext context)
        {
            // The child links and delete buttons name this control as their UpdateOnClose target,
            // so it needs an ID.
            this.IsIdRequired = true;
            this.Classes.Add("variable-summary");

            // Yields one environment when the context has one, otherwise every environment
            // matching the server and role.
            var environmentIds = GetEnvironmentsForContext(context);

            // Editing needs manage rights in every resolved environment and is turned off entirely
            // while infrastructure sync is enabled.
            var canEdit = WebUserContext.CanPerformTaskInAllEnvironments(OtterSecuredTask.Variables_Manage, environmentIds)
                          && !OtterConfig.InfrastructureSync.Enabled;
            // Without view rights the control renders as an empty div, since its ID and class were
            // already set above.
            if (!WebUserContext.CanPerformTaskInAllEnvironments(OtterSecuredTask.Variables_View, environmentIds))
                return;

            var variables = OtterVariable.GetVariablesAccessibleFromScope(context.ServerId, context.EnvironmentId, context.ServerRoleId, context.JobId, context.HostId);

            // The placeholder row shows only when no variables exist, and the hint about the add
            // link appears only for users who can edit.
            this.Controls.Add(
                new TitledContainer(
                    new TitledContainerHeading(
                        "Variables",
                        new ModalHyperLink(Pages.Variables.CreateOrEditVariablePage.BuildUrl(context), "add")
                        {
                            Visible = canEdit,
                            UpdateOnClose = this
                        }
                    ),
                    new StyledTable(
                        variables.Select(v => new VariableRow(v, this, canEdit)),
                        new StyledTableRow(
                            "There are no variables defined at the current scope. " +
                            (canEdit ? "Use the \"add\" link in the upper-right corner of this box to add one." : ""))
                        {
                            Visible = !variables.Any()
                        }
                    )
                )
            );
        }

        [Privobex.Web.Handlers.AjaxMethod,ForceManualTaskValidation]
        private static void DeleteVariable(int variableId)
        {
            // make sure the user has permission in all environments. Yes, I know, their user account might
            // not have permission for whatever the scope is, but it's an easy way to limit sensitive variables
            // to only admin level users
            var variable = DB.Variables_GetVariable(variableId);
            // Environments come from the variable's own stored scope, not from the page that
            // issued the request.
            var environmentIds = GetEnvironmentsForContext(new VariableContext(variable));
            // This check must come before the delete call below, because the method opts out of
            // automatic task validation.
            WebUserContext.ValidatePrivileges(OtterSecuredTask.Variables_Manage, environmentIds);

            DB.Variables_DeleteVariable(variableId);
        }
        /// <summary>
        /// For example, a context with EnvironmentId 5 returns just {5}; with no environment it
        /// queries by server and role, passing null for the other two filters.
        /// </summary>
        private static IEnumerable<int> GetEnvironmentsForContext(IOtterContext context)
        {
            if (context.EnvironmentId != null)
                return new[] { context.EnvironmentId.Value };

            return DB.Environments_GetEnvironmentsForContext(context.ServerId, context.ServerRoleId, null, null)
                .Select(e => e.Environment_Id);
        }

        /// <summary>
        /// Maps a stored variable's scope columns onto IOtterContext so GetEnvironmentsForContext
        /// can work from a variable.
        /// </summary>
        private sealed class VariableContext : IOtterContext
        {
            private Variables variable;
            public VariableContext(Variables variable)
            {
                this.variable = variable;
            }
            public int? EnvironmentId { get { return this.variable.Environment_Id; } }
            public int? JobId { get { return this.variable.Job_Id; } }
            public int? ServerId { get { return this.variable.Server_Id; } }
            public int? ServerRoleId { get { return this.variable.ServerRole_Id; } }
        }
        private sealed class VariableRow : StyledTableRow
        {
            public VariableRow(OtterVariable variable, Div parent, bool canEdit)
            {
                // A variable with multiple scopes or an access-level scope is read-only here even
                // when canEdit is true.
                bool editable = canEdit && !variable.HasMultipleScopes && variable.Scope != OtterVariableScope.AccessLevel;

                this.Cells.Add(new StyledTableCell(variable.Name));

                // Exactly one of these is visible: plain text when read-only, or a modal edit link
                // when editable.
                this.Cells.Add(new StyledTableCell(
                    new Span(variable.Value) { Visible = !editable },
                    new ModalHyperLink(Pages.Variables.CreateOrEditVariablePage.BuildUrl(variable.Id), variable.Value.ToString())
                        {
                            Visible = editable,
                            UpdateOnClose = parent
                        }
                ));

                // The button calls DeleteVariable with this row's ID after a confirmation prompt,
                // then refreshes the parent box.
                var deleteButton = new SmallDeleteActionButton(ActionHandlerDirective.Create<int>(DeleteVariable, variable.Id), "Deleting a variable may affect plan executions. Are you sure you want to delete this variable?")
                {
                    Visible = editable,
                    UpdateOnClose = parent
                };
                // Stands in for the delete button whenever the row is not editable, with a tooltip
                // giving the reasons.
                var disabledIcon = new Span { Class = "icon delete disabled" };
                disabledIcon.Attributes.Add("title", "This variable value cannot be edited or deleted because either your account does not have permission or it has multiple scopes. Visit the Variables page to delete it.");
                disabledIcon.Visible = !editable;

                this.Cells.Add(new StyledTableCell(
                    new ActionButtonContainer(
                        deleteButton,
                        disabledIcon
                    )
                ));
            }
        }
    }
}
