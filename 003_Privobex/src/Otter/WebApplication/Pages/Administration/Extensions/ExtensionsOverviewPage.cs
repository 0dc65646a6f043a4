/*
 * Builds the administration page that lists installed extensions next to those offered by a remote
 * update feed, and also returns the same data from an Ajax method. Feed entries are fetched, then
 * matched to locally loaded extensions by a name comparison that ignores spaces and case. Each
 * match is wrapped in ExtensionJsonData2, which works out versions, load state and whether an
 * update exists. From those records the page picks one status box and builds an installed table
 * and an available table. The BulkInstall query flag switches the page into a selection mode that
 * shows a bulk install panel.
 */
using Privobex.Extensibility;
using Privobex.IO;
using Privobex.Otter.Den;
using Privobex.Otter.WebApplication.Controls;
using Privobex.Otter.WebApplication.Pages.Administration.ErrorLogs;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.ClientResources;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.Handlers;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.Otter.WebApplication.Pages.Administration.Extensions;

[PageTitle("Extensions (Plug-ins)")]
[CanonicalUrl("/administration/extensions")]
[SecuredTaskRequired(OtterSecuredTask.Admin_ConfigureOtter)]
internal sealed class ExtensionsOverviewPage : OtterSimplePage
{
    /// <summary>
    /// Passing true produces the bulk installation URL used by the "bulk install" link; calling it
    /// with no argument gives the normal page used by "Exit bulk installation".
    /// </summary>
    public static string BuildUrl(bool? bulkInstall = null) => HttpArgumentProvider.BuildUrl<ExtensionsOverviewPage>(Arg("BulkInstall", bulkInstall));

    [QueryStringArgument(IsOptional = true)]
    public bool BulkInstall { get; set; }

    /// <summary>
    /// Names listed here are left out of both the installed and available lists, on the page and in
    /// the Ajax result.
    /// </summary>
    private static readonly string[] CoreExtensionNames = ["OtterCoreEx"];

    /// <summary>
    /// Read from configuration on every access, so a changed feed setting takes effect on the next
    /// request.
    /// </summary>
    private static string ExtensionsUrl => OtterConfig.Extensions.UpdateFeedUrl;

