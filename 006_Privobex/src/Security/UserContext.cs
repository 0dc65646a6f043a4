#nullable enable
using Privobex.Extensibility.UserDirectories;
using Privobex.Extensibility.Providers;

namespace Privobex.Security;

/// <summary>
/// The user on whose behalf code runs (from the product's SDK configuration), and what that user may do.
/// </summary>
public sealed class UserContext
{
    private static volatile ITaskChecker? taskChecker;

    private UserContext(IUserDirectoryUser user)
    {
        this.UserInfo = user;
    }

    /// <summary>
    /// The context of the current user, or null before the product has configured the SDK.
    /// </summary>
    public static UserContext? Current => PrivobexSdkConfig.IsInitialized && PrivobexSdkConfig.Current.GetCurrentUser() is { } user ? new UserContext(user) : null;
    /// <summary>
    /// Built on first use and kept until <see cref="InvalidateCache"/>, so privilege changes apply after it is called.
    /// </summary>
    public static ITaskChecker CurrentTaskChecker => taskChecker ??= PrivobexSdkConfig.Current.GetCurrentTaskChecker();

    public IUserDirectoryUser UserInfo { get; }
    public bool IsAvailable => true;

    public static void InvalidateCache() => taskChecker = null;

    public bool CanPerformAnyTask() => CurrentTaskChecker.CanPerformAnyTask(this.UserInfo);
    public bool CanPerformTask(in ScopedTask task) => CurrentTaskChecker.FindPrivilege(this.UserInfo, task) > 0;
    public bool CanPerformTask(OtterSecuredTask task, int? environmentId = null) => this.CanPerformTask(new ScopedTask(task, environmentId));

    /// <summary>
    /// Throws <see cref="SecuredTaskDeniedException"/> unless the user can perform the task.
    /// </summary>
    public void ValidatePrivileges(in ScopedTask task)
    {
        var privilegeId = CurrentTaskChecker.FindPrivilege(this.UserInfo, task);
        if (privilegeId <= 0)
            throw new SecuredTaskDeniedException((OtterSecuredTask)task.Task, this.UserInfo.Name, privilegeId);
    }
}
