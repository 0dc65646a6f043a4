#nullable enable
namespace Privobex.Installer.Subtasks;

public abstract class InstallationSubtask
{
    /// <summary>
    /// Subtasks log through the task they are given.
    /// </summary>
    protected internal abstract void Execute(InstallationTask task);
}
