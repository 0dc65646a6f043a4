/*
 * Base class for the application's pages. Its constructor writes a UTF-8 content-type meta tag and
 * a favicon link into the head, then adds the common client resources. Next it adds either the
 * modal or the plain page resource set, depending on IsModal, and finally the side-by-side style
 * sheet and script. The notification and navigation bars are fixed here, and sealed so derived
 * pages cannot replace them.
 */
using Privobex.Otter.WebApplication.Controls.Layout;
using Privobex.Otter.WebApplication.Resources;
using Privobex.Web.ClientResources;
using Privobex.Web.Controls;
using Privobex.Web.PageFree;

namespace Privobex.Otter.WebApplication.Pages
{
    internal abstract class OtterPageBase : PrivobexPageBase
    {
        protected OtterPageBase()
        {
            this.HeadContent.AddLiteral("<meta http-equiv=\"Content-Type\" content=\"text/html; charset=utf-8\" />");
            this.HeadContent.AddLiteral("<link rel=\"icon\" type=\"image/x-icon\" href=\"/Resources/Images/favicon.ico\" />");

            this.IncludeClientResources(ClientResources.CommonPageResources);

            // IsModal is checked while the page is still being constructed, so the resource set is
            // settled before any derived constructor runs.
            if (this.IsModal())
                this.IncludeClientResources(ClientResources.SimpleModalPage);
            else
                this.IncludeClientResources(ClientResources.SimplePage);

            this.IncludeClientResource(this.GetSideBySideStyleSheetResource());
            this.IncludeClientResource(this.GetSideBySideJavascriptResource());
        }

        public sealed override ISimpleControl GetNotificationBar() => new NotificationBar();
        public sealed override ISimpleControl GetNavigationBar() => new TopNavigationBar(this.Context);
    }
}
