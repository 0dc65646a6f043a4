/*
 * Renames a script item in a modal window, handling modules, orchestration plans, text files and
 * any other item type. The page loads the item by ScriptId and fails with 404 if it does not
 * exist. The name input checks the typed name against the rules for the item's type and checks
 * that it parses as an item id. It then appends the current extension and rejects a name that is
 * already taken. The button repeats the same extension rule, so the name it writes is the one that
 * was checked. It renames the single template inside a module, stores the item under the new name,
 * commits, and removes any working copy kept under the old id.
 */
using Privobex.Web.ClientResources;
using System;
using System.Reflection;
using System.Threading.Tasks;
using Privobex.Diagnostics;
using Privobex.Extensibility;
using Privobex.Extensibility.RaftRepositories;
using Privobex.Extensibility.ScriptLanguages;
using Privobex.ExecutionEngine;
using Privobex.ExecutionEngine.Parser;
using Privobex.ExecutionEngine.Parser.Processor;
using Privobex.Otter.Extensions.RaftRepositories;
using Privobex.Otter.Rafts;
using Privobex.Web;
using Privobex.Otter.WebApplication;
using Privobex.Otter.WebApplication.Security;
using Privobex.Web.PageFree;
using Privobex.Security;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using System.IO;

namespace Privobex.Otter.WebApplication.Pages.Scripts
{
    [ModalPage(MinimumWidth = 600, MinimumHeight = 400)]
    [CanonicalUrl("/scripts/rename")]
    [PageTitle("Rename Script")]
    [SecuredTaskRequired(OtterSecuredTask.Assets_Manage)]
    internal sealed class RenameScriptPage : OtterSimplePage
    {
        /// <summary>
        /// The ScriptId query argument is bound back onto the ScriptId property through its
        /// attribute.
        /// </summary>
        public static string BuildUrl(RaftItemId scriptId) => HttpArgumentProvider.BuildUrl<RenameScriptPage>(SimplePageBase.Arg("ScriptId", scriptId));

        [RaftItemIdQueryStringArgument]
        public RaftItemId ScriptId { get; set; }

        protected override FauxMasterPage FauxMasterPage => FauxMasterPages.PopupWindowPage;

