/*
 * Renders a modal form that sets one extension configuration variable at a chosen scope and then
 * saves or deletes it. The query string names the variable, can give the id of a stored row to
 * edit, and says whether the scope pickers are shown. CreateChildControls checks that the name is
 * a defined extension variable and loads the stored row when an id is given. It then prefills the
 * value box from that row and builds the controls. The Save callback later reads the box and the
 * scope lists to create, update or delete the row, and then closes the modal.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Privobex.Data;
using Privobex.Otter.Data.Domains;
using Privobex.Otter.Extensibility.VariableFunctions;
using Privobex.Otter.Variables;
using Privobex.Otter.Web.Controls;
using Privobex.Otter.WebApplication.Controls;
using Privobex.Otter.WebApplication.Security;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;
using DB = Privobex.Otter.Data.DB;
using DataTables = Privobex.Otter.Data.Tables;
using System.Web.UI.WebControls;
using Privobex.Otter.Extensibility;

namespace Privobex.Common.WebApplication.Pages.Administration.Extensions
{
    [SecuredTaskRequired(SecuredTask.Admin_ConfigureOtter)]
    [ModalPage(Width = 650, Height = 500), CanonicalUrl("/administration/extensions/extension/variables/edit")]
    internal sealed class EditExtensionConfigurationVariablePage : SharedSimplePage
    {
        /// <summary>
        /// Builds this page's URL from its three query arguments. The listing page passes an id to
        /// edit a stored row, and this page passes expandScopes true without an id to start a new
        /// scope entry.
        /// </summary>
        public static string BuildUrl(string variableName, int? variableId = null, bool expandScopes = false)
        {
            return HttpArgumentProvider.BuildUrl<EditExtensionConfigurationVariablePage>(
                Arg(nameof(VariableName), variableName),
                Arg(nameof(VariableId), variableId),
                Arg(nameof(ExpandScopes), expandScopes)
            );
        }

        [QueryStringArgument]
        public string VariableName { get; set; }
        [QueryStringArgument(IsOptional = true)]
        public int? VariableId { get; set; }
        [QueryStringArgument(IsOptional = true)]
        public bool ExpandScopes { get; set; }

        protected override void CreateChildControls()
        {
            this.Title = string.Format("Edit ${0}", this.VariableName);

            // Stops the request before any lookup when the name is not a registered extension
            // variable, so the lookup below only runs for defined names.
            if (!ExtensionConfigurationVariable.IsDefined(this.VariableName))
                throw new InvalidOperationException("Invalid extension or variable name.");

            var ecv = ExtensionConfigurationVariable.GetExtensionVariable(this.VariableName);

            // Stays null when no id is given. Every later use goes through null-conditional
            // access, so a null here makes Save pass a null id and skip the delete branch.
            DataTables.Variables variable = null;
            if (this.VariableId != null)
                variable = Privobex.Otter.Data.DB.Variables_GetVariable(this.VariableId);

            IEnumerable<string> autocompletions = null;
            if (ecv.SuggestionProvider != null)
                autocompletions = ((ISuggestionProvider)Activator.CreateInstance(ecv.SuggestionProvider)).GetSuggestionsAsync(new Config()).Result;

            // Each list starts with an "any" item whose value is the empty string. It preselects
            // the loaded row's scope id as text, so a row with no environment leaves SelectedValue
            // null.
            var ddlEnvironment = new SelectList { Items = { new SelectListItem("any environment", "") }, SelectedValue = variable?.Environment_Id?.ToString() };
            var ddlServerRole = new SelectList { Items = { new SelectListItem("any server role", "") }, SelectedValue = variable?.ServerRole_Id?.ToString() };
            var ddlServer = new SelectList { Items = { new SelectListItem("any server", "") }, SelectedValue = variable?.Server_Id?.ToString() };

            // Environments, roles and servers are only loaded when picking a new scope; otherwise the lists hold
            // just the "any" entry and the hidden fields keep the values preselected from the
            // variable.
            if (this.ExpandScopes)
            {
                ddlEnvironment.Items.AddRange(DB.Environments_GetEnvironments().Select(e => new SelectListItem(e.Environment_Name, e.Environment_Id.ToString())));
                ddlServerRole.Items.AddRange(DB.ServerRoles_GetServerRoles().Select(r => new SelectListItem(r.ServerRole_Name, r.ServerRole_Id.ToString())));
                ddlServer.Items.AddRange(DB.Servers_GetServers(null).Select(s => new SelectListItem(s.Server_Name, s.Server_Id.ToString())));
            }

            // Text decodes the stored bytes as UTF-8, which gives an empty box when no row was
            // loaded. The extension's declared type picks the validator; for example,
            // ExpectedValueDataType.Integer maps to ValidationDataType.Integer.
            var txtValue = new ValidatingTextBox
            {
                AutoCompleteValues = autocompletions,
                Required = ecv.Required,
                DefaultText = ecv.DefaultValue,
                Text = PrivobexLib.UTF8Encoding.GetString(variable?.Variable_Value ?? new byte[0]),
                Type = AH.Switch<ExpectedValueDataType, ValidationDataType>(ecv.Type)
                    .Case(ExpectedValueDataType.Date, ValidationDataType.Date)
                    .Case(ExpectedValueDataType.Double, ValidationDataType.Double)
                    .Case(ExpectedValueDataType.Integer, ValidationDataType.Integer)
                    .Case(ExpectedValueDataType.String, ValidationDataType.String)
                    .End()
            };

            var btnSave = new PostBackButtonLink(
                "Save",
                () =>
                {
                    // A non-empty value is stored as UTF-8 scalar bytes, scoped by whatever the
                    // three lists have selected. The loaded row's id is passed, or null when no
                    // row was loaded.
                    if (!string.IsNullOrEmpty(txtValue.Text))
                    {
                        DB.Variables_CreateOrUpdateVariable(
                            this.VariableName,
                            VariableValueType.Scalar,
                            PrivobexLib.UTF8Encoding.GetBytes(txtValue.Text),
                            AH.ParseInt(ddlServer.SelectedValue),
                            AH.ParseInt(ddlEnvironment.SelectedValue),
                            AH.ParseInt(ddlServerRole.SelectedValue),
                            null,
                            null,
                            (YNIndicator)false,
                            (YNIndicator)false,
                            variable?.Variable_Id
                        );
                    }
                    else
                    {
                        // An empty value deletes the loaded row, but only outside new-scope mode.
                        // The link into that mode carries no id anyway, so there an empty Save
                        // just closes the modal.
                        if (variable != null && !ExpandScopes)
                            DB.Variables_DeleteVariable(variable.Variable_Id);
                    }

                    this.CloseModalWindow(false);
                }
            );

            this.MainContent.Add(
                new SlimFormField("Extension:", ecv.ExtensionName),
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
                        new ButtonLink(
                            BuildUrl(this.VariableName, expandScopes: true),
                            "Create at different scope..."
                        )
                        {
                            Class = "button solid grey"
                        }
                    )
                    {
                        // Hidden when already in new-scope mode, where it would only reload the
                        // same page.
                        Visible = !this.ExpandScopes
                    },
                    btnSave,
                    new CloseModalButtonLink()
                )
            );
        }

        /// <summary>
        /// Empty configuration handed to suggestion providers. Every property lookup returns the
        /// default value, and the editor context is null.
        /// </summary>
        public class Config : IComponentConfiguration
        {
            ComponentConfigurationValue IComponentConfiguration.this[string propertyName] => default(ComponentConfigurationValue);

            object IComponentConfiguration.EditorContext => null;
        }
    }
}
