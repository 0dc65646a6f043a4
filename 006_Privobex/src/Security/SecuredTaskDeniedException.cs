#nullable enable
using System;

namespace Privobex.Security;

public sealed class SecuredTaskDeniedException : NotAuthorizedException
{
    public SecuredTaskDeniedException(OtterSecuredTask task, string? userName, int privilegeId = 0)
        : base($"User {userName ?? "(anonymous)"} may not perform the {task} task.")
    {
        this.SecuredTask = task;
        this.UserName = userName;
        this.DeniedPrivilegeId = privilegeId == 0 ? null : Math.Abs(privilegeId);
    }

    public OtterSecuredTask SecuredTask { get; }
    public string SecuredTaskName => this.SecuredTask.ToString();
    public string? UserName { get; }
    /// <summary>
    /// The privilege that explicitly denies the task, or null when the task was simply not granted.
    /// </summary>
    public int? DeniedPrivilegeId { get; }
}