        protected override async Task CreateChildControlsAsync()
        {
            var scriptInfo = await RaftItems.GetItemAsync(this.ScriptId);
            // A missing item stops page creation with a 404 before any controls are built.
            if (!scriptInfo.Exists)
                throw new HttpException(404, "Invalid script ID.");

            var scriptItem = scriptInfo.Item;

            var txtName = new AhTextInput
            {
                Required = true,
                ServerValidate = value =>
                {
                    // This failing result is only a default, because every branch below replaces
                    // it.
                    var validationResults = new ValidationResults(false, "Unable to validate script name");

                    // validate if it is Module, Script, or text file
                    // repeating what we do instead of creating separate endpoints for now.
                    if (this.ScriptId.ItemType == RaftItemType.Module)
                    {
                        validationResults = CommonNameValidator.Module(value);
                    }
                    else if (this.ScriptId.ItemType == RaftItemType.OrchestrationPlan)
                    {
                        validationResults = CommonNameValidator.Script(value);
                    }
                    else if (this.ScriptId.ItemType == RaftItemType.TextFile)
                    {
                        validationResults = CommonNameValidator.TextFile(value);
                    }
                    else
                    {
                        // Item types other than module, orchestration plan and text file fall back
                        // to the script-name rules.
                        validationResults = CommonNameValidator.Script(value);
                    }

                    if (!validationResults.IsValid)
                    {
                        return validationResults;
                    }

                    // validation also needs to determine if script under new name already exists.
                    var scriptId = RaftItemId.TryParse(this.ScriptId.ItemType, value);

                    // A null id means the typed value cannot form an item id of this type.
                    if (scriptId == null)
                    {
                        return new ValidationResults(false, "invalid script name");
                    }

                    var newName = value;
                    var dotIndex = this.ScriptId.ItemName.LastIndexOf('.');
                    // An extension is appended only when the current name has a dot after its
                    // first character. For example, current "deploy.ps1" and typed "setup" give
                    // "setup.ps1". Typed "setup.PS1" stays as it is, because the comparison
                    // ignores case. A current name like ".env" or "readme" adds nothing.
                    if (dotIndex > 0 && !newName.EndsWith(this.ScriptId.ItemName.Substring(dotIndex), StringComparison.OrdinalIgnoreCase))
                    {
                        newName += this.ScriptId.ItemName.Substring(dotIndex);
                    }

                    // The existence check uses the extended name, so typing "setup" still collides
                    // with an existing "setup.ps1".
                    var newScriptExists = RaftItems.GetItem(this.ScriptId.ItemType, newName).Exists;

                    if (newScriptExists)
                    {
                        return new ValidationResults(false, $"A {this.ScriptId.ItemType} with that name already exists.");
                    }

                    return true;
                }
            };

            var btnRenameScript = new PostBackButtonLink
            {
                InnerText = "Rename Script",
                ClickAsync = async () =>
                {
                    var newName = txtName.Value;

                    //There are places where the script name extension is accounted for in the code when the quick action is run, but not when
                    //renamed or delete
                    var dotIndex = this.ScriptId.ItemName.LastIndexOf('.');
                    // This is the same extension rule as in ServerValidate. Both must match, or
                    // the handler could write a name that was never checked for collisions.
                    if (dotIndex > 0)
                    {
                        var extension = this.ScriptId.ItemName.Substring(dotIndex);
                        if (!newName.EndsWith(extension, StringComparison.OrdinalIgnoreCase))
                        {
                            newName += extension;
                        }
                    }

                    var scriptInfo = await RaftItems.GetItemAsync(this.ScriptId);
                    // The raft is opened for the item's own raft and disposed when the handler
                    // ends.
                    using var raft = await Factory.CreateRaftAsync(this.ScriptId.RaftId);
                    string? text = scriptInfo.Item.ReadAllText();
                    if (this.ScriptId.ItemType == RaftItemType.Module)
                    {
                        // A module's text is rewritten only when it compiles to exactly one
                        // template named after the current item. The template is rebuilt with the
                        // new name and its old parameters and body, and the top-level statements
                        // are kept. Any other module text is stored unchanged.
                        var compile = Compiler.CompileText(text);
                        if (compile.Script != null
                            && compile.Script.Templates.Count == 1
                            && compile.Script.Templates.TryGetValue(this.ScriptId.ItemName, out var oldTemplate))
                        {
                            using var sw = new StringWriter();
                            var writer = new ScriptWriter(sw);
                            var renamedTemplateScript = new ScopedStatementBlock(
                                compile.Script.Statements,
                                new[] { new NamedTemplate(newName, oldTemplate.Parameters.Values, oldTemplate.Body) }
                            );
                            renamedTemplateScript.Write(writer);
                            text = sw.ToString();
                        }
                    }

                    // A database raft first saves the rewritten text under the old name and then
                    // renames the item, so the renamed item carries that text. Other rafts write
                    // under the new name and then delete the old one. If the write throws, the
                    // delete is never reached and the old item remains.
                    if (raft is DatabaseRaftRepository dbraft)
                    {
                        await raft.WriteRaftItemAsync(this.ScriptId.ItemType, this.ScriptId.ItemName, text);
                        await dbraft.RenameRaftItemAsync(this.ScriptId.ItemType, this.ScriptId.ItemName, newName);
                    }
                    else
                    {
                        await raft.WriteRaftItemAsync(this.ScriptId.ItemType, newName, text);
                        await raft.DeleteRaftItemAsync(this.ScriptId.ItemType, this.ScriptId.ItemName);
                    }

                    // The write and the rename or delete are both committed together in one call,
                    // attributed to the current user.
                    await raft.CommitAsync(User.UserInfo);

                    // Any working copy stored under the old id string is deleted, since it no
                    // longer matches an item.
                    var workingScript = EditScriptTemporaryFileHelper.GetWorkingScript(this.ScriptId.ToString());
                    if (workingScript != null)
                    {
                        EditScriptTemporaryFileHelper.DeleteWorkingScript(this.ScriptId.ToString());
                    }

                    // Closing with forceRefresh makes the opener reload and show the new name.
                    this.CloseModalWindow(forceRefresh: true);
                }
            };

            MainContent.Add(
                new FlexPopupEditor(
                    new ContentContainer(
                        InfoBox.Warning(
                            new P { "Renaming a script may cause deployment failures.  You will need to reconfigure your targets in each stage of your release pipeline where this script was used." }
                        ),
                        new SlimFormField("Current name", this.ScriptId.ItemName),
                        new SlimFormField("Rename to", txtName)
                    ),
                    new FlexActionButtonContainer(
                        btnRenameScript,
                        new CloseModalButtonLink { InnerText = "Cancel" }
                    )
                )
            );
        }

        protected override void AddSideBySideResources()
        {
            // The page stylesheet is included before the base class adds its shared resources.
            this.IncludeClientResource(new StylesheetResource("~/pages/scripts/renamescriptpage.cs.css"));

            base.AddSideBySideResources();
        }
    }
}
