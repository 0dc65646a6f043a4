#nullable enable
using System;
using System.IO;

namespace Privobex.Installer.Subtasks;

/// <summary>
/// Copies a folder beside the installer to the target, overwriting files.
/// </summary>
public sealed class CopyFilesSubtask : InstallationSubtask
{
    public string SourceDirectory { get; set; } = null!;
    public string TargetDirectory { get; set; } = null!;

    protected internal override void Execute(InstallationTask task)
    {
        // A relative source is resolved beside the installer; a rooted one is used as is.
        var source = Path.Combine(AppContext.BaseDirectory, this.SourceDirectory);
        task.LogDebug($"Copying {source} to {this.TargetDirectory}...");
        foreach (var file in Directory.EnumerateFiles(source, "*", SearchOption.AllDirectories))
        {
            var target = Path.Combine(this.TargetDirectory, Path.GetRelativePath(source, file));
            // Subfolders mirror the source tree; existing target files are overwritten.
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            File.Copy(file, target, true);
        }
    }
}
