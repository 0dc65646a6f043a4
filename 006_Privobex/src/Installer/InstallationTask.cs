#nullable enable
using System;
using System.IO;
using System.Numerics;
using Privobex.Installer.Subtasks;
using Privobex.UPack;

namespace Privobex.Installer;

public abstract class InstallationTask
{
    public TextWriter Log { get; set; } = Console.Out;

    public void Execute(InstallerOptions options)
    {
        // Set before running, so IIS.Current can reach this task.
        Configuration.IIS.CurrentTask = this;
        if (string.IsNullOrEmpty(options.UpgradeFromVersion))
        {
            this.Install();
        }
        else
        {
            // Version.Parse needs at least major.minor. A missing build (-1) becomes 0, e.g. "6.1"
            // gives 6.1.0.
            var v = Version.Parse(options.UpgradeFromVersion);
            this.Upgrade(new UniversalPackageVersion(v.Major, v.Minor, Math.Max(v.Build, 0)));
        }
    }

    protected abstract void Install();
    protected abstract void Upgrade(UniversalPackageVersion oldVersion);

    protected void RunSubtask(InstallationSubtask subtask)
    {
        this.LogDebug("Running " + subtask.GetType().Name + "...");
        subtask.Execute(this);
    }

    protected internal void LogDebug(string message) => this.Write("DEBUG", message);
    protected internal void LogInformation(string message) => this.Write("INFO", message);
    protected internal void LogWarning(string message) => this.Write("WARN", message);

    private void Write(string level, string message)
    {
        // Locked so lines from the process output and error handlers do not interleave.
        lock (this.Log)
            this.Log.WriteLine($"{DateTime.Now:HH:mm:ss} {level}: {message}");
    }
}

public abstract class InstallationTask<TOptions> : InstallationTask where TOptions : InstallerOptions
{
    public TOptions Options { get; set; } = null!;
}
