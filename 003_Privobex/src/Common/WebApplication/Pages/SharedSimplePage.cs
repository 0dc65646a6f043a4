/*
 * Base for shared pages that gathers helpers: an administration URL, privilege and service-status
 * checks, and date-formatting wrappers over WUtil. It also maps a page type to the paths of its
 * side-by-side stylesheet and script. The nested control classes only forward their constructors
 * to the Otter controls of the same name.
 */
using Privobex.Otter;
using Privobex.Otter.Web;
using Privobex.Otter.WebApplication;
using Privobex.Otter.WebApplication.Controls;
using Privobex.Otter.WebApplication.Pages;
using Privobex.Otter.WebApplication.Pages.Administration;
using Privobex.Otter.WebApplication.Security;
using Privobex.Web.Controls;

namespace Privobex.Common.WebApplication.Pages
{
    internal abstract class SharedSimplePage : OtterSimplePageBase
    {
        protected static string AdminOverviewBuildUrl()
        {
            return AdministrationOverviewPage.BuildUrl();
        }

        /// <summary>
        /// Evaluated against the current user on each read; nothing is cached.
        /// </summary>
        protected static bool HasAdminPrivileges => WebUserContext.CanPerformTask(SecuredTask.Admin_ConfigureOtter);

        /// <summary>
        /// Whether the service warning should be displayed.
        /// </summary>
        protected static bool ShowServiceWarning => !OtterConfig.Web.IgnoreServiceWarning && OtterService.GetStatus() == ExtendedServiceStatus.Stopped;

        /// <summary>
        /// In this class and its subclasses the simple name KnockoutContainer resolves to this
        /// nested type rather than the Otter control.
        /// </summary>
        protected sealed class KnockoutContainer : Privobex.Otter.WebApplication.Controls.KnockoutContainer
        {
            public KnockoutContainer(Privobex.Web.PageFree.IPrivobexPage page) : base(page)
            {
            }
        }

        protected sealed class SmallDeleteActionButton : Privobex.Otter.WebApplication.Controls.SmallDeleteActionButton
        {
            public SmallDeleteActionButton(ActionHandlerDirective actionHandler) : base(actionHandler)
            {
            }

            public SmallDeleteActionButton(ActionHandlerDirective actionHandler, string confirmationMessage) : base(actionHandler, confirmationMessage)
            {
            }
        }

        protected static System.Collections.Generic.IEnumerable<Privobex.Extensibility.PrivobexExtension> GetExtensions()
        {
            return Privobex.Otter.ExtensionsManager.GetExtensions();
        }

        /// <summary>
        /// The two formatters differ only in the format passed, and null dates are handed to WUtil
        /// as they are.
        /// </summary>
        protected static string FormatUtcDateTime(System.DateTime? dateTime)
        {
            return WUtil.FormatUtcDateTime(dateTime, DateTimeFormat.Full);
        }

        protected static string FormatShortDateTime(System.DateTime? dateTime)
        {
            return WUtil.FormatUtcDateTime(dateTime, DateTimeFormat.Short);
        }

        protected static string FormatFriendlyUserActionTime(string user, System.DateTime? dateTime, DateTimeFormat format = DateTimeFormat.Full)
        {
            return WUtil.FormatFriendlyUserActionTime(user, dateTime, format);
        }

        /// <summary>
        /// Example: Privobex.Common.WebApplication.Pages.Executions.ExecutionDetailsPage keeps
        /// Pages.Executions.ExecutionDetailsPage after the marker and becomes
        /// /pages/executions/executiondetailspage.cs. The first '.WebApplication.' is used, and any
        /// full name containing it passes, whatever precedes it.
        /// </summary>
        public static string GetResourcePath(System.Type type)
        {
            string typeName = type.FullName;
            int index = typeName.IndexOf(".WebApplication.");
            if (index < 0)
                throw new System.InvalidOperationException("Type must be in namespace Privobex.Otter.WebApplication");

            var path = typeName.Substring(index + ".WebApplication.".Length).Replace(".", "/") + ".cs";
            return "/" + path.ToLower();
        }
        /// <summary>
        /// The extension is added after the .cs path, giving names such as /pages/foo.cs.css and
        /// /pages/foo.cs.js.
        /// </summary>
        protected Privobex.Web.ClientResources.StylesheetResource GetSideBySideStyleSheetResource()
        {
            return new Privobex.Web.ClientResources.StylesheetResource(GetResourcePath(this.GetType()) + ".css");
        }
        protected Privobex.Web.ClientResources.JavascriptResource GetSideBySideJavascriptResource()
        {
            return new Privobex.Web.ClientResources.JavascriptResource(GetResourcePath(this.GetType()) + ".js");
        }
    }
}
