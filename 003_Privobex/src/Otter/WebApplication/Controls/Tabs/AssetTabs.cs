/*
 * Shows an underlined tab strip with links to the five raft asset overview pages, in a fixed
 * order. Every link is built for the same raft id, which may be null. A tab is marked selected
 * when its SelectedTab member matches the one passed in.
 */
using Privobex.Otter.WebApplication.Pages.Administration.Rafts;
using Privobex.Otter.WebApplication.Pages.Assets;
using Privobex.Web.Controls;
using Privobex.Web.Controls.Layout;

namespace Privobex.Otter.WebApplication.Controls.Tabs
{
    internal sealed class AssetTabs : SimpleVirtualCompositeControl
    {
        public AssetTabs(int? raftId, SelectedTab selectedTab)
        {
            this.Controls.Add(
                new UnderlinedTabs(
                    new Tab("PowerShell Scripts", RaftContentsPageBase<PowerShellScriptsOverviewPage>.BuildUrl(raftId), selectedTab == SelectedTab.PowerShell),
                    new Tab("Shell Scripts", RaftContentsPageBase<ShellScriptsOverviewPage>.BuildUrl(raftId), selectedTab == SelectedTab.Shell),
                    new Tab("Modules", RaftContentsPageBase<ModulesOverviewPage>.BuildUrl(raftId), selectedTab == SelectedTab.Modules),
                    new Tab("Text Templates", RaftContentsPageBase<TextTemplatesOverviewPage>.BuildUrl(raftId), selectedTab == SelectedTab.TextTemplates),
                    new Tab("Other Files", RaftContentsPageBase<OtherFilesOverviewPage>.BuildUrl(raftId), selectedTab == SelectedTab.OtherFiles)
                )
            );
        }

        /// <summary>
        /// Each member is compared with exactly one tab, so any member selects one tab, and adding
        /// a member without a tab selects none.
        /// </summary>
        public enum SelectedTab
        {
            PowerShell,
            Shell,
            Modules,
            TextTemplates,
            OtherFiles
        }
    }
}
