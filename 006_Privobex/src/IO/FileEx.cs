#nullable enable
using System;
using System.IO;

namespace Privobex.IO;

public static class FileEx
{
    public static bool Exists(string path) => File.Exists(path);

    /// <summary>
    /// Deletes the file, clearing a read-only attribute first; a missing file is not an error.
    /// </summary>
    public static void Delete(string path)
    {
        var info = new FileInfo(path);
        if (!info.Exists)
            return;

        // Clearing the attribute first lets the delete succeed on a read-only file, which would
        // otherwise throw.
        if (info.IsReadOnly)
            info.IsReadOnly = false;

        info.Delete();
    }

    public static SlimFileInfo GetInfo(string path)
    {
        var info = new FileInfo(path);
        if (!info.Exists)
            throw new FileNotFoundException("File not found: " + path, path);

        return new SlimFileInfo(info.FullName, info.LastWriteTimeUtc, info.Length, info.Attributes);
    }

    /// <summary>
    /// Uses a fixed 4096-byte buffer; options such as DeleteOnClose pass through.
    /// </summary>
    public static FileStream Open(string path, FileMode mode, FileAccess access, FileShare share, FileOptions options = FileOptions.None) => new(path, mode, access, share, 4096, options);

    /// <summary>
    /// Local times are converted to UTC; Unspecified is taken as already UTC.
    /// </summary>
    public static void SetLastWriteTime(string path, DateTime lastWriteTimeUtc) => File.SetLastWriteTimeUtc(path, lastWriteTimeUtc.Kind == DateTimeKind.Local ? lastWriteTimeUtc.ToUniversalTime() : lastWriteTimeUtc);
}
