/*
 * Shows the packages and containers collected for one server, using the lazily loaded Packages and
 * Containers from ServerPageBase. Packages are grouped by type name, ignoring case. The "UPack"
 * group always comes first, with its own columns, and the other types follow in alphabetical
 * order, each in its own table. An info box reports whether collection is configured and, for
 * users who may manage the server, offers a button that opens ServerPackageCollectionPage. The
 * containers table appears only when containers exist.
 */
using Privobex.Extensions.Configurations;
using ButtonLinks = Privobex.Web.Controls.ButtonLinks;
using static Privobex.Otter.Data.Tables;
using Privobex.Otter.Extensibility.Configurations;
using Privobex.Otter.Web;
using Privobex.Otter.Web.Security;
using Privobex.Otter.WebApplication.Controls.Layout;
using Privobex.Otter.WebApplication.Pages.Executions;
using Privobex.Security;
using Privobex.UPack;
using Privobex.Web.Controls;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.Otter.WebApplication.Pages.Servers;

[PageTitle("Server Packages & Containers")]
[CanonicalUrl("/servers/packages")]
[SecuredTaskRequired(Privobex.Security.OtterSecuredTask.Servers_View)]
internal sealed class ServerPackagesPage : ServerPageBase
{
    public static string BuildUrl(string serverName)
    {
        return HttpArgumentProvider.BuildUrl<ServerPackagesPage>(Arg("ServerName", serverName));
    }

