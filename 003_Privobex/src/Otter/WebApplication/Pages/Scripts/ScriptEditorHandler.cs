/*
 * Serves the edit-script URL by building a raft item id from optional query-string arguments and
 * choosing what to do by item type. Binary items are streamed back as a download, text files are
 * sent to the text editor, and scripts go to the text editor, or to the visual plan editor when
 * their stored text says so. An item that reaches RedirectOtterScript without existing is first
 * written empty, after a privilege check. BuildUrl produces links whose argument keys match the
 * bound properties, so they round-trip into this handler.
 */
using System;
using System.Collections.Generic;
using Privobex.BuildMaster.Web.WebApplication.Pages.OtterScriptEditor;
using Privobex.Extensibility.RaftRepositories;
using Privobex.Otter.Data;
using static Privobex.Otter.Data.Tables;
using Privobex.Otter.Rafts;
using Privobex.Otter.Web.Security;
using Privobex.Otter.WebApplication.Security;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.Handlers;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.Otter.WebApplication.Pages.Scripts;

[CanonicalUrl("/scripts/edit-script")]
internal sealed class ScriptEditorHandler : SimpleHandler, IPrivilegesValidator
{
    [QueryStringArgument(IsOptional = true)]
    public int? RaftId { get; set; }

    [QueryStringArgument(IsOptional = true)]
    public RaftItemType PlanType { get; set; }

    [QueryStringArgument(IsOptional = true)]
    public string PlanName { get; set; }

    [QueryStringArgument(IsOptional = true)]
    public string Version { get; set; }

    /// <summary>
    /// A role with no raft name falls back to the default repository name, so a null Raft_Name
    /// still links to a role in the default raft.
    /// </summary>
    public static string BuildUrl(ServerRoles_Extended role) => BuildUrl(new RaftItemId(new RaftId(AH.CoalesceString(role.Raft_Name, Privobex.Extensibility.RaftRepositories.RaftRepository2.DefaultName)), RaftItemType.Role, role.ServerRole_Name));
    /// <summary>
    /// Keys must match the property names exactly for query-string binding to fill them; a null
    /// version is passed on as is.
    /// </summary>
    public static string BuildUrl(RaftItemId itemId, string? version = null) => HttpArgumentProvider.BuildUrl<ScriptEditorHandler>(
        Arg("RaftId", itemId.RaftId.Id),
        Arg("PlanType", itemId.ItemType),
        Arg("PlanName", itemId.ItemName),
        Arg("Version", version)
    );

    protected override void ProcessRequest(AhHttpContext context)
    {
        // Without a RaftId the default raft is used.
        var rid = this.RaftId.HasValue ? new RaftId(this.RaftId.Value) : Privobex.Otter.Rafts.RaftId.DefaultRaftId;
        var itemId = new RaftItemId(rid, this.PlanType, this.PlanName);
        if (itemId.ItemType == RaftItemType.Binary)
        {
            var file = Privobex.Otter.Rafts.RaftItems.GetItem(itemId);
            // Missing binaries give a 404 here, whereas missing scripts are created empty further
            // down.
            if (!file.Exists)
                throw new HttpException(404, "The specified raft item was not found.");
            // The using declaration disposes the stream once the copy has finished.
            using var stream = file.Item.OpenRead();
            context.Response.ContentType = "application/octet-stream";
            stream.CopyTo(context.Response.OutputStream);
        }
        else if (itemId.ItemType == RaftItemType.TextFile)
        {
            context.Response.Redirect(Pages.Scripts.EditScriptPage2.BuildUrl(itemId));
        }
        else if (itemId.ItemType == RaftItemType.Script)
        {
            var scriptInfo = Scripting.GetScriptInfo(itemId);
            // A null Language compares unequal to "OtterScript", so a script with no resolved
            // language opens in the text editor.
            if (scriptInfo.Language?.LanguageName != "OtterScript")
            {
                context.Response.Redirect(Pages.Scripts.EditScriptPage2.BuildUrl(itemId));
                return;
            }

            RedirectOtterScript(context, itemId);
        }
        else
        {
            // Every type not matched above takes the OtterScript path, including its
            // create-if-missing step.
            RedirectOtterScript(context, itemId);
        }
    }


    private static void RedirectOtterScript(AhHttpContext context, RaftItemId scriptId)
    {
        if (!Privobex.Otter.Rafts.RaftItems.GetItem(scriptId).Exists)
        {
            // A missing item is created empty for the editor, so it needs the editor's right.
            WebUserContext.ValidatePrivileges(OtterSecuredTask.Jobs_Manage);
            Privobex.Otter.Rafts.RaftItems.WriteItem(scriptId, string.Empty);
        }

        // The choice of editor depends on the text returned for the item's string id, not on its
        // type.
        var workingScript = EditScriptTemporaryFileHelper.GetScript(scriptId.ToString());
        // Empty or whitespace text counts as visual, so an item created empty just above opens in
        // the visual editor.
        if (string.IsNullOrWhiteSpace(workingScript) || workingScript.StartsWith("##AH:UseVisualMode"))
        {
            context.Response.Redirect(VisualPlanEditor2Page.BuildUrl(scriptId));
        }
        else
        {
            context.Response.Redirect(Pages.Scripts.EditScriptPage2.BuildUrl(scriptId));
        }
    }

    /// <summary>
    /// Builds the key-value pairs passed to HttpArgumentProvider.BuildUrl.
    /// </summary>
    private static KeyValuePair<string, object> Arg(string key, object value) => new KeyValuePair<string, object>(key, value);

    /// <summary>
    /// A binary item is served from here, so it needs Assets_View, as the scripts list's download
    /// does. Any other item goes on to its editor, which checks its own rights; one that is missing
    /// is checked before it is created (see RedirectOtterScript).
    /// </summary>
    public void ValidatePrivileges()
    {
        // Only binary items are checked here; other types are left to their editors.
        if (this.PlanType == RaftItemType.Binary)
            WebUserContext.ValidatePrivileges(OtterSecuredTask.Assets_View);
    }

}
