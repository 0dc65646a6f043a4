/*
 * Shows a modal that offers three ways to add scripts: upload files, create a blank item, or read
 * a nested page about Git-backed rafts. The optional Path and RaftId query arguments are passed on
 * to the upload and create pages. Before that, any prefix ending in "::" is removed from Path. A
 * user without the Assets_Manage task gets the modal closed instead of the choices.
 */
using Privobex.Otter.Rafts;
using Privobex.Otter.WebApplication.Controls;
using Privobex.Otter.WebApplication.Onboarding;
using Privobex.Otter.WebApplication.Security;
using Privobex.Security;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.Otter.WebApplication.Pages.Scripts;

[ModalPage]
[PageTitle("Add Script")]
[CanonicalUrl("/scripts/add")]
internal sealed class AddScriptPage : OtterSimplePage, IPrivilegesValidator
{
    [QueryStringArgument(IsOptional = true)] public bool SkipDemo { get; set; }
    /// <summary>
    /// Path may carry a prefix separated by "::"; CreateChildControls strips it before building the
    /// follow-on links.
    /// </summary>
    [QueryStringArgument(IsOptional = true)] public string Path { get; set; }

    [IdQueryStringArgument(IsOptional = true)] public RaftId RaftId { get; set; }

    /// <summary>
    /// The names given to Arg match the names of the query-string properties above, which is how
    /// the values are read back on the built page.
    /// </summary>
    public static string BuildUrl(string path, RaftId raftId, bool? skipDemo = null) => BuildUrlBase<AddScriptPage>(Arg("SkipDemo", skipDemo), Arg("Path", path), Arg("RaftId", raftId));

    protected override void CreateChildControls()
    {
        var userContext = (UserContext)UserContext.Current;
        // The permission check is made here, not in ValidatePrivileges, which is empty. A user
        // lacking Assets_Manage sees the modal close, and no controls are built.
        if (!userContext.CanPerformTask(OtterSecuredTask.Assets_Manage))
        {
            CloseModalWindow(true);
            return;
        }

        // Only the part after the first "::" is kept: for Path "Default::lib/tools" the index is 7
        // and parentPath becomes "lib/tools". Without "::" the index is -1 and Path is used
        // unchanged. A null Path also gives -1, so null is passed on.
        var parentPathCheck = this.Path?.IndexOf("::") ?? -1;
        var parentPath = parentPathCheck > -1 ? this.Path![(parentPathCheck + 2)..] : this.Path;

        var pickList = new PickList(
            new PickListItem(UploadScriptsPage.BuildUrl(parentPath, this.RaftId), "Upload Scripts & Assets", "Upload one or more files using your browser"),
            new PickListItem(CreateScriptPage.BuildUrl(parentPath, this.RaftId), "Create a blank script / asset", "You can edit this file in Otter later."),
            new PickListItem(GitInfoPage.BuildUrl(), "Sync with Git Repository", "Learn how to use Git-based source control.")
        );

        this.MainContent.Add(
            new OnboardingUtil(this).CreateOnboardingControls(),
            pickList,
            new ActionButtonContainer(new CloseModalButtonLink())
        );
    }

    void IPrivilegesValidator.ValidatePrivileges()
    {
    }

    [ModalPage]
    [PageTitle("Sync with Git Repository")]
    [CanonicalUrl("/scripts/add/git-sync")]
    internal sealed class GitInfoPage : OtterSimplePage, IPrivilegesValidator
    {
        /// <summary>
        /// It takes no arguments, so the pick-list entry always opens the same info page.
        /// </summary>
        public static string BuildUrl() => BuildUrlBase<GitInfoPage>();

        public void ValidatePrivileges()
        {
        }

        protected override void CreateChildControls()
        {
            // The documentation button sets Target to "_blank", so it opens in a new browser tab
            // instead of replacing the modal.
            this.MainContent.Add(
                InfoBox.Info(
                    new H2("Rafts & Git Storage"),
                    new P("Otter uses a \"raft\" to store items like scripts, script assets, orchestration plans, and job templates."),
                    new P("A \"raft\" is like a drive or folder that stores these items as files. There are different types of rafts, which means you can choose to store these items (files) within Otter itself, an external Git repository, or even in a readonly zip file."),
                    new P("You can also configure multiple rafts, which allows you to have some configuration stored within the Otter database, and have other configuration(such as common scripts or text files) shared with other instances of BuildMaster or Otter using a zip file or Git repository.")
                ),
                new OnboardingUtil(this).CreateOnboardingControls(),
                new ActionButtonContainer(
                    new CloseModalButtonLink(),
                    new ButtonLink(PrivobexDocsLink.Rafts("Rafts Documentation").Href, "Learn More") { Target = "_blank" }
                )
            );
        }

        void IPrivilegesValidator.ValidatePrivileges()
        {
        }
    }
}
