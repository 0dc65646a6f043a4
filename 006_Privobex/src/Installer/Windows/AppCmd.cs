#nullable enable
using System;
using System.IO;
using Privobex.Installer.Subtasks;

namespace Privobex.Installer.Windows;

/// <summary>
/// Runs IIS's appcmd.exe.
/// </summary>
internal static class AppCmd
{
    public static void Run(InstallationTask task, string arguments)
    {
        new RunProcessSubtask
        {
            // Always the inetsrv folder of the system directory; the process run and its failures
            // are handled by RunProcessSubtask.
            FileName = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "inetsrv", "appcmd.exe"),
            Arguments = arguments
        }.Execute(task);
    }
}
