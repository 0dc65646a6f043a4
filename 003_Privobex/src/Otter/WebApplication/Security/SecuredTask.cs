/*
 * Names the secured tasks. Admin_ConfigureOtter is 1 and each later member adds one, up to
 * Variables_View at 20.
 */
namespace Privobex.Otter.WebApplication.Security
{
    public enum SecuredTask
    {
        /// <summary>
        /// Starting at 1 leaves 0 without a name. Inserting or reordering members shifts every
        /// later value.
        /// </summary>
        Admin_ConfigureOtter = 1,
        Admin_ViewErrorLog,
        Assets_Manage,
        Assets_View,
        ConfigurationPlans_Manage,
        ConfigurationPlans_View,
        Credentials_Manage,
        Credentials_ViewPasswords,
        Environments_Manage,
        Executions_View,
        Executions_ViewDebugLogs,
        Jobs_Manage,
        Jobs_ViewHistory,
        OrchestrationPlans_Manage,
        OrchestrationPlans_View,
        Roles_Manage,
        Servers_Manage,
        Servers_View,
        Variables_Manage,
        Variables_View
    }
}
