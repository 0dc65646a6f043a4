/*
 * Lets a user add or edit one job template variable inside a modal, working on the page's
 * WorkingTemplate. When VariableIndex is absent a new variable is built, and the form starts from
 * defaults or from the script language's parameter support. The Type select drives which fields
 * are shown on the page, and the save handler applies the same Type rules to what it writes.
 * Saving stores the template and closes the modal. If the chosen type has persistent properties,
 * the page instead redirects to EditJobTemplateVariableSourcePage with the variable's index.
 */
using System.ComponentModel;
using System.Reflection;
using Privobex.Extensibility;
using Privobex.Extensibility.Credentials;
using Privobex.Extensibility.ScriptLanguages;
using Privobex.Extensibility.VariableTemplates;
using Privobex.Otter.Jobs;
using Privobex.Otter.Rafts;
using Privobex.Security;
using Privobex.Serialization;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.Editors;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.Otter.WebApplication.Pages.Jobs.JobTemplates;

[ModalPage]
[CanonicalUrl("/jobs/templates/edit-variable")]
[PageTitle("Edit Template Variable")]
[SecuredTaskRequired(OtterSecuredTask.Jobs_Manage)]
internal sealed class EditJobTemplateVariablePage : JobTemplateEditorPage
{
    /// <summary>
    /// Leaving variableIndex null yields a URL for adding a new variable rather than editing one.
    /// </summary>
    public static string BuildUrl(
        RaftItemId templateId,
        int? variableIndex = null
    ) => BuildUrlBase<EditJobTemplateVariablePage>(
        Arg("TemplateId", templateId),
        Arg("VariableIndex", variableIndex)
    );

    [QueryStringArgument(IsOptional = true)]
    public int? VariableIndex { get; set; }

