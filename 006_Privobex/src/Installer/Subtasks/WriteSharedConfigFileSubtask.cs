#nullable enable
using System.IO;
using Privobex.DbUpdater;

namespace Privobex.Installer.Subtasks;

/// <summary>
/// Writes the product's shared configuration file, keeping any other settings it already holds.
/// </summary>
public sealed class WriteSharedConfigFileSubtask : InstallationSubtask
{
    public string FileName { get; set; } = null!;
    public string? ConnectionString { get; set; }
    public string? EncryptionKey { get; set; }
    public bool WebServerEnabled { get; set; }
    public string? WebServerUrls { get; set; }

    protected internal override void Execute(InstallationTask task)
    {
        // An existing file's other settings are kept; a new file is started when none loads.
        var file = PrivobexProductConfigurationFile.Load(this.FileName) ?? new PrivobexProductConfigurationFile();
        // Always overwritten, even with null.
        file.ConnectionString = this.ConnectionString;
        // An empty key keeps the key already in the file.
        if (!string.IsNullOrEmpty(this.EncryptionKey))
            file.EncryptionKey = this.EncryptionKey;
        // Example: "a;b" gives two URLs; a disabled web server clears them.
        file.WebServerUrls = this.WebServerEnabled ? this.WebServerUrls?.Split(';') : null;

        // Creates the folder if it is missing.
        Directory.CreateDirectory(Path.GetDirectoryName(this.FileName)!);
        file.Save(this.FileName);
        task.LogDebug("Wrote " + this.FileName);
    }
}
