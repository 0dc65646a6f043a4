using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Web.UI;

namespace Privobex.Web.ClientResources;

/// <summary>
/// A resource file at an application path ("/resources/..."): embedded in an assembly under the
/// matching manifest name, or else a file. Its tag depends on the file's extension.
/// </summary>
public class ClientResource : IClientResource
{
    private readonly string assemblyName;
    /// <summary>
    /// Empty by default, so resources made by subclasses never give null dependencies.
    /// </summary>
    private readonly ClientResource[] dependencies = [];

    /// <summary>
    /// For the script and stylesheet files, which keep their own path and dependencies.
    /// </summary>
    protected ClientResource()
    {
    }
    public ClientResource(Assembly embeddedIn, string relativePath, params ClientResource[] dependencies)
    {
        this.EmbeddedIn = embeddedIn;
        this.RelativePath = relativePath ?? throw new ArgumentNullException(nameof(relativePath));
        // Null dependencies are treated as none.
        this.dependencies = dependencies ?? [];
    }
    /// <summary>
    /// The assembly is looked up by name among the loaded ones each time Open runs.
    /// </summary>
    public ClientResource(string assemblyName, string relativePath, params ClientResource[] dependencies)
        : this((Assembly)null, relativePath, dependencies)
    {
        this.assemblyName = assemblyName;
    }

    public string RelativePath { get; protected set; }
    protected Assembly EmbeddedIn { get; set; }

    /// <summary>
    /// Opens the embedded resource, or else the file that the manager maps the path to.
    /// </summary>
    public Stream Open(ClientResourceManager resourceManager)
    {
        // When no loaded assembly has the name, the resource is read from a file.
        var asm = this.EmbeddedIn ?? AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(a => a.GetName().Name == this.assemblyName);
        if (asm != null)
        {
            // "/resources/a/b.js" becomes ".resources.a.b.js". It is matched as a suffix
            // regardless of case, so any namespace in front fits, and the first match wins.
            var suffix = "." + this.RelativePath.TrimStart('~', '/').Replace('/', '.');
            var name = asm.GetManifestResourceNames().FirstOrDefault(n => n.EndsWith(suffix, StringComparison.OrdinalIgnoreCase));
            if (name != null)
                return asm.GetManifestResourceStream(name);
        }

        // Throws FileNotFoundException when the manager has no path mapping or the file does not
        // exist.
        var file = resourceManager.MapPath(this.RelativePath);
        if (file == null || !File.Exists(file))
            throw new FileNotFoundException("Client resource not found.", this.RelativePath);

        // FileShare.Read lets other requests read the same file at the same time.
        return new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.Read);
    }

    protected virtual void WriteHtml(SlimHtmlTextWriter writer, ClientResourceManager resourceManager)
    {
        var url = WebUtility.HtmlEncode(resourceManager.ResolveResourcePath(this.RelativePath));
        // Other extensions write nothing.
        if (this.RelativePath.EndsWith(".css", StringComparison.OrdinalIgnoreCase))
            writer.Write("<link type=\"text/css\" rel=\"stylesheet\" href=\"" + url + "\" />");
        else if (this.RelativePath.EndsWith(".js", StringComparison.OrdinalIgnoreCase))
            writer.Write("<script type=\"text/javascript\" src=\"" + url + "\"></script>");
    }

    /// <summary>
    /// Equal by path regardless of case, like the keys the manager compares; GetHashCode agrees.
    /// </summary>
    public override bool Equals(object obj) => obj is ClientResource other && string.Equals(this.RelativePath, other.RelativePath, StringComparison.OrdinalIgnoreCase);
    public override int GetHashCode() => StringComparer.OrdinalIgnoreCase.GetHashCode(this.RelativePath ?? string.Empty);
    public override string ToString() => this.RelativePath;

    string IClientResource.GetKey(IClientResourceManager resourceManager) => this.RelativePath;
    IEnumerable<IClientResource> IClientResource.GetDependencies(IClientResourceManager resourceManager) => this.dependencies;
    /// <summary>
    /// Rendering needs a ClientResourceManager; any other manager makes the cast throw.
    /// </summary>
    void IClientResource.Render(HtmlTextWriter writer, IClientResourceManager resourceManager) => this.WriteHtml(writer, (ClientResourceManager)resourceManager);
}
