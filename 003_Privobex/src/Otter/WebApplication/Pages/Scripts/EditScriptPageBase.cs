/*
 * Base for popup pages that edit a raft script or text file named by the ScriptId query argument.
 * Derived pages read values computed on demand from the item type: a display type name and an
 * editor syntax mode. For OtterScript items only, they also read the compile errors of the unsaved
 * working copy, or of the stored original when there is none. The page also adds the Monaco editor
 * and knockout mapping client resources.
 */
using System;
using System.Collections.Immutable;
using System.Linq;
using Privobex.Extensibility.RaftRepositories;
using Privobex.Extensibility.ScriptLanguages;
using Privobex.Otter.Rafts;
using Privobex.Otter.WebApplication.Resources;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.PageFree;
using Privobex.Web.ClientResources;
using Privobex.Web.HttpArgs;

namespace Privobex.Otter.WebApplication.Pages.Scripts
{
    abstract class EditScriptPageBase : OtterSimplePage
    {
        /// <summary>
        /// Bound from the query string; its ItemType decides every switch below.
        /// </summary>
        [RaftItemIdQueryStringArgument]
        public RaftItemId ScriptId { get; set; }

        /// <summary>
        /// Optional; when true, CanManage is false whatever the user's permissions.
        /// </summary>
        [QueryStringArgument(IsOptional = true)]
        public bool ReadOnly { get; set; }

        protected override FauxMasterPage FauxMasterPage => FauxMasterPages.PopupWindowPage;
        /// <summary>
        /// Needs both the ReadOnly flag off and the Assets_Manage permission for the current user.
        /// </summary>
        protected bool CanManage => !this.ReadOnly && UserContext.Current.CanPerformTask(OtterSecuredTask.Assets_Manage);
        protected Lazy<ScriptInfo> ScriptInfo => new Lazy<ScriptInfo>(() => Scripting.GetScriptInfo(this.ScriptId));
        /// <summary>
        /// Script items take the language name from ScriptInfo, falling back to "Unknown" when the
        /// info or its language is null. The four OtterScript-based types all map to "OtterScript".
        /// Any other type throws, but only when Value is read.
        /// </summary>
        protected Lazy<string> ScriptTypeName => new Lazy<string>(() => this.ScriptId.ItemType switch
        {
            RaftItemType.TextFile => "Text Template",
            RaftItemType.Script => this.ScriptInfo.Value?.Language?.LanguageName ?? "Unknown",
            RaftItemType.PowerShellScript => "OtterScript",
            RaftItemType.ReleaseTemplate => "OtterScript",
            RaftItemType.GlobalOperation => "OtterScript",
            RaftItemType.StateConfiguration => "OtterScript",
            _ => throw new InvalidOperationException("Can only edit Script and TextFile types")
        });
        /// <summary>
        /// Mirrors ScriptTypeName: TextFile gives null, Script items use the language's SyntaxName
        /// or "unknown", and unsupported types throw on Value.
        /// </summary>
        protected Lazy<string> CodeEditorMode => new Lazy<string>(() => this.ScriptId.ItemType switch
        {
            RaftItemType.TextFile => null,
            RaftItemType.Script => this.ScriptInfo.Value?.Language?.SyntaxName ?? "unknown",
            RaftItemType.PowerShellScript => "otterscript",
            RaftItemType.ReleaseTemplate => "otterscript",
            RaftItemType.GlobalOperation => "otterscript",
            RaftItemType.StateConfiguration => "otterscript",
            _ => throw new InvalidOperationException("Can only edit Script and TextFile types")
        });
        protected Lazy<EditScriptTemporaryFileHelper.EditScriptErrorInfo[]> Errors => new Lazy<EditScriptTemporaryFileHelper.EditScriptErrorInfo[]>(() =>
        {
            // Only the four types labelled "OtterScript" get compiled; for example, a TextFile is
            // labelled "Text Template" and gets an empty array.
            if (this.ScriptTypeName.Value != "OtterScript")
            {
                return Array.Empty<EditScriptTemporaryFileHelper.EditScriptErrorInfo>();
            }

            try
            {
                // GetScript returns the unsaved working copy when one exists, else the original
                // text. The id string is parsed back with RaftItemId.Parse, so ScriptId.ToString
                // must give a form Parse accepts.
                var output = Privobex.ExecutionEngine.Parser.Compiler.CompileText(EditScriptTemporaryFileHelper.GetScript(this.ScriptId.ToString()));
                return output.Errors.Select(e => (EditScriptTemporaryFileHelper.EditScriptErrorInfo)e).ToArray();
            }
            catch (Exception ex)
            {
                // A failure while loading or compiling becomes one Error entry holding the
                // exception message, with no line number or location, so callers always get an
                // array.
                return new EditScriptTemporaryFileHelper.EditScriptErrorInfo[]
                {
                    new EditScriptTemporaryFileHelper.EditScriptErrorInfo
                    {
                        Level = Privobex.ExecutionEngine.ScriptErrorLevel.Error,
                        Message = ex.Message
                    }
                };
            }
        });

        protected override void IncludePageClientResources()
        {
            // Base resources go in first, then the knockout mapping and editor resources.
            base.IncludePageClientResources();

            this.IncludeClientResource(PrivobexLibWebCR.knockout_mapping);
            this.IncludeClientResource(ClientResources.monaco.monacoCss);
            this.IncludeClientResource(ClientResources.monaco.monacoJs);
        }
    }
}
