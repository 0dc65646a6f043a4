/*
 * Shows a modal that activates the license in the background and reports the outcome.
 * CreateChildControls clears the cached configuration, user context and licensing data. It then
 * renders an information block and a Close button, and writes a script call to
 * AutoActivatePage.Init carrying the Ajax URL of ActivateAsync, the manual activation page URL and
 * the status block's ID. ActivateAsync fetches and stores an activation code and answers true, or
 * false if any step throws. AddSideBySideResources adds the page's script file.
 */
using System;
using ButtonLinks = Privobex.Web.Controls.ButtonLinks;
using System.Threading.Tasks;
using Privobex.Documentation;
using Privobex.Licensing;
using Privobex.Otter.Licensing;
using Privobex.Otter.Web.Security;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.ClientResources;
using Privobex.Web.Controls;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.Handlers;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;
using static Privobex.PrivobexLib.Util;

namespace Privobex.Otter.WebApplication.Pages.Administration.Licensing
{
    /// <summary>
    /// Activates the license and reports on whether it was successful.
    /// </summary>
    [LicenseNotRequiredAttribute]
    [SecuredTaskRequiredAttribute(Privobex.Security.OtterSecuredTask.Admin_ConfigureOtter)]
    [PageTitle("Activate Otter")]
    [CanonicalUrl("/administration/licensing/activate")]
    [ModalPage(MinimumWidth = 640, Height = 200)]
    internal sealed class AutoActivatePage : OtterSimplePage
    {
        public static string BuildUrl() => HttpArgumentProvider.BuildUrl<AutoActivatePage>();

        protected override void CreateChildControls()
        {
            // The caches are cleared before anything is built, so later reads go back to the
            // stored configuration instead of values cached earlier.
            OtterConfig.InvalidateCache();
            WebUserContext.InvalidateCache();
            LicensingInformation.InvalidateCache();

            // The fixed ID is what reaches the client as statusID below.
            var ctlInfoBlock = new InfoBlock("Activating Otter...")
            {
                BlockType = InfoBlockType.Information,
                Solid = false,
                ID = "ctlStatusImg"
            };

            this.MainContent.Add(
                new P(ctlInfoBlock),
                new ActionButtonContainer(
                    new ButtonLinks.CloseModalButtonLink { InnerText = "Close" }
                )
            );
            
            this.MainContent.Add(new RenderJQueryDocReadyDelegator(w =>
            {
                w.Write("AutoActivatePage.Init(");
                // Casting ActivateAsync to Func<Task<object>> picks the delegate type handed to
                // Ajax.GetUrl. The object is written as JSON, so the script call reads
                // AutoActivatePage.Init({url, manualActivationUrl, statusID});.
                JavaScript.WriteJson(w, new
                {
                    url = Ajax.GetUrl((Func<Task<object>>)ActivateAsync),
                    manualActivationUrl = ManualActivationPage.BuildUrl(),
                    statusID = ctlInfoBlock.ID
                });
                w.Write(");");
            }));
        }
        
        [AjaxMethod]
        private async static Task<object> ActivateAsync()
        {
            try
            {
                // The code is stored only if fetching it succeeds. The caches are cleared after
                // storing, so later reads see the new code.
                var actCode = await LicensingInformation.GetActivationCodeAsync();
                LicensingInformation.SetActivationCode(actCode);
                OtterConfig.InvalidateCache();
                WebUserContext.InvalidateCache();
                LicensingInformation.InvalidateCache();
                return true;
            }
            catch {
                // Any exception, whether from fetching or from storing, becomes a plain false
                // result instead of an error response.
                return false;
            }
         }

        protected override void AddSideBySideResources()
        {
            this.IncludeClientResource(new JavascriptResource("~/pages/administration/licensing/AutoActivatePage.cs.js"));
        }
    }
}
