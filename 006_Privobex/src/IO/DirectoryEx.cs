#nullable enable
using System.IO;

namespace Privobex.IO;

public static class DirectoryEx
{
    /// <summary>
    /// Creates the directory and any missing parents; an existing directory is left as it is.
    /// </summary>
    public static void Create(string path) => Directory.CreateDirectory(path);
}
