using System.Net;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using Otter.Tests.Core;
using Privobex.Otter;
using Xunit;

namespace Otter.Tests.Web;

/// <summary>
/// Starts the web application through Program.RunAsync, the entry the service calls, over a new database
/// with the schema applied; signs in as the built-in Admin on the log-in page, then requests the pages the
/// application opens with.
/// </summary>
public class WebApplicationStartTests : IClassFixture<DatabaseFixture>
{
    [Fact]
    public async Task StartsAndAnswersItsPages()
    {
        if (string.IsNullOrEmpty(Environment.GetEnvironmentVariable("OTTER_POSTGRES_CONNECTION_STRING")))
            return;

        var url = "http://127.0.0.1:" + GetFreePort();
        var previousUrls = Environment.GetEnvironmentVariable("ASPNETCORE_URLS");
        Environment.SetEnvironmentVariable("ASPNETCORE_URLS", url);
        SharedConfig.Initialize(force: true);

        using var stop = new CancellationTokenSource();
        var run = Privobex.Otter.WebApplication.Program.RunAsync([], stop.Token);
        try
        {
            using var client = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false, CookieContainer = new CookieContainer() }) { BaseAddress = new Uri(url) };
            var logInPage = await GetWhenListeningAsync(client, "/log-in");
            Assert.Equal(HttpStatusCode.OK, logInPage.StatusCode);
            var html = await logInPage.Content.ReadAsStringAsync();

            var fields = new Dictionary<string, string>();
            foreach (Match input in Regex.Matches(html, "<input[^>]*>", RegexOptions.IgnoreCase))
            {
                var name = Attribute(input.Value, "name");
                if (name == null)
                    continue;
                fields[name] = Attribute(input.Value, "type")?.ToLowerInvariant() switch
                {
                    "text" or "password" => "Admin",
                    _ => Attribute(input.Value, "value") ?? string.Empty
                };
            }
            var button = Regex.Match(html, "<button[^>]*name=\"([^\"]+)\"[^>]*>\\s*Log ?In\\s*</button>", RegexOptions.IgnoreCase);
            Assert.True(button.Success, html);
            fields[button.Groups[1].Value] = "1";

            var logIn = await client.PostAsync("/log-in", new FormUrlEncodedContent(fields));
            Assert.Equal(HttpStatusCode.Redirect, logIn.StatusCode);

            foreach (var path in new[] { "/", "/health", "/administration/licensing" })
            {
                var response = await client.GetAsync(path);
                Assert.True(response.StatusCode == HttpStatusCode.OK, $"{path}: {(int)response.StatusCode} {response.Headers.Location}");
            }
        }
        finally
        {
            stop.Cancel();
            await Task.WhenAny(run, Task.Delay(TimeSpan.FromSeconds(30)));
            Environment.SetEnvironmentVariable("ASPNETCORE_URLS", previousUrls);
        }
    }

    private static string? Attribute(string tag, string name)
    {
        var match = Regex.Match(tag, "\\b" + name + "=\"([^\"]*)\"", RegexOptions.IgnoreCase);
        return match.Success ? WebUtility.HtmlDecode(match.Groups[1].Value) : null;
    }

    private static async Task<HttpResponseMessage> GetWhenListeningAsync(HttpClient client, string path)
    {
        for (int i = 0; ; i++)
        {
            try
            {
                return await client.GetAsync(path);
            }
            catch (HttpRequestException) when (i < 120)
            {
                await Task.Delay(500);
            }
        }
    }

    private static int GetFreePort()
    {
        using var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        return ((IPEndPoint)listener.LocalEndpoint).Port;
    }
}
