using Privobex.Otter.Data;
using Privobex.Otter.Web;
using Privobex.Otter.WebApplication.Controls;
using Privobex.Security;
using Privobex.Web.Controls;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

#nullable enable

namespace Privobex.Otter.WebApplication.Pages.Notifications;

/// <summary>
/// One notification, its markdown body rendered; opening it marks it read, which clears the navigation badge.
/// </summary>
[ModalPage]
[PageTitle("Notification")]
[CanonicalUrl("/notifications/view")]
[SecuredTaskRequired(OtterSecuredTask.Admin_ConfigureOtter)]
internal sealed class ViewNotificationPage : OtterSimplePage
{
    [QueryStringArgument]
    public int NotificationId { get; set; }

    public static string BuildUrl(int notificationId) => HttpArgumentProvider.BuildUrl<ViewNotificationPage>(Arg("NotificationId", notificationId));

    protected override void CreateChildControls()
    {
        var notification = DB.Notifications_GetNotification(this.NotificationId)
            ?? throw new HttpArgumentException(nameof(this.NotificationId), $"Notification {this.NotificationId} not found.");

        if (!notification.Read_Indicator)
            DB.Notifications_SetReadIndicator(this.NotificationId, true);

        AhControls.Add(
            this.MainContent,
            new StyledTable(
                new StyledTableRow("Subject:", notification.Subject_Text),
                new StyledTableRow("Created:", WUtil.FormatUtcDateTime(notification.Created_Date))
            ),
            new MarkdownTextElement(notification.Body_Text)
        );
    }
}
