namespace Privobex.Otter;

/// <summary>
/// Provides names of known task runners.
/// </summary>
public static class TaskRunnerNames
{
    /// <summary>
    /// Executes created executions.
    /// </summary>
    public const string ExecutionDispatcherRunner = "Execution Dispatcher";
    /// <summary>
    /// Synchronizes infrastructure data from providers to the Otter database.
    /// </summary>
    public const string InfrastructureSyncRunner = "Infrastrucure Sync";
    /// <summary>
    /// Executes creates recurring job executions.
    /// </summary>
    public const string RecurringJobDispatcherRunner = "Job Dispatcher";
    /// <summary>
    /// Removes old execution and server logs.
    /// </summary>
    public const string LogRetentionTaskRunner = "Log Retention";
    /// <summary>
    /// May update the proxy configuration.
    /// </summary>
    public const string ProxyConfigurationRunner = "Proxy Configuration";
    /// <summary>
    /// Analyzes Raft repositories.
    /// </summary>
    public const string RaftAnalysisRunner = "Raft Analyzer";
    /// <summary>
    /// Performs routine configuration actions.
    /// </summary>
    public const string RoutineConfigurationRunner = "Routine Configuration";
    /// <summary>
    /// Verifies reachability of servers
    /// </summary>
    public const string ServerCheckerRunner = "Server Checker";
    /// <summary>
    /// Updates the in-memory records of stable Otter and ProGet versions.
    /// </summary>
    public const string UpdateCheckerRunner = "Update Checker";
}
