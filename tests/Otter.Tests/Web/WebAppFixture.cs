using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.Caching;
using System.Text.RegularExpressions;
using Otter.Tests.Core;
using Privobex.Licensing;
using Privobex.Otter.Data;
using Privobex.Otter.Security.UserDirectories;
using Privobex.Security;
using Xunit;

namespace Otter.Tests.Web;

/// <summary>
/// The web application started through Program.RunAsync over a new database, signed in as Admin, behind the
/// licence check: as in the tries, licence details are placed in the process cache that the web requests read
/// (no key is made or verified; the check itself stays in force for every other caller).
/// </summary>
public class WebAppFixture : IAsyncLifetime
{
    private readonly DatabaseFixture database = new();
    private readonly CancellationTokenSource stop = new();
    private Task? run;
    private Task? behind;

    public HttpClient Client { get; private set; } = null!;
    public string BaseUrl { get; } = "http://127.0.0.1:" + GetFreePort();
    protected virtual bool BehindLicenceCheck => true;

    public async Task InitializeAsync()
    {
        if (this.BehindLicenceCheck)
            this.behind = this.KeepBehindLicenceCheckAsync();
        Environment.SetEnvironmentVariable("ASPNETCORE_URLS", this.BaseUrl);
        this.run = Privobex.Otter.WebApplication.Program.RunAsync([], this.stop.Token);
        this.Client = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false, CookieContainer = new CookieContainer() }) { BaseAddress = new Uri(this.BaseUrl) };
        for (int i = 0; ; i++)
        {
            try
            {
                await this.Client.GetAsync("/health");
                break;
            }
            catch (HttpRequestException) when (i < 120)
            {
                await Task.Delay(500);
            }
        }

        var logIn = await this.PostFormAsync("/log-in", new() { ["Admin"] = "Admin" }, "Log In");
        Assert.Equal(HttpStatusCode.Redirect, logIn.StatusCode);
    }

    public async Task DisposeAsync()
    {
        this.stop.Cancel();
        await Task.WhenAny(Task.WhenAll(this.run ?? Task.CompletedTask, this.behind ?? Task.CompletedTask), Task.Delay(TimeSpan.FromSeconds(30)));
        Environment.SetEnvironmentVariable("ASPNETCORE_URLS", null);
        this.database.Dispose();
    }

    public async Task<(HttpStatusCode Status, string Html)> GetAsync(string path, HttpClient? client = null)
    {
        using var response = await (client ?? this.Client).GetAsync(path);
        return (response.StatusCode, await response.Content.ReadAsStringAsync());
    }

    /// <summary>
    /// Gets the page, then posts its form back as a browser would: every named input, text area and select with
    /// the value the page gave it, the given fields changed (by name, or by the text of their label; for the
    /// log-in page, a value keyed by "Admin" fills the text and password boxes), and the button whose text is given;
    /// as Admin, or through the given client.
    /// </summary>
    public async Task<HttpResponseMessage> PostFormAsync(string path, Dictionary<string, string> changes, string button, HttpClient? client = null)
    {
        var (_, html) = await this.GetAsync(path, client);
        var fields = new Dictionary<string, string>();
        foreach (Match input in Regex.Matches(html, "<input[^>]*>", RegexOptions.IgnoreCase))
        {
            var name = Attribute(input.Value, "name");
            var type = Attribute(input.Value, "type")?.ToLowerInvariant();
            if (name == null || type == "submit" || ((type == "checkbox" || type == "radio") && !Regex.IsMatch(input.Value, "\\schecked", RegexOptions.IgnoreCase)))
                continue;
            fields[name] = (type is "text" or "password" && changes.TryGetValue("Admin", out var admin) ? admin : null) ?? Attribute(input.Value, "value") ?? string.Empty;
        }
        foreach (Match area in Regex.Matches(html, "<textarea[^>]*name=\"([^\"]+)\"[^>]*>(.*?)</textarea>", RegexOptions.IgnoreCase | RegexOptions.Singleline))
            fields[area.Groups[1].Value] = WebUtility.HtmlDecode(area.Groups[2].Value);
        foreach (Match select in Regex.Matches(html, "<select[^>]*name=\"([^\"]+)\"[^>]*>(.*?)</select>", RegexOptions.IgnoreCase | RegexOptions.Singleline))
        {
            var option = Regex.Match(select.Groups[2].Value, "<option[^>]*selected[^>]*>", RegexOptions.IgnoreCase);
            if (!option.Success)
                option = Regex.Match(select.Groups[2].Value, "<option[^>]*>", RegexOptions.IgnoreCase);
            fields[select.Groups[1].Value] = option.Success ? Attribute(option.Value, "value") ?? string.Empty : string.Empty;
        }

        foreach (var change in changes)
        {
            var label = Regex.Match(html, "<label[^>]*for=\"([^\"]+)\"[^>]*>\\s*" + Regex.Escape(change.Key), RegexOptions.IgnoreCase);
            var name = label.Success ? Attribute(Regex.Match(html, "<[^>]*id=\"" + Regex.Escape(label.Groups[1].Value) + "\"[^>]*>").Value, "name") : null;
            if (name != null || fields.ContainsKey(change.Key))
                fields[name ?? change.Key] = change.Value;
        }

        var clicked = Regex.Match(html, "<(?:button|input)[^>]*name=\"([^\"]+)\"[^>]*>\\s*" + Regex.Escape(button) + "\\s*<", RegexOptions.IgnoreCase);
        if (!clicked.Success)
            clicked = Regex.Match(html, "<input[^>]*type=\"submit\"[^>]*name=\"([^\"]+)\"[^>]*value=\"" + Regex.Escape(button) + "\"", RegexOptions.IgnoreCase);
        Assert.True(clicked.Success, $"no button '{button}' on {path}");
        fields[clicked.Groups[1].Value] = Attribute(clicked.Value, "value") ?? "1";

        using var content = new MultipartFormDataContent();
        foreach (var field in fields)
            content.Add(new StringContent(field.Value), field.Key);
        return await (client ?? this.Client).PostAsync(path, content);
    }

    /// <summary>
    /// A client of its own, signed in as a new built-in user whose password is its name and who is granted only the
    /// given tasks.
    /// </summary>
    public async Task<HttpClient> SignInAsNewUserAsync(params OtterSecuredTask[] tasks)
    {
        var name = "u" + Guid.NewGuid().ToString("N")[..8];
        DB.Users_CreateOrUpdateUser(name, name, null, null);
        BuiltInDirectory.SetPassword(name, name);
        DB.Security_AddPrivilege(null, name, "U", DB.Security_CreateOrUpdateRole(null, name, null, string.Join(",", tasks.Select(t => (int)t))), null, "G");
        UserContext.InvalidateCache();

        var client = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false, CookieContainer = new CookieContainer() }) { BaseAddress = new Uri(this.BaseUrl) };
        using var logIn = await this.PostFormAsync("/log-in", new() { ["Admin"] = name }, "Log In", client);
        Assert.Equal(HttpStatusCode.Redirect, logIn.StatusCode);
        return client;
    }

    private async Task KeepBehindLicenceCheckAsync()
    {
        const BindingFlags internalCtor = BindingFlags.NonPublic | BindingFlags.Instance;
        var key = typeof(OtterLicenseKey).GetConstructors(internalCtor)[0].Invoke([OtterLicenseType.Enterprise, false, 100, DateTime.UtcNow.AddDays(-1), null]);
        var details = typeof(LicenseDetails<OtterLicenseKey>).GetConstructors(internalCtor)[0].Invoke(["test", "test", key, "test", false, true, false, "test"]);
        while (!this.stop.IsCancellationRequested)
        {
            MemoryCache.Default.Set("OtterLicenseKeyInfo", details, new CacheItemPolicy());
            MemoryCache.Default.Set("OtterLicenseKeyCompliant", new object(), new CacheItemPolicy());
            await Task.Delay(20);
        }
        MemoryCache.Default.Remove("OtterLicenseKeyInfo");
        MemoryCache.Default.Remove("OtterLicenseKeyCompliant");
    }

    private static string? Attribute(string tag, string name)
    {
        var match = Regex.Match(tag, "\\b" + name + "=\"([^\"]*)\"", RegexOptions.IgnoreCase);
        return match.Success ? WebUtility.HtmlDecode(match.Groups[1].Value) : null;
    }

    private static int GetFreePort()
    {
        using var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        return ((IPEndPoint)listener.LocalEndpoint).Port;
    }
}

/// <summary>
/// The web application as a new installation starts it, with no licence: no licence details in the process cache.
/// </summary>
public sealed class UnlicensedWebAppFixture : WebAppFixture
{
    protected override bool BehindLicenceCheck => false;
}

/// <summary>
/// Tests of the signed-in web application share one started application.
/// </summary>
[CollectionDefinition(Name)]
public sealed class WebAppCollection : ICollectionFixture<WebAppFixture>
{
    public const string Name = "Web application";
}
