#nullable enable
using System;
using System.IO;
using System.IO.Compression;

namespace Privobex.Installer.Packages.UPack;

/// <summary>
/// A universal package is a zip file whose package/ folder holds the files to install.
/// </summary>
public static class UniversalPackageExtractor
{
    public static void ExtractToTemp(string upackPath)
    {
        var target = Path.Combine(Path.GetTempPath(), "PrivobexInstaller", Path.GetFileNameWithoutExtension(upackPath));
        using var zip = ZipFile.OpenRead(upackPath);
        foreach (var entry in zip.Entries)
        {
            if (!entry.FullName.StartsWith("package/", StringComparison.Ordinal) || entry.FullName.EndsWith('/'))
                continue;

            var path = Path.GetFullPath(Path.Combine(target, entry.FullName["package/".Length..]));
            if (!path.StartsWith(target, StringComparison.OrdinalIgnoreCase))
                continue;

            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            entry.ExtractToFile(path, true);
        }

        InstallationPackage.RootPath = target;
    }
}
