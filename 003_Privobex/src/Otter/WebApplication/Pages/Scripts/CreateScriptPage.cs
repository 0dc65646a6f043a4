/*
 * Shows a modal form for creating an empty script, module, text file or legacy orchestration plan
 * in a raft, for users allowed to manage assets. The type list combines the script languages
 * registered with the extension manager and several fixed options. The name box's server
 * validation checks the name format for the chosen type and rejects names already in use. On save,
 * the page works out the item type from the selected value, adds the language extension when
 * missing, and writes the item. The optional query arguments preselect the type and fix the folder
 * and raft.
 */
using System;
using System.IO;
using System.Linq;
using Privobex.Extensibility;
using Privobex.ExecutionEngine;
using Privobex.Extensibility.RaftRepositories;
using Privobex.Otter.Data;
using static Privobex.Otter.Data.Tables;
using Privobex.Otter.Rafts;
using Privobex.Otter.Web.Controls;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.Otter.WebApplication.Pages.Scripts;

[ModalPage]
[CanonicalUrl("/scripts/create")]
[SecuredTaskRequired(OtterSecuredTask.Assets_Manage)]
internal sealed class CreateScriptPage : OtterSimplePage
{
    [QueryStringArgument(IsOptional = true)]
    public RaftItemType ItemType { get; set; }
    [QueryStringArgument(IsOptional = true)]
    public string Path { get; set; }
    [IdQueryStringArgument(IsOptional = true)]
    public RaftId RaftId { get; set; }

    /// <summary>
    /// The internal overload also preselects the item type, while the public one passes only the
    /// folder path and raft.
    /// </summary>
    internal static string BuildUrl(RaftItemType itemType, string path, RaftId raftId) => HttpArgumentProvider.BuildUrl<CreateScriptPage>(Arg(nameof(ItemType), itemType), Arg(nameof(Path), path), Arg(nameof(RaftId), raftId));
    public static string BuildUrl(string path, RaftId raftId) => HttpArgumentProvider.BuildUrl<CreateScriptPage>(Arg(nameof(Path), path), Arg(nameof(RaftId), raftId));

    protected override void CreateChildControls()
    {
        var scriptLanguages = ExtensionsManager.GetScriptLanguages();

        // Language options carry the file extension as their value, and the fixed options carry
        // enum names; the save handler tells them apart by a leading dot. Preselection uses
        // ItemType.ToString(), so it can only match the enum-named options. The blank first option
        // makes validation report "Type is required".
        var ddlType = new Select(
            new Option(),
            from l in scriptLanguages
            select new Option(l.LanguageName, l.FileExtension),
            new Option("Text File", "TextFile"),
            new Option("Legacy OtterScript (Orchestration)", "OrchestrationPlan"),
            new Option("Legacy OtterScript (Module)", "Module")
        )
        {
            SelectedValue = this.ItemType.ToString()
        };
        this.Title = "Create a Blank Script";

        var ddlRafts = new Select(from r in DB.Rafts_GetRafts() select new Option(r.Raft_Name, r.Raft_Id.ToString()));
        var txtName = new AhTextInput
        {
            Required = true,
            ServerValidate = val =>
            {
                // Script is the fallback type, used for every language option handled by the final
                // else branch.
                var itemType = RaftItemType.Script;
                // This starting value is replaced in every branch below.
                var res = new ValidationResults(false, "Unable to validate script name");
                if (string.IsNullOrEmpty(ddlType.SelectedValue))
                {
                    res = new ValidationResults(false, "Type is required");
                }
                else if (ddlType.SelectedValue == "Module")
                {
                    res = CommonNameValidator.Module(val);
                    itemType = RaftItemType.Module;
                }
                else if (ddlType.SelectedValue == "TextFile")
                {
                    res = CommonNameValidator.TextFile(val);
                    itemType = RaftItemType.TextFile;
                }
                else if (ddlType.SelectedValue == "OrchestrationPlan")
                {
                    res = CommonNameValidator.Script(val);
                    itemType = RaftItemType.OrchestrationPlan;
                }
                else
                {
                    res = CommonNameValidator.Script(val);
                }

                if (!res.IsValid)
                    return res;

                // A name can pass the validator and still fail to form a raft item id, so this
                // check rejects it separately.
                var ans = RaftItemId.TryParse(itemType, val);
                if (ans == null)
                    return new ValidationResults(false, "invalid script name");

                // The existence lookup uses the name exactly as typed, without any extension the
                // save handler may add.
                var item = Privobex.Otter.Rafts.RaftItems.GetItem(itemType, val, null);
                if (item.Exists)
                    return new ValidationResults(false, $"A {itemType} with that name already exists.");
                
                return true;
            }
        };

        var saveButton = new PostBackButtonLink(this.Title, () =>
        {
            // A value starting with "." is a language extension and always means Script; any other
            // value is parsed as a RaftItemType name.
            var scriptType = ddlType.SelectedValue.StartsWith(".")
                ? RaftItemType.Script
                : (RaftItemType)(Enum.Parse(typeof(RaftItemType), ddlType.SelectedValue));
            var name = txtName.Value;
            // With extension ".x", the name "build" is saved as "build.x", while "build.x" is left
            // as it is.
            if (scriptType == RaftItemType.Script && !name.EndsWith(ddlType.SelectedValue))
            {
                name = name + ddlType.SelectedValue;
            }

            using (var sw = new StringWriter())
            {
                // Only modules get content: an empty named template with no parameters and an
                // empty statement block. Every other type is written with an empty string.
                if (scriptType == RaftItemType.Module)
                {
                    var tpl = new NamedTemplate(txtName.Value, [], new ScopedStatementBlock([]));
                    tpl.Write(new ScriptWriter(sw));
                }
                // When a path is given, the raft comes from the RaftId query argument and the raft
                // dropdown is ignored. Otherwise the dropdown value is used, falling back to the
                // default raft when it does not parse as an integer.
                var raftId = (!string.IsNullOrEmpty(this.Path) ? this.RaftId.Id : (AH.ParseInt(ddlRafts.SelectedValue) ?? RaftId.DefaultRaftId.Id));
                // The path becomes a folder prefix, so Path "a/b" and name "n" give the item name
                // "a/b/n".
                string folderName = string.IsNullOrEmpty(this.Path) ? "" : (this.Path + "/");
                
                var id = new RaftItemId(new(raftId), scriptType, folderName + name);
                Privobex.Otter.Rafts.RaftItems.WriteItem(id, sw.ToString());
                this.CloseModalWindow(true);
            }
        });

        this.MainContent.Add(
            new SlimFormField("Type:", ddlType),
            new SlimFormField("Raft:", ddlRafts) { Visible = string.IsNullOrEmpty(this.Path) && ddlRafts.Items.Count > 1 },
            new SlimFormField("Path:", "/" + this.Path),
            new SlimFormField("Name:", txtName),
            new ActionButtonContainer(
                saveButton,
                new CloseModalButtonLink()
            )
        );
    }
}
