/*
 * Gives simple pages the shared head tags, stylesheets, bars and product version. The constructor
 * adds icon and viewport literals to the head. IncludePageClientResources adds otter.css, plus the
 * dark-mode sheet when the user's config enables it. InitializeAsync builds child controls before
 * the base initialization runs. It prefers the async hook when that returns a task and otherwise
 * calls the sync hook. The BuildUrlBase overloads pass arguments straight on to
 * HttpArgumentProvider for a given page type.
 */
#nullable enable

using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.ClientResources;
using Privobex.Web.Controls;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;
using Privobex.Otter.WebApplication.Controls.Layout;
using Privobex.Otter.Users;


namespace Privobex.Otter.WebApplication.Pages
{
    internal abstract class OtterSimplePageBase : SimplePageBase
    {
        /// <summary>
        /// The assembly's informational version is read once, on first use, and shared by every
        /// page instance; it is null when the attribute is absent.
        /// </summary>
        private static readonly Lazy<string?> productVersion = new(
            () => typeof(OtterSimplePageBase).Assembly.GetCustomAttribute<System.Reflection.AssemblyInformationalVersionAttribute>()?.InformationalVersion
        );

        protected OtterSimplePageBase()
        {
            this.HeadContent.AddLiteral("<link rel=\"icon\" type=\"image/x-icon\" href=\"/Resources/Images/favicon.ico\" />", false);
            this.HeadContent.AddLiteral(" <meta name=\"viewport\" content=\"width=device-width, initial-scale = 1.0\"/> ", false);
        }

        public UserContext User => UserContext.Current;

        /// <summary>
        /// IncludePageClientResources reads this to decide whether to add the dark-mode stylesheet.
        /// </summary>
        public override bool IsDarkModeEnabled => UserConfig.DarkMode;
        protected override void IncludePageClientResources()
        {
            base.IncludePageClientResources();

            this.IncludeClientResource(new StylesheetResource("/resources/stylesheets/otter.css"));
            if (this.IsDarkModeEnabled)
                this.IncludeClientResource(new StylesheetResource("/resources/stylesheets/otter.darkmode.css"));
        }

        protected override string PageLanguage => "en";

        protected override async Task InitializeAsync()
        {
            // The default async hook returns null, so a subclass that overrides only
            // CreateChildControls gets that method called. When the async override returns a task,
            // the sync hook is not called at all.
            var task = this.CreateChildControlsAsync();
            if (task is not null)
                await task;
            else
                this.CreateChildControls();

            // Child controls exist before base initialization runs.
            await base.InitializeAsync();
        }

        protected virtual void CreateChildControls()
        {
        }
        protected virtual Task? CreateChildControlsAsync() => null;

        protected override string GetProductVersionText() => AH.CoalesceString(productVersion.Value, base.GetProductVersionText());

        public sealed override ISimpleControl? GetNotificationBar() => new NotificationBar();
        public sealed override ISimpleControl? GetNavigationBar() => new TopNavigationBar(this.Context);
        public override ISimpleControl? GetCurrentUserControl() => CurrentUserControl.Instance;

        /// <summary>
        /// Overloads for zero to four arguments forward directly. Any other count goes through the
        /// params overload at the end.
        /// </summary>
        protected static string BuildUrlBase<TPage>()
            where TPage: OtterSimplePageBase, new() =>
            HttpArgumentProvider.BuildUrl<TPage>();

        protected static string BuildUrlBase<TPage>(KeyValuePair<string, object?> arg)
            where TPage: OtterSimplePageBase, new() =>
            HttpArgumentProvider.BuildUrl<TPage>(arg);

        protected static string BuildUrlBase<TPage>(KeyValuePair<string, object?> arg1, KeyValuePair<string, object?> arg2)
            where TPage: OtterSimplePageBase, new() =>
            HttpArgumentProvider.BuildUrl<TPage>(arg1, arg2);

        protected static string BuildUrlBase<TPage>(KeyValuePair<string, object?> arg1, KeyValuePair<string, object?> arg2, KeyValuePair<string, object?> arg3)
            where TPage: OtterSimplePageBase, new() =>
            HttpArgumentProvider.BuildUrl<TPage>(arg1, arg2, arg3);

        protected static string BuildUrlBase<TPage>(KeyValuePair<string, object?> arg1, KeyValuePair<string, object?> arg2, KeyValuePair<string, object?> arg3, KeyValuePair<string, object?> arg4)
            where TPage: OtterSimplePageBase, new() =>
            HttpArgumentProvider.BuildUrl<TPage>(arg1, arg2, arg3, arg4);

        protected static string BuildUrlBase<TPage>(params KeyValuePair<string, object?>[] args)
            where TPage: OtterSimplePageBase, new() =>
            HttpArgumentProvider.BuildUrl<TPage>(args);
    }
}
