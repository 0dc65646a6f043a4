/*
 * Shows a titled table of the variables visible from a context's scope. Users with manage rights
 * get add, bulk-edit, edit and delete controls. Rights are judged over the environments tied to
 * the context's server or role, and editing is turned off while infrastructure sync is on. Every
 * modal and delete button refreshes this div on close. `DeleteVariable` is the Ajax endpoint
 * behind the delete buttons and repeats the privilege checks itself.
 */
using System.Linq;
using Privobex.Otter.Data;
using static Privobex.Otter.Data.Tables;
using Privobex.Otter.Variables;
using Privobex.Otter.Web.Security;
using Privobex.Otter.WebApplication.Pages.Variables;
using Privobex.Security;
using Privobex.Web.Controls;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.Handlers;

namespace Privobex.Otter.WebApplication.Controls.Variables;

internal sealed class VariableSummary : Div
{
    public VariableSummary(OtterContext context)
    {
        // Modal links and delete buttons name this div in `UpdateOnClose`, so it needs an ID for
        // the client to refresh it.
        this.IsIdRequired = true;
        this.Classes.Add("variable-summary");


        var envIds = DB.Environments_GetEnvironmentsForContext(context.ServerId, context.ServerRoleId).Select(e => e.Environment_Id).ToList();
        // Rights are granted when the task is allowed in at least one of the context's
        // environments.
        bool canEdit = WebUserContext.CanPerformTaskInAnyEnvironments(OtterSecuredTask.Variables_Manage, envIds) 
            && !OtterConfig.InfrastructureSync.Enabled;

        bool canView = WebUserContext.CanPerformTaskInAnyEnvironments(OtterSecuredTask.Variables_View, envIds);
        // Without view rights the div renders empty, and the variables are never loaded.
        if (!canView)
            return;


        var variables = OtterVariable.GetVariablesAccessibleFromScope(context.ServerId, context.EnvironmentId, context.ServerRoleId, null, false, false);

        this.Controls.Add(
            new TitledContainer(
                new TitledContainerHeading("Variables", new Div(
                        new ModalHyperLink(EditJsonVariablesPage.BuildUrl(context), "bulk edit") { UpdateOnClose = this },
                        " | ",
                        new ModalHyperLink(CreateOrEditVariablePage.BuildUrl(context), "add") { UpdateOnClose = this }
                    )
                    { Visible = canEdit }
                ),
                new StyledTable(
                    variables.Select(v => new VariableRow(v, this, canEdit)),
                    new StyledTableRow("There are no variables defined at the current scope. " + (canEdit ? "Use the \"add\" link in the upper-right corner of this box to add one." : "")) { Visible = !variables.Any() }
                )
            )
        );
    }

    [AjaxMethod]
    [ForceManualTaskValidation]
    private static void DeleteVariable(int variableId)
    {
        var variable = DB.Variables_GetVariable(variableId);
        // An unknown ID, for example an already deleted variable, is ignored without error.
        if (variable == null)
            return;

        // A variable with no environment is checked against the environments of its server or role
        // scope. Otherwise only its own environment counts.
        if (!variable.Environment_Id.HasValue)
        {
            var envIds = DB.Environments_GetEnvironmentsForContext(variable.Server_Id, variable.ServerRole_Id).Select(e => e.Environment_Id);
            WebUserContext.ValidatePrivileges(OtterSecuredTask.Variables_Manage, envIds);
        }
        else
        {
            WebUserContext.ValidatePrivileges(OtterSecuredTask.Variables_Manage, variable.Environment_Id);
        }

        DB.Variables_DeleteVariable(variable.Variable_Id);
    }

    private sealed class VariableRow : StyledTableRow
    {
        public VariableRow(OtterVariable variable, Div parent, bool canEdit)
        {
            // A row is editable only if the whole summary is editable, the variable has one scope
            // and that scope is not inherited.
            var canEditRow = canEdit && !variable.HasMultipleScopes && variable.Scope != OtterVariableScope.Inherited;

            this.Cells.Add(new StyledTableCell(variable.Name));

            this.Cells.Add(
                new StyledTableCell(
                    new Span(variable.Value) { Visible = !canEditRow },
                    new ModalHyperLink(
                        CreateOrEditVariablePage.BuildUrl(variable.Id, false),
                        variable.Sensitive ? "(hidden)" : variable.UnprocessedValue
                    )
                    {
                        UpdateOnClose = parent,
                        Visible = canEditRow
                    }
                )
            );

            this.Cells.Add(
                new StyledTableCell(
                    new ActionButtonContainer(
                        new SmallDeleteActionButton(
                            ActionHandlerDirective.Create<int>(DeleteVariable, variable.Id),
                            "Deleting a variable may affect plan executions. Are you sure you want to delete this variable?"
                        )
                        {
                            Visible = canEditRow,
                            UpdateOnClose = parent
                        },
                        new Span
                        {
                            Class = "icon delete disabled",
                            Attributes =
                            {
                                { "title", "This variable value cannot be edited or deleted because either your account does not have permission or it has multiple scopes. Visit the Variables page to delete it." }
                            },
                            Visible = !canEditRow
                        }
                    )
                )
            );
        }
    }
}
