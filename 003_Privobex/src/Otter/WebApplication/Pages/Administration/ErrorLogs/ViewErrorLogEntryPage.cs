/*
 * Modal page that shows one log message, chosen by the required MessageId query-string argument.
 * It lists the logged date, level, category, text and details. The details are stored as UTF-8
 * bytes; each line is HTML-encoded and the lines are joined with <br/> so line breaks display.
 * GetInfoBlock gives each level the same block styles the log list uses.
 */
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Web;
using Privobex.Diagnostics;
using Privobex.Otter.Data;
using Privobex.Otter.Web;
using Privobex.Otter.WebApplication.Controls;
using Privobex.Security;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.Otter.WebApplication.Pages.Administration.ErrorLogs
{
    [CanonicalUrl("/administration/error-log/entry")]
    [SecuredTaskRequired(OtterSecuredTask.Admin_ViewErrorLog)]
    [PageTitle("View Error Message")]
    [ModalPage(Width = 775, MinimumHeight = 400)]
    [LicenseNotRequired]
    internal sealed class ViewErrorLogEntryPage : OtterSimplePageBase
    {
        /// <summary>
        /// Not marked optional, unlike the list page's filters, so the page expects an id in every
        /// request.
        /// </summary>
        [QueryStringArgument]
        public int MessageId { get; set; }

        public static string BuildUrl(int messageId) => HttpArgumentProvider.BuildUrl<ViewErrorLogEntryPage>(Arg("MessageId", messageId));

        protected override void CreateChildControls()
        {
            var msg = DB.LogMessages_GetMessage(this.MessageId);
            ISimpleControl detailsControl;
            // With no details bytes, an italic "none" is shown instead.
            if (msg.Details_Bytes != null)
            {
                string rawText = PrivobexLib.UTF8Encoding.GetString(msg.Details_Bytes);
                // Splits on "\n" or "\r\n", encodes each line, then joins with <br/>. Details of
                // "a\r\nb<c" render as "a<br/>b&lt;c", which keeps markup in the message from
                // becoming HTML.
                detailsControl = new LiteralHtml(
                    string.Join(
                        "<br/>",
                        from s in Regex.Split(rawText, @"\r?\n")
                        select HttpUtility.HtmlEncode(s)
                    ),
                    false
                );
            }
            else
            {
                detailsControl = new I("none");
            }

            this.MainContent.Add(
                new SlimFormField("Logged:", WUtil.FormatUtcDateTime(msg.Logged_Date)),
                new SlimFormField("Level:", GetInfoBlock((MessageLevel)msg.Message_Level)),
                new SlimFormField("Category:", msg.Category_Name ?? "N/A"),
                new SlimFormField("Message:", msg.Message_Text),
                new SlimFormField("Details:", detailsControl),
                new ActionButtonContainer(
                    new CloseModalButtonLink()
                )
            );
        }

        /// <summary>
        /// Returns an outlined (non-solid) block labelled with the level name. Debug maps to
        /// General, Information to Tip, Warning to Warning and Error to Error. Any other value
        /// gives "Unknown" with BlockType None.
        /// </summary>
        private static InfoBlock GetInfoBlock(MessageLevel level)
        {
            switch (level)
            {
                case MessageLevel.Debug:
                    return new InfoBlock("Debug")
                    {
                        BlockType = InfoBlockType.General,
                        Solid = false
                    };
                case MessageLevel.Information:
                    return new InfoBlock("Information")
                    {
                        BlockType = InfoBlockType.Tip,
                        Solid = false
                    };
                case MessageLevel.Warning:
                    return new InfoBlock("Warning")
                    {
                        BlockType = InfoBlockType.Warning,
                        Solid = false
                    };
                case MessageLevel.Error:
                    return new InfoBlock("Error")
                    {
                        BlockType = InfoBlockType.Error,
                        Solid = false
                    };
                default:
                    return new InfoBlock("Unknown")
                    {
                        BlockType = InfoBlockType.None,
                        Solid = false
                    };
            }
        }
    }
}
