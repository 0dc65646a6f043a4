using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using Privobex.Web.Handlers;

namespace Privobex.Web;

/// <summary>
/// Serves the static files of the web application (/resources, and the stylesheets and scripts
/// kept beside pages and controls): files under the application's folder, found regardless of
/// case, or else resources embedded in the application's assembly.
/// </summary>
public sealed class AhStaticResourceHandler : Handler
{
    /// <summary>
    /// Only URLs under these folders are served; the folders are matched regardless of case.
    /// </summary>
    private static readonly string[] Prefixes = ["/resources/", "/pages/", "/controls/"];
    private static readonly HashSet<string> Extensions = new(StringComparer.OrdinalIgnoreCase)
    {
        ".css", ".js", ".map", ".png", ".gif", ".jpg", ".jpeg", ".svg", ".ico", ".woff", ".woff2", ".ttf", ".eot", ".json", ".html", ".txt"
    };

    private readonly string rootPath;
    private readonly Assembly assembly;
    private readonly Lazy<Dictionary<string, string>> files;
    private readonly Lazy<Dictionary<string, string>> embedded;

    private AhStaticResourceHandler(string rootPath, Assembly assembly)
    {
        this.rootPath = rootPath;
        this.assembly = assembly;
        // Both indexes are built once, on first use, so files added later are not found.
        this.files = new(this.IndexFiles);
        this.embedded = new(this.IndexEmbeddedResources);
    }

    /// <summary>
    /// Serves files under the application's base directory and the resources embedded in the
    /// assembly of T.
    /// </summary>
    public static AhStaticResourceHandler CreateDefault<T>() => new(AppContext.BaseDirectory, typeof(T).Assembly);

    public override IHttpAsyncHandler GetHttpHandler(GetHandlerParams args)
    {
        var url = args.Url;
        // Null means this handler does not answer the URL. Any ".." is refused, so a path cannot
        // climb out of the root.
        if (!Prefixes.Any(p => url.StartsWith(p, StringComparison.OrdinalIgnoreCase)) || !Extensions.Contains(Path.GetExtension(url)) || url.Contains(".."))
            return null;

        // "/Resources/A.css" becomes "resources/a.css", the same form as the keys of IndexFiles.
        var key = url.TrimStart('/').ToLowerInvariant();
        if (this.files.Value.TryGetValue(key, out var file))
            return new ResourceHandler(Path.GetFileName(file), () => File.OpenRead(file), File.GetLastWriteTimeUtc(file));
        // Embedded names use dots for folders: "resources/a.css" is looked up as
        // "resources.a.css".
        if (this.embedded.Value.TryGetValue(key.Replace('/', '.'), out var resourceName))
            return new ResourceHandler(resourceName, () => this.assembly.GetManifestResourceStream(resourceName), File.GetLastWriteTimeUtc(this.assembly.Location));

        return null;
    }

    private Dictionary<string, string> IndexFiles()
    {
        var index = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var prefix in Prefixes)
        {
            // The folder is found regardless of case, so "Resources" on disk matches
            // "/resources/".
            var directory = Directory.EnumerateDirectories(this.rootPath)
                .FirstOrDefault(d => string.Equals(Path.GetFileName(d), prefix.Trim('/'), StringComparison.OrdinalIgnoreCase));
            if (directory == null)
                continue;

            foreach (var file in Directory.EnumerateFiles(directory, "*", SearchOption.AllDirectories))
            {
                if (Extensions.Contains(Path.GetExtension(file)))
                    index[Path.GetRelativePath(this.rootPath, file).Replace('\\', '/').ToLowerInvariant()] = file;
            }
        }

        return index;
    }

    private Dictionary<string, string> IndexEmbeddedResources()
    {
        // Only names that start with the assembly's name count, and that prefix is cut off:
        // "App.resources.a.css" gives "resources.a.css".
        var assemblyName = this.assembly.GetName().Name + ".";
        return this.assembly.GetManifestResourceNames()
            .Where(n => n.StartsWith(assemblyName, StringComparison.Ordinal))
            .GroupBy(n => n[assemblyName.Length..], StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);
    }

    private sealed class ResourceHandler : IHttpResourceHandler
    {
        private readonly string name;
        private readonly Func<Stream> open;
        private readonly DateTime modified;

        public ResourceHandler(string name, Func<Stream> open, DateTime modified)
        {
            this.name = name;
            this.open = open;
            this.modified = modified;
        }

        public async Task ProcessRequestAsync(AhHttpContext context)
        {
            context.Response.ContentType = MimeMapping.GetMimeMapping(this.name);
            context.Response.Cache.SetCacheability(System.Web.HttpCacheability.Public);
            // When EnableCaching returns true, no body is sent.
            if (context.EnableCaching(this.modified, null))
                return;

            // The resource is opened only after the cache check, so cached answers never open it.
            using var stream = this.open();
            // No file name is given, so no attachment disposition is sent.
            await context.Response.TransmitStreamAsync(stream, null, context.Response.ContentType);
        }
    }
}
