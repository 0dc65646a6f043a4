#nullable enable
using Privobex.Installer.Windows;

namespace Privobex.Installer.Subtasks;

public sealed class StartIISAppPoolSubtask : InstallationSubtask
{
    public string AppPool { get; set; } = null!;

    /// <summary>
    /// The pool name is quoted so that a name with spaces passes as one argument.
    /// </summary>
    protected internal override void Execute(InstallationTask task) => AppCmd.Run(task, $"start apppool /apppool.name:\"{this.AppPool}\"");
}
