using System.Net;
using System.Reflection;
using System.Text.RegularExpressions;
using Privobex.Otter.WebApplication.Controls.DP;
using Privobex.Web.ClientResources;
using Xunit;

namespace Otter.Tests.Web;

/// <summary>
/// The web library's own scripts, stylesheets and images, as the code names them: the resource
/// classes (with their dependencies), the scripts and stylesheets the pages link, the script icons
/// and the images of the log-in, home and demo pages.
/// </summary>
[Collection(WebAppCollection.Name)]
public sealed class ClientResourceTests(WebAppFixture app)
{
    /// <summary>
    /// Left out here: the third-party libraries (from npm) and the scripts that the pages bring along.
    /// </summary>
    private static readonly Regex NotOwnHere = new(
        "^/resources/(jquery/jquery-1\\.11\\.3|jquery/jquery-ui-1\\.11\\.4/jquery-ui\\.(css|min\\.js|structure|theme)|jquery/jquery\\.(cookie|timepicker)/|jquery/select2/|knockout/|scripts/knockout\\.mapping|ace/|jstree-|piechart/chart\\.min|scripts/fine-uploader/|monaco/vs/|scripts/marked\\.js"
        + "|jquery/raftrowexpander\\.|piechart/piechart\\.js|planeditor/|monaco/monaco\\.otterscriptlanguageconfig)",
        RegexOptions.IgnoreCase);

    [Fact]
    public async Task EveryOwnResourceTheCodeNamesIsServed()
    {
        // Seeded by hand. The set ignores case, so a URL reached in two spellings is requested
        // only once.
        var urls = new SortedSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "/resources/stylesheets/otter.darkmode.css",
            "/resources/stylesheets/otter-modal.darkmode.css",
        };
        var manager = new ClientResourceManager();
        // Passing true makes a renamed or missing class fail the test here instead of quietly
        // checking fewer resources.
        var appResources = typeof(DpShimCR).Assembly.GetType("Privobex.Otter.WebApplication.Resources.ClientResources", true)!;
        foreach (var type in new[] { typeof(PrivobexLibCR), typeof(PrivobexLibCR2), typeof(PrivobexLibWebCR), typeof(DpShimCR), appResources })
            Collect(type, manager, urls);
        foreach (var page in new[] { "/environments", "/environments/edit", "/administration/logs" })
        {
            var (_, html) = await app.GetAsync(page);
            // The pattern stops at a '?', so a query suffix is dropped and only the .js or .css
            // path is kept.
            foreach (Match link in Regex.Matches(html, "(?:src|href)=\"(/resources/[^\"?]+\\.(?:js|css))\"", RegexOptions.IgnoreCase))
                urls.Add(link.Groups[1].Value);
        }

        var missing = new List<string>();
        // Only own resources are requested. The third-party paths matched by NotOwnHere are
        // skipped.
        foreach (var url in urls.Where(u => u.StartsWith("/resources/", StringComparison.OrdinalIgnoreCase) && !NotOwnHere.IsMatch(u)))
        {
            if ((await app.GetAsync(url)).Status != HttpStatusCode.OK)
                missing.Add(url);
        }
        // Guards against a walk that finds almost nothing, which would leave the missing list
        // empty and pass the test vacuously.
        Assert.True(urls.Count > 40, "too few resource URLs found: " + urls.Count);
        Assert.Empty(missing);

        foreach (var icon in new[] { "/handlers/script-icon", "/handlers/script-icon?ScriptExtension=otter" })
        {
            var (status, svg) = await app.GetAsync(icon);
            Assert.Equal(HttpStatusCode.OK, status);
            Assert.Contains("<svg", svg);
        }
    }

    [Fact]
    public async Task SimplePageIncludesTheScriptItsControlAddsBeforeRendering()
    {
        Assert.Contains("/resources/jQuery/select2/select2.min.js\"", (await app.GetAsync("/administration/security/built-in/create-user")).Html);
    }

    [Fact]
    public async Task ImagesOfTheLogInHomeAndDemoPagesAreServed()
    {
        foreach (var page in new[] { "/log-in", "/", "/demo" })
        {
            foreach (Match image in Regex.Matches((await app.GetAsync(page)).Html, "<img [^>]*src=\"([^\"]+)\""))
                Assert.Equal(HttpStatusCode.OK, (await app.GetAsync(image.Groups[1].Value)).Status);
        }
    }

    private static void Collect(Type type, IClientResourceManager manager, ISet<string> urls)
    {
        const BindingFlags all = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static;
        // Only static members are read, so GetValue(null) needs no instance. Null values and other
        // types are dropped by OfType below.
        var members = type.GetProperties(all).Where(p => typeof(IClientResource).IsAssignableFrom(p.PropertyType)).Select(p => p.GetValue(null))
            .Concat(type.GetFields(all).Where(f => typeof(IClientResource).IsAssignableFrom(f.FieldType)).Select(f => f.GetValue(null)));
        foreach (var resource in members.OfType<IClientResource>())
            Walk(resource, manager, urls);
        // Nested classes are searched as well, to any depth.
        foreach (var nested in type.GetNestedTypes(all))
            Collect(nested, manager, urls);
    }

    private static void Walk(IClientResource resource, IClientResourceManager manager, ISet<string> urls)
    {
        // Add returns false for a URL already seen. This way a shared dependency is walked once
        // and a dependency loop ends.
        if (urls.Add(manager.ResolveResourcePath(resource.GetKey(manager))))
        {
            // A null dependency list counts as none.
            foreach (var dependency in resource.GetDependencies(manager) ?? [])
                Walk(dependency, manager, urls);
        }
    }
}
