/*
 * Serves the SVG icon for a script language, chosen by an optional ScriptExtension query value,
 * with public caching headers. An extension that is blank or has no known language gets the
 * embedded "asset-file.svg" resource. The download file name comes from the language's syntax
 * name.
 */
using System.Web;
using Privobex.Extensibility.ScriptLanguages;
using Privobex.Extensions.Scripting;
using Privobex.Otter.Rafts;
using Privobex.Otter.WebApplication.Security;
using Privobex.Web;
using Privobex.Web.Handlers;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.Otter.WebApplication.SimpleHandlers;

[CanonicalUrl("/handlers/script-icon")]
internal sealed class ScriptIconHandler : SimpleAsyncHandler, IPrivilegesValidator
{
    [QueryStringArgument(IsOptional = true)]
    public string? ScriptExtension { get; set; }

    public static string BuildUrl(string scriptExtension) => HttpArgumentProvider.BuildUrl<ScriptIconHandler>(("ScriptExtension", scriptExtension));

    protected override async Task ProcessRequestAsync(AhHttpContext context)
    {
        const string DefaultSvgFilename = "asset-file.svg";
        Privobex.Extensibility.FileResource resource;
        string filename = DefaultSvgFilename;
        if(string.IsNullOrWhiteSpace(this.ScriptExtension))
        {
            resource = new AhEmbeddedFileResourceShim(DefaultSvgFilename, "image/svg+xml");
        }
        else
        {
            var languageInfo = Rafts.Scripting.GetLanguageInfo(this.ScriptExtension);
            // An unknown extension leaves languageInfo null, so the default icon is sent as
            // "asset-file.svg". A known language with no icon still uses its syntax name for the
            // file name.
            resource = languageInfo?.Icon ?? new AhEmbeddedFileResourceShim(DefaultSvgFilename, "image/svg+xml");
            filename = (languageInfo?.SyntaxName ?? "asset-file") + ".svg";
        }

        context.Response.Clear();
        // The cache date is the resource's local modified date, or the current time when none is
        // set, and is sent along with the resource's ETag.
        context.EnableCaching(resource.Modified?.ToLocalTime().Date ?? DateTime.Now, resource.ETag);
        context.Response.Cache.SetCacheability(HttpCacheability.Public);
        context.Response.Cache.AppendCacheExtension("max-age=120");
        context.Response.Expires = 2;
        using(var stream = resource.OpenRead())
        {
            await context.Response.TransmitStreamAsync(stream, filename, resource.ContentType);
        }
    }

    /// <summary>
    /// The body is empty, so no privilege check is made for this handler.
    /// </summary>
    void IPrivilegesValidator.ValidatePrivileges()
    {
    }
}
