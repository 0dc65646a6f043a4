/*
 * Shows a raft item in a code editor inside a modal window and saves the edited text back to the
 * same item. It loads the item by the ScriptId query argument and answers 404 if it does not
 * exist. It then picks a display name and editor syntax from the item type. Text templates get no
 * syntax. Scripts use their language info, falling back to a .ps1 or .sh extension, and any other
 * type throws. Whether the user may manage scripts decides the title, whether the editor is
 * read-only, and whether Save and Rename are shown.
 */
using System.Threading.Tasks;
using System.Web;
using Privobex.Web.PageFree;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.HttpArgs;
using Privobex.Otter.WebApplication.Pages;
using Privobex.Otter.WebApplication.Controls.Layout;
using Privobex.Otter.WebApplication.Resources;
using Privobex.Security;
using Privobex.Otter.Security;
using Privobex.Otter.Rafts;
using Privobex.Web;
using Privobex.Extensibility.RaftRepositories;
using Privobex.Otter.Web;
using System;
using Privobex.Otter.Users;

namespace Privobex.Otter.WebApplication.Pages.Scripts
{
    [ModalPage]
    [CanonicalUrl("/scripts/edit")]
    [SecuredTaskRequired(SecuredTasks.ManageScripts)]
    internal sealed class EditScriptPage : OtterSimplePageBase
    {
        /// <summary>
        /// The id is written under the ScriptId name, which the attribute-marked property below
        /// reads back from the query string.
        /// </summary>
        public static string BuildUrl(RaftItemId scriptId) => HttpArgumentProvider.BuildUrl<EditScriptPage>(Arg(nameof(ScriptId), scriptId));

        [RaftItemIdQueryStringArgument]
        public RaftItemId ScriptId
        {
            get;
            set;
        }

        protected override FauxMasterPage FauxMasterPage => FauxMasterPages.PopupWindowPage;
        protected override async Task? CreateChildControlsAsync()
        {
            // This is computed once and captured by the Save handler below.
            var canManage = UserContext.Current.CanPerformTask(new ScopedTask(SecuredTasks.ManageScripts));
            var scriptInfo = await RaftItems.GetItemAsync(this.ScriptId);
            // A missing item is reported as HTTP 404 rather than as a server error.
            if (!scriptInfo.Exists)
                throw new HttpException(404, "Invalid script ID.");
            var item = scriptInfo.Item;

            string scriptTypeFriendlyName;
            string syntax;

            if (item.ItemType == RaftItemType.TextTemplate)
            {
                scriptTypeFriendlyName = "Text Template";
                // A null syntax leaves the editor's Mode unset for text templates.
                syntax = null;
            }
            else if (item.ItemType == RaftItemType.Script)
            {
                // When no language is found, the file extension decides, without regard to case.
                // For example, "Deploy.PS1" is treated as PowerShell with syntax "powershell".
                var language = Scripting.GetScriptInfo(scriptInfo).Language;
                if (language == null)
                {
                    if (scriptInfo.ItemName.EndsWith(".ps1", StringComparison.OrdinalIgnoreCase))
                    {
                        scriptTypeFriendlyName = "PowerShell";
                        syntax = "powershell";
                    }
                    else if (scriptInfo.ItemName.EndsWith(".sh", StringComparison.OrdinalIgnoreCase))
                    {
                        scriptTypeFriendlyName = "Shell";
                        syntax = "sh";
                    }
                    else
                    {
                        // A script with no language info and an extension other than .ps1 or .sh
                        // cannot be opened here.
                        throw new InvalidOperationException($"{item.ItemName} is an unknown script type.");
                    }
                }
                else
                {
                    scriptTypeFriendlyName = language.LanguageName;
                    syntax = language.SyntaxName;
                }
            }
            else
            {
                throw new InvalidOperationException("Can only edit Script and TextTemplate types");
            }

            // For example, a manager opening build.ps1 sees "Edit build.ps1 PowerShell Script",
            // and other users see "build.ps1 PowerShell Script".
            if (canManage)
            {
                this.Title = "Edit " + item.ItemName + " " + scriptTypeFriendlyName + " Script";
            }
            else
            {
                this.Title = item.ItemName + " " + scriptTypeFriendlyName + " Script";
            }

            var txtScript = new SimpleCodeEditor()
            {
                Mode = syntax,
                Text = item.ReadAllText(),
                ReadOnly = !canManage,
                DarkMode = UserConfig.DarkMode
            };

            var btnSave = new PostBackButtonLink
            {
                InnerText = "Save",
                ClickAsync = async () =>
                {
                    // The permission is checked again when the button is clicked. Without it, the
                    // click only closes the window and writes nothing.
                    if (canManage)
                        await RaftItems.WriteItemAsync(scriptInfo.RaftItemId, txtScript.Text);

                    // The window closes only after the write has finished.
                    this.CloseModalWindow();
                },
                Visible = canManage
            };

            var btnRename = new ButtonLink()
            {
                InnerText = "Rename",
                Href = RenameScriptPage.BuildUrl(this.ScriptId),
                Visible = canManage
            };

#pragma warning disable CS8622
            // With flex-grow 1, the rename container takes the row's spare width, so Save and
            // Close come after it.
            this.MainContent.Add(
                new FlexPopupEditor(txtScript,
                    new FlexActionButtonContainer(
                        new LeftAlignedButtonContainer(btnRename)
                        {
                            Style = "flex-grow: 1;"
                        },
                        btnSave,
                        new CloseModalButtonLink()
                    )
                )
            );
#pragma warning restore CS8622
        }
    }
}
