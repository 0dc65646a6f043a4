/*
 * Wraps stored procedures as typed methods on the database context class, with one synchronous
 * method and one Task-returning method per procedure. Each method passes the procedure name and
 * the argument set from the matching ArgFactory method to a base helper chosen by result shape:
 * ExecuteNonQuery when there is no result, ExecuteScalar for one value, ExecuteRow for one row,
 * EnumerateTable or ExecuteTableAsync for a list of rows, and Execute for several result sets. The
 * procedures cover demo server configuration, environments, exclusive locks, executions with their
 * scoped logs, job state, error handling and an infrastructure snapshot. Nothing is cached here,
 * so each call goes straight to the database through the context.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Collections;
using System.Data.SqlTypes;
using Privobex.Data;

#nullable enable

namespace Privobex.Otter.Data
{
    public static partial class DB
    {
        public sealed partial class Context : OtterDatabaseContext
        {
            /// <summary>
            /// This method falls under the file-level #nullable enable, so its four String
            /// parameters are annotated as non-nullable. Every later method sits under #nullable
            /// disable and has no such annotations. It returns nothing, so any effect happens only
            /// inside the procedure.
            /// </summary>
            public void DemoServerConfigurations_SetConfiguration(String Server_Name, String ServerConfigurationType_Name, String ServerConfigurationKey_Name, String ServerConfiguration_Configuration)
            {
                // The procedure name string and the ArgFactory method both match the public
                // method's name. Renaming one without the others breaks the link between this
                // wrapper and its procedure.
                this.ExecuteNonQuery("DemoServerConfigurations_SetConfiguration", ArgFactory.DemoServerConfigurations_SetConfiguration(Server_Name, ServerConfigurationType_Name, ServerConfigurationKey_Name, ServerConfiguration_Configuration));
            }
            /// <summary>
            /// This is the async twin of the method above and builds the same argument set. It
            /// returns the helper's Task directly instead of awaiting it, so the caller does the
            /// awaiting.
            /// </summary>
            public Task DemoServerConfigurations_SetConfigurationAsync(String Server_Name, String ServerConfigurationType_Name, String ServerConfigurationKey_Name, String ServerConfiguration_Configuration)
            {
                return this.ExecuteNonQueryAsync("DemoServerConfigurations_SetConfiguration", ArgFactory.DemoServerConfigurations_SetConfiguration(Server_Name, ServerConfigurationType_Name, ServerConfigurationKey_Name, ServerConfiguration_Configuration));
            }
        #nullable restore
        #nullable disable
            /// <summary>
            /// Returns the nullable Int32 that ExecuteScalar yields. Environment_Id is optional and
            /// defaults to null. ServerIds_Csv carries all server ids in a single string.
            /// </summary>
            public Int32? Environments_CreateOrUpdateEnvironment(String Environment_Name, String ServerIds_Csv, Int32? Parent_Environment_Id, Int32? Environment_Id = null)
            {
                // The trailing 3 is passed unchanged to ExecuteScalar here and in the async
                // version. If the argument list changes, update both calls together.
                return this.ExecuteScalar<Int32?>("Environments_CreateOrUpdateEnvironment", ArgFactory.Environments_CreateOrUpdateEnvironment(Environment_Name, ServerIds_Csv, Parent_Environment_Id, Environment_Id), 3);
            }
            /// <summary>
            /// Uses the same procedure and arguments as the synchronous call, and its Task
            /// completes with the Int32? result.
            /// </summary>
            public Task<Int32?> Environments_CreateOrUpdateEnvironmentAsync(String Environment_Name, String ServerIds_Csv, Int32? Parent_Environment_Id, Int32? Environment_Id = null)
            {
                return this.ExecuteScalarAsync<Int32?>("Environments_CreateOrUpdateEnvironment", ArgFactory.Environments_CreateOrUpdateEnvironment(Environment_Name, ServerIds_Csv, Parent_Environment_Id, Environment_Id), 3);
            }
        #nullable restore
        #nullable disable
            /// <summary>
            /// The id is an Int32? and reaches the procedure as given, because this method does not
            /// check it for null.
            /// </summary>
            public void Environments_DeleteEnvironment(Int32? Environment_Id)
            {
                this.ExecuteNonQuery("Environments_DeleteEnvironment", ArgFactory.Environments_DeleteEnvironment(Environment_Id));
            }
            public Task Environments_DeleteEnvironmentAsync(Int32? Environment_Id)
            {
                return this.ExecuteNonQueryAsync("Environments_DeleteEnvironment", ArgFactory.Environments_DeleteEnvironment(Environment_Id));
            }
        #nullable restore
        #nullable disable
            /// <summary>
            /// Both lookup keys are optional and default to null, and the database decides which
            /// one applies. ExecuteRow maps the single row onto Tables.Environments_Extended.
            /// </summary>
            public Tables.Environments_Extended Environments_GetEnvironment(Int32? Environment_Id = null, String Environment_Name = null)
            {
                return this.ExecuteRow<Tables.Environments_Extended>("Environments_GetEnvironment", ArgFactory.Environments_GetEnvironment(Environment_Id, Environment_Name));
            }
            /// <summary>
            /// Same lookup as the synchronous version. The Task result is the Environments_Extended
            /// row that ExecuteRowAsync produces.
            /// </summary>
            public Task<Tables.Environments_Extended> Environments_GetEnvironmentAsync(Int32? Environment_Id = null, String Environment_Name = null)
            {
                return this.ExecuteRowAsync<Tables.Environments_Extended>("Environments_GetEnvironment", ArgFactory.Environments_GetEnvironment(Environment_Id, Environment_Name));
            }
        #nullable restore
        #nullable disable
            /// <summary>
            /// The synchronous form returns an IEnumerable from EnumerateTable, while the async
            /// form returns an IList from ExecuteTableAsync. Callers that need a count or an index
            /// should use the async result or materialize this one.
            /// </summary>
            public System.Collections.Generic.IEnumerable<Tables.Environments_Extended> Environments_GetEnvironments()
            {
                return this.EnumerateTable<Tables.Environments_Extended>("Environments_GetEnvironments", ArgFactory.Environments_GetEnvironments());
            }
            public Task<System.Collections.Generic.IList<Tables.Environments_Extended>> Environments_GetEnvironmentsAsync()
            {
                return this.ExecuteTableAsync<Tables.Environments_Extended>("Environments_GetEnvironments", ArgFactory.Environments_GetEnvironments());
            }
        #nullable restore
        #nullable disable
            /// <summary>
            /// Both filters default to null and are passed through unchanged. The result uses the
            /// slim row shape, not the extended shape that Environments_GetEnvironments returns.
            /// </summary>
            public System.Collections.Generic.IEnumerable<Tables.Environments_Slim> Environments_GetEnvironmentsForContext(Int32? Server_Id = null, Int32? ServerRole_Id = null)
            {
                return this.EnumerateTable<Tables.Environments_Slim>("Environments_GetEnvironmentsForContext", ArgFactory.Environments_GetEnvironmentsForContext(Server_Id, ServerRole_Id));
            }
            public Task<System.Collections.Generic.IList<Tables.Environments_Slim>> Environments_GetEnvironmentsForContextAsync(Int32? Server_Id = null, Int32? ServerRole_Id = null)
            {
                return this.ExecuteTableAsync<Tables.Environments_Slim>("Environments_GetEnvironmentsForContext", ArgFactory.Environments_GetEnvironmentsForContext(Server_Id, ServerRole_Id));
            }
        #nullable restore
        #nullable disable
            /// <summary>
            /// ArgFactory is called even though the procedure takes no parameters, so the call has
            /// the same shape as every other wrapper.
            /// </summary>
            public System.Collections.Generic.IEnumerable<Tables.EnvironmentServers> EnvironmentServers_GetEnvironmentServers()
            {
                return this.EnumerateTable<Tables.EnvironmentServers>("EnvironmentServers_GetEnvironmentServers", ArgFactory.EnvironmentServers_GetEnvironmentServers());
            }
            public Task<System.Collections.Generic.IList<Tables.EnvironmentServers>> EnvironmentServers_GetEnvironmentServersAsync()
            {
                return this.ExecuteTableAsync<Tables.EnvironmentServers>("EnvironmentServers_GetEnvironmentServers", ArgFactory.EnvironmentServers_GetEnvironmentServers());
            }
        #nullable restore
        #nullable disable
            /// <summary>
            /// Passes the token name, the execution id and an optional Lock_Sequence that defaults
            /// to null, and returns the scalar from ExecuteScalar. The trailing 2 is passed in both
            /// the synchronous and async versions and must stay the same in both.
            /// </summary>
            public Int32? ExclusiveLocks_EnterLock(String Token_Name, Int32? Execution_Id, Int32? Lock_Sequence = null)
            {
                return this.ExecuteScalar<Int32?>("ExclusiveLocks_EnterLock", ArgFactory.ExclusiveLocks_EnterLock(Token_Name, Execution_Id, Lock_Sequence), 2);
            }
            public Task<Int32?> ExclusiveLocks_EnterLockAsync(String Token_Name, Int32? Execution_Id, Int32? Lock_Sequence = null)
            {
                return this.ExecuteScalarAsync<Int32?>("ExclusiveLocks_EnterLock", ArgFactory.ExclusiveLocks_EnterLock(Token_Name, Execution_Id, Lock_Sequence), 2);
            }
        #nullable restore
        #nullable disable
            /// <summary>
            /// Takes the same Token_Name and Lock_Sequence pair that TryAcquireLock takes. How the
            /// database matches that pair is decided by the procedure.
            /// </summary>
            public void ExclusiveLocks_ReleaseLock(String Token_Name, Int32? Lock_Sequence)
            {
                this.ExecuteNonQuery("ExclusiveLocks_ReleaseLock", ArgFactory.ExclusiveLocks_ReleaseLock(Token_Name, Lock_Sequence));
            }
            public Task ExclusiveLocks_ReleaseLockAsync(String Token_Name, Int32? Lock_Sequence)
            {
                return this.ExecuteNonQueryAsync("ExclusiveLocks_ReleaseLock", ArgFactory.ExclusiveLocks_ReleaseLock(Token_Name, Lock_Sequence));
            }
        #nullable restore
        #nullable disable
            /// <summary>
            /// Returns a nullable YNIndicator rather than a bool. Callers must handle a null result
            /// as well as each enum value, and must not treat null as a no.
            /// </summary>
            public YNIndicator? ExclusiveLocks_TryAcquireLock(String Token_Name, Int32? Lock_Sequence, YNIndicator? Acquired_Indicator = null)
            {
                return this.ExecuteScalar<YNIndicator?>("ExclusiveLocks_TryAcquireLock", ArgFactory.ExclusiveLocks_TryAcquireLock(Token_Name, Lock_Sequence, Acquired_Indicator), 2);
            }
            public Task<YNIndicator?> ExclusiveLocks_TryAcquireLockAsync(String Token_Name, Int32? Lock_Sequence, YNIndicator? Acquired_Indicator = null)
            {
                return this.ExecuteScalarAsync<YNIndicator?>("ExclusiveLocks_TryAcquireLock", ArgFactory.ExclusiveLocks_TryAcquireLock(Token_Name, Lock_Sequence, Acquired_Indicator), 2);
            }
        #nullable restore
        #nullable disable
            /// <summary>
            /// ServerId_Csv is one string of ids. A null or empty string is forwarded unchanged.
            /// </summary>
            public void Executions_AddJobServers(Int32? Execution_Id, String ServerId_Csv)
            {
                this.ExecuteNonQuery("Executions_AddJobServers", ArgFactory.Executions_AddJobServers(Execution_Id, ServerId_Csv));
            }
            public Task Executions_AddJobServersAsync(Int32? Execution_Id, String ServerId_Csv)
            {
                return this.ExecuteNonQueryAsync("Executions_AddJobServers", ArgFactory.Executions_AddJobServers(Execution_Id, ServerId_Csv));
            }
        #nullable restore
        #nullable disable
            /// <summary>
            /// Generic over any row type that implements TableTypes.IScopedExecutionLogEntry, so
            /// callers can pass their own entry objects. The same constraint appears on both
            /// versions and must keep matching what ArgFactory.Executions_AddLogEntries accepts.
            /// </summary>
            public void Executions_AddLogEntries<TScopedExecutionLogEntry>(Int32? Execution_Id, Int32? Scope_Sequence, IEnumerable<TScopedExecutionLogEntry> LogEntries_Table, Int32? Start_Sequence) where TScopedExecutionLogEntry: TableTypes.IScopedExecutionLogEntry
            {
                this.ExecuteNonQuery("Executions_AddLogEntries", ArgFactory.Executions_AddLogEntries(Execution_Id, Scope_Sequence, LogEntries_Table, Start_Sequence));
            }
            public Task Executions_AddLogEntriesAsync<TScopedExecutionLogEntry>(Int32? Execution_Id, Int32? Scope_Sequence, IEnumerable<TScopedExecutionLogEntry> LogEntries_Table, Int32? Start_Sequence) where TScopedExecutionLogEntry: TableTypes.IScopedExecutionLogEntry
            {
                return this.ExecuteNonQueryAsync("Executions_AddLogEntries", ArgFactory.Executions_AddLogEntries(Execution_Id, Scope_Sequence, LogEntries_Table, Start_Sequence));
            }
        #nullable restore
        #nullable disable
            /// <summary>
            /// This is the single-entry counterpart of Executions_AddLogEntries. The text travels
            /// as VarBinaryInput rather than String, and LogEntry_Sequence is optional.
            /// </summary>
            public void Executions_AddLogEntry(Int32? Execution_Id, Int32? Scope_Sequence, Int32? LogEntry_Level, VarBinaryInput LogEntry_Text, DateTime? LogEntry_Date, Int32? LogEntry_Sequence = null)
            {
                this.ExecuteNonQuery("Executions_AddLogEntry", ArgFactory.Executions_AddLogEntry(Execution_Id, Scope_Sequence, LogEntry_Level, LogEntry_Text, LogEntry_Date, LogEntry_Sequence));
            }
            public Task Executions_AddLogEntryAsync(Int32? Execution_Id, Int32? Scope_Sequence, Int32? LogEntry_Level, VarBinaryInput LogEntry_Text, DateTime? LogEntry_Date, Int32? LogEntry_Sequence = null)
            {
                return this.ExecuteNonQueryAsync("Executions_AddLogEntry", ArgFactory.Executions_AddLogEntry(Execution_Id, Scope_Sequence, LogEntry_Level, LogEntry_Text, LogEntry_Date, LogEntry_Sequence));
            }
        #nullable restore
        #nullable disable
            /// <summary>
            /// Takes only the execution id and returns nothing. Any state change happens in the
            /// procedure and is not visible here.
            /// </summary>
            public void Executions_BeginExecution(Int32? Execution_Id)
            {
                this.ExecuteNonQuery("Executions_BeginExecution", ArgFactory.Executions_BeginExecution(Execution_Id));
            }
            public Task Executions_BeginExecutionAsync(Int32? Execution_Id)
            {
                return this.ExecuteNonQueryAsync("Executions_BeginExecution", ArgFactory.Executions_BeginExecution(Execution_Id));
            }
        #nullable restore
        #nullable disable
            /// <summary>
            /// Passes the canceling user's name along with the execution id, both exactly as given.
            /// </summary>
            public void Executions_CancelExecution(Int32? Execution_Id, String CanceledBy_User_Name)
            {
                this.ExecuteNonQuery("Executions_CancelExecution", ArgFactory.Executions_CancelExecution(Execution_Id, CanceledBy_User_Name));
            }
            public Task Executions_CancelExecutionAsync(Int32? Execution_Id, String CanceledBy_User_Name)
            {
                return this.ExecuteNonQueryAsync("Executions_CancelExecution", ArgFactory.Executions_CancelExecution(Execution_Id, CanceledBy_User_Name));
            }
        #nullable restore
        #nullable disable
            /// <summary>
            /// End_Date and ExecutionStatus_Code default to null. A caller can therefore complete
            /// an execution with only its id and leave those values to the procedure.
            /// </summary>
            public void Executions_CompleteExecution(Int32? Execution_Id, DateTime? End_Date = null, String ExecutionStatus_Code = null)
            {
                this.ExecuteNonQuery("Executions_CompleteExecution", ArgFactory.Executions_CompleteExecution(Execution_Id, End_Date, ExecutionStatus_Code));
            }
            public Task Executions_CompleteExecutionAsync(Int32? Execution_Id, DateTime? End_Date = null, String ExecutionStatus_Code = null)
            {
                return this.ExecuteNonQueryAsync("Executions_CompleteExecution", ArgFactory.Executions_CompleteExecution(Execution_Id, End_Date, ExecutionStatus_Code));
            }
        #nullable restore
        #nullable disable
            /// <summary>
            /// HighestLogEntry_Level and SetHighest_Indicator are optional. Because the indicator
            /// is a nullable YNIndicator, leaving it out sends null rather than a no.
            /// </summary>
            public void Executions_CompleteLogScope(Int32? Execution_Id, Int32? Scope_Sequence, DateTime? End_Date, Int32? HighestLogEntry_Level = null, YNIndicator? SetHighest_Indicator = null)
            {
                this.ExecuteNonQuery("Executions_CompleteLogScope", ArgFactory.Executions_CompleteLogScope(Execution_Id, Scope_Sequence, End_Date, HighestLogEntry_Level, SetHighest_Indicator));
            }
            public Task Executions_CompleteLogScopeAsync(Int32? Execution_Id, Int32? Scope_Sequence, DateTime? End_Date, Int32? HighestLogEntry_Level = null, YNIndicator? SetHighest_Indicator = null)
            {
                return this.ExecuteNonQueryAsync("Executions_CompleteLogScope", ArgFactory.Executions_CompleteLogScope(Execution_Id, Scope_Sequence, End_Date, HighestLogEntry_Level, SetHighest_Indicator));
            }
        #nullable restore
        #nullable disable
            /// <summary>
            /// Of the ten parameters, only ExecutionType_Code is required. Named arguments are the
            /// safer way to call it, because adjacent parameters share types, such as DateTime?
            /// followed by two Strings, and Job_Id next to Server_Id. The trailing 9 goes to
            /// ExecuteScalar here and in the async version.
            /// </summary>
            public Int32? Executions_CreateExecution(String ExecutionType_Code, DateTime? Start_Date = null, String ExecutionRunState_Code = null, String ExecutionType_Name = null, String Execution_Configuration = null, Int32? Job_Id = null, Int32? Server_Id = null, YNIndicator? AssignClusterNode_Indicator = null, String CreatedBy_User_Name = null, Int32? Execution_Id = null)
            {
                return this.ExecuteScalar<Int32?>("Executions_CreateExecution", ArgFactory.Executions_CreateExecution(ExecutionType_Code, Start_Date, ExecutionRunState_Code, ExecutionType_Name, Execution_Configuration, Job_Id, Server_Id, AssignClusterNode_Indicator, CreatedBy_User_Name, Execution_Id), 9);
            }
            public Task<Int32?> Executions_CreateExecutionAsync(String ExecutionType_Code, DateTime? Start_Date = null, String ExecutionRunState_Code = null, String ExecutionType_Name = null, String Execution_Configuration = null, Int32? Job_Id = null, Int32? Server_Id = null, YNIndicator? AssignClusterNode_Indicator = null, String CreatedBy_User_Name = null, Int32? Execution_Id = null)
            {
                return this.ExecuteScalarAsync<Int32?>("Executions_CreateExecution", ArgFactory.Executions_CreateExecution(ExecutionType_Code, Start_Date, ExecutionRunState_Code, ExecutionType_Name, Execution_Configuration, Job_Id, Server_Id, AssignClusterNode_Indicator, CreatedBy_User_Name, Execution_Id), 9);
            }
        #nullable restore
        #nullable disable
            /// <summary>
            /// Scope_Name travels as VarBinaryInput. Parent_Scope_Sequence is required in the
            /// signature but may be null, and Scope_Sequence is optional. The trailing 4 is passed
            /// to ExecuteScalar in both versions.
            /// </summary>
            public Int32? Executions_CreateLogScope(Int32? Execution_Id, VarBinaryInput Scope_Name, Int32? Parent_Scope_Sequence, DateTime? Start_Date, Int32? Scope_Sequence = null)
            {
                return this.ExecuteScalar<Int32?>("Executions_CreateLogScope", ArgFactory.Executions_CreateLogScope(Execution_Id, Scope_Name, Parent_Scope_Sequence, Start_Date, Scope_Sequence), 4);
            }
            public Task<Int32?> Executions_CreateLogScopeAsync(Int32? Execution_Id, VarBinaryInput Scope_Name, Int32? Parent_Scope_Sequence, DateTime? Start_Date, Int32? Scope_Sequence = null)
            {
                return this.ExecuteScalarAsync<Int32?>("Executions_CreateLogScope", ArgFactory.Executions_CreateLogScope(Execution_Id, Scope_Name, Parent_Scope_Sequence, Start_Date, Scope_Sequence), 4);
            }
        #nullable restore
        #nullable disable
            /// <summary>
            /// Passes only the id. Whether related rows are also removed is decided in the
            /// database.
            /// </summary>
            public void Executions_DeleteExecution(Int32? Execution_Id)
            {
                this.ExecuteNonQuery("Executions_DeleteExecution", ArgFactory.Executions_DeleteExecution(Execution_Id));
            }
            public Task Executions_DeleteExecutionAsync(Int32? Execution_Id)
            {
                return this.ExecuteNonQueryAsync("Executions_DeleteExecution", ArgFactory.Executions_DeleteExecution(Execution_Id));
            }
        #nullable restore
        #nullable disable
            /// <summary>
            /// Returns the Executions_Extended row from ExecuteRow, which is the same row type the
            /// execution list queries below return.
            /// </summary>
            public Tables.Executions_Extended Executions_GetExecution(Int32? Execution_Id)
            {
                return this.ExecuteRow<Tables.Executions_Extended>("Executions_GetExecution", ArgFactory.Executions_GetExecution(Execution_Id));
            }
            public Task<Tables.Executions_Extended> Executions_GetExecutionAsync(Int32? Execution_Id)
            {
                return this.ExecuteRowAsync<Tables.Executions_Extended>("Executions_GetExecution", ArgFactory.Executions_GetExecution(Execution_Id));
            }
        #nullable restore
        #nullable disable
            /// <summary>
            /// Returns ScopedExecutionLogs rows, one per scope. The entry queries below return
            /// ScopedExecutionLogEntries rows instead.
            /// </summary>
            public System.Collections.Generic.IEnumerable<Tables.ScopedExecutionLogs> Executions_GetExecutionLogScopes(Int32? Execution_Id)
            {
                return this.EnumerateTable<Tables.ScopedExecutionLogs>("Executions_GetExecutionLogScopes", ArgFactory.Executions_GetExecutionLogScopes(Execution_Id));
            }
            public Task<System.Collections.Generic.IList<Tables.ScopedExecutionLogs>> Executions_GetExecutionLogScopesAsync(Int32? Execution_Id)
            {
                return this.ExecuteTableAsync<Tables.ScopedExecutionLogs>("Executions_GetExecutionLogScopes", ArgFactory.Executions_GetExecutionLogScopes(Execution_Id));
            }
        #nullable restore
        #nullable disable
            /// <summary>
            /// All four filters default to null and go to the procedure unchanged, so any filtering
            /// and any limit from Execution_Count happen in the database.
            /// </summary>
            public System.Collections.Generic.IEnumerable<Tables.Executions_Extended> Executions_GetExecutions(Int32? Execution_Count = null, String ExecutionRunState_Code = null, String ExecutionStatus_Code = null, String ExecutionType_Code = null)
            {
                return this.EnumerateTable<Tables.Executions_Extended>("Executions_GetExecutions", ArgFactory.Executions_GetExecutions(Execution_Count, ExecutionRunState_Code, ExecutionStatus_Code, ExecutionType_Code));
            }
            public Task<System.Collections.Generic.IList<Tables.Executions_Extended>> Executions_GetExecutionsAsync(Int32? Execution_Count = null, String ExecutionRunState_Code = null, String ExecutionStatus_Code = null, String ExecutionType_Code = null)
            {
                return this.ExecuteTableAsync<Tables.Executions_Extended>("Executions_GetExecutions", ArgFactory.Executions_GetExecutions(Execution_Count, ExecutionRunState_Code, ExecutionStatus_Code, ExecutionType_Code));
            }
        #nullable restore
        #nullable disable
            /// <summary>
            /// Takes the same filters as Executions_GetExecutions, plus Server_Id in front of them.
            /// Server_Id has no default but can still be null.
            /// </summary>
            public System.Collections.Generic.IEnumerable<Tables.Executions_Extended> Executions_GetExecutionsForServer(Int32? Server_Id, Int32? Execution_Count = null, String ExecutionRunState_Code = null, String ExecutionStatus_Code = null, String ExecutionType_Code = null)
            {
                return this.EnumerateTable<Tables.Executions_Extended>("Executions_GetExecutionsForServer", ArgFactory.Executions_GetExecutionsForServer(Server_Id, Execution_Count, ExecutionRunState_Code, ExecutionStatus_Code, ExecutionType_Code));
            }
            public Task<System.Collections.Generic.IList<Tables.Executions_Extended>> Executions_GetExecutionsForServerAsync(Int32? Server_Id, Int32? Execution_Count = null, String ExecutionRunState_Code = null, String ExecutionStatus_Code = null, String ExecutionType_Code = null)
            {
                return this.ExecuteTableAsync<Tables.Executions_Extended>("Executions_GetExecutionsForServer", ArgFactory.Executions_GetExecutionsForServer(Server_Id, Execution_Count, ExecutionRunState_Code, ExecutionStatus_Code, ExecutionType_Code));
            }
        #nullable restore
        #nullable disable
            /// <summary>
            /// ClusterNode_Id defaults to null, and the procedure chooses which rows to return.
            /// </summary>
            public System.Collections.Generic.IEnumerable<Tables.Executions_Extended> Executions_GetExecutionsToExecuteOrCancel(Int32? ClusterNode_Id = null)
            {
                return this.EnumerateTable<Tables.Executions_Extended>("Executions_GetExecutionsToExecuteOrCancel", ArgFactory.Executions_GetExecutionsToExecuteOrCancel(ClusterNode_Id));
            }
            public Task<System.Collections.Generic.IList<Tables.Executions_Extended>> Executions_GetExecutionsToExecuteOrCancelAsync(Int32? ClusterNode_Id = null)
            {
                return this.ExecuteTableAsync<Tables.Executions_Extended>("Executions_GetExecutionsToExecuteOrCancel", ArgFactory.Executions_GetExecutionsToExecuteOrCancel(ClusterNode_Id));
            }
        #nullable restore
        #nullable disable
            /// <summary>
            /// IncludeDebug_Indicator has no default here, unlike the other indicator arguments in
            /// this file. Callers must pass it explicitly, even if the value is null.
            /// </summary>
            public System.Collections.Generic.IEnumerable<Tables.ScopedExecutionLogEntries> Executions_GetLogEntries(Int32? Execution_Id, Int32? Scope_Sequence, Int32? Minimum_Scope_HighestLogEntry_Level, YNIndicator? IncludeDebug_Indicator)
            {
                return this.EnumerateTable<Tables.ScopedExecutionLogEntries>("Executions_GetLogEntries", ArgFactory.Executions_GetLogEntries(Execution_Id, Scope_Sequence, Minimum_Scope_HighestLogEntry_Level, IncludeDebug_Indicator));
            }
            public Task<System.Collections.Generic.IList<Tables.ScopedExecutionLogEntries>> Executions_GetLogEntriesAsync(Int32? Execution_Id, Int32? Scope_Sequence, Int32? Minimum_Scope_HighestLogEntry_Level, YNIndicator? IncludeDebug_Indicator)
            {
                return this.ExecuteTableAsync<Tables.ScopedExecutionLogEntries>("Executions_GetLogEntries", ArgFactory.Executions_GetLogEntries(Execution_Id, Scope_Sequence, Minimum_Scope_HighestLogEntry_Level, IncludeDebug_Indicator));
            }
        #nullable restore
        #nullable disable
            /// <summary>
            /// Takes a minimum entry sequence instead of a scope. It returns the same
            /// ScopedExecutionLogEntries shape as Executions_GetLogEntries, so the same reading
            /// code can handle both.
            /// </summary>
            public System.Collections.Generic.IEnumerable<Tables.ScopedExecutionLogEntries> Executions_GetPartialExecutionLog(Int32? Execution_Id, Int32? Minimum_LogEntry_Sequence, YNIndicator? IncludeDebug_Indicator)
            {
                return this.EnumerateTable<Tables.ScopedExecutionLogEntries>("Executions_GetPartialExecutionLog", ArgFactory.Executions_GetPartialExecutionLog(Execution_Id, Minimum_LogEntry_Sequence, IncludeDebug_Indicator));
            }
            public Task<System.Collections.Generic.IList<Tables.ScopedExecutionLogEntries>> Executions_GetPartialExecutionLogAsync(Int32? Execution_Id, Int32? Minimum_LogEntry_Sequence, YNIndicator? IncludeDebug_Indicator)
            {
                return this.ExecuteTableAsync<Tables.ScopedExecutionLogEntries>("Executions_GetPartialExecutionLog", ArgFactory.Executions_GetPartialExecutionLog(Execution_Id, Minimum_LogEntry_Sequence, IncludeDebug_Indicator));
            }
        #nullable restore
        #nullable disable
            /// <summary>
            /// Takes no arguments and returns nothing. All of its work happens in the procedure.
            /// </summary>
            public void Executions_ServiceStartCleanup()
            {
                this.ExecuteNonQuery("Executions_ServiceStartCleanup", ArgFactory.Executions_ServiceStartCleanup());
            }
            public Task Executions_ServiceStartCleanupAsync()
            {
                return this.ExecuteNonQueryAsync("Executions_ServiceStartCleanup", ArgFactory.Executions_ServiceStartCleanup());
            }
        #nullable restore
        #nullable disable
            /// <summary>
            /// Both ids are nullable and are forwarded as given.
            /// </summary>
            public void Executions_SetLatestOnServerRole(Int32? ServerRole_Id, Int32? LatestRemediation_Execution_Id)
            {
                this.ExecuteNonQuery("Executions_SetLatestOnServerRole", ArgFactory.Executions_SetLatestOnServerRole(ServerRole_Id, LatestRemediation_Execution_Id));
            }
            public Task Executions_SetLatestOnServerRoleAsync(Int32? ServerRole_Id, Int32? LatestRemediation_Execution_Id)
            {
                return this.ExecuteNonQueryAsync("Executions_SetLatestOnServerRole", ArgFactory.Executions_SetLatestOnServerRole(ServerRole_Id, LatestRemediation_Execution_Id));
            }
        #nullable restore
        #nullable disable
            /// <summary>
            /// Either execution id may be left null, and all three arguments are passed through as
            /// given.
            /// </summary>
            public void Executions_SetLatestOnServers(String ServerId_Csv, Int32? LatestCollection_Execution_Id = null, Int32? LatestRemediation_Execution_Id = null)
            {
                this.ExecuteNonQuery("Executions_SetLatestOnServers", ArgFactory.Executions_SetLatestOnServers(ServerId_Csv, LatestCollection_Execution_Id, LatestRemediation_Execution_Id));
            }
            public Task Executions_SetLatestOnServersAsync(String ServerId_Csv, Int32? LatestCollection_Execution_Id = null, Int32? LatestRemediation_Execution_Id = null)
            {
                return this.ExecuteNonQueryAsync("Executions_SetLatestOnServers", ArgFactory.Executions_SetLatestOnServers(ServerId_Csv, LatestCollection_Execution_Id, LatestRemediation_Execution_Id));
            }
        #nullable restore
        #nullable disable
            /// <summary>
            /// LastRun_Date is optional. JobState_Code is a plain string rather than an enum, so
            /// any value reaches the procedure without a check here.
            /// </summary>
            public void Executions_UpdateJobState(Int32? Job_Id, String JobState_Code, DateTime? LastRun_Date = null)
            {
                this.ExecuteNonQuery("Executions_UpdateJobState", ArgFactory.Executions_UpdateJobState(Job_Id, JobState_Code, LastRun_Date));
            }
            public Task Executions_UpdateJobStateAsync(Int32? Job_Id, String JobState_Code, DateTime? LastRun_Date = null)
            {
                return this.ExecuteNonQueryAsync("Executions_UpdateJobState", ArgFactory.Executions_UpdateJobState(Job_Id, JobState_Code, LastRun_Date));
            }
        #nullable restore
        #nullable disable
            /// <summary>
            /// Calls a procedure named HandleError with no arguments. No exception details are
            /// passed from this side, and nothing is returned.
            /// </summary>
            public void HandleError()
            {
                this.ExecuteNonQuery("HandleError", ArgFactory.HandleError());
            }
            public Task HandleErrorAsync()
            {
                return this.ExecuteNonQueryAsync("HandleError", ArgFactory.HandleError());
            }
        #nullable restore
        #nullable disable
            /// <summary>
            /// Unlike the other wrappers, this method reads seven result sets from a single call
            /// and packs them into a DB.Outputs.Infrastructure_GetInfrastructure object. It has no
            /// async twin.
            /// </summary>
            public DB.Outputs.Infrastructure_GetInfrastructure Infrastructure_GetInfrastructure()
            {
                // args is kept in a local variable because it is used twice: once for the call and
                // again for CopyOutputValues.
                var args = ArgFactory.Infrastructure_GetInfrastructure();
                // MultipleResultSets makes Execute return a result that can hold several sets. The
                // using block disposes that result once the output object is built, and also when
                // a read throws.
                using (var ____result = this.Execute("Infrastructure_GetInfrastructure", args, Privobex.Data.DatabaseCommandReturnType.MultipleResultSets))
                {
                    // The seven reads depend on position and must follow the order in which the
                    // procedure returns its sets. Swapping two lines would map a set onto the
                    // wrong row type.
                    var Servers_Slim = Privobex.Data.DatabaseContext.ReadAndAdvance<Tables.Servers_Slim>(____result); 
                    var Environments_Slim = Privobex.Data.DatabaseContext.ReadAndAdvance<Tables.Environments_Slim>(____result); 
                    var ServerRoles_Slim = Privobex.Data.DatabaseContext.ReadAndAdvance<Tables.ServerRoles_Slim>(____result); 
                    var EnvironmentServers = Privobex.Data.DatabaseContext.ReadAndAdvance<Tables.EnvironmentServers>(____result); 
                    var ServerRoleServers_Slim = Privobex.Data.DatabaseContext.ReadAndAdvance<Tables.ServerRoleServers_Slim>(____result); 
                    var ServerRoleDependencies_Extended = Privobex.Data.DatabaseContext.ReadAndAdvance<Tables.ServerRoleDependencies_Extended>(____result); 
                    var Variables = Privobex.Data.DatabaseContext.ReadAndAdvance<Tables.Variables>(____result); 
                    // This runs only after all seven reads and before the result is disposed. It
                    // copies output values from the result back into args.
                    ____result.CopyOutputValues(args);
                    // Each property receives the set with the same name. The order of the
                    // initializer does not matter, but the order of the reads above does.
                    return new DB.Outputs.Infrastructure_GetInfrastructure{Servers_Slim = Servers_Slim, Environments_Slim = Environments_Slim, ServerRoles_Slim = ServerRoles_Slim, EnvironmentServers = EnvironmentServers, ServerRoleServers_Slim = ServerRoleServers_Slim, ServerRoleDependencies_Extended = ServerRoleDependencies_Extended, Variables = Variables};
                }
            }
        #nullable restore
        }
    }
}
