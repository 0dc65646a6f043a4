using System;
using System.Collections.Generic;
using System.IO;
using System.Web.UI;
using Privobex.Web.Controls;

namespace Privobex.Web.ClientResources;

/// <summary>
/// Collects the resources a page includes and writes their tags in dependency order, each once.
/// </summary>
public sealed class ClientResourceManager : IClientResourceManager, IClientResourceHost, ISimpleControl
{
    private const string CurrentKey = "Privobex.Web.ClientResources.ClientResourceManager";

    private readonly List<IClientResource> resources = new();
    private readonly string basePath;
    private readonly Func<string, string> mapPath;

    public ClientResourceManager()
        : this("/resources", null)
    {
    }
    public ClientResourceManager(string basePath, Func<string, string> mapPath)
    {
        this.basePath = basePath.TrimEnd('/');
        this.mapPath = mapPath;

        var context = AhHttpContext.Current;
        if (context != null && !context.Items.ContainsKey(CurrentKey))
            context.Items[CurrentKey] = this;
    }

    /// <summary>
    /// The first manager created during the current request, which is the page's.
    /// </summary>
    public static ClientResourceManager Current => AhHttpContext.Current?.Items[CurrentKey] as ClientResourceManager;

    public void IncludeClientResource(IClientResource resource)
    {
        ArgumentNullException.ThrowIfNull(resource);
        this.resources.Add(resource);
    }

    public string ResolveResourcePath(string path)
    {
        if (string.IsNullOrEmpty(path) || path.Contains("://") || path.StartsWith('/'))
            return path;
        if (path.StartsWith("~/"))
            return path[1..];

        return this.basePath + "/" + path;
    }

    /// <summary>
    /// Returns the physical file of a resource path, when a path mapping was given.
    /// </summary>
    internal string MapPath(string path) => this.mapPath?.Invoke(this.ResolveResourcePath(path));

    public void WriteHtml(SlimHtmlTextWriter writer)
    {
        var htmlWriter = writer as HtmlTextWriter ?? new HtmlTextWriter(writer);
        var written = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var resource in this.resources)
            this.Write(htmlWriter, resource, written);
        htmlWriter.Flush();
    }

    private void Write(HtmlTextWriter writer, IClientResource resource, HashSet<string> written)
    {
        // Keys are compared as resolved paths, so "x.js" and "/resources/x.js" are one resource.
        if (!written.Add(this.ResolveResourcePath(resource.GetKey(this) ?? string.Empty)))
            return;

        foreach (var dependency in resource.GetDependencies(this) ?? [])
            this.Write(writer, dependency, written);

        resource.Render(writer, this);
    }
}
