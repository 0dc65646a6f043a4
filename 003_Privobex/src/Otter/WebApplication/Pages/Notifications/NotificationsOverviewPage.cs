using Privobex.Otter.Data;
using Privobex.Otter.Web;
using Privobex.Otter.WebApplication.Controls.Layout;
using Privobex.Otter.WebApplication.Pages.Administration;
using Privobex.Security;
using Privobex.Web.Controls;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

#nullable enable

namespace Privobex.Otter.WebApplication.Pages.Notifications;

/// <summary>
/// Every notification the service raised, newest first; each opens in <see cref="ViewNotificationPage"/>.
/// </summary>
[PageTitle("Notifications")]
[CanonicalUrl("/notifications")]
[SecuredTaskRequired(OtterSecuredTask.Admin_ConfigureOtter)]
internal sealed class NotificationsOverviewPage : OtterSimplePage
{
    public static string BuildUrl() => HttpArgumentProvider.BuildUrl<NotificationsOverviewPage>();

    protected override void CreateChildControls()
    {
        var notifications = DB.Notifications_GetNotifications(null, true);

        this.MainContent.Add(
            new OtterBanner(this.Title)
            {
                { "Administration", AdministrationOverviewPage.BuildUrl() }
            },
            new ContentContainer(
                new StyledTable(
                    new StyledTableHeaderRow("Subject", "Created"),
                    notifications.Select(
                        n => new StyledTableRow(
                            new ModalHyperLink(ViewNotificationPage.BuildUrl(n.Notification_Id), n.Read_Indicator ? n.Subject_Text : n.Subject_Text + " (unread)"),
                            WUtil.FormatUtcDateTime(n.Created_Date)
                        )
                    )
                ) { Visible = notifications.Count > 0 },
                new InfoBlock("There are no notifications.") { BlockType = InfoBlockType.Information, Visible = notifications.Count == 0, Solid = false }
            )
        );
    }
}
