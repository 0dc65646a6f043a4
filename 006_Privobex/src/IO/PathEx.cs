#nullable enable
using System;
using System.Linq;

namespace Privobex.IO;

/// <summary>
/// Path helpers that work on both Windows and Unix paths, whatever the local platform: the separator of the path given is kept.
/// </summary>
public static class PathEx
{
    private static readonly char[] separators = ['/', '\\'];

    public static string Combine(string path1, string path2) => Combine([path1, path2]);
    public static string Combine(string path1, string path2, string path3) => Combine([path1, path2, path3]);
    /// <summary>
    /// Combines two paths of a machine whose separator is <paramref name="separator"/>.
    /// </summary>
    public static string Combine(char separator, string path1, string path2)
    {
        ArgumentNullException.ThrowIfNull(path1);
        ArgumentNullException.ThrowIfNull(path2);
        if (path1.Length == 0 || IsPathRooted(path2))
            return path2;

        return path2.Length == 0 ? path1 : path1.TrimEnd(separators) + separator + path2.TrimStart(separators);
    }

    private static string Combine(string[] paths)
    {
        var result = string.Empty;
        foreach (var path in paths)
        {
            ArgumentNullException.ThrowIfNull(path);
            if (path.Length == 0)
                continue;

            if (result.Length == 0 || IsPathRooted(path))
            {
                result = path;
            }
            else
            {
                var separator = GetSeparator(result);
                result = result.TrimEnd(separators) + separator + path.TrimStart(separators);
            }
        }

        return result;
    }

    /// <summary>
    /// Returns the path without its last segment, or null when it has no directory part (or is a root).
    /// </summary>
    public static string? GetDirectoryName(string? path)
    {
        if (string.IsNullOrEmpty(path))
            return null;

        var trimmed = path.TrimEnd(separators);
        var index = trimmed.LastIndexOfAny(separators);
        if (index < 0)
            return null;

        if (index == 0)
            return trimmed[..1];

        if (index == 2 && trimmed[1] == ':')
            return trimmed[..3];

        return trimmed[..index].TrimEnd(separators);
    }

    public static string? GetFileName(string? path)
    {
        if (path == null)
            return null;

        var index = path.LastIndexOfAny(separators);
        return index < 0 ? path : path[(index + 1)..];
    }

    /// <summary>
    /// True for "/x", "\x", "C:\x", "C:/x" and "\\server\share".
    /// </summary>
    public static bool IsPathRooted(string? path)
    {
        if (string.IsNullOrEmpty(path))
            return false;

        if (separators.Contains(path[0]))
            return true;

        return path.Length >= 3 && char.IsAsciiLetter(path[0]) && path[1] == ':' && separators.Contains(path[2]);
    }

    private static char GetSeparator(string path) => path.Contains('\\') && !path.Contains('/') ? '\\' : '/';
}
