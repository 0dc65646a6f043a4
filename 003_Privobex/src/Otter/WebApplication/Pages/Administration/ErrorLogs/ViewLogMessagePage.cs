/*
 * Shows one stored log message in a modal, looked up by the MessageId query argument. If the
 * message is gone, an error box with a Close button replaces the content. Otherwise a preformatted
 * block shows the text, the UTF-8 details and a footer line. A Copy button runs an inline script
 * that puts that block on the clipboard inside Markdown code fences.
 */
using Privobex.Diagnostics;
using Privobex.Licensing;
using Privobex.Otter.Data;
using Privobex.Otter.Web;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;
using static Privobex.PrivobexLib;

namespace Privobex.Otter.WebApplication.Pages.Administration.ErrorLogs
{
    [CanonicalUrl("/administration/error-log/entry")]
    [SecuredTaskRequired(OtterSecuredTask.Admin_ViewErrorLog)] // anyone can view error logs at /administration/error-log, so this page should be no less secure
    [PageTitle("View Error Message")]
    [ModalPage(Width = 775, MinimumHeight = 400)]
    [LicenseNotRequired]
    internal sealed class ViewLogMessagePage : OtterSimplePage
    {
        /// <summary>
        /// There is no IsOptional setting, so the page needs a MessageId in the query string.
        /// </summary>
        [QueryStringArgument]
        public int MessageId { get; set; }

        public static string BuildUrl(int messageId)
        {
            return HttpArgumentProvider.BuildUrl<ViewLogMessagePage>(
                Arg(nameof(MessageId), messageId)
            );
        }

        protected override void CreateChildControls()
        {
            // Null is returned when the message no longer exists. For example, it may have been
            // deleted from the Diagnostic Center between listing and opening.
            var msg = DB.LogMessages_GetMessage(this.MessageId);
            if (msg == null)
            {
                this.MainContent.Add(
                    InfoBox.Error(
                        $"Message #{this.MessageId} no longer exists; it may have already been deleted."
                    ),
                    new ActionButtonContainer(
                        new CloseModalButtonLink()
                    )
                );
            }
            else
            {
                // The script copies the text of the first pre element on the page, which is the
                // message block below. It wraps the text in triple backticks, places it in an
                // invisible fixed-position textarea, selects it, and runs execCommand('copy')
                // before removing the textarea.
                this.HeadContent.Add(
                    new JavascriptBlock(
@"function copyToClipboard() {
    var text = ""```\n"" + document.getElementsByTagName('pre')[0].innerText + ""\n```"";

    var textarea = document.createElement('textarea');
    textarea.value = text;

    textarea.style.position = 'fixed';  // Prevent scroll jump
      textarea.style.opacity = '0';
    document.body.appendChild(textarea);
    textarea.select();

    document.execCommand('copy');
    document.body.removeChild(textarea);

    alert('Message copied to Clipboard');
}"
                )
                );

                // The block holds the message text, a blank line, the details decoded as UTF-8 (an
                // empty line when there are none), and then a footer such as "::Web Error on
                // <formatted date>::" built from the category, the level name and the logged date.
                // The Copy button's onclick returns false so that its "#" link does not navigate.
                this.MainContent.Add(
                    new Pre($"{msg.Message_Text}\n\n", $"{(msg.Details_Bytes == null ? (string)null : UTF8Encoding.GetString(msg.Details_Bytes))}\n\n" + $"::{msg.Category_Name} {(MessageLevel)msg.Message_Level} on {WUtil.FormatUtcDateTime(msg.Logged_Date)}::")
                    {
                        Style = "width:95%; padding:10px; border:solid 1px #ccc;font-size:12px;white-space:pre-wrap"
                    },
                    new ActionButtonContainer(
                        new ButtonLink("#", "Copy to Clipboard")
                        {
                            Attributes =
                            {
                                ["onclick"] = "copyToClipboard(); return false;"
                            },
                            Hollow = true,
                            Color = ButtonColor.Blue
                        },
                        new CloseModalButtonLink()
                    )
                );
            }
        }
    }
}
