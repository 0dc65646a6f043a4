#nullable enable
using System;
using System.ServiceProcess;

namespace Privobex.Installer.Subtasks;

public sealed class StopServiceSubtask : InstallationSubtask
{
    public string ServiceName { get; set; } = null!;

    protected internal override void Execute(InstallationTask task)
    {
        using var service = new ServiceController(this.ServiceName);
        // Stopping an already stopped service throws, so stopped services are skipped.
        if (service.Status != ServiceControllerStatus.Stopped)
        {
            service.Stop();
            // Throws a timeout exception if the service is not stopped after one minute.
            service.WaitForStatus(ServiceControllerStatus.Stopped, TimeSpan.FromMinutes(1));
        }
    }
}
