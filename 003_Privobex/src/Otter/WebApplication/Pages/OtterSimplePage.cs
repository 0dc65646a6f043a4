/*
 * Base class for Otter pages built on SimplePageBase. It adds the favicon and viewport tags and
 * picks Otter's stylesheets, including the modal and dark-mode ones. It builds a product version
 * string and a license-edition label for the shared page template, and chooses the notification
 * and navigation bars. InitializeAsync is the entry point for building a page: it runs the
 * subclass's async or sync control construction and only then the base initialization.
 */
using System.Reflection;
using Privobex.Licensing;
using static Privobex.Otter.Web.WUtil;
using Privobex.Otter.Users;
using Privobex.Web.ClientResources;
using Privobex.Web.Controls;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;
using Privobex.Otter.Data;
using Privobex.Security;
using Privobex.Otter.Licensing;
using Privobex.Web.Security;

namespace Privobex.Otter.WebApplication.Pages
{
    internal abstract class OtterSimplePage : SimplePageBase
    {
        private static readonly Lazy<string> productVersion = new Lazy<string>(
            () =>
            {
                Version? version = Version.TryParse(typeof(OtterSimplePage).Assembly.GetCustomAttribute<System.Reflection.AssemblyFileVersionAttribute>()?.Version, out var ver) ? ver : null;
                var v = version == null ? "DEV BUILD" : $"20{version.Major}.{version.Build}";
                return $"{v} (b-{((version?.Revision ?? 0) > 0 ? version!.Revision : 0)}.{(OperatingSystem.IsLinux() ? "l" : "w")}+{(SharedConfig.PostgresEnabled ? "p" : "s")}{(SharedConfig.EmbeddedDatabaseEnabled ? "e" : "x")})";
            }
        );

        protected OtterSimplePage()
        {
            // Added in the constructor, so every derived page gets these head tags before its own
            // content is built.
            this.HeadContent.AddLiteral("<link rel=\"icon\" type=\"image/x-icon\" href=\"/Resources/Images/favicon.ico\" />");
            this.HeadContent.AddLiteral(" <meta name=\"viewport\" content=\"width=device-width, initial-scale = 1.0\"/> ");
        }

        public UserContext User => UserContext.Current;

        public override bool IsDarkModeEnabled => UserConfig.DarkMode;

        protected override void IncludePageClientResources()
        {
            base.IncludePageClientResources();
            this.IncludeClientResource("/resources/stylesheets/otter.css");
            // Modal and dark-mode sheets are layered after the base otter.css, and the modal dark
            // sheet is added only when both apply.
            if (this.IsModal)
                this.IncludeClientResource("/resources/stylesheets/otter-modal.css");
            if (this.IsDarkModeEnabled)
            {
                this.IncludeClientResource("/resources/stylesheets/otter.darkmode.css");
                if (this.IsModal)
                    this.IncludeClientResource("/resources/stylesheets/otter-modal.darkmode.css");
            }
        }

        protected override string PageLanguage => "en";

        /// <summary>
        /// A null task from CreateChildControlsAsync means the subclass did not override it, so the
        /// sync CreateChildControls runs instead; subclasses should override only one. Controls are
        /// built before base.InitializeAsync runs.
        /// </summary>
        protected override async Task InitializeAsync()
        {
            var child = this.CreateChildControlsAsync();
            if (child != null)
                await child;
            else
                this.CreateChildControls();

            await base.InitializeAsync();
        }

        protected virtual void CreateChildControls()
        {
        }
        protected virtual Task CreateChildControlsAsync()
        {
            return null;
        }

        /// <summary>
        /// Falls back to the base text only if the computed version string is null or empty.
        /// </summary>
        protected override string GetProductVersionText() => AH.CoalesceString(productVersion.Value, base.GetProductVersionText());

        public override ISimpleControl GetNotificationBar()
        {
            // While the database has the "uninclused" status, an empty control replaces the
            // notification bar.
            if (DatabaseMan.DatabaseUninclused)
            {
                return new SimplePageControl();
            }
            return new Controls.Layout.NotificationBar();
        }

        /// <summary>
        /// Sealed, so every derived page shares this navigation logic. The bar's constructor may
        /// throw; only ErrorPage swallows that and shows an empty bar, and every other page
        /// rethrows.
        /// </summary>
        public sealed override ISimpleControl GetNavigationBar()
        {
            if (DatabaseMan.DatabaseUninclused)
            {
                return new SimplePageControl();
            }
            else
            {
                try
                {
                    return new Controls.Layout.TopNavigationBar(this.Context);
                }
                catch
                {
                    // if the DB has uninclusion status, ctor will throw, so gracefully degrade
                    if (this is ErrorPage)
                        return new SimplePageControl();
                    throw;
                }
            }
        }
        public override ISimpleControl GetCurrentUserControl()
        {
            return CurrentUserControl.Instance;
        }

        /// <summary>
        /// Provides a LicenseText value to the page template, with a leading space so it can follow
        /// the product name. A null key gives " (No License)", each license type maps to its
        /// edition name, and any exception gives " (Invalid License)".
        /// </summary>
        protected override object? GetAdditionalFauxMasterPageReplacements()
        {
            string licenseText;
            try
            {
                var license = LicensingInformation.Current.LicenseKey;
                licenseText = license == null ? " (No License)" : license.LicenseType == OtterLicenseType.Free ? " Free Edition" : license.LicenseType == OtterLicenseType.Trial ? " Trial Edition" : license.LicenseType == OtterLicenseType.Licensed ? (license.IsBasicEdition ? " Basic Edition" : " Enterprise Edition") : " (Unknown)";
            }
            catch
            {
                licenseText = " (Invalid License)";
            }
            return new { LicenseText = licenseText };
        }

        /// <summary>
        /// Thin typed wrappers over HttpArgumentProvider.BuildUrl, with fixed overloads for up to
        /// four arguments and a params overload for more.
        /// </summary>
        protected static string BuildUrlBase<TPage>() where TPage : OtterSimplePage, new() => HttpArgumentProvider.BuildUrl<TPage>();
        protected static string BuildUrlBase<TPage>(KeyValuePair<string, object?> arg) where TPage : OtterSimplePage, new() => HttpArgumentProvider.BuildUrl<TPage>(arg);
        protected static string BuildUrlBase<TPage>(KeyValuePair<string, object?> arg1, KeyValuePair<string, object?> arg2) where TPage : OtterSimplePage, new() => HttpArgumentProvider.BuildUrl<TPage>(arg1, arg2);
        protected static string BuildUrlBase<TPage>(KeyValuePair<string, object?> arg1, KeyValuePair<string, object?> arg2, KeyValuePair<string, object?> arg3) where TPage : OtterSimplePage, new() => HttpArgumentProvider.BuildUrl<TPage>(arg1, arg2, arg3);
        protected static string BuildUrlBase<TPage>(KeyValuePair<string, object?> arg1, KeyValuePair<string, object?> arg2, KeyValuePair<string, object?> arg3, KeyValuePair<string, object?> arg4) where TPage : OtterSimplePage, new() => HttpArgumentProvider.BuildUrl<TPage>(arg1, arg2, arg3, arg4);
        protected static string BuildUrlBase<TPage>(params KeyValuePair<string, object?>[] args) where TPage : OtterSimplePage, new() => HttpArgumentProvider.BuildUrl<TPage>(args);
    }
}
