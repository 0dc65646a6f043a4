using System.Net;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using Privobex.Otter;
using Privobex.Otter.Data;
using Xunit;

namespace Otter.Tests.Web;

/// <summary>
/// Pages of the web application that call the library's controls and handlers, posted as a browser posts them.
/// </summary>
[Collection(WebAppCollection.Name)]
public sealed class LibraryControlsTests
{
    private const string Proxy = "/administration/proxy-configuration";
    private const string Ajax = "/0x44/Otter.WebApplication/Privobex.Otter.WebApplication.Pages.Administration.";
    private readonly WebAppFixture app;

    public LibraryControlsTests(WebAppFixture app) => this.app = app;

    [Fact]
    public async Task BulkEditButtonsWithoutUpdateOnCloseOpenTheirModal()
    {
        var (status, html) = await this.app.GetAsync("/servers?BulkEdit=true");

        Assert.Equal(HttpStatusCode.OK, status);
        Assert.Contains("href=\"/servers/bulk-delete?Values=\" onclick=\"return AhModal.Create(", html);
    }

    [Fact]
    public async Task TableRowFilledByCollectionInitializerWrapsItsContentInCells()
    {
        await this.app.PostFormAsync("/servers/edit/local", new() { ["dp1~dp0"] = "local-rows" }, "Save");

        var (status, html) = await this.app.GetAsync("/servers/details?ServerName=local-rows");

        Assert.Equal(HttpStatusCode.OK, status);
        Assert.Matches("<tr[^>]*><td[^>]*>Name:</td><td", html);
    }

    [Fact]
    public async Task PageWithFileUploadTakesAPost()
    {
        var (_, html) = await this.app.GetAsync("/administration/security/extensions/upload");
        using var content = new MultipartFormDataContent
        {
            { new StringContent(Token(html)), "PRIVOBEXAUTH" },
            { new ByteArrayContent([1, 2, 3]), "dp0~dp0", "x.upack" }
        };

        using var response = await this.app.Client.PostAsync("/administration/security/extensions/upload", content);

        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        Assert.Contains("type=\"file\"", await response.Content.ReadAsStringAsync());
    }

    [Fact]
    public async Task RefusedTextInputCarriesItsMessage()
    {
        using var response = await this.app.PostFormAsync("/administration/security/built-in/create-user", new() { ["dp0~dp0"] = "Admin", ["dp1~dp0"] = "x", ["dp2~dp0"] = "x" }, "Save");

        Assert.Contains("inedojq-validationresults=\"{&quot;IsValid&quot;:false,&quot;Message&quot;:&quot;This user name already exists.&quot;}\"", await response.Content.ReadAsStringAsync());
    }

    [Fact]
    public async Task DisabledUserNameKeepsItsValueWhenTheBrowserLeavesItOut()
    {
        const string path = "/administration/security/built-in/create-user";
        await this.app.PostFormAsync(path, new() { ["dp0~dp0"] = "bob", ["dp1~dp0"] = "old", ["dp2~dp0"] = "Bob" }, "Save");
        var (_, html) = await this.app.GetAsync(path + "?UserName=bob");
        Assert.Contains("value=\"bob\" name=\"dp0~dp0\"", html);
        using var content = new MultipartFormDataContent
        {
            { new StringContent(Token(html)), "PRIVOBEXAUTH" },
            { new StringContent("new"), "dp1~dp0" },
            { new StringContent("Bob"), "dp2~dp0" },
            { new StringContent(""), "dp3~dp0" },
            { new StringContent(""), "dp4~dp0" },
            { new StringContent("1"), "dp5~dp0" }
        };

        using var response = await this.app.Client.PostAsync(path + "?UserName=bob", content);

        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        Assert.Contains("inedojq_closeModal", await response.Content.ReadAsStringAsync());
    }

    [Fact]
    public async Task TagBoxOfAnExistingDependencyIsCleared()
    {
        var name = "t" + Guid.NewGuid().ToString("N")[..8];
        var dbId = DB.ServerRoles_CreateOrUpdateServerRole(name + "db", null);
        var webId = DB.ServerRoles_CreateOrUpdateServerRole(name + "web", null, DependsOnServerRoleIds_Csv: dbId.ToString());

        await this.app.PostFormAsync("/roles/edit-dependencies?ServerRoleId=" + webId, new() { ["dp2~dp0"] = "" }, "Save");

        Assert.Empty(DB.ServerRoles_GetServerRoleDependencies(webId));
    }

    [Fact]
    public async Task AjaxMethodTakesThePostedStringForAnObjectParameter()
    {
        using var content = new FormUrlEncodedContent(new Dictionary<string, string> { ["name"] = "Execution.LogRetentionPerServer", ["newValue"] = "12" });

        using var response = await this.app.Client.PostAsync(Ajax + "AllSettingsPage/ChangeSetting", content);

        Assert.Equal("true", await response.Content.ReadAsStringAsync());
    }

    [Fact]
    public async Task DatabaseExportIsWrittenWithItsHash()
    {
        using var response = await this.app.Client.GetAsync(Ajax + "Database.ExportDatabasePage/ExportDatabaseAsync");
        var bytes = await response.Content.ReadAsByteArrayAsync();

        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        Assert.Equal(SHA256.HashData(bytes.AsSpan(48)), bytes[16..48]);
    }

    [Fact]
    public async Task ProxyTestOfAUrlWithoutSchemeShowsTheFailure()
    {
        using var response = await this.app.PostFormAsync(Proxy, new() { ["dp1~dp0"] = "0", ["dp3~dp0~dp0"] = "www.proxy-test.example" }, "Test");

        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        Assert.Contains("Test failed: An invalid request URI was provided.", await response.Content.ReadAsStringAsync());
    }

    [Fact]
    public async Task ProxySavedWithABlankPortTakesTheDefaultPort()
    {
        var defaultProxy = HttpClient.DefaultProxy;
        try
        {
            using var response = await this.app.PostFormAsync(Proxy, new() { ["dp1~dp0"] = "2", ["dp2~dp0~dp0"] = "proxy.example", ["dp2~dp1~dp0"] = "" }, "Save Proxy Settings");

            Assert.Equal(HttpStatusCode.Redirect, response.StatusCode);
            Assert.Equal(("proxy.example", 80, false), (OtterConfig.Proxy.Host, OtterConfig.Proxy.Port, OtterConfig.Proxy.UseDefault));
        }
        finally
        {
            OtterConfig.Proxy.UseDefault = true;
            HttpClient.DefaultProxy = defaultProxy;
        }
    }

    [Fact]
    public async Task ProxySavedManualWithABlankHostIsRefused()
    {
        var defaultProxy = HttpClient.DefaultProxy;
        try
        {
            using var response = await this.app.PostFormAsync(Proxy, new() { ["dp1~dp0"] = "2", ["dp2~dp0~dp0"] = "", ["dp2~dp1~dp0"] = "8080" }, "Save Proxy Settings");

            Assert.Equal(HttpStatusCode.OK, response.StatusCode);
            Assert.Contains("A proxy host is required for manual configuration.", await response.Content.ReadAsStringAsync());
            Assert.True(OtterConfig.Proxy.UseDefault);
        }
        finally
        {
            OtterConfig.Proxy.UseDefault = true;
            HttpClient.DefaultProxy = defaultProxy;
        }
    }

    private static string Token(string html) => Regex.Match(html, "name=\"PRIVOBEXAUTH\" value=\"([^\"]*)\"").Groups[1].Value;
}
