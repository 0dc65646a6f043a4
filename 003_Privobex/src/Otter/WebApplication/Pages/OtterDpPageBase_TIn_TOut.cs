/*
 * Builds the shared page setup for data-driven pages that take a TDataIn and produce a TDataOut.
 * Initialize chooses client resources by whether the page is modal and whether the user's config
 * turns on dark mode. For modal pages, RenderAdditionalHeadContent then writes a script that calls
 * the init function included there, passing sizes from ModalPageAttribute. GetBaseResourcePath
 * turns the concrete page type's full name into a lowercase path, so subclasses must sit under the
 * Pages namespace. The notification and navigation bars are sealed, so subclasses cannot replace
 * them.
 */
#nullable enable

using System;
using System.Web;
using static Privobex.PrivobexLib.Util;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.ClientResources;
using Privobex.Web.Controls;
using Privobex.Otter.WebApplication.Controls.DP;
using Privobex.Otter.WebApplication.Controls.Layout;
using Privobex.Web.PageFree;
using Privobex.Otter.WebApplication.Resources;
using Privobex.Otter.Users;

namespace Privobex.Otter.WebApplication.Pages
{
    internal abstract class OtterDpPageBase<TDataIn, TDataOut>: DpPageBase<TDataIn, TDataOut>
        where TDataIn: class, new()
        where TDataOut: class, new()
    {
        protected override string GetBaseResourcePath()
        {
            // GetType gives the concrete subclass, so the path is built from the derived page's
            // name and not from this base class.
            var fullname = this.GetType().FullName!;
            // The Substring below cuts a fixed number of characters, so a type outside this
            // namespace would get a meaningless path; such a type is rejected here instead.
            if (!fullname.StartsWith("Privobex.Otter.WebApplication.Pages"))
                throw new InvalidOperationException("Page must be in namespace Privobex.Otter.WebApplication.Pages");

            // Drops the assembly prefix and turns dots into slashes, e.g.
            // "Privobex.Otter.WebApplication.Pages.Foo.BarPage" becomes "/Pages/Foo/BarPage.cs".
            var path = fullname.Substring("Privobex.Otter.WebApplication".Length).Replace(".", "/") + ".cs";
            // The whole path is lowercased, so the example above is returned as
            // "/pages/foo/barpage.cs".
            return path.ToLower();
        }

        public sealed override ISimpleControl? GetNotificationBar() => new NotificationBar();
        public sealed override ISimpleControl? GetNavigationBar() => new TopNavigationBar(this.Context);

        protected override void Initialize()
        {
            // Base initialization runs first, and the resources below are added after it.
            base.Initialize();

            this.IncludeClientResources(PrivobexLibWebCR.PrivobexLibWebSimplePage);
            // Only modal pages include the init script, and only modal pages call it from
            // RenderAdditionalHeadContent.
            if (this.IsModal())
            {
                this.IncludeClientResources(PrivobexLibWebCR.ModalStyle);
                this.IncludeClientResource(PrivobexLibWebCR.inedojq_initmodal);
            }
            else
            {
                this.IncludeClientResources(PrivobexLibWebCR.NonmodalStyle);
            }

            this.IncludeClientResource(new StylesheetResource("/resources/stylesheets/otter.css"));
            this.IncludeClientResource(DpShimCR.dp_content);
            this.IncludeClientResources(ClientResources.OtterDpPage);

            // Dark-mode stylesheets are added after the regular otter.css and page resources.
            if (UserConfig.DarkMode)
            {
                this.IncludeClientResource(PrivobexLibWebCR.DarkModeStyle);
                this.IncludeClientResource(new StylesheetResource("/resources/stylesheets/otter.darkmode.css"));
                this.IncludeClientResource(PrivobexLibWebCR.Modal_DarkModeStyle);
            }
        }

        protected override void RenderAdditionalHeadContent(SlimHtmlTextWriter writer)
        {
            writer.WriteLine("<meta http-equiv=\"Content-Type\" content=\"text/html; charset=utf-8\" />");
            writer.WriteLine("<link rel=\"icon\" type=\"image/x-icon\" href=\"/Resources/Images/favicon.ico\" />");

            if (this.IsModal())
            {
                // This is null when the page type has no ModalPageAttribute, and then all four
                // sizes are sent as null.
                var attr = this.GetType().GetCustomAttribute<ModalPageAttribute>();
                writer.Write("<script type=\"text/javascript\">");
                writer.Write("inedojq_initmodal(");
                // NullIf sends "no value" as null rather than as a default. An empty help URL
                // becomes null, and so does a Width of 0. A page with Width 600 and no other sizes
                // writes inedojq_initmodal({helpUrl:…, minWidth:null, minHeight:null, width:600,
                // height:null}).
                JavaScript.WriteJson(
                    writer,
                    new {
                        helpUrl = this.GetHelpUrl().NullIf(string.Empty),
                        minWidth = attr?.MinimumWidth.NullIf(0),
                        minHeight = attr?.MinimumHeight.NullIf(0),
                        width = attr?.Width.NullIf(0),
                        height = attr?.Height.NullIf(0)
                    }
                );
                writer.Write(");</script>");
            }
        }
    }
}
