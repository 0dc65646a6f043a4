/*
 * Popup editor for one raft script. Loading opens the raft read-only, reads the script (at Version
 * when given) as UTF-8 into a code editor, and remembers whether the raft is read-only. Save is
 * shown only for a writable raft. It reopens the raft, overwrites the script with the editor text,
 * commits as the current user, runs the "Raft Analyzer" executer and closes the popup.
 */
using System;
using System.IO;
using System.Text;
using System.Threading.Tasks;
using Privobex.Extensibility.RaftRepositories;
using Privobex.Otter.Extensions.RaftRepositories;
using Privobex.Otter.WebApplication.Controls;
using Privobex.Otter.WebApplication.Pages.Administration.Rafts;
using Privobex.Otter.WebApplication.Security;
using Privobex.Security;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.Otter.WebApplication.Pages.Assets
{
    [ModalPage]
    [CanonicalUrl("/assets/edit-script")]
    [SecuredTaskRequired(OtterSecuredTask.Assets_Manage)]
    internal sealed class EditScriptPage : OtterSimplePageBase
    {
        [QueryStringArgument]
        public int RaftId { get; set; }
        [QueryStringArgument]
        public string ScriptName { get; set; }
        /// <summary>
        /// Applied only when loading; Save writes without a version.
        /// </summary>
        [QueryStringArgument(IsOptional = true)]
        public string Version { get; set; }
        [QueryStringArgument(IsOptional = true)]
        public string Environment { get; set; }

        protected override FauxMasterPage FauxMasterPage => FauxMasterPages.PopupWindowPage;

        public static string BuildUrl(int raftId, string scriptName, string version = null, string environment = null)
        {
            return HttpArgumentProvider.BuildUrl<EditScriptPage>(
                Arg("RaftId", raftId),
                Arg("ScriptName", scriptName),
                Arg("Version", version),
                Arg("Environment", environment)
            );
        }

        protected override async Task CreateChildControlsAsync()
        {
            // "deploy.ps1" yields the title "Edit deploy Script".
            this.Title = "Edit " + Path.GetFileNameWithoutExtension(this.ScriptName) + " Script";

            bool isReadOnly;
            SimpleCodeEditor txtScript;
            using (var raft = this.Factory.CreateRaft(this.RaftId, OpenRaftOptions.ReadOnly))
            {
                if (raft == null)
                    throw new InvalidOperationException("Raft not found.");

                // Unlike CreateScriptPage, this runs even when no environment was given.
                if (raft is PipelineRaftRepository)
                    ((PipelineRaftRepository)raft).SetEnvironment(this.Environment);

                // Kept outside the using block because the raft is disposed before the editor flag
                // and the Save button's visibility use it.
                isReadOnly = raft.IsReadOnly;

                using (var script = await raft.OpenRaftItemAsync(RaftItemType.Script, this.ScriptName, FileMode.Open, FileAccess.Read, this.Version))
                {
                    // Returning here shows just an error and a close button, and is what keeps
                    // txtScript from being read unassigned below.
                    if (script == null)
                    {
                        this.MainContent.Add(InfoBox.Error("Script " + this.ScriptName + " was not found in raft " + raft.RaftName + "."));
                        this.MainContent.Add(new ActionButtonContainer(new CloseModalButtonLink()));
                        return;
                    }

                    // Mode is "powershell" for names ending in ".ps1" in any letter case, and "sh"
                    // for every other name.
                    txtScript = new SimpleCodeEditor
                    {
                        Text = new StreamReader(script, PrivobexLib.UTF8Encoding).ReadToEnd(),
                        ReadOnly = isReadOnly,
                        Mode = this.ScriptName.EndsWith(".ps1", StringComparison.OrdinalIgnoreCase) ? "powershell" : "sh"
                    };
                }
            }

            var saveButton = new PostBackButtonLink
            {
                InnerText = "Save Script",
                ClickAsync = async () =>
                {
                    // A fresh, writable raft handle is opened per click; the load-time handle was
                    // read-only and is already disposed.
                    using (var raft = this.Factory.CreateRaft(this.RaftId, default(OpenRaftOptions)))
                    {
                        if (raft == null)
                            throw new InvalidOperationException("Raft not found.");

                        if (raft is PipelineRaftRepository)
                            ((PipelineRaftRepository)raft).SetEnvironment(this.Environment);

                        // FileMode.Create replaces the content; the writer's using ends before
                        // CommitAsync, so buffered text reaches the stream before the commit.
                        using (var script = await raft.OpenRaftItemAsync(RaftItemType.Script, this.ScriptName, FileMode.Create, FileAccess.Write))
                        using (var writer = new StreamWriter(script, PrivobexLib.UTF8Encoding))
                            await writer.WriteAsync(txtScript.Text);

                        await raft.CommitAsync(WebUserContext.UserInfo);
                    }

                    // Runs only after a successful commit; an exception above skips it and the
                    // close.
                    OtterService.RunExecuter("Raft Analyzer");

                    this.CloseModalWindow();
                },
                Visible = !isReadOnly
            };
            
            this.MainContent.Add(new FlexPopupEditor(txtScript, new FlexActionButtonContainer(saveButton, new CloseModalButtonLink())));
        }
    }
}