    protected override void CreateChildControls()
    {
        var server = this.Server;

        // Asking a lookup for a missing key gives an empty sequence, so the "UPack" checks below
        // work even when no such packages exist.
        var packages = this.Packages.ToLookup(p => p.PackageType_Name, StringComparer.OrdinalIgnoreCase);

        SimplePageControl packageControls = new();

        if (packages["UPack"].Any())
        {
            packageControls.Controls.Add(
                new TitledContainer(
                    new TitledContainerHeading("Universal Packages"),
                    new StyledTable(
                        new StyledTableHeaderRow("Name", "Version", "Collected", "Installed On", string.Empty),
                        packages["UPack"].Select(CreateUPackRow)
                    )
                )
            );
        }

        // The "UPack" group is left out here because it was rendered above. Each remaining type
        // gets a table headed by its name plus " Packages".
        foreach (var group in packages.Where(g => !g.Key.Equals("UPack", StringComparison.OrdinalIgnoreCase)).OrderBy(g => g.Key))
        {
            packageControls.Controls.Add(
                new TitledContainer(
                    new TitledContainerHeading(group.Key + " Packages"),
                    new StyledTable(
                        new StyledTableHeaderRow("Name", "Version", "Collected", "Details URL", string.Empty),
                        group.Select(p => CreatePackageRow(p))
                    )
                )
            );
        }

        // Collection counts as enabled whenever the stored CSV is not blank, without checking
        // which operations it names. This choice sets both the info box style and its message.
        bool collectorsExist = !string.IsNullOrWhiteSpace(server.CollectOperations_Csv);
        var containers = this.Containers;

        // The Configure button is shown only when the user holds Servers_Manage in at least one of
        // the server's environments, while the page itself only needs Servers_View.
        this.MainContent.Add(
            new OtterBanner("Packages & Containers")
            {
                { "Servers", ListServersPage.BuildUrl() },
                { server.Server_Name, ServerDetailsPage.BuildUrl(server.Server_Name) }
            },
            new ContentContainer(
                new ServerTabs(this),
                new Div(
                    new InfoBox(
                        collectorsExist ? InfoBoxType.Info : InfoBoxType.Warning,
                        new P(collectorsExist ? "Packages/containers will be collected for this server." : "Packages/containers will not be collected for this server."),
                        new ActionButtonContainer(
                            new ButtonLinks.OpenModalButtonLink(ServerPackageCollectionPage.BuildUrl(this.ServerName), "Configure")
                        ) { Visible = WebUserContext.CanPerformTaskInAnyEnvironments(Privobex.Security.OtterSecuredTask.Servers_Manage, this.EnvironmentIds) }
                    )
                ),
                packageControls,
                new TitledContainer(new TitledContainerHeading("Containers"), CreateContainerTable(containers))
                {
                    Visible = containers.Any()
                }
            )
        );

        // The Collected cell links to the collecting execution in a new tab and shows its start
        // time, or shows "-" when no execution id is recorded. The Details URL cell links to
        // Url_Text, or shows "-" when it is null.
        static StyledTableRow CreatePackageRow(ServerPackages_Extended p)
        {
            return new StyledTableRow(
                p.Package_Name,
                AH.CoalesceString(p.Package_Version, "N/A"),
                p.CollectedOn_Execution_Id == null ? "-" : new A(ExecutionDetailsPage.BuildUrl(p.CollectedOn_Execution_Id.Value), WUtil.FormatUtcDateTime(p.CollectedOn_Execution_Start_Date)) { Target = "_blank" },
                p.Url_Text == null ? "-" : new A(p.Url_Text, p.Url_Text) { Target = "_blank" },
                new ActionButtonContainer()
            );
        }
        // Any exception from deserializing PackageDetails_Xml is swallowed and leaves config null.
        // That row then shows "not available" in the Installed On column.
        static StyledTableRow CreateUPackRow(ServerPackages_Extended p)
        {
            UniversalPackageConfiguration? config = null;
            try
            {
                config = Serialization.Persistence.DeserializeFromPersistedObjectXml<UniversalPackageConfiguration>(p.PackageDetails_Xml);
            }
            catch { }

            object deployedDate;
            if (string.IsNullOrWhiteSpace(config?.Date))
            {
                deployedDate = new I("not available");
            }
            else
            {
                // If the date parses as a DateTimeOffset it is shown with the UTC formatter;
                // otherwise the raw string is shown. A non-blank Reason is appended after a line
                // break. The whole cell opens UniversalPackageDetailsPage for this server and
                // package in a modal.
                var dateControl = new SimplePageControl(
                    DateTimeOffset.TryParse(config.Date, out var recordedAt)
                        ? WUtil.FormatUtcDateTime(recordedAt)
                        : config.Date);

                if (!string.IsNullOrWhiteSpace(config.Reason))
                    dateControl.Controls.Add(new LiteralHtml("<br/>"), config.Reason);

                deployedDate = new ModalHyperLink(dateControl)
                {
                    Href = UniversalPackageDetailsPage.BuildUrl(p.Server_Name, p.Package_Name)
                };
            }

            return new StyledTableRow(
                p.Package_Name,
                p.Package_Version,
                p.CollectedOn_Execution_Id == null ? "-" : new A(ExecutionDetailsPage.BuildUrl(p.CollectedOn_Execution_Id.Value), WUtil.FormatUtcDateTime(p.CollectedOn_Execution_Start_Date)) { Target = "_blank" },
                deployedDate,
                new ActionButtonContainer()
            );
        }

        static StyledTable CreateContainerTable(IEnumerable<ServerContainers_Extended> containers)
        {
            // Returns the 12 characters after the first colon, so "sha256:0123456789abcdef..."
            // becomes "0123456789ab". Without a colon, IndexOf gives -1 and the substring starts
            // at index 0.
            static string? formatDigest(string o)
            {
                var i = o.IndexOf(':');
                return o.Substring(i + 1, 12);
            }
            var containersGrid = new StyledTable(new StyledTableHeaderRow("Name", "Image", "Status", "Collected"));
            foreach (var container in containers)
            {
                // When Create returns null, the status cell falls back to "unknown".
                var config = DockerContainerConfiguration.Create(container);

                InfoBlock status_IB;
                if (config != null)
                {
                    // State is formatted against the collection start time, or against the current
                    // UTC time when that is missing. The returned simple state picks the block
                    // colour, and unlisted states map to Unknown.
                    var (stateInt, state_Str) = config.FormatState(container.CollectedOn_Execution_Start_Date ?? DateTime.UtcNow);
                    status_IB = new InfoBlock(state_Str)
                    {
                        BlockType = stateInt switch
                        {
                            DockerContainerConfiguration.SimpleState.Created => InfoBlockType.Information,
                            DockerContainerConfiguration.SimpleState.Paused => InfoBlockType.Warning,
                            DockerContainerConfiguration.SimpleState.Restarting => InfoBlockType.Warning,
                            DockerContainerConfiguration.SimpleState.Dead => InfoBlockType.Error,
                            DockerContainerConfiguration.SimpleState.Exited => InfoBlockType.Information,
                            DockerContainerConfiguration.SimpleState.Running => InfoBlockType.Success,
                            _ => InfoBlockType.Unknown
                        }
                    };
                }
                else
                {
                    status_IB = InfoBlock.Unknown("unknown");
                }

                // formatDigest runs on Image_Id for every row, whether or not a tag name is
                // present, because it is evaluated as a call argument.
                containersGrid.Rows.Add(
                    new StyledTableRow(
                        container.Container_Name,
                        AH.CoalesceString(container.Image_Tag_Name, formatDigest(container.Image_Id)),
                        status_IB,
                        container.CollectedOn_Execution_Id == null ? "-" : new A(ExecutionDetailsPage.BuildUrl(container.CollectedOn_Execution_Id!.Value), WUtil.FormatUtcDateTime(container.CollectedOn_Execution_Start_Date, DateTimeFormat.Full)) { Target = "_blank" }
                    )
                );
            }

            return containersGrid;
        }
    }
}
