/*
 * Builds a page banner that pairs a breadcrumb trail with an H1 heading, both placed in one
 * BannerSection inside a Banner. The constructors fill the trail. One picks a link to a raft
 * contents overview page from a raft item's type. The other links an execution's server and the
 * executions list, then sets the title as the heading. Add routes each entry by its link: with a
 * link it becomes a crumb, and without one it replaces the heading text, so the last linkless
 * entry wins. Rendering writes only the children, never a wrapping tag of its own.
 */
using System.Collections;
using System.Web.UI;
using Privobex.Extensibility.RaftRepositories;
using static Privobex.Otter.Data.Tables;
using Privobex.Otter.WebApplication.Pages.Administration.Rafts;
using Privobex.Otter.WebApplication.Pages.Assets;
using Privobex.Otter.WebApplication.Pages.Executions;
using Privobex.Otter.WebApplication.Pages.Plans;
using Privobex.Otter.WebApplication.Pages.Servers;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;

namespace Privobex.Otter.WebApplication.Controls.Layout
{
    /// <summary>
    /// Having IEnumerable together with the Add methods lets callers fill the banner with C#
    /// collection-initializer syntax.
    /// </summary>
    internal sealed class BreadcrumbBanner : Element, IEnumerable
    {
        /// <summary>
        /// The other constructors chain here first, because Heading, Breadcrumb and Banner are
        /// created here and every Add writes into them.
        /// </summary>
        public BreadcrumbBanner() : base("uninclused")
        {
            this.Heading = new H1();
            this.Breadcrumb = new Breadcrumb();
            this.Banner = new Banner(new BannerSection(this.Breadcrumb, this.Heading));
            this.Controls.Add(this.Banner);
        }
        /// <summary>
        /// A null item adds no crumb. An item type not matched below also adds none. The extra
        /// sections are appended in either case.
        /// </summary>
        public BreadcrumbBanner(int? raftId, RaftItem item, params BannerSection[] sections)
            : this()
        {
            if (item != null)
            {
                if (item.ItemType == RaftItemType.Plan)
                {
                    this.Add("Plans", RaftContentsPageBase<OrchestrationPlansOverviewPage>.BuildUrl(raftId));
                }
                else if (item.ItemType == RaftItemType.ConfigurationFile || item.ItemType == RaftItemType.Configuration)
                {
                    this.Add("Plans", RaftContentsPageBase<ConfigurationPlansOverviewPage>.BuildUrl(raftId));
                }
                else if (item.ItemType == RaftItemType.Module)
                {
                    this.Add("Modules", RaftContentsPageBase<ModulesOverviewPage>.BuildUrl(raftId));
                }
                else if (item.ItemType == RaftItemType.TextTemplate)
                {
                    this.Add("Text Templates", RaftContentsPageBase<TextTemplatesOverviewPage>.BuildUrl(raftId));
                }
                else if (item.ItemType == RaftItemType.Script)
                {
                    // The ".sh" check is case-sensitive, so "deploy.sh" links to shell scripts
                    // while "deploy.SH" falls through to PowerShell.
                    if (item.ItemName.EndsWith(".sh"))
                    {
                        this.Add("Scripts", RaftContentsPageBase<ShellScriptsOverviewPage>.BuildUrl(raftId));
                    }
                    else
                    {
                        this.Add("Scripts", RaftContentsPageBase<PowerShellScriptsOverviewPage>.BuildUrl(raftId));
                    }
                }
            }
            // Extra sections come after the breadcrumb-and-heading section, so they render after
            // it.
            this.Banner.Controls.Add(sections);
        }

        /// <summary>
        /// With a server the trail is server name, then Executions, and the title becomes the
        /// heading. Without a server, Executions is the only crumb.
        /// </summary>
        public BreadcrumbBanner(Executions_Extended exec, string title)
            : this()
        {
            if (exec.Server_Id != null)
                this.Add(exec.Server_Name, ServerDetailsPage.BuildUrl(exec.Server_Id.Value));
            this.Add("Executions", ExecutionsOverviewPage.BuildUrl());
            this.Add(title);
        }

        public Banner Banner { get; }
        public Breadcrumb Breadcrumb { get; }
        public H1 Heading { get; }

        public void Add(string text, string href)
        {
            // An empty href counts the same as null, so Add(text, "") sets the heading rather than
            // adding a crumb.
            if (string.IsNullOrEmpty(href))
                this.Heading.InnerText = text;
            else
                this.Breadcrumb.Add(text, href);
        }
        public void Add(string text)
        {
            this.Add(text, null);
        }
        protected override void WriteHtml(SlimHtmlTextWriter writer)
        {
            this.WriteInnerHtml(writer);
        }
        /// <summary>
        /// Both render paths emit only the inner content, so the element's own tag never appears in
        /// the output.
        /// </summary>
        protected override void Render(HtmlTextWriter writer)
        {
            this.RenderChildren(writer);
        }

        System.Collections.IEnumerator IEnumerable.GetEnumerator()
        {
            return null;
        }
    }
}
