#nullable enable
using System;
using System.ServiceProcess;

namespace Privobex.Installer.Subtasks;

public sealed class StartServiceSubtask : InstallationSubtask
{
    public string ServiceName { get; set; } = null!;

    protected internal override void Execute(InstallationTask task)
    {
        using var service = new ServiceController(this.ServiceName);
        // A running service is left alone. Otherwise this waits up to one minute, after which
        // WaitForStatus throws a timeout.
        if (service.Status != ServiceControllerStatus.Running)
        {
            service.Start();
            service.WaitForStatus(ServiceControllerStatus.Running, TimeSpan.FromMinutes(1));
        }
    }
}
