/*
 * Popup page that hosts the OtterScript visual editor for one raft item named in the query string.
 * The server side loads the editor scripts and stylesheets, renders a form containing a Knockout
 * container, and checks privileges by item type. The container's client entry point receives the
 * item id string and item name, and the editing itself runs in client script. Side-by-side
 * resources come from the extension helpers, which build their paths from this page's type name.
 */
using System;
using Privobex.BuildMaster.Web.WebApplication.Pages.OtterScriptEditor;
using Privobex.Extensibility.RaftRepositories;
using Privobex.Otter.WebApplication.Controls;
using Privobex.Otter.WebApplication.Pages;
using Privobex.Otter.WebApplication.Resources;
using Privobex.Security;
using Privobex.Serialization;
using Privobex.Web;
using Privobex.Web.ClientResources;
using Privobex.Web.Controls;
using Privobex.Web.PageFree;
using Privobex.Web.HttpArgs;
using Privobex.Otter.Rafts;
using Privobex.Otter.WebApplication;
using Privobex.Otter.WebApplication.Security;

#nullable enable

namespace Privobex.BuildMaster.Web.WebApplication.Pages.OtterScriptEditor
{
    [PageTitle("OtterScript VisualEditor")]
    [ModalPage]
    [CanonicalUrl("/osve")]
    internal sealed class VisualPlanEditor2Page : OtterSimplePage, IPrivilegesValidator
    {
        protected override FauxMasterPage FauxMasterPage => FauxMasterPages.PopupWindowPage;

        /// <summary>
        /// Required; the item type decides which privilege check runs, and the id and name are what
        /// the client editor receives.
        /// </summary>
        [RaftItemIdQueryStringArgument]
        public required RaftItemId ScriptId { get; set; }
        [QueryStringArgument(IsOptional = true)]
        public int? ServerRoleId { get; set; }
        [QueryStringArgument(IsOptional = true)]
        public string? Version { get; set; }

        /// <summary>
        /// Only ScriptId is put in the URL, so ServerRoleId and Version are left unset on pages
        /// opened through this helper.
        /// </summary>
        public static string BuildUrl(RaftItemId scriptId) => HttpArgumentProvider.BuildUrl<VisualPlanEditor2Page>(Arg("ScriptId", scriptId));

        protected override void IncludePageClientResources()
        {
            const string scriptUrl = "/Pages/OtterScriptEditor/OSVE.js";

            // The listed library resources are handed to the JavascriptResource for OSVE.js
            // together with the script URL.
            base.IncludeClientResource(new JavascriptResource(scriptUrl,PrivobexLibWebCR.knockout_mapping,PrivobexLibWebCR.ah_kodragdrop,PrivobexLibWebCR.ah_koautocomplete,PrivobexLibWebCR.inedojq_formfield, PrivobexLibCR.select2, PrivobexLibCR.AhHideable, ClientResources.jstree));
            base.IncludePageClientResources();

            // The Knockout bindings script is included after the base page resources.
            base.IncludeClientResource(new JavascriptResource("/Pages/OtterScriptEditor/OSVE_kobindings.js"));

            base.IncludeClientResource(new StylesheetResource("/controls/_ToPrivobexLib/ahtable.cs.css"));
            // The dark-mode table stylesheet is included only when dark mode is on, after the
            // standard table stylesheet.
            if (this.IsDarkModeEnabled)
                base.IncludeClientResource(new StylesheetResource("/controls/_ToPrivobexLib/ahtable.cs.darkmode.css"));
        }
        protected override void CreateChildControls()
        {
            // The tuple passes the full item id string and the bare item name to the client entry
            // point VisualPlanEditor2Page.Init.
            var form = new Element(
                "form",
                new KnockoutContainer(this)
                {
                    EntryPoint = "VisualPlanEditor2Page.Init",
                    InputArguments = (ScriptId.ToString(), ScriptId.ItemName),
                    Class = "flex-popup-editor"
                }
            );
            
            this.MainContent.Add(form);
        }

        public void ValidatePrivileges()
        {
            // Build and deployment plans need ManagePipelines. Extensions need ManageExtensions.
            // Role configurations need Jobs_Manage, as their script editor does. Any other type throws.
            switch (this.ScriptId.ItemType)
            {
                case RaftItemType.BuildPlan:
                case RaftItemType.DeploymentPlan:
                    // Build and deployment plans both fall to the OrchestrationPlans_Manage check
                    // here.
                    Otter.Web.Security.WebUserContext.ValidatePrivileges(OtterSecuredTask.OrchestrationPlans_Manage);
                    break;
                // A script only needs OrchestrationPlans_Manage when its language is OtterScript. Other
                // languages, or missing script info, fall through to the exception.
                case RaftItemType.Script when Scripting.GetScriptInfo(this.ScriptId)?.Language?.LanguageName == "OtterScript":
                    Otter.Web.Security.WebUserContext.ValidatePrivileges(OtterSecuredTask.OrchestrationPlans_Manage);
                    break;
                // Extensions are checked against Admin_ConfigureOtter.
                case RaftItemType.Extension:
                    Otter.Web.Security.WebUserContext.ValidatePrivileges(OtterSecuredTask.Admin_ConfigureOtter);
                    break;
                // Server roles are checked against Jobs_Manage.
                case RaftItemType.ServerRole:
                    Otter.Web.Security.WebUserContext.ValidatePrivileges(OtterSecuredTask.Jobs_Manage);
                    break;
                default:
                    throw new InvalidOperationException("Cannot validate privileges, invalid plan type: " + this.ScriptId.ItemType);
            }
        }
        /// <summary>
        /// Resolved from this type's name; for this page they are
        /// /pages/otterscripteditor/visualplaneditor2page.cs.css and .cs.js, plus .cs.DarkMode.css
        /// in dark mode.
        /// </summary>
        protected override void AddSideBySideResources()
        {
            base.IncludeClientResource(this.GetSideBySideStyleSheetResource());
            base.IncludeClientResource(this.GetSideBySideJavascriptResource());
            if (this.IsDarkModeEnabled)
                base.IncludeClientResource(this.GetSideBySideDarkModeStyleSheetResource());
        }
    }
}
