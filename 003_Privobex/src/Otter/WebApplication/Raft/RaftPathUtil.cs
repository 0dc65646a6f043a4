/*
 * Builds a canonical raft path from a folder path and a name, using single forward slashes and no
 * outer slashes.
 */
using System.Text.RegularExpressions;

namespace Privobex.Otter.Rafts;

internal static class RaftPathUtil
{
    public static string MakeCanonical(string path, string name)
    {
        var fullPath = name.Trim();
        if (!string.IsNullOrWhiteSpace(path))
            fullPath = path.Trim() + '/' + name;

        // Example: path "a\b/" and name "c" become "a\b//c", then "a/b/c".
        return Regex.Replace(fullPath, @"[/\\]+", "/").Trim('/');
    }
}
