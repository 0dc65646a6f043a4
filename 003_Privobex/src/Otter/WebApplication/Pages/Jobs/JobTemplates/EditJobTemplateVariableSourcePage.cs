/*
 * Provides the second modal step for a variable whose type has extra configurable fields. The
 * variable is located by VariableIndex in the working template. A type-specific editor is bound to
 * the variable's Type instance and shown under the variable's name. Saving writes the editor's
 * values back into that same instance, then saves the template and closes the modal.
 */
using Privobex.Extensibility;
using Privobex.Extensibility.Credentials;
using Privobex.Extensibility.ScriptLanguages;
using Privobex.Extensibility.VariableTemplates;
using Privobex.Otter.Jobs;
using Privobex.Otter.Rafts;
using Privobex.Security;
using Privobex.Serialization;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Editors;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.Otter.WebApplication.Pages.Jobs.JobTemplates;

[CanonicalUrl("/jobs/templates/edit-variable-source")]
[PageTitle("Edit Template Variable Source")]
[SecuredTaskRequired(OtterSecuredTask.Jobs_Manage)]
[ModalPage]
internal sealed class EditJobTemplateVariableSourcePage : JobTemplateEditorPage
{
    public static string BuildUrl(
        RaftItemId templateId,
        int? variableIndex
    ) => BuildUrlBase<EditJobTemplateVariableSourcePage>(
        Arg("TemplateId", templateId),
        Arg("VariableIndex", variableIndex)
    );

    /// <summary>
    /// VariableIndex is required here, unlike on the first-step page.
    /// </summary>
    [QueryStringArgument]
    public int VariableIndex { get; set; }

    protected override void CreateChildControls()
    {
        // An index past the end of JobVariables closes the modal instead of indexing into the
        // list.
        if (this.WorkingTemplate.JobVariables.Count <= this.VariableIndex)
        {
            this.CloseModalWindow(true);
            return;
        }

        var variable = this.WorkingTemplate.JobVariables[this.VariableIndex];

        var instance = variable.Type;
        // The editor is chosen by the runtime type of the variable's Type object, so each
        // extension type gets its own fields.
        var editor = VariableTemplateTypeEditor.GetEditor(instance.GetType());
        editor.BindToInstance(instance);
        editor.EditorContext = CredentialResolutionContext.None;

        var saveButton = new PostBackButtonLink("Save Variable", () =>
        {
            // Writing into the same instance that hangs off the variable is what lets
            // SaveWorkingTemplateAndClose persist the changes.
            editor.WriteToInstance(instance);
            this.SaveWorkingTemplateAndClose();
        });

        this.MainContent.Add(
            InfoBox.Info("This Variable Type has additional fields which may be configured."),
            new SlimFormField("Variable name:", variable.Name),
            editor.EditorControl,
            new ActionButtonContainer(
                saveButton,
                new CloseModalButtonLink()
            )
        );
    }
}
