/*
 * Renders the admin page listing every raft, with links to edit, browse, export and delete each
 * one. CreateChildControlsAsync loads rafts and environments from the database, builds one table
 * row per raft, then wraps the table in a container with guidance boxes and a create button. Each
 * raft row gets its details text by building that raft's repository. If building the repository
 * throws, the error message is shown in that row instead of stopping the page.
 */
using Privobex.Extensibility.RaftRepositories;
using Privobex.Otter.Data;
using static Privobex.Otter.Data.DB;
using Privobex.Otter.Rafts;
using Privobex.Otter.WebApplication.Controls;
using Privobex.Otter.WebApplication.Controls.Layout;
using Privobex.Otter.WebApplication.SimpleHandlers;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Privobex.Otter.WebApplication.Pages.Rafts;

[PageTitle("Rafts Overview")]
[CanonicalUrl("/administration/rafts")]
[SecuredTaskRequired(OtterSecuredTask.Admin_ConfigureOtter)]
internal sealed class ListRaftsPage : OtterSimplePage
{
    private const string RaftsDocumentationUrl = "https://documentation.example/otter/global-components/rafts";

    public static string BuildUrl() => HttpArgumentProvider.BuildUrl<ListRaftsPage>();

    protected override async Task CreateChildControlsAsync()
    {
        // Called before any raft data is read for this page.
        RaftId.InvalidateCache();

        // The environments dictionary is loaded alongside the rafts but is not used when building
        // the page.
        var (rafts, environments) = await LoadDataAsync();
        var raftTable = GetRaftTable(rafts);
        // This is true only for exactly one raft that is the default one. Zero rafts gives false
        // without reading rafts[0], because the count check short-circuits. Two rafts, even if one
        // is the default, also give false.
        var isDefaultOnly = rafts.Count == 1 && rafts[0].IsDefaultRaft();

        this.MainContent.Add(
            new OtterAdminBanner(this.Title),
            CreateBanner(isDefaultOnly, raftTable)
        );
    }

    private ContentContainer CreateBanner(bool isDefaultOnly, StyledTable raftTable)
    {
        // The returned container holds every part of the page body. The introductory info box is
        // always added but is shown only when isDefaultOnly is true.
        var placeholder = new ContentContainer(
            new InfoBox(
                new P(
                    new B("Rafts are an advanced feature."),
                    " Make sure to read ",
                    new A("the documentation") { Href = RaftsDocumentationUrl, Target = "_blank" },
                    " before jumping onto rafts!"
                ),
                new P(
                    "Because you likely won't need multiple rafts right away, a raft named \"Default\"" +
                    " was already created when you installed Otter. If you only have a single raft configured, it will not" +
                    " be exposed on most other pages."
                )
            )
            {
                BoxType = InfoBoxType.Info,
                Visible = isDefaultOnly
            }
        );

        // The table starts with only its header row, so a count of one means the loop added no
        // raft rows.
        if (raftTable.Rows.Count == 1)
        {
            placeholder.Controls
                .Add(
                    InfoBox.Error(
                        new P(
                            new B("No rafts are configured."),
                            " This is probably not what you want, as Otter relies on Rafts for storing plans, assets, etc., and won't do a whole lot without those things."
                        ),
                        new P(
                            "To get back on track, just create a raft called \"Default\", and make sure to read ",
                            new A("the documentation") { Href = RaftsDocumentationUrl, Target = "_blank" }, "."
                        )
                    )
                );
            // Adds a placeholder row so the table is not shown empty beneath the error box.
            raftTable.Rows.Add(new StyledTableRow(new StyledTableCell("There are no rafts configured.") { ColumnSpan = 4 }));
        }

        // These are added after any error box, so the page shows its warnings above the table and
        // the create button.
        placeholder.Controls.Add(
            new H2("Rafts"),
            new BorderBox(raftTable),
            new ActionButtonContainer(
                new OpenModalButtonLink(SelectRaftTypePage.BuildUrl(), "Create Raft")
            )
        );

        return placeholder;
    }

    /// <summary>
    /// The environments are keyed by Environment_Id for lookup by id.
    /// </summary>
    private static async Task<(IList<Otter.Data.Tables.Rafts> Rafts, IDictionary<int, Otter.Data.Tables.Environments_Extended> Environments)> LoadDataAsync()
    {
        // The context is disposed when the method returns, after both queries have finished.
        using var db = new Context();

        var resultRafts = await db.Rafts_GetRaftsAsync();
        // Sorted by name so the table rows appear in alphabetical order.
        var rafts = resultRafts.OrderBy(r => r.Raft_Name).ToList();

        var resultEnvs = await db.Environments_GetEnvironmentsAsync();
        var environments = resultEnvs.ToSortedList(e => e.Environment_Id);

        return (rafts, environments);
    }

    /// <summary>
    /// Turns a failure to build the repository into a returned value instead of a thrown exception,
    /// so one broken raft does not stop the whole list from rendering. On success Exception is
    /// null, and after a throw Repository is null.
    /// </summary>
    internal static (RaftRepository2? Repository, Exception? Exception) TryCreateRaftFromTable(Privobex.Otter.Data.Tables.Rafts raft)
    {
        try
        {
            var instance = Otter.Factory.CreateRaft(raft);
            return (instance, null);
        }
        catch (Exception ex)
        {
            return (null, ex);
        }
    }

    /// <summary>
    /// Each raft becomes one row with an edit link on its name, its details, and its action links.
    /// </summary>
    private static StyledTable GetRaftTable(IList<Otter.Data.Tables.Rafts> rafts)
    {
        var table = new StyledTable(new StyledTableHeaderRow("Name", "Details", new StyledTableHeaderCell()));
        foreach (var rawRaft in rafts)
        {
            var (repository, repositoryException) = TryCreateRaftFromTable(rawRaft);

            object? controlDescription;
            if (repository == null)
            {
                // Uses the message from the caught exception, which exists whenever the factory
                // threw.
                controlDescription = InfoBlock.Error("Error: ", new I(repositoryException!.Message));
            }
            else
            {
                // The repository is needed only to read its description, so it is disposed as soon
                // as that text is produced.
                using (repository)
                    controlDescription = repository.GetDescription().ToControl();
            }

            // This one id builds the URL for every link in the row.
            var id = new RaftId(rawRaft.Raft_Id);

            bool hasNoPermission = false;
            table.Rows.Add(
                new StyledTableRow(
                    new StyledTableCell(new ModalHyperLink(
                        EditRaftPage.BuildUrl(id),
                        rawRaft.Raft_Name
                    )),
                    controlDescription,
                    new ActionButtonContainer(
                        new Div(
                            new A(
                                ListRaftItemsPage.BuildUrl(id),
                                "browse"
                            ),
                            " | ",
                            new A(
                                DownloadRaftHandler.BuildUrl(id),
                                "export as zip"
                            ),
                            " | "
                        )
                        {
                            Visible = !hasNoPermission,
                            Style = "display: inline;"
                        },
                        new ModalHyperLink(
                            DeleteRaftPage.BuildUrl(id),
                            "delete"
                        )
                    )
                )
            );
        }

        return table;
    }
}