    protected override async Task CreateChildControlsAsync()
    {
        // Starts empty so the rest of the page still renders when the feed cannot be reached. In
        // that case installed rows show no latest version, no updates are flagged and the
        // available table is empty.
        var availableExtensions = new Dictionary<string, PrivobexDenExtension>();
        try
        {
            var client = new Privobex.Otter.Den.PrivobexDenClient(ExtensionsUrl);
            var extensions = await client.GetExtensionsAsync();

            // Titles are keyed with the space-insensitive comparer, so a feed title "Foo Bar"
            // matches an installed name "foobar". Two feed titles that differ only by spaces or
            // case make ToDictionary throw. The catch then leaves the dictionary empty.
            availableExtensions = extensions.ToDictionary(e => e.Title, ExtensionNameComparer2.IgnoreSpaces);
        }
        catch
        {
        }

        var allExtensions = ExtensionsManager.GetExtensions();
        // Each installed extension is paired with its feed entry by name. GetValueOrDefault yields
        // null when the feed has no match, and the row then has no latest version and no update.
        var installedExtensions = allExtensions
            .Where(e => !CoreExtensionNames.Contains(e.Name))
            .OrderBy(e => e.Name)
            .Select(e => new ExtensionJsonData2(availableExtensions.GetValueOrDefault(e.Name), e))
            .ToList();

        // Used to drop feed entries that are already installed. It uses the same comparer, so the
        // space and case rules agree with the dictionary lookup above.
        var installedExtensionTitles = installedExtensions
                .Select(e=>e.name)
                .ToHashSet(ExtensionNameComparer2.IgnoreSpaces);

        var newExtensions = availableExtensions.Values
            .Where(e => !installedExtensionTitles.Contains(e.Title))
            .OrderBy(e => e.Title)
            .Select(e => new ExtensionJsonData2(e, null));

        var updates = installedExtensions
            .Where(e => e.updateAvailable)
            .ToArray();

        var installedTable = BuildInstalledExtensionTable();
        var availableTable = BuildAvailableExtensionTable();

        var extensionSourceNote = new SimplePageControl(
            new P("A lot of Otter's functionality is delivered through extensions (plug-ins) that are shared across our products; many of these extensions will be updated when you upgrade Otter, but you can also install new extensions or upgrade extensions without upgrading Otter itself."),
            new Ul(
                new Li("Extension download source: ", new I(GetExtensionFeedTextNote())),
                new Li("Extension download path: ", new I(OtterConfig.Extensions.ExtensionsPath))
            )
        );

        // These built-in names are matched with plain ==, which is case-sensitive and counts
        // spaces. Unlike the feed matching, a name that differs only in case counts as missing. An
        // extension counts as missing when it is absent or was found but failed to load.
        var missingExtensions = new[] { "PrivobexCore", "Windows", "Linux", "Scripting" }
            .Where(name =>
            {
                var extension = allExtensions.FirstOrDefault(e => e.Name == name);
                return extension == null || !extension.LoadResult.Loaded;
            });

        InfoBox statusBox;
        // Missing built-ins take priority: the update box is shown only when all four load, and
        // the success box only when there are also no updates.
        if (missingExtensions.Any())
        {
            statusBox = InfoBox.Warning(
                new H2("Required Extensions Missing"),
                new P(
                    "The following built-in extensions are not loaded: ",
                    string.Join(", ", missingExtensions),
                    ". This usually means that there was an error while loading extensions, such as an invalid cache path, but it may also be ",
                    "resolved by reloading the extensions."
                ),
                new P("See the ", new A(DiagnosticCenterPage.BuildUrl("Extension Loader"), "diagnostic center"), " for more details."),
                new ActionButtonContainer(
                    new MultiButtonLink(
                        new A(ChangeExtensionSettingsPage.BuildUrl(), "Change Settings").ToModalLink()
                    )
                )
            );
        }
        else if (updates.Any())
        {
            statusBox = InfoBox.Info(
                new H2("Otter Extension Updates are Available"),
                new P($"There are updates available for {GetUpdateNames()}."),
                extensionSourceNote,
                new ActionButtonContainer(
                    new MultiButtonLink(
                        new A(InstallExtensionsPage.BuildUrl(string.Join(',', updates.Select(e => e.denName))), "Update Installed Extensions").ToModalLink(),
                        new A(ChangeExtensionSettingsPage.BuildUrl(), "Change Settings").ToModalLink()
                    )
                )
            );
        }
        else
        {
            statusBox = InfoBox.Success(
                new H2("Otter's Extension are All Current"),
                extensionSourceNote,
                new ActionButtonContainer(
                    new ActionButtonContainer(new ButtonLink(ChangeExtensionSettingsPage.BuildUrl(), "Change Settings").ToModalLink())
                )
            );
        }
        // Bulk installation mode hides the status box. Only the bulk panel and the available table
        // stay in view.
        statusBox.Visible = !this.BulkInstall;

        this.MainContent.Add(
            new OtterAdminBanner(this.Title),
            new ContentContainer(
                statusBox,
                new TitledContainer(
                    new TitledContainerHeading("Installed Extensions", new A(RestoreOldVersionsPage.BuildUrl(), "restore old versions").ToModalLink(new PartialRenderDirective(installedTable, availableTable))),
                    installedTable
                ) { Visible = !this.BulkInstall },
                new InfoBox(
                    InfoBoxType.Warning,
                    new A { Attributes = { { "name", "bulk-install" } } },
                    new P("Bulk Installation Mode is currently enabled, which allows you to install multiple extensions by selecting them and using one of the buttons below"),
                    new ActionButtonContainer(
                        new BulkEditButtonLink(InstallExtensionsPage.BuildUrl(), "Install selected", availableTable)
                        {
                            UpdateOnClose = new PartialRenderDirective(installedTable, availableTable),
                            Color = ButtonColor.Yellow,
                            Solid = true,
                            ValuesPropertyName = nameof(InstallExtensionsPage.Extensions)
                        },
                        new ButtonLink(BuildUrl(), "Exit bulk installation") { Solid = false, Color = ButtonColor.Red }
                    )
                ) { Visible = this.BulkInstall },
                new TitledContainer(
                    new TitledContainerHeading("Available Extensions", new A(BuildUrl(true) + "#bulk-install", "bulk install") { Visible = !this.BulkInstall }),
                    availableTable
                ),
                new TitledContainer(
                    "Create Your Own Extension",
                    new P("Check out the ", PrivobexDocsLink.Extensions("Extending Otter"), " documentation to learn how to extend Otter and add your own Operations, Variable Functions, and more.") { Style = "margin-bottom: 25px;" },
                    new ActionButtonContainer(new ButtonLink(UploadExtensionPage.BuildUrl(), "Upload Custom Extension").ToModalLink())
                ) { Visible = !this.BulkInstall }
            )
        );
        // Ends the method body. The local functions below are called from the table and status
        // code above and use its captured locals.
        return;

        static object GetVersionCell(ExtensionJsonData2 extension)
        {
            // An extension that is not loaded shows an error block. A loaded one with a newer feed
            // version shows a warning block. Otherwise the version is plain text. A missing
            // assembly leaves installedVersion null, which is shown as an empty string.
            if (!extension.loaded)
                return new InfoBlock(extension.installedVersion ?? string.Empty) { BlockType = InfoBlockType.Error, Solid = false };
            else if (extension.updateAvailable)
                return new InfoBlock(extension.installedVersion ?? string.Empty) { BlockType = InfoBlockType.Warning, Solid = false };
            else 
                return new Span(extension.installedVersion ?? string.Empty);
        }

        AhTable BuildInstalledExtensionTable()
        {
            var table = new AhTable(
                new AhTableHeaderRow("Name", "Installed Version", "Latest Version", "Description", new AhTableHeaderCell()), 
                installedExtensions.Select(std => new AhTableRow(
                    new AhTableCell(new Img(std.icon ?? "/resources/images/layout/otter-logo.svg", std.name), new A(ExtensionDetailsPage.BuildUrl(std.name), std.name)) { Class = "name"},
                    GetVersionCell(std),
                    (std.latestVersion ?? ""),
                    new Span(std.description ?? "") { Class = "description"},
                    new AhTableCell(new A(InstallExtensionsPage.BuildUrl(std.denName ?? ""), "update") { Visible = std.updateAvailable }.ToModalLink())
                    )
                ).ToArray()
            );
            // The placeholder spans five columns so it matches the five header cells.
            if (installedExtensions.Count() <= 0)
                table.AddRow(new AhTableRow(new AhTableCell("There are no extensions currently installed.") { ColumnSpan = 5 }));

            return table;
        }

        AhTable BuildAvailableExtensionTable()
        {
            var table = new AhTable(
                new AhTableHeaderRow("Name", "Latest Version", "Description"), 
                newExtensions.Select(e => new AhTableRow(
                    new AhTableCell(new Img(e.icon ?? "/resources/images/layout/otter-logo.svg", e.name), new A(InstallExtensionVersionPage.BuildUrl(e.denName), e.name) { Visible = !this.BulkInstall }.ToModalLink(), new Span(e.name) { Visible = this.BulkInstall }) { Class = "name"},
                    e.latestVersion,
                    new Span(e.description) { Class = "description" }
                    ) { DataId = e.denName }
                ).ToArray()
            ) { AllowSelecting = this.BulkInstall, ID = "available-extensions" };
            // Spans three columns to match the three header cells of this table.
            if (newExtensions.Count() <= 0)
                table.AddRow(new AhTableRow(new AhTableCell("There are no new extensions to install.") { ColumnSpan = 3 }));

            return table;
        }

        string GetUpdateNames()
        {
            // Joins names as "A and B" for two updates and "A, B, and C" for three or more. For
            // example, with three updates i=0 adds "A", i=1 adds ", B", and i=2 is last and not 1,
            // so ", and C" follows.
            if (updates.Length > 1)
            {
                var updateNames = string.Empty;
                for (var i = 0; i < updates.Length; i++)
                {
                    if (i == 0)
                        updateNames += $"{updates[i].name}";
                    else if (i == updates.Length - 1)
                    {
                        if (i != 1)
                            updateNames += ",";
                        updateNames += $" and {updates[i].name}";
                    }
                    else
                        updateNames += $", {updates[i].name}";
                }
                return updateNames;
            }

            // Covers one update, which gives just that name, and none, which gives an empty
            // string.
            return updates?.FirstOrDefault()?.name ?? string.Empty;
        }
    }

