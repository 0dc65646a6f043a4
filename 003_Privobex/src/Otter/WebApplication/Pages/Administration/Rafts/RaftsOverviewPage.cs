/*
 * Renders the rafts administration page. It loads all rafts and environments from the database and
 * deserializes each raft's stored configuration into a repository. It then sorts the rafts into
 * two tables by their pipeline-only flag. Pipeline repositories are described by their
 * environment-to-raft map and other repositories by their own description; a configuration that
 * fails to load shows as an error in its row. Info and error boxes appear depending on how many
 * rafts exist, and an Ajax method deletes a raft by id.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Web;
using Privobex.Data;
using Privobex.Extensibility.RaftRepositories;
using Privobex.Otter.Data.DB;
using Privobex.Otter.Data.Tables;
using Privobex.Otter.Extensibility;
using Privobex.Otter.Extensions.RaftRepositories;
using Privobex.Otter.WebApplication.Controls;
using Privobex.Otter.WebApplication.SimpleHandlers;
using Privobex.Security;
using Privobex.Serialization;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.Handlers;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.Otter.WebApplication.Pages.Administration.Rafts
{
    [PageTitle("Rafts Overview")]
    [CanonicalUrl("/administration/rafts")]
    [SecuredTaskRequired(OtterSecuredTask.Admin_ConfigureOtter)]
    internal sealed class RaftsOverviewPage : OtterSimplePageBase
    {
        public static string BuildUrl() => HttpArgumentProvider.BuildUrl<RaftsOverviewPage>();

        /// <summary>
        /// Both lists are read inside one short-lived context, so all database work ends before any
        /// control is built. Rafts are ordered by name, so each table lists them alphabetically.
        /// </summary>
        protected override async Task CreateChildControlsAsync()
        {
            IList<Privobex.Otter.Data.Tables.Rafts> rafts;
            IDictionary<int, Environments_Extended> environments;
            using (var db = new Context())
            {
                var result = await db.Rafts_GetRaftsAsync();
                rafts = result.OrderBy(r => r.Raft_Name).ToList();
                // Keyed by environment id so that each raft's optional Environment_Id can be
                // resolved with a single lookup below.
                environments = (await db.Environments_GetEnvironmentsAsync()).ToSortedList(e => e.Environment_Id);
            }

            // Holds every raft whose pipeline-only flag is off and is shown under the plain Rafts
            // heading. Its header row counts as a row, which the empty check further down relies
            // on.
            var restrictedTable = new StyledTable(
                new StyledTableHeaderRow
                (
                    "Name",
                    "Details",
                    new StyledTableHeaderCell()
                )
            );

            // Holds rafts flagged as pipeline-only, with an extra Environment column that the
            // other table lacks.
            var pipelineOnlyTable = new StyledTable(
                new StyledTableHeaderRow
                (
                    "Name",
                    "Environment",
                    "Details",
                    new StyledTableHeaderCell()
                )
            );

            foreach (var raft in rafts)
            {
                // A failed deserialization yields a null repo plus the exception, so one
                // unreadable configuration is reported in its own row instead of failing the whole
                // page.
                var (repo, err) = DeserializeRaft(raft.Raft_Configuration);

                // Stays null for pipeline repositories, which leaves their Environment cell empty
                // in the pipeline-only table.
                object environmentDescription = null;
                object repoDescription;
                var isPipelineRaft = false;

                var name = new StyledTableCell(new ModalHyperLink(EditRaftPage.BuildUrl(raft.Raft_Id), raft.Raft_Name));

                if (repo is PipelineRaftRepository pipelineRepo)
                {
                    var errors = new List<string>();
                    // A null map means the lookup failed and the reasons were written into errors.
                    // Each pair is HTML-encoded before joining, so only the separators are raw
                    // markup: entries Integration→Default and Production→Prod become "Integration
                    // → Default<br/>Production → Prod".
                    var map = pipelineRepo.GetEnvironmentRaftMap(errors);
                    if (map != null)
                    {
                        repoDescription = new LiteralHtml(string.Join("<br/>", map.Select(e => HttpUtility.HtmlEncode(e.Key + " → " + e.Value))), false);
                    }
                    else
                    {
                        repoDescription = InfoBlock.Error(new[] { "Error: " + string.Join(Environment.NewLine, errors) });
                    }

                    isPipelineRaft = true;
                }
                else
                {
                    // A missing id, or one not found among the loaded environments, is shown as
                    // not restricted.
                    if (raft.Environment_Id != null && environments.TryGetValue(raft.Environment_Id.Value, out var env))
                    {
                        environmentDescription = env.Environment_Name;
                    }
                    else
                    {
                        environmentDescription = new I("not restricted");
                    }

                    if (repo != null)
                    {
                        repoDescription = repo.GetDescription().ToControl();
                    }
                    else
                    {
                        repoDescription = InfoBlock.Error(new object[] { "Error: ", new I(err.Message) });
                    }
                }

                // The table is chosen only by the stored flag, not by the repository type, so a
                // pipeline repository can land in either table.
                if (raft.RestrictToPipelineRafts_Indicator)
                {
                    pipelineOnlyTable.Rows.Add(
                        new StyledTableRow(
                            name,
                            environmentDescription,
                            repoDescription,
                            new ActionButtonContainer(
                                new A(DownloadRaftHandler.BuildUrl(raft.Raft_Id), string.Empty) { Classes = { "icon", "download" } },
                                new SmallDeleteButton(DeleteRaftPage.BuildUrl(raft.Raft_Id))
                            )
                        )
                    );
                }
                else
                {
                    // In this table the download link is hidden for pipeline repositories, while
                    // the pipeline-only table always shows it.
                    restrictedTable.Rows.Add(
                        new StyledTableRow(
                            name,
                            repoDescription,
                            new ActionButtonContainer(
                                new A(DownloadRaftHandler.BuildUrl(raft.Raft_Id), string.Empty) { Classes = { "icon", "download" }, Visible = !isPipelineRaft },
                                new SmallDeleteButton(DeleteRaftPage.BuildUrl(raft.Raft_Id))
                            )
                        )
                    );
                }
            }

            // Shown only when exactly one raft exists and IsDefaultRaft accepts it. Reading
            // rafts[0] is safe there because the count check runs first and short-circuits.
            var defaultRaftWarning = new InfoBox(
                new P(
                    new B("Rafts are an advanced feature."),
                    " Make sure to read ",
                    new A("the documentation") { Href = "https://docs.example/support/documentation/otter/global-components/rafts?utm_source=otter&utm_medium=product&utm_content=rafts&utm_campaign=otter1", Target = "_blank" },
                    " before jumping onto rafts!"
                ),
                new P(
                    "Because you likely won't need multiple rafts right away, ",
                    "a raft named \"Default\" was already created when you installed Otter. If you only have a single raft configured, ",
                    "it will not be exposed on most other pages."
                )
            )
            {
                BoxType = InfoBoxType.Info,
                Visible = rafts.Count == 1 && Privobex.Otter.Data.Extensions.IsDefaultRaft(rafts[0])
            };

            var content = new ContentContainer(defaultRaftWarning);

            // A count of one means only the header row, so no raft without the pipeline-only flag
            // exists. Pipeline-only rafts are not counted, so this error can appear even when the
            // second table has rows.
            if (restrictedTable.Rows.Count == 1)
            {
                content.Controls.Add(
                    InfoBox.Error(
                        new P(
                            new B("No rafts are configured."),
                            " This is probably not what you want, as Otter relies on Rafts for storing plans, ",
                            "assets, etc., and won't do a whole lot without those things."
                        ),
                        new P(
                            "To get back on track, just create a raft called \"Default\", and make sure to read ",
                            new A("the documentation") { Href = "https://docs.example/support/documentation/otter/global-components/rafts?utm_source=otter&utm_medium=product&utm_content=rafts&utm_campaign=otter1", Target = "_blank" },
                            "."
                        )
                    )
                );

                restrictedTable.Rows.Add(
                    new StyledTableRow(new StyledTableCell("There are no rafts configured.") { ColumnSpan = 4 })
                );
            }

            // The pipeline-only section is hidden unless its table holds at least one row beyond
            // the header. Create Pipeline Raft goes straight to the editor with the pipeline type,
            // since the type picker leaves that type out.
            content.Controls.Add(
                new H2("Rafts"),
                restrictedTable,
                new ActionButtonContainer(
                    new OpenModalButtonLink(EditRaftPage.BuildUrl(typeof(PipelineRaftRepository)), "Create Pipeline Raft"),
                    new OpenModalButtonLink(SelectRaftTypePage.BuildUrl(), "Create Raft")
                ),
                new Div(
                    new H2("Pipeline-only Rafts"),
                    pipelineOnlyTable
                )
                {
                    Visible = pipelineOnlyTable.Rows.Count > 1
                }
            );

            var breadcrumb = new Breadcrumb();
            breadcrumb.Add("Administration", AdministrationOverviewPage.BuildUrl());

            this.MainContent.Add(
                new Banner(
                    new BannerSection(
                        breadcrumb,
                        new H1(this.Title)
                    )
                ),
                content
            );
        }

        /// <summary>
        /// Ajax endpoint that deletes the raft with the given id. It carries the same admin
        /// permission requirement as the page itself.
        /// </summary>
        [AjaxMethod]
        [SecuredTaskRequired(OtterSecuredTask.Admin_ConfigureOtter)]
        private static Task DeleteRaft(int raftId)
        {
            return new Context(false).Rafts_DeleteRaftAsync(raftId);
        }

        /// <summary>
        /// Casts the persisted object to RaftRepository inside the try. A wrong type therefore
        /// fails the cast and is caught just like a parse error, returning a null repo with the
        /// exception.
        /// </summary>
        internal static (RaftRepository repo, Exception ex) DeserializeRaft(string raftConfiguration)
        {
            try
            {
                return ((RaftRepository)Persistence.DeserializeFromPersistedObjectXml(raftConfiguration), null);
            }
            catch (Exception ex)
            {
                return (null, ex);
            }
        }
    }
}
