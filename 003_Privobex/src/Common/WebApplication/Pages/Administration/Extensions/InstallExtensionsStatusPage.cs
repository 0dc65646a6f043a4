/*
 * Modal status page whose script receives the Ajax URL of GetUpdateStatus. That method reports the
 * progress of the install run held in ExtensionUpdater.Current.
 */
using System;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Handlers;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;
using Privobex.Otter.WebApplication.Security;

namespace Privobex.Common.WebApplication.Pages.Administration.Extensions
{
    [CanonicalUrl("/administration/extensions/install/status")]
    [SecuredTaskRequired(SecuredTask.Admin_ConfigureOtter)]
    [ModalPage(MinimumWidth = 640, MinimumHeight = 250)]
    [PageTitle("Install Extensions")]
    internal sealed class InstallExtensionsStatusPage : SharedSimplePage
    {
        public static string BuildUrl() => HttpArgumentProvider.BuildUrl<InstallExtensionsStatusPage>();

        protected override void CreateChildControls()
        {
            this.MainContent.Add(
                new KnockoutContainer(this)
                {
                    EntryPoint = "InstallExtensionsStatusPage.Init",
                    InputArguments = new { ApiUrl = Ajax.GetUrl(new Func<object>(GetUpdateStatus)) }
                }
            );
        }

        [AjaxMethod]
        private static object GetUpdateStatus()
        {
            var update = ExtensionUpdater.Current;
            if (update == null)
                return null;

            return new
            {
                LatestMessage = update.LatestMessage,
                Alert = new
                {
                    Failed = update.Error,
                    Success = update.Done && !update.Error
                },
                Complete = update.Done
            };
        }
    }
}
