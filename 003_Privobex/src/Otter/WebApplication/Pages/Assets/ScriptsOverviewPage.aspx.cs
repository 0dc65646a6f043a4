/*
 * Renders the script assets of one raft as a table sorted by name, with each row holding a modal
 * edit link, a type read from the file extension, the last write time and a delete button. The
 * base page supplies the raft id and item list to CreateBodyContent. Each row's delete button
 * binds DeleteScript to that row's raft id and item name and calls it through Ajax. Add and delete
 * controls are shown only to users allowed Assets_Manage.
 */
using Privobex.Extensibility.RaftRepositories;
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using Privobex.Otter.WebApplication.Controls;
using Privobex.Otter.WebApplication.Pages.Administration.Rafts;
using Privobex.Otter.WebApplication.Security;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Handlers;
using Privobex.Web.Controls.Layout;
using Privobex.Web.PageFree;
using Privobex.Otter.Web;
using Privobex.Security;

namespace Privobex.Otter.WebApplication.Pages.Assets
{
    [PageTitle("Script Assets")]
    [CanonicalUrl("/assets")]
    [AlternateUrl("/assets/scripts", RedirectType = RedirectType.Temporary)]
    [SecuredTaskRequired(OtterSecuredTask.Assets_View)]
    internal sealed class ScriptsOverviewPage : RaftContentsPageBase<ScriptsOverviewPage>
    {
        /// <summary>
        /// Tells the base page that this page works with script items.
        /// </summary>
        protected override RaftItemType? ItemType => RaftItemType.Script;

        protected override Banner CreateBanner() => new Banner("Assets");

        /// <summary>
        /// Called from each row's delete button; it needs Assets_Manage on top of the page's
        /// Assets_View.
        /// </summary>
        [AjaxMethod, SecuredTaskRequired(OtterSecuredTask.Assets_Manage)]
        private static void DeleteScript(int raftId, string planName)
        {
            DeleteItem(raftId, RaftItemType.Script, planName);
        }

        protected override IEnumerable<Element> CreateBodyContent(int raftId, IList<RaftItem> items)
        {
            // For an item named "deploy.PS1" the row shows "deploy" and "PowerShell", because the
            // extension check ignores case. "run.sh" shows "bash", and "notes.txt" shows
            // "Unknown". For an empty list, only the four-column "There are no scripts." row is
            // visible.
            return new Element[]
            {
                new StyledTable(
                    new StyledTableHeaderRow("Name", "Type", "Last Modified", ""),
                    items.OrderBy(p => p.ItemName).Select(p => new StyledTableRow(
                        new ModalHyperLink { Href = EditScriptPage.BuildUrl(raftId, p.ItemName), InnerText = Path.GetFileNameWithoutExtension(p.ItemName), RefreshOnClose = true },
                        p.ItemName.EndsWith(".ps1", StringComparison.OrdinalIgnoreCase) ? "PowerShell" : p.ItemName.EndsWith(".sh", StringComparison.OrdinalIgnoreCase) ? "bash" : "Unknown",
                        WUtil.FormatUtcDateTime(p.LastWriteTime, DateTimeFormat.Empty),
                        new ActionButtonContainer(
                            new SmallDeleteActionButton(ActionHandlerDirective.Create<int, string>(DeleteScript, raftId, p.ItemName), "Are you sure you want to delete this script?\n\n This cannot be undone.") { RefreshOnClose = true }
                        ) { Visible = WebUserContext.CanPerformTask(OtterSecuredTask.Assets_Manage) }
                    )),
                    new StyledTableRow(new StyledTableCell("There are no scripts.") { ColumnSpan = 4 }) { Visible = items.Count == 0 }
                ),
                new ActionButtonContainer(
                    new OpenModalButtonLink(CreateScriptPage.BuildUrl(raftId), "Add Script") { RefreshOnClose = true }
                ) { Visible = WebUserContext.CanPerformTask(OtterSecuredTask.Assets_Manage) }
            };
        }

        protected override UnderlinedTabs CreateUnderlinedTabs()
        {
            // Scripts is the only tab marked active, since this page is the Scripts view. Every
            // tab carries the same RaftId.
            return new UnderlinedTabs(
                new Tab("Scripts", BuildUrl(RaftId), true),
                new Tab("ProGet", ProGetPackagesOverviewPage.BuildUrl(RaftId), false),
                new Tab("BuildMaster", BuildMasterConnectionPage.BuildUrl(RaftId), false),
                new Tab("Templates", TemplatesOverviewPage.BuildUrl(RaftId), false),
                new Tab("Other files", OtherFilesOverviewPage.BuildUrl(RaftId), false)
            );
        }
    }
}
