using System.Text;
using System.Text.RegularExpressions;
using Microsoft.AspNetCore.Http;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.Handlers;
using Privobex.Web.PageFree;
using Xunit;

namespace Otter.Tests.Web;

public class SimplePageTests
{
    private static readonly Lazy<bool> routed = new(() =>
    {
        DynamicHttpHandling.AddHandler(new Router());
        return true;
    });

    [Fact]
    public async Task PagePostsBackBindsValidatesAndRunsItsButton()
    {
        var get = await SendAsync("GET", null);
        var html = ReadBody(get);
        Assert.Contains("<title>Save test</title>", html);
        Assert.Contains("<form method=\"post\" enctype=\"multipart/form-data\">", html);

        SavePage.Saved = null;
        await SendAsync("POST", "PRIVOBEXAUTH=uninclused&dp0=&dp1=1");
        Assert.Null(SavePage.Saved);

        await SendAsync("POST", "PRIVOBEXAUTH=uninclused&dp0=hello&dp1=1");
        Assert.Equal("hello", SavePage.Saved);
    }

    [Fact]
    public async Task FormOfASignedInUserCarriesATokenAndNotTheSignInCookie()
    {
        var cookie = ("Cookie", "PRIVOBEXAUTH=signed-in-cookie-value");
        var html = ReadBody(await SendAsync("GET", null, "/tests/save", cookie));
        var token = Regex.Match(html, "name=\"PRIVOBEXAUTH\" value=\"([^\"]*)\"").Groups[1].Value;
        Assert.DoesNotContain("signed-in-cookie-value", html);

        SavePage.Saved = null;
        await SendAsync("POST", "PRIVOBEXAUTH=" + Uri.EscapeDataString(token) + "&dp0=hello&dp1=1", "/tests/save", cookie);
        Assert.Equal("hello", SavePage.Saved);
    }

    [Fact]
    public async Task ControlsAreInitializedAndPreparedBeforeTheyAreWritten()
    {
        var html = ReadBody(await SendAsync("GET", null, "/tests/prepared"));

        Assert.Contains("<p>initialized, page valid</p>", html);
        Assert.Contains("/resources/tests/prepared.js", html);
    }

    [Fact]
    public async Task CallbackIsAnsweredByTheControlItNames()
    {
        var response = await SendAsync("POST", "ah-callback-argument=ab", "/tests/prepared", ("ah-callback", "dp1"), ("ah-callback-event", "select2"));

        Assert.Equal("{\"results\":[{\"id\":\"ab1\",\"text\":\"ab1\"}]}", ReadBody(response));
    }

    [Fact]
    public async Task AjaxDelegateRendererIsGivenTheIdItsCallLoadsInto()
    {
        var html = ReadBody(await SendAsync("GET", null, "/tests/prepared"));

        Assert.Matches("(?s)<div id=\"(dp[0-9_]+)\">.*\\$\\('#\\1'\\)\\.html\\(h\\)\\.load\\('/0x44/", html);
    }

    private static async Task<HttpResponse> SendAsync(string method, string form, string path = "/tests/save", params (string Name, string Value)[] headers)
    {
        _ = routed.Value;
        var context = new DefaultHttpContext();
        foreach (var header in headers)
            context.Request.Headers[header.Name] = header.Value;
        context.Request.Method = method;
        context.Request.Path = path;
        if (form != null)
        {
            context.Request.ContentType = "application/x-www-form-urlencoded";
            context.Request.Body = new MemoryStream(Encoding.UTF8.GetBytes(form));
        }
        context.Response.Body = new MemoryStream();

        await ((IAhWebModule)new Module()).ProcessRequestAsync(context);
        return context.Response;
    }

    private static string ReadBody(HttpResponse response)
    {
        response.Body.Position = 0;
        return new StreamReader(response.Body).ReadToEnd();
    }

    private sealed class Module : PrivobexHttpModule
    {
    }

    private sealed class Router : PageFreeHandler2
    {
        protected override Dictionary<string, HandlerFactory> GetSimpleHandlers() => new()
        {
            ["/tests/save"] = new HandlerFactory<SavePage>(),
            ["/tests/prepared"] = new HandlerFactory<PreparedPage>()
        };
        protected override HandlerFactory[] GetConditionalUrls() => [];
    }

    [PageTitle("Save test")]
    [CanonicalUrl("/tests/save")]
    private sealed class SavePage : SimplePageBase
    {
        public static string Saved;

        protected override Task InitializeAsync()
        {
            var txtName = new AhTextInput { Required = true };
            this.MainContent.Add(txtName, new PostBackButtonLink("Save", () => Saved = txtName.Value));
            return base.InitializeAsync();
        }
    }

    [CanonicalUrl("/tests/prepared")]
    private sealed class PreparedPage : SimplePageBase
    {
        protected override Task InitializeAsync()
        {
            this.MainContent.Add(new PreparedControl(), new Select2 { GetOptionsAsync = (term, _) => new[] { new Option(term + "1", term + "1") }.ToAsyncEnumerable() }, new AjaxDelegateRenderer(Load));
            return base.InitializeAsync();
        }

        [AjaxMethod]
        private static void Load(AhHttpContext context)
        {
        }
    }

    private sealed class PreparedControl : SimplePageControl
    {
        private string state = "new";

        protected override Task InitializeAsync()
        {
            this.state = "initialized";
            return base.InitializeAsync();
        }
        protected override Task BeforeWriteHtmlAsync()
        {
            this.Controls.Add(new P(this.state + (this.Page.IsValid ? ", page valid" : "")));
            return base.BeforeWriteHtmlAsync();
        }
        protected override IEnumerable<Privobex.Web.ClientResources.ClientResource> GetClientResources() => [new(typeof(PreparedControl).Assembly, "/resources/tests/prepared.js")];
    }
}
