/*
 * Lists installed and available extensions on the administration page. The page first renders
 * installed extensions from local data only, then gives its script the Ajax URL of
 * GetExtensionsAsync. That method queries the update feed, attaches feed data to installed entries
 * and lists feed extensions that are not installed. Core extensions are hidden from both lists.
 * ExtensionJsonData flattens an installed extension, a feed entry, or both into the shape the
 * script uses. ExtensionNameComparer matches names while ignoring spaces and case.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Privobex.Diagnostics;
using Privobex.Extensibility;
using Privobex.IO;
using Privobex.Otter;
using Privobex.Web.ClientResources;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.Handlers;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;
using Privobex.Otter.WebApplication.Security;

namespace Privobex.Common.WebApplication.Pages.Administration.Extensions
{
    [CanonicalUrl("/administration/extensions")]
    [PageTitle("Extensions")]
    [SecuredTaskRequired(SecuredTask.Admin_ConfigureOtter)]
    internal sealed class ExtensionsOverviewPage : SharedSimplePage
    {
        /// <summary>
        /// These names are excluded from both lists. This check is case-sensitive, unlike the feed
        /// matching below.
        /// </summary>
        private static readonly string[] CoreExtensionNames = new[] { "OtterCore", "OtterCoreEx" };
        /// <summary>
        /// Feed entries whose MinimumProductVersion is below 1.0 are not offered as available.
        /// </summary>
        private static readonly Version MinimumProductVersion = new Version(1, 0);

        private static readonly OtterDenProduct OtterDenProduct = OtterDenProduct.Otter;
        private static string ExtensionsUrl => OtterConfig.Extensions.UpdateFeedUrl;
        private static readonly string ProductLogoUrl = "/Resources/Images/Layout/otter-logo.svg";
        private static readonly string ProductCode = "OT";

        public static string BuildUrl() => HttpArgumentProvider.BuildUrl<ExtensionsOverviewPage>();

        protected override void CreateChildControls()
        {
            // The first list carries no feed data (available is null), so rendering never waits on
            // the feed. Latest versions and update flags come only from GetExtensionsAsync.
            var installedExtensions = GetExtensions()
                .Where(e => !CoreExtensionNames.Contains(e.Name))
                .OrderBy(e => e.Name)
                .Select(e => new ExtensionJsonData(null, e))
                .ToList();

            this.MainContent.Add(
                new Banner(
                    new BannerSection(
                        new Breadcrumb()
                            .Add("Administration", AdminOverviewBuildUrl()),
                        new H1(this.Title)
                    )
                ),
                new ContentContainer(
                    new KnockoutContainer(this)
                    {
                        EntryPoint = "ExtensionsOverviewPage.Init",
                        GetInputArguments = c => new { ApiUrl = Ajax.GetUrl(new Func<Task<object>>(GetExtensionsAsync)), ClientId = c.ID, Installed = installedExtensions, ProductCode, ProductLogoUrl },
                        AdditionalDependencies =
                        {
                            GetSideBySideStyleSheetResource(),
                            PrivobexLibWebCR.knockout_modal,
                            new JavascriptResource("/resources/Scripts/urls.js")
                        }
                    },
                    new TitledContainer("Create Your Own Extension", new P("Check out the ", new A("http://vendor.example/support/tutorials/writing-a-simple-operation-using-the-otter-sdk?utm_source=otter&utm_medium=sdk&utm_campaign=otter1", "Writing a Simple Operation Using the Otter SDK") { Target = "_blank" }, " tutorial to learn how to extend Otter and add your own Operations, Variable Functions, and more."))
                )
            );
        }

        /// <summary>
        /// Returns an anonymous object for the page script. On success, it pairs each installed
        /// extension with its feed entry, or null when the feed lacks it, and lists uninstalled
        /// feed extensions, with Error set to null. Any exception instead yields an object that
        /// holds only Error.
        /// </summary>
        [AjaxMethod]
        public static async Task<object> GetExtensionsAsync()
        {
            try
            {
                // Name set used to hide already-installed extensions from Available. It ignores
                // spaces, so an installed 'My Ext' hides a feed entry named 'MyExt'.
                var installedExtensions = GetExtensions()
                    .Where(e => !CoreExtensionNames.Contains(e.Name))
                    .Select(e => e.Name)
                    .ToHashSet(ExtensionsOverviewPage.ExtensionNameComparer.IgnoreSpaces);

                var client = new OtterDenClient(ExtensionsUrl, OtterDenProduct, typeof(ExtensionsOverviewPage).Assembly.GetName().Version);
                // ToDictionary throws if two feed names collide once spaces and case are dropped.
                // That throw lands in the catch below and is reported as a gallery error.
                var availableExtensions = (await client.GetExtensionsAsync())
                    .ToDictionary(e => e.Name, ExtensionsOverviewPage.ExtensionNameComparer.IgnoreSpaces);

                return new
                {
                    Installed = GetExtensions()
                        .Where(e => !CoreExtensionNames.Contains(e.Name))
                        .OrderBy(e => e.Name)
                        .Select(e => new ExtensionJsonData(availableExtensions.GetValueOrDefault(e.Name), e)),

                    Available = availableExtensions.Values
                        .Where(e => !installedExtensions.Contains(e.Name))
                        .Where(e => e.MinimumProductVersion >= MinimumProductVersion)
                        .OrderBy(e => e.Name)
                        .Select(e => new ExtensionJsonData(e, null)),

                    Error = (string)null
                };
            }
            catch (Exception ex)
            {
                return new { Error = "There was an error contacting the extension gallery: " + ex.Message };
            }
        }

        /// <summary>
        /// A flat shape serialized for the script, which sees these lowercase property names.
        /// Either constructor argument may be null.
        /// </summary>
        private sealed class ExtensionJsonData
        {
            public ExtensionJsonData(OtterDenExtension available, PrivobexExtension installed)
            {
                // The display name prefers the installed name, then the feed name.
                this.name = installed?.Name ?? available?.Name ?? PathEx.GetFileName(installed?.Path ?? "(unknown)");
                // The feed name when known, otherwise the installed name with spaces removed; for
                // example, 'My Extension' becomes 'MyExtension'.
                this.denName = available?.Name ?? installed?.Name?.Replace(" ", "");

                this.icon = installed?.IconUrl ?? available?.IconUrl;
                
                this.latestVersion = available?.Version?.ToString();
                this.description = AH.CoalesceString(installed?.Description, available?.Description, installed?.LoadResult?.LoadExceptions?.FirstOrDefault()?.Message);

                if (installed != null)
                {
                    if (installed.Assembly != null)
                    {
                        this.installedVersion = installed.Assembly.GetName().Version.ToString(3);
                        if (available != null)
                        {
                            this.updateAvailable = available.Version > installed.Assembly.GetName().Version;
                        }
                    }

                    if (installed.LoadResult != null)
                    {
                        // loaded stays false when there is no load result.
                        this.loaded = installed.LoadResult.Loaded;
                    }
                }
            }

            public string name { get; }
            public string denName { get; }
            public string icon { get; }
            public string installedVersion { get; }
            public string latestVersion { get; }
            public bool updateAvailable { get; }
            public bool loaded { get; }
            public string description { get; }
        }

        /// <summary>
        /// Treats names as equal after removing spaces and ignoring case, so 'My Ext', 'myext' and
        /// 'MY EXT' all match. GetHashCode strips spaces the same way, so hashed collections agree
        /// with Equals.
        /// </summary>
        private sealed class ExtensionNameComparer : IEqualityComparer<string>
        {
            public static IEqualityComparer<string> IgnoreSpaces = new ExtensionNameComparer();

            public bool Equals(string x, string y) => StringComparer.OrdinalIgnoreCase.Equals(x?.Replace(" ", ""), y?.Replace(" ", ""));
            public int GetHashCode(string obj) => StringComparer.OrdinalIgnoreCase.GetHashCode(obj?.Replace(" ", ""));
        }
    }
}
