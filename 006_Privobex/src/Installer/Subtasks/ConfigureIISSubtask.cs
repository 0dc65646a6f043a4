#nullable enable
using Privobex.Installer.Windows;

namespace Privobex.Installer.Subtasks;

public sealed class ConfigureIISSubtask : InstallationSubtask
{
    public string AppPool { get; set; } = null!;
    public string? UserName { get; set; }
    public string? Password { get; set; }
    public string SiteName { get; set; } = null!;
    public string SitePath { get; set; } = null!;
    public int Port { get; set; }

    protected internal override void Execute(InstallationTask task)
    {
        AppCmd.Run(task, $"add apppool /name:\"{this.AppPool}\"");
        // Without a user name, the pool keeps its default identity.
        if (!string.IsNullOrEmpty(this.UserName))
            AppCmd.Run(task, $"set apppool \"{this.AppPool}\" /processModel.identityType:SpecificUser /processModel.userName:\"{this.UserName}\" /processModel.password:\"{this.Password}\"");
        // Binds HTTP on all addresses at the port, with no host name.
        AppCmd.Run(task, $"add site /name:\"{this.SiteName}\" /bindings:http/*:{this.Port}: /physicalPath:\"{this.SitePath}\"");
        // Runs after the site exists and moves its root app into the new pool.
        AppCmd.Run(task, $"set app \"{this.SiteName}/\" /applicationPool:\"{this.AppPool}\"");
    }
}
