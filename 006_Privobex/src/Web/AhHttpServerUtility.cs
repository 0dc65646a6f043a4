using System;
using System.IO;

namespace Privobex.Web;

public sealed class AhHttpServerUtility
{
    private readonly AhHttpContext context;

    internal AhHttpServerUtility(AhHttpContext context) => this.context = context;

    public void ClearError() => this.context.Error = null;

    /// <summary>
    /// Maps an application path ("/x/y" or "~/x/y") to a file under the content root.
    /// </summary>
    public string MapPath(string path)
    {
        var relative = (path ?? string.Empty).TrimStart('~').TrimStart('/', '\\');
        return Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, relative));
    }
}
