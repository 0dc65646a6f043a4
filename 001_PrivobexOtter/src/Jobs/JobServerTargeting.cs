using Privobex.ExecutionEngine;

namespace Privobex.Otter.Jobs;

public enum JobServerTargeting
{
    /// <summary>
    /// Stored as integers, so existing values must not be renumbered.
    /// </summary>
    None = 0,
    Specific = 1,
    AllInEnvironment = 2,
    RolesAndEnvironment = 3,
    RoleAsPool = 4
}
