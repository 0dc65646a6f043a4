using Xunit;

namespace Otter.Tests.Web;

/// <summary>
/// The web application started with no licence: what needs no log-in or no licence answers, the rest asks for one.
/// </summary>
public class UnlicensedWebAppTests(UnlicensedWebAppFixture app) : IClassFixture<UnlicensedWebAppFixture>
{
    [Fact]
    public async Task HealthAnswersAnAnonymousCallerWhileOtherPagesAskToLogIn()
    {
        using var anonymous = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false }) { BaseAddress = new Uri(app.BaseUrl) };

        using var health = await anonymous.GetAsync("/health");
        using var jobs = await anonymous.GetAsync("/jobs");

        Assert.Contains("\"applicationName\": \"Otter\"", await health.Content.ReadAsStringAsync());
        Assert.StartsWith("/log-in", jobs.Headers.Location?.OriginalString);
    }

    [Fact]
    public async Task CallOfAPageThatNeedsNoLicenceAnswersWhileLicensedOnesGoToLicensing()
    {
        const string ajax = "/0x44/Otter.WebApplication/Privobex.Otter.WebApplication.Pages.Administration.";
        using var setting = new FormUrlEncodedContent(new Dictionary<string, string> { ["name"] = "Agents.PowerShellScanTimeout", ["newValue"] = "11" });

        using var change = await app.Client.PostAsync(ajax + "AllSettingsPage/ChangeSetting", setting);
        using var export = await app.Client.GetAsync(ajax + "Database.ExportDatabasePage/ExportDatabaseAsync");
        using var jobs = await app.Client.GetAsync("/jobs");

        Assert.Equal("true", await change.Content.ReadAsStringAsync());
        Assert.Equal("/administration/licensing", export.Headers.Location?.OriginalString);
        Assert.Equal("/administration/licensing", jobs.Headers.Location?.OriginalString);
    }

    [Fact]
    public async Task CallMarkedAsNeedingNoLicenceAnswers()
    {
        using var bar = await app.Client.GetAsync("/0x44/Otter.WebApplication/Privobex.Otter.WebApplication.Controls.Layout.NotificationBar/GetNotifications");

        Assert.Contains("<div id=\"notifications\">", await bar.Content.ReadAsStringAsync());
    }
}
