#nullable enable
using Privobex.Installer.Windows;

namespace Privobex.Installer.Configuration;

public sealed class IIS
{
    private readonly InstallationTask task;

    private IIS(InstallationTask task) => this.task = task;

    internal static InstallationTask? CurrentTask { get; set; }
    public static IIS Current => new(CurrentTask!);

    /// <summary>
    /// Restarts the site so that it serves the files and configuration just installed.
    /// </summary>
    public void UpdateWebSiteConfiguration(string siteName)
    {
        AppCmd.Run(this.task, $"stop site /site.name:\"{siteName}\"");
        AppCmd.Run(this.task, $"start site /site.name:\"{siteName}\"");
    }
}
