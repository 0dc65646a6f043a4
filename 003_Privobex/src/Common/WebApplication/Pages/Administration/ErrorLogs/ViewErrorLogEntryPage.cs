/*
 * Shows one log message in a modal, opened from the error log table with a required MessageId
 * query argument. It loads the message, HTML-encodes its detail text line by line, and lays out
 * date, level, category, message and details as form fields with a close button.
 */
using System;
using System.Linq;
using System.Text.RegularExpressions;
using System.Web;
using Privobex.Diagnostics;
using Privobex.Licensing;
using Privobex.Otter.Data;
using Privobex.Otter.WebApplication.Security;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.Common.WebApplication.Pages.Administration.ErrorLogs
{
    [CanonicalUrl("/administration/error-log/entry")]
    [SecuredTaskRequired(SecuredTask.Admin_ConfigureOtter)]
    [PageTitle("View Error Message")]
    [ModalPage(Width = 775, MinimumHeight = 400)]
    [LicenseNotRequired]
    internal sealed class ViewErrorLogEntryPage : SharedSimplePage
    {
        [QueryStringArgument]
        public int MessageId { get; set; }

        /// <summary>
        /// Builds the URL the error log table uses for each row's modal link.
        /// </summary>
        public static string BuildUrl(int messageId) => HttpArgumentProvider.BuildUrl<ViewErrorLogEntryPage>(Arg(nameof(MessageId), messageId));

        protected override void CreateChildControls()
        {
            var msg = DB.LogMessages_GetMessage(this.MessageId);

            ISimpleControl detailsControl;
            // The bytes are decoded as UTF-8 and split on "\r\n" or "\n". Each line is
            // HTML-encoded and the lines are joined with "<br/>". For example "a<b\r\nc" becomes
            // "a&lt;b<br/>c".
            if (msg.Details_Bytes != null)
                detailsControl = new LiteralHtml(string.Join("<br/>", Regex.Split(PrivobexLib.UTF8Encoding.GetString(msg.Details_Bytes), @"\r?\n").Select(HttpUtility.HtmlEncode)), false);
            else
                detailsControl = new I("none");

            // The UTC Logged_Date is converted to the server's local time, and a null category is
            // shown as "N/A".
            this.MainContent.Add(
                new SlimFormField((LiteralHtml)"Logged:", (object)msg.Logged_Date.ToLocalTime()),
                new SlimFormField((LiteralHtml)"Level:", GetInfoBlock((MessageLevel)msg.Message_Level)),
                new SlimFormField((LiteralHtml)"Category:", msg.Category_Name ?? "N/A"),
                new SlimFormField((LiteralHtml)"Message:", msg.Message_Text),
                new SlimFormField((LiteralHtml)"Details:", detailsControl),
                new ActionButtonContainer(new CloseModalButtonLink())
            );
        }

        /// <summary>
        /// Maps the four known levels to a matching label and style. Any other numeric level falls
        /// to "Unknown" with the Folder style.
        /// </summary>
        private static InfoBlock GetInfoBlock(MessageLevel level)
        {
            switch (level)
            {
                case MessageLevel.Debug:
                    return new InfoBlock("Debug") { BlockType = InfoBlockType.Debug, Solid = false };
                case MessageLevel.Information:
                    return new InfoBlock("Information") { BlockType = InfoBlockType.Information, Solid = false };
                case MessageLevel.Warning:
                    return new InfoBlock("Warning") { BlockType = InfoBlockType.Warning, Solid = false };
                case MessageLevel.Error:
                    return new InfoBlock("Error") { BlockType = InfoBlockType.Error, Solid = false };
                default:
                    return new InfoBlock("Unknown") { BlockType = InfoBlockType.Folder, Solid = false };
            }
        }
    }
}
