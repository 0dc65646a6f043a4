#nullable enable
using System;

namespace Privobex.Installer.Packages;

/// <summary>
/// Where the files being installed are: the installer's folder, or where its package was extracted.
/// </summary>
public static class InstallationPackage
{
    public static string RootPath { get; set; } = AppContext.BaseDirectory;
}
