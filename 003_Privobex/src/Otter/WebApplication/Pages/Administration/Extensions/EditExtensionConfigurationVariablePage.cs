/*
 * Renders a modal form for editing one extension configuration variable and saves it as a scalar
 * variable row. The variable name from the query string must be defined. An optional VariableId
 * loads an existing row whose scope and stored bytes prefill the form. When ExpandScopes is set,
 * the environment, server role and server lists are filled and shown so a new row can be created
 * at another scope. The Save postback creates or updates the row when the value is non-empty. It
 * deletes the row when an existing one is cleared outside scope mode. In every case it then closes
 * the modal.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web.UI.WebControls;
using Privobex.Data;
using Privobex.Extensibility;
using Privobex.Extensibility.VariableFunctions;
using static Privobex.PrivobexLib;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;
using Privobex.Otter.Data;
using static Privobex.Otter.Data.Domains;
using static Privobex.Otter.Data.Tables;
using Privobex.Otter.Variables;
using System.Threading.Tasks;

namespace Privobex.Otter.WebApplication.Pages.Administration.Extensions
{
    [ModalPage(Width = 650, Height = 500)]
    [CanonicalUrl("/administration/extensions/extension/variables/edit")]
    [SecuredTaskRequired(OtterSecuredTask.Admin_ConfigureOtter)]
    internal sealed class EditExtensionConfigurationVariablePage : OtterSimplePageBase
    {
        /// <summary>
        /// Required; a name that is not defined as an extension configuration variable makes
        /// CreateChildControlsAsync throw before anything is built.
        /// </summary>
        [QueryStringArgument]
        public string VariableName { get; set; }
        /// <summary>
        /// When present, the page edits that stored row; when absent, saving creates a new row.
        /// </summary>
        [QueryStringArgument(IsOptional = true)]
        public int? VariableId { get; set; }
        /// <summary>
        /// Switches the page into new-scope mode: scope lists are populated and visible, and the
        /// "Create at different scope" button is hidden.
        /// </summary>
        [QueryStringArgument(IsOptional = true)]
        public bool ExpandScopes { get; set; }

        /// <summary>
        /// A null variableId and false expandScopes give the plain editing URL; the page links to
        /// itself with (name, null, true) to open new-scope mode.
        /// </summary>
        public static string BuildUrl(string variableName, int? variableId = null, bool expandScopes = false)
        {
            return HttpArgumentProvider.BuildUrl<EditExtensionConfigurationVariablePage>(
                SimplePageBase.Arg(nameof(VariableName), variableName),
                SimplePageBase.Arg(nameof(VariableId), variableId),
                SimplePageBase.Arg(nameof(ExpandScopes), expandScopes)
            );
        }

        protected override async Task CreateChildControlsAsync()
        {
            this.Title = "Edit " + this.VariableName;

            if (!ExtensionConfigurationVariable.IsDefined(this.VariableName))
                throw new InvalidOperationException("Invalid extension or variable name.");

            var variable = ExtensionConfigurationVariable.GetExtensionVariable(this.VariableName);
            Privobex.Otter.Data.Tables.Variables v = null;

            // The loaded row supplies the preselected scopes, the initial text and the id that
            // Save updates or deletes.
            if (this.VariableId != null)
                v = DB.Variables_GetVariable(this.VariableId);

            IEnumerable<string> suggestions = null;
            if (variable.SuggestionProvider != null)
            {
                // Activator.CreateInstance needs a public parameterless constructor on the
                // provider type; the provider is queried with the empty Config below, and its
                // results become the text box's autocomplete values.
                var provider = (ISuggestionProvider)Activator.CreateInstance(variable.SuggestionProvider);
                suggestions = await provider.GetSuggestionsAsync(new Config()).ToListAsync();
            }

            // Each list starts with an "any ..." entry whose value is the empty string; the loaded
            // row's scope ids are preselected as strings.
            var ddlEnvironment = new SelectList(new SelectListItem("any environment", "")) { SelectedValue = v?.Environment_Id?.ToString() };
            var ddlServerRole = new SelectList(new SelectListItem("any server role", "")) { SelectedValue = v?.ServerRole_Id?.ToString() };
            var ddlServer = new SelectList(new SelectListItem("any server", "")) { SelectedValue = v?.Server_Id?.ToString() };

            // Outside new-scope mode the lists keep only their "any" entry and stay hidden, so no
            // database lookup of scopes is done.
            if (this.ExpandScopes)
            {
                using (var data = new DB.Context())
                {
                    ddlEnvironment.Items.AddRange(data.Environments_GetEnvironments().Select(e => new SelectListItem(e.Environment_Name, e.Environment_Id.ToString())));
                    ddlServerRole.Items.AddRange(data.ServerRoles_GetServerRolesSlim().Select(r => new SelectListItem(r.ServerRole_Name, r.ServerRole_Id.ToString())));
                    ddlServer.Items.AddRange(data.Servers_GetServersSlim().Select(s => new SelectListItem(s.Server_Name, s.Server_Id.ToString())));
                }
            }

            // Required and DefaultText come from the extension's declared variable, and the
            // validation type follows its expected value type.
            var txtValue = new ValidatingTextBox
            {
                AutoCompleteValues = suggestions,
                Required = variable.Required,
                DefaultText = variable.DefaultValue,
                Text = UTF8Encoding.GetString(v?.Variable_Value ?? new byte[0]),
                Type = AH.Switch<ExpectedValueDataType, ValidationDataType>(variable.Type)
                    .Case(ExpectedValueDataType.String, ValidationDataType.String)
                    .Case(ExpectedValueDataType.Integer, ValidationDataType.Integer)
                    .Case(ExpectedValueDataType.Double, ValidationDataType.Double)
                    .Case(ExpectedValueDataType.Date, ValidationDataType.Date)
                    .End()
            };

            var commands = new PostBackButtonLink(
                "Save",
                () =>
                {
                    // A non-empty value always saves, whether or not a row was loaded.
                    if (!string.IsNullOrEmpty(txtValue.Text))
                    {
                        DB.Variables_CreateOrUpdateVariable(
                            Variable_Name: this.VariableName,
                            ValueType_Code: VariableValueType.Scalar,
                            Variable_Value: UTF8Encoding.GetBytes(txtValue.Text),
                            Server_Id: AH.ParseInt(ddlServer.SelectedValue),
                            Environment_Id: AH.ParseInt(ddlEnvironment.SelectedValue),
                            ServerRole_Id: AH.ParseInt(ddlServerRole.SelectedValue),
                            Sensitive_Indicator: false,
                            Variable_Id: v?.Variable_Id
                        );
                    }
                    else if (v != null && !this.ExpandScopes)
                    {
                        DB.Variables_DeleteVariable(v.Variable_Id);
                    }

                    // Runs after every branch, including when nothing was saved or deleted.
                    this.CloseModalWindow();
                }
            );

            this.MainContent.Add(
                new SlimFormField("Extension:", variable.ExtensionName),
                new SlimFormField("Variable name:", new Element("code", "$" + this.VariableName)),
                new SimpleVirtualCompositeControl(
                    new SlimFormField("Environment:", ddlEnvironment),
                    new SlimFormField("Server role:", ddlServerRole),
                    new SlimFormField("Server:", ddlServer)
                )
                {
                    Visible = this.ExpandScopes
                },
                new SlimFormField("Value:", txtValue),
                new ActionButtonContainer(
                    new LeftAlignedButtonContainer(
                        new ButtonLink(BuildUrl(this.VariableName, null, true), "Create at different scope...")
                        {
                            Class = "button solid grey"
                        }
                    )
                    {
                        Visible = !this.ExpandScopes
                    },
                    commands,
                    new CloseModalButtonLink()
                )
            );
        }

        /// <summary>
        /// An empty configuration passed to suggestion providers: every property lookup yields the
        /// default value and there is no editor context.
        /// </summary>
        public class Config : IComponentConfiguration
        {
            ComponentConfigurationValue IComponentConfiguration.this[string propertyName] => default;
            object IComponentConfiguration.EditorContext => null;
        }
    }
}
