/*
 * Defines five server targeting modes numbered 0 to 4, and many alias names that map onto those
 * five values.
 */
using Privobex.ExecutionEngine;

namespace Privobex.Otter.Jobs;

public enum JobServerTargeting
{
    None = 0,
    Specific = 1,
    AllInEnvironment = 2,
    RolesAndEnvironment = 3,
    RoleAsPool = 4,

    // Names the callers use for the values above.
    DoNotTarget = None,
    Custom = None,
    /// <summary>
    /// All and Everything equal None (0), not AllInEnvironment, so they compare equal to
    /// DoNotTarget.
    /// </summary>
    All = None,
    Everything = None,
    Servers = Specific,
    Server = Specific,
    TargetSpecificServer = Specific,
    Environments = AllInEnvironment,
    EnvironmentRoles = RolesAndEnvironment,
    EnvironmentAndRoles = RolesAndEnvironment,
    EnvironmentAndRolesExclusively = RolesAndEnvironment,
    Roles = RolesAndEnvironment,
    ServerRole = RolesAndEnvironment,
    TargetServersInRole = RolesAndEnvironment
}