    protected override void CreateChildControls()
    {
        // Without a working template there is nothing to edit, so the modal is closed before any
        // controls are built.
        if (this.WorkingTemplate is null)
        {
            this.CloseModalWindow(true);
            return;
        }

        // A null VariableIndex means "add new", so variable stays null until the save handler
        // creates it.
        var variable = this.VariableIndex is not null ? this.WorkingTemplate.JobVariables[this.VariableIndex.Value] : null;

        var scriptLanguage = this.ScriptInfo?.Language;
        var extensions = ExtensionsManager.GetComponentsByBaseClass<VariableTemplateType>();

        var ddlType = new Select(
            new Option("Constant (do not prompt)", "Constant"),
            new Option("Text", "Text"),
            new Option("List", "List"),
            new Option("Checkbox", "Checkbox")
        );
        // Extension options use ComponentTypeNameAndAssembly as their value, and the save handler
        // looks the extension up by that same string.
        ddlType.Items.AddRange(extensions.Select(e => new Option(e.Name, e.ComponentTypeNameAndAssembly)));

        if (variable?.Type?.IsBasicType == true)
        {
            // Built-in types are selected by their description text, which has to equal one of the
            // four fixed option values above.
            ddlType.SelectedValue = variable.Type.GetDescription().ToString();
        }
        else if (variable?.Type is not null)
        {
            var type = variable.Type.GetType();
            // For extension types the value is rebuilt as "FullName,AssemblyName" so it can select
            // the matching extension option, e.g. "Ns.MyType,MyLib".
            ddlType.SelectedValue = $"{type.FullName},{type.Assembly.GetName().Name}";
        }
        else
        {
            // A new variable defaults to Text.
            ddlType.SelectedValue = "Text";
        }

        var txtName = new AhTextInput
        {
            Value = variable?.Name,
            Required = true,
            ServerValidate = CommonNameValidator.Variable
        };

        var txtDescription = new AhTextInput
        {
            Value = variable?.Description
        };

        var txtInitialValue = new AhTextInput
        {
            Value = variable?.InitialValue,
            Placeholder = "not set"
        };

        var txtConstantValue = new AhTextInput
        {
            Value = variable?.InitialValue,
            ServerValidateIfNullOrEmpty = true,
            ServerValidate = _ => new ValidationResults(ddlType.SelectedValue != "Constant" || !string.IsNullOrEmpty(_), "Required")
        };
        txtConstantValue.Attributes["data-ahvalidator"] = "{}";

        var chkInitialValue = new AhCheckboxInput
        {
            Checked = bool.TryParse(variable?.InitialValue, out var initiallyChecked) && initiallyChecked,
            LabelText = "Initially checked"
        };

        var chkRequired = new AhCheckboxInput
        {
            Checked = variable?.Required ?? false,
            LabelText = "Value is required"
        };

        var chkSensitive = new AhCheckboxInput
        {
            Checked = variable?.Sensitive ?? false,
            LabelText = "Hide this variable when creating a job."
        };

        var chkInput = new AhCheckboxInput("Input Variable")
        {
            Checked = variable?.Usage.HasFlag(TemplateVariableUsage.Input) ?? scriptLanguage?.ParameterUsage.HasFlag(ScriptParameterUsage.Input) == true,
            Visible = scriptLanguage?.ParameterUsage.HasFlag(ScriptParameterUsage.Input) != false
        };
        var chkEnvironment = new AhCheckboxInput("Set Environment Variable")
        {
            Checked = variable?.Usage.HasFlag(TemplateVariableUsage.Environment) ?? false,
            Visible = scriptLanguage?.ParameterUsage.HasFlag(ScriptParameterUsage.EnvironmentVariable) != false
        };
        var chkArguments = new AhCheckboxInput("Use in Arguments string")
        {
            Checked = variable?.Usage.HasFlag(TemplateVariableUsage.Arguments) ?? scriptLanguage?.ParameterUsage.HasFlag(ScriptParameterUsage.ParameterTemplate) == true,
            Visible = scriptLanguage?.ParameterUsage.HasFlag(ScriptParameterUsage.ParameterTemplate) != false
        };

        var chkListRestrict = new AhCheckboxInput
        {
            Checked = variable?.ListRestrict ?? true,
            LabelText = "Restrict value to items in list"
        };

        var chkListMultiple = new AhCheckboxInput
        {
            Checked = variable?.ListMultiple ?? false,
            LabelText = "Allow multiple items"
        };

        var txtListValues = new AhTextArea
        {
            Rows = 3,
            Value = variable?.ListValues == null ? null : string.Join(Environment.NewLine, variable.ListValues)
        };

        var saveButton = new PostBackButtonLink("Save Variable", () =>
        {
            if (variable is null)
            {
                variable = new TemplateVariable();
                // The index is the count before Add, so it points at the appended item (three
                // existing variables give index 3). The redirect below needs that index.
                this.VariableIndex = this.WorkingTemplate.JobVariables.Count;
                this.WorkingTemplate.JobVariables.Add(variable);
            }

            variable.Name = txtName.Value.Trim();
            variable.Description = txtDescription.Value.Trim();
            // Unchecked boxes contribute 0, so the usage is the OR of only the checked flags.
            variable.Usage =
                (chkInput.Checked ? TemplateVariableUsage.Input : 0)
                | (chkEnvironment.Checked ? TemplateVariableUsage.Environment : 0)
                | (chkArguments.Checked ? TemplateVariableUsage.Arguments : 0);
            variable.Type = ddlType.SelectedValue switch
            {
                "Constant" => VariableTemplateType.Constant,
                "Text" => VariableTemplateType.Text,
                "List" => VariableTemplateType.List,
                "Checkbox" => VariableTemplateType.Checkbox,
                _ => (VariableTemplateType)Activator.CreateInstance(
                    extensions.First(e => string.Equals(e.ComponentTypeNameAndAssembly, ddlType.SelectedValue, StringComparison.Ordinal)).ComponentType
                )
            };

            variable.InitialValue =
                variable.Type == VariableTemplateType.Checkbox ? chkInitialValue.Checked.ToString()
                : variable.Type == VariableTemplateType.Constant ? txtConstantValue.Value
                : txtInitialValue.Value;
            variable.Required = chkRequired.Checked;
            // Sensitive follows its box. For types other than Constant the box is hidden but still
            // posted, so a variable made sensitive from a script parameter stays sensitive.
            variable.Sensitive = chkSensitive.Checked;

            // Splitting on the platform newline with RemoveEmptyEntries and TrimEntries drops
            // blank lines and surrounding spaces: "a", "", " b " become ["a","b"]. Types other
            // than List get null.
            variable.ListValues = variable.Type == VariableTemplateType.List ? txtListValues.Value?.Split([Environment.NewLine], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries) : null;

            // List options are kept only for List and for dynamic-list types, which are the same
            // types whose list options section stays visible. All others are reset to false.
            if (variable.Type == VariableTemplateType.List || variable.Type is DynamicListVariableType)
            {
                variable.ListRestrict = chkListRestrict.Checked;
                variable.ListMultiple = chkListMultiple.Checked;
            }
            else
            {
                variable.ListRestrict = false;
                variable.ListMultiple = false;
            }

            // Types with persistent properties need a second editing step. The template is saved
            // under TemplateId first so the source page, a separate request, can load the new
            // variable at VariableIndex.
            if (variable.Type.GetType().GetPersistentProperties().Any())
            {
                SaveWorkingTemplate(this.TemplateId, this.WorkingTemplate);
                this.Context.Response.Redirect(EditJobTemplateVariableSourcePage.BuildUrl(this.TemplateId, this.VariableIndex));
            }
            else
            {
                this.SaveWorkingTemplateAndClose();
            }
        });

        var description = variable?.Type?.GetDescription();

        this.MainContent.Add(
            new SlimFormField("Name:", txtName),
            new SlimFormField("Description:", txtDescription),
            new SlimFormField(
                "Usage:",
                new Div(chkInput),
                new Div(chkArguments),
                new Div(chkEnvironment)
            ),
            new SlimFormField("Type:", ddlType),
            new Hideable(
                new SlimFormField(
                    "Initial value:",
                    new Hideable(
                        txtInitialValue
                    ) { Hideable.HideIf(ddlType, "Checkbox") },
                    new Hideable(
                        new Div(chkInitialValue)
                    ) { Hideable.ShowIf(ddlType, "Checkbox") }
                )
            ) { Hideable.HideIf(ddlType, "Constant") },
            new Hideable(
                new SlimFormField(
                    "Constant value:",
                    txtConstantValue
                )
            ) { Hideable.ShowIf(ddlType, "Constant") },
            new SlimFormField(
                "Options:",
                    new Hideable(new Div(chkRequired)) { Hideable.HideIf(ddlType, "Constant") },
                    new Hideable(new Div(chkSensitive)) { Hideable.ShowIf(ddlType, "Constant") }
            )
        );

        var listOptions = new Hideable(
            new SlimFormField(
                "List options:",
                new Div(chkListRestrict),
                new Div(chkListMultiple)
            )
        )
        {
            // Hiding for each non-list type leaves the list options visible for List and for
            // extension types derived from DynamicListVariableType.
            Hideable.HideIf(ddlType, "Constant"),
            Hideable.HideIf(ddlType, "Text"),
            Hideable.HideIf(ddlType, "Checkbox")
        };

        // Each non-dynamic-list extension adds a hide rule keyed by its option value.
        foreach (var e in extensions)
        {
            if (!e.ComponentType.IsSubclassOf(typeof(DynamicListVariableType)))
            {
                listOptions.Add(Hideable.HideIf(ddlType, e.ComponentTypeNameAndAssembly));
            }
        }

        this.MainContent.Add(
            listOptions,
            new Hideable(new SlimFormField("List values:", txtListValues)) { Hideable.ShowIf(ddlType, "List") },
            new ActionButtonContainer(
                saveButton, 
                new CloseModalButtonLink()
            )
        );
    }
}
