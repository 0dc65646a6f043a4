/*
 * Modal page for installing one extension at a chosen version. It queries the update feed for
 * entries whose Name or Title matches the Extension argument, ignoring case, and drops the
 * currently installed version if one is given. The remaining entries fill a dropdown, newest
 * first, headed by a "Latest" choice. Clicking Install stores a new ExtensionUpdater in
 * ExtensionUpdater.Current, starts it without awaiting, and redirects to the status page.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Privobex.Extensibility;
using Privobex.Otter.Den;
using Privobex.Otter.WebApplication.Controls;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.Otter.WebApplication.Pages.Administration.Extensions;

[SecuredTaskRequired(OtterSecuredTask.Admin_ConfigureOtter)]
[PageTitle("Install Extensions")]
[ModalPage(MinimumWidth = 640, MinimumHeight = 250)]
[CanonicalUrl("/administration/extensions/install/version")]
internal sealed class InstallExtensionVersionPage : OtterSimplePage
{
    [QueryStringArgument]
    public string Extension { get; set; }

    /// <summary>
    /// When present, this version is excluded from the choices, and the "Upload a Version" button
    /// is shown.
    /// </summary>
    [QueryStringArgument(IsOptional = true)]
    public string InstalledVersion { get; set; }

    public static string BuildUrl(string extension, string installedVersion = null)
    {
        return HttpArgumentProvider.BuildUrl<InstallExtensionVersionPage>(
            Arg(nameof(Extension), extension),
            Arg(nameof(InstalledVersion), installedVersion)
        );
    }

    protected override async Task CreateChildControlsAsync()
    {
        this.Title = "Install " + this.Extension;

        var divSummary = new Div(
            InfoBox.Info("Installing or updating extensions will require a service and website restart, causing a short outage."),
            new P(["Select the version of " + this.Extension + " you would like to install then click ", new B("Install"), " below."])
        );

        var downloadClient = new PrivobexDenClient(OtterConfig.Extensions.UpdateFeedUrl);
        IOrderedEnumerable<PrivobexDenExtension> extensions = null;
        try
        {
            // Any exception from the feed query is swallowed and leaves extensions null, which the
            // count check below treats the same as finding no versions.
            extensions = (await downloadClient.GetExtensionsAsync()
                .ConfigureAwait(false))
                .Where(e => (e.Name.Equals(this.Extension, System.StringComparison.OrdinalIgnoreCase) || e.Title.Equals(this.Extension, System.StringComparison.OrdinalIgnoreCase))
                    && (this.InstalledVersion == null || e.Version != ExtensionVersion.TryParse(this.InstalledVersion)))
                .OrderByDescending(e => e.Version);
        }
        catch { }
        //If there are no extensions found we cant continue
        if ((extensions?.Count() ?? 0) <= 0)
        {
            this.MainContent.Add(new InfoBox(InfoBoxType.Warning, "Could not find any versions of this extension in the extension source."));
            return;
        }

        // "latest" is a sentinel value distinct from any version string; the click handler checks
        // for it.
        var ddVersion = new Select(new Option("Latest", "latest"));
        ddVersion.Controls.AddRange(extensions.Select(e => new Option(e.Version.ToString(), e.Version.ToString())));

        var btnInstall = new PostBackButtonLink("Install", () =>
        {
            // "Latest" passes only the name, so the updater gets a null version and uses its
            // unpinned feed query. Any other choice pins the parsed version.
            if (ddVersion.SelectedValue == "latest")
            {
                // The name comes from the first (newest) matching entry, so an extension matched
                // by Title is still installed under its feed Name.
                ExtensionUpdater.Current = new ExtensionUpdater(new List<string> { extensions.First().Name });
            }
            else
            {
                ExtensionUpdater.Current = new ExtensionUpdater(new Dictionary<string, ExtensionVersion> { { extensions.First().Name, ExtensionVersion.TryParse(ddVersion.SelectedValue) } });
            }
            // The update runs in the background, and the redirect happens right away; progress is
            // read from ExtensionUpdater.Current by the status page.
            Task.Run(ExtensionUpdater.Current.UpdateAsync);
            Context.Response.Redirect(InstallExtensionsStatusPage.BuildUrl());
        });

        this.MainContent.AhAdd(divSummary,
            new SlimFormField("Version", ddVersion),
            new ActionButtonContainer(
                new LeftAlignedButtonContainer(new ButtonLink(UploadExtensionPage.BuildUrl(), "Upload a Version")
                {
                    Solid = false,
                    Hollow = true,
                    Color = ButtonColor.Orange
                }) { Visible = !string.IsNullOrWhiteSpace(this.InstalledVersion) },
                btnInstall,
                new CloseModalButtonLink())
        );
    }
}
