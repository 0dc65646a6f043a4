namespace Privobex.Security;

/// <summary>
/// The tasks that privileges grant; the values are the Task_Id values of the Tasks table.
/// </summary>
public enum OtterSecuredTask
{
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