    [AjaxMethod]
    public static async Task<object> GetExtensionsAsync()
    {
        try
        {
            var client = new Privobex.Otter.Den.PrivobexDenClient(ExtensionsUrl);
            // Unlike the page, any failure here, including a feed that cannot be reached or
            // duplicate feed titles, is turned into the error object below rather than an empty
            // list.
            var installedExtensions = ExtensionsManager.GetExtensions()
                .Where(e => !CoreExtensionNames.Contains(e.Name))
                .Select(e => e.Name)
                .ToHashSet(ExtensionNameComparer2.IgnoreSpaces);
            var newExtensions = await client.GetExtensionsAsync();

            var availableInstalled = newExtensions.ToDictionary(e => e.Title, ExtensionNameComparer2.IgnoreSpaces);

            string progressMessage = null;

            // The installed and available lists are built with the same matching rules as the page
            // tables.
            return new
            {
                installed = ExtensionsManager.GetExtensions()
                    .Where(e => !CoreExtensionNames.Contains(e.Name))
                    .OrderBy(e => e.Name)
                    .Select(e => new ExtensionJsonData2(availableInstalled.GetValueOrDefault(e.Name), e)),

                available = availableInstalled.Values
                    .Where(e => !installedExtensions.Contains(e.Title))
                    .OrderBy(e => e.Title)
                    .Select(e => new ExtensionJsonData2(e, null)),

                messages = progressMessage
            };
        }
        catch (Exception ex)
        {
            return new { error = "There was an error contacting the extension gallery: " + ex.Message };
        }
    }

