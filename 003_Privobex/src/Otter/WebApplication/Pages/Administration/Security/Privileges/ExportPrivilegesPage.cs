/*
 * Shows every role task and privilege as read-only JSON and offers the same content as a file
 * download. The page and the download endpoint each read role tasks and privileges from the
 * database and build their own AllPrivilegesJsonModel. The download therefore reflects the data at
 * click time, not what the page rendered.
 */
using System.IO;
using System.Text;
using System.Threading.Tasks;
using Privobex.Otter.Data;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Handlers;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;
using Privobex.IO;
using Privobex.Otter.Security;
using Privobex.Otter.Users;

namespace Privobex.Otter.WebApplication.Pages.Administration.Security.Privileges
{
    [ModalPage]
    [PageTitle("Export Privileges and Restrictions")]
    [CanonicalUrl("/administration/security/privileges/export")]
    [SecuredTaskRequired(OtterSecuredTask.Admin_ConfigureOtter)]
    internal sealed class ExportPrivilegesPage : OtterSimplePage
    {
        public static string BuildUrl() => HttpArgumentProvider.BuildUrl<ExportPrivilegesPage>();
        protected override async Task CreateChildControlsAsync()
        {
            this.MainContent.Add(
                new SimpleCodeEditor
                {
                    Text = new AllPrivilegesJsonModel(await DB.Security_GetRoleTasksAsync(), await DB.Security_GetPrivilegesAsync()).ToString(),
                    Mode = "json",
                    Width = CssUnit.Percentage(100),
                    Height = 400,
                    ReadOnly = true,
                    DarkMode = UserConfig.DarkMode,
                    ShowLineNumbers = true
                },
                new ActionButtonContainer(
                    new ButtonLink(Ajax.GetUrl(DownloadPrivilegesAsync), "Download"),
                    new CloseModalButtonLink()
                )
            );
        }

        [AjaxMethod]
        [SecuredTaskRequired(OtterSecuredTask.Admin_ConfigureOtter)]
        private static async Task DownloadPrivilegesAsync(AhHttpContext context)
        {
            using var buffer = new MemoryStream();
            // leaveOpen is true, so disposing the writer flushes the JSON into buffer without
            // closing the stream that is sent below.
            using (var writer = new StreamWriter(buffer, PrivobexLib.UTF8Encoding, 16, true))
            {
                var content = new AllPrivilegesJsonModel(await DB.Security_GetRoleTasksAsync(), await DB.Security_GetPrivilegesAsync());
                content.Write(writer, true);
            }
            // The stream is rewound after writing; without this, transmission would start at the
            // end and send nothing.
            buffer.Position = 0;
            await context.Response.TransmitStreamAsync(buffer, "BuildMasterRoles.json", "application/json");         
        }
    }
}
