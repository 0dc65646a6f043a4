#nullable enable
using System.IO;

namespace Privobex.Installer.Subtasks;

public sealed class DeleteDirectorySubtask : InstallationSubtask
{
    public string Path { get; set; } = null!;

    protected internal override void Execute(InstallationTask task)
    {
        // Deletes recursively; a missing directory is skipped, not treated as an error.
        if (Directory.Exists(this.Path))
            Directory.Delete(this.Path, true);
    }
}