    protected override void AddSideBySideResources()
    {
        this.IncludeClientResource(new StylesheetResource("/pages/administration/extensions/extensionsoverviewpage.cs.css"));
    }

    private sealed class ExtensionJsonData2
    {
        /// <summary>
        /// Either argument may be null. The feed entry alone describes an uninstalled extension,
        /// and the installed extension alone describes one the feed does not list.
        /// </summary>
        public ExtensionJsonData2(PrivobexDenExtension available, PrivobexExtension installed)
        {
            // The installed name wins over the feed title. If both are missing, the name falls
            // back to a file name taken from the installed path, or from "(unknown)".
            this.name = installed?.Name ?? available?.Title ?? PathEx.GetFileName(installed?.Path ?? "(unknown)");
            // The feed name is preferred. Otherwise the installed name is used with spaces
            // removed, so "My Ext" becomes "MyExt".
            this.denName = available?.Name ?? installed?.Name?.Replace(" ", "");
            this.icon = installed?.IconUrl ?? available?.IconUrl;
            this.latestVersion = available?.Version?.ToString();
            // Candidates are passed in the order installed description, feed description, then the
            // message of the first load exception.
            this.description = AH.CoalesceString(installed?.Description, available?.Description, installed?.LoadResult?.LoadExceptions?.FirstOrDefault()?.Message);

            if (installed != null)
            {
                // The installed version and the update check both need a loaded assembly. A feed
                // entry with a higher version sets updateAvailable, for example 2.1 against 2.0.
                if (installed.Assembly != null)
                {
                    this.installedVersion = installed.Version.ToString();
                    if (available != null)
                        this.updateAvailable = available.Version > installed.Version;
                }
                // loaded stays false when there is no load result.
                if (installed.LoadResult != null)
                    this.loaded = installed.LoadResult.Loaded;
            }
        }
        /// <summary>
        /// The lowercase property names become the field names of the Ajax JSON result.
        /// </summary>
        public string name { get; }
        public string denName { get; }
        public string icon { get; }
        public string installedVersion { get; }
        public string latestVersion { get; }
        public bool updateAvailable { get; }
        public bool loaded { get; }
        public string description { get; }
    }

    private sealed class ExtensionNameComparer2 : IEqualityComparer<string>
    {
        /// <summary>
        /// Spaces are removed before an ordinal, case-insensitive comparison, so "Foo Bar" and
        /// "foobar" are equal.
        /// </summary>
        public bool Equals(string x, string y) => StringComparer.OrdinalIgnoreCase.Equals(x?.Replace(" ", ""), y?.Replace(" ", ""));
        /// <summary>
        /// Hashes the same space-stripped form that Equals compares, so keys that are equal also
        /// land in the same bucket.
        /// </summary>
        public int GetHashCode(string obj) => StringComparer.OrdinalIgnoreCase.GetHashCode(obj?.Replace(" ", ""));
        public static IEqualityComparer<string> IgnoreSpaces = new ExtensionNameComparer2();
    }

    internal static string GetExtensionFeedTextNote()
    {
        // Trailing slashes are trimmed and case is ignored before the configured URL is compared
        // with the two known feeds. Any other URL is reported as a custom feed.
        if (OtterConfig.Extensions.UpdateFeedUrl.TrimEnd('/').Equals("https://packages.example/upack/Extensions", StringComparison.OrdinalIgnoreCase))
            return "Privobex's Production Feed";
        if (OtterConfig.Extensions.UpdateFeedUrl.TrimEnd('/').Equals("https://packages.example/upack/PrereleaseExtensions", StringComparison.OrdinalIgnoreCase))
            return "Privobex's Prerelease Feed";

        return "Custom Feed";
    }
}
