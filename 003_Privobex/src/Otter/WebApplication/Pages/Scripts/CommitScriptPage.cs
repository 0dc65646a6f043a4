/*
 * Shows a modal holding a script's original text and its working copy, and lets the user commit or
 * discard the working copy. CreateChildControls gives the client entry point CommitScriptPage.Init
 * the script id, editor mode, both texts and two Ajax URLs. Those URLs reach CommitAsync, which
 * writes the working copy into the raft item and then deletes it, or DeleteAsync, which only
 * deletes it. AddSideBySideResources adds the page's own stylesheet and script, plus a dark-mode
 * stylesheet when that is enabled.
 */
using Privobex.Diagnostics;
using Privobex.Otter.Rafts;
using Privobex.Otter.WebApplication.Controls;
using Privobex.Otter.WebApplication.Onboarding;
using Privobex.Otter.Users;
using Privobex.Otter.Web.Security;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.ClientResources;
using Privobex.Web.Controls;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.Handlers;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.Otter.WebApplication.Pages.Scripts;

[ModalPage]
[CanonicalUrl("/scripts/commit")]
[SecuredTaskRequired(OtterSecuredTask.Assets_Manage)]
internal sealed class CommitScriptPage : EditScriptPageBase
{
    public static string BuildUrl(RaftItemId scriptId) => HttpArgumentProvider.BuildUrl<CommitScriptPage>(Arg("ScriptId", scriptId));

    protected override void IncludePageClientResources()
    {
        base.IncludePageClientResources();
    }

    protected override void CreateChildControls()
    {
        this.Title = $"Commit {this.ScriptId.ItemName} {this.ScriptTypeName.Value} Script";

        this.MainContent.Add(
            new Element(
                "form",
                new KnockoutContainer(this)
                {
                    EntryPoint = "CommitScriptPage.Init",
                    InputArguments = new
                    {
                        scriptId = this.ScriptId.ToString(),
                        mode = this.CodeEditorMode.Value switch
                        {
                            "sh" => "shell",
                            "batchfile" => "bat",
                            "python" => "python",
                            "golang" => "go",
                            "perl6" => "perl",
                            "sqlserver" => "sql",
                            _ => this.CodeEditorMode.Value
                        },
                        isDefault = UserConfig.DarkMode,
                        commitUrl = Ajax.GetUrl(CommitAsync),
                        deleteUrl = Ajax.GetUrl(DeleteAsync),
                        originalScript = EditScriptTemporaryFileHelper.GetOriginalScript(this.ScriptId.ToString()),
                        workingScript = EditScriptTemporaryFileHelper.GetScript(this.ScriptId.ToString()),
                        demoUrl = ScriptEditorHandler.BuildUrl(ScriptId),
                        fileName = this.ScriptId.ItemName,
                        hasError = this.Errors.Value.Length > 0
                    }
                }.Set(p => p.Classes.Add("flex-popup-editor"))
            )
        );
    }

    [AjaxMethod]
    [WriteExceptionsAsText]
    private static async Task CommitAsync(AhHttpContext context)
    {
        // The handler is static and has no page state, so the script id must arrive in the
        // request's query string and is parsed into a raft item id.
        var scriptId = context.Request.QueryString["scriptId"];
        var scriptItemId = RaftItemId.Parse(scriptId);
        // The working copy is deleted only after the write completes. If WriteItemAsync throws,
        // the next line never runs and the working copy stays in place.
        await RaftItems.WriteItemAsync(scriptItemId, EditScriptTemporaryFileHelper.GetScript(scriptId));
        EditScriptTemporaryFileHelper.DeleteWorkingScript(scriptId);
    }

    [AjaxMethod]
    [WriteExceptionsAsText]
    private static Task DeleteAsync(AhHttpContext context)
    {
        var scriptId = context.Request.QueryString["scriptId"];
        // Discards the working copy without writing anything to the raft item.
        EditScriptTemporaryFileHelper.DeleteWorkingScript(scriptId);
        return Task.CompletedTask;
    }

    protected override void AddSideBySideResources()
    {
        this.IncludeClientResource(new StylesheetResource("/pages/scripts/commitscriptpage.cs.css"));
        this.IncludeClientResource(new JavascriptResource("/pages/scripts/commitscriptpage.cs.js"));

        // The extra stylesheet is added only in dark mode, after the base stylesheet and script.
        if (this.IsDarkModeEnabled)
            this.IncludeClientResource(new StylesheetResource("/pages/scripts/commitscriptpage.cs.darkmode.css"));
    }
}
