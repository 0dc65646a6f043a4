namespace Privobex.Security;

/// <summary>
/// The tasks that privileges grant; the values are the Task_Id values of the Tasks table.
/// </summary>
public enum OtterSecuredTask
{
    Admin_ConfigureOtter = 1,
    Admin_ViewErrorLog = 2,
    Assets_Manage = 3,
    Assets_View = 4,
    ConfigurationPlans_Manage = 5,
    ConfigurationPlans_View = 6,
    Credentials_Manage = 7,
    Credentials_ViewPasswords = 8,
    Environments_Manage = 9,
    Executions_View = 10,
    Executions_ViewDebugLogs = 11,
    Jobs_Manage = 12,
    Jobs_ViewHistory = 13,
    OrchestrationPlans_Manage = 14,
    OrchestrationPlans_View = 15,
    Roles_Manage = 16,
    Servers_Manage = 17,
    Servers_View = 18,
    Variables_Manage = 19,
    Variables_View = 20
}
