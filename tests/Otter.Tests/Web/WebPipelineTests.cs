using Microsoft.AspNetCore.Http;
using Privobex.Web;
using Privobex.Web.Handlers;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;
using Privobex.Web.Security;
using Xunit;

namespace Otter.Tests.Web;

public class WebPipelineTests
{
    [AjaxMethod]
    private static int Add(int a, int b) => a + b;

    [AjaxMethod]
    private static void SignIn() => AhAuthentication.SetAuthCookie("alice", false);

    [AjaxMethod]
    private static string WhoAmI(AhHttpContext context) => context.User?.Identity?.Name;

    [AjaxMethod]
    private static string Bind(AhHttpContext context)
    {
        var page = new ArgumentsPage();
        HttpArgumentProvider.InitializeArguments(page, context);
        return page.ServerId + "/" + page.Name;
    }

    private sealed class Module : PrivobexHttpModule
    {
    }

    [CanonicalUrl("/servers/details")]
    private sealed class ArgumentsPage
    {
        [QueryStringArgument]
        public int ServerId { get; set; }
        [QueryStringArgument(IsOptional = true)]
        public string Name { get; set; }
    }

    [Fact]
    public async Task PageArgumentsRoundTripThroughTheUrl()
    {
        DynamicHttpHandling.AddDelegateHandlingAssembly(typeof(WebPipelineTests).Assembly);
        var pageUrl = HttpArgumentProvider.BuildUrl<ArgumentsPage>(new KeyValuePair<string, object>("ServerId", 7), new KeyValuePair<string, object>("Name", "web 1"));

        var response = await SendAsync(Ajax.GetUrl(new Func<AhHttpContext, string>(Bind)) + pageUrl[pageUrl.IndexOf('?')..]);

        Assert.Equal("/servers/details?ServerId=7&Name=web%201", pageUrl);
        Assert.Equal("\"7/web 1\"", ReadBody(response));
    }

    [Fact]
    public async Task AjaxMethodAnswersAtItsUrlWithBoundArguments()
    {
        DynamicHttpHandling.AddDelegateHandlingAssembly(typeof(WebPipelineTests).Assembly);

        var response = await SendAsync(Ajax.GetUrl(new Func<int, int, int>(Add)) + "?a=2&b=3");

        Assert.Equal(200, response.StatusCode);
        Assert.Equal("5", ReadBody(response));
    }

    [Fact]
    public async Task AuthCookieSignsTheUserInOnLaterRequests()
    {
        DynamicHttpHandling.AddDelegateHandlingAssembly(typeof(WebPipelineTests).Assembly);

        var signIn = await SendAsync(Ajax.GetUrl(new Action(SignIn)));
        var cookie = signIn.Headers.SetCookie.ToString().Split(';')[0];

        var whoAmI = await SendAsync(Ajax.GetUrl(new Func<AhHttpContext, string>(WhoAmI)), cookie);

        Assert.StartsWith(AhAuthentication.FormsCookieName + "=", cookie);
        Assert.Equal("\"alice\"", ReadBody(whoAmI));
    }

    private static async Task<HttpResponse> SendAsync(string url, string cookie = null)
    {
        var context = new DefaultHttpContext();
        var query = url.IndexOf('?');
        context.Request.Path = query < 0 ? url : url[..query];
        context.Request.QueryString = new QueryString(query < 0 ? null : url[query..]);
        if (cookie != null)
            context.Request.Headers.Cookie = cookie;
        context.Response.Body = new MemoryStream();

        await ((IAhWebModule)new Module()).ProcessRequestAsync(context);
        return context.Response;
    }

    private static string ReadBody(HttpResponse response)
    {
        response.Body.Position = 0;
        return new StreamReader(response.Body).ReadToEnd();
    }
}
