#nullable enable
using System;
using System.IO;
using System.Net.Http;

namespace Privobex.Installer.Subtasks;

/// <summary>
/// Downloads the SQL Server Express setup from <see cref="SetupUrl"/> (a setting; none is built in) and installs a named instance.
/// </summary>
public sealed class DownloadAndInstallSqlExpressSubtask : InstallationSubtask
{
    public string InstanceName { get; set; } = null!;
    /// <summary>
    /// Read from the environment when the subtask is created; it can be set before Execute.
    /// </summary>
    public string? SetupUrl { get; set; } = Environment.GetEnvironmentVariable("PRIVOBEX_SQLEXPRESS_SETUP_URL");

    protected internal override void Execute(InstallationTask task)
    {
        if (string.IsNullOrEmpty(this.SetupUrl))
            throw new InvalidOperationException("No SQL Server Express setup URL is configured (PRIVOBEX_SQLEXPRESS_SETUP_URL).");

        // Fixed name in the temp folder, so a previous download there is overwritten.
        var setup = Path.Combine(Path.GetTempPath(), "SqlExpressSetup.exe");
        task.LogInformation("Downloading SQL Server Express...");
        // Downloads synchronously; the file is closed before setup starts.
        using (var client = new HttpClient())
        using (var stream = client.GetStreamAsync(this.SetupUrl).GetAwaiter().GetResult())
        using (var file = File.Create(setup))
            stream.CopyTo(file);

        // Quiet install; a nonzero exit code throws.
        new RunProcessSubtask
        {
            FileName = setup,
            Arguments = $"/Q /ACTION=Install /FEATURES=SQLEngine /INSTANCENAME={this.InstanceName} /IACCEPTSQLSERVERLICENSETERMS"
        }.Execute(task);
    }
}
