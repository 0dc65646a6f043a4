/*
 * Provides static entry points for data about jobs, executions, log messages, notifications,
 * messages between cluster nodes, infrastructure and rafts, and each one passes its arguments
 * unchanged and in the same order to the member of the same name on Context.Default. Most
 * operations come in a blocking form and a Task-returning form, and the only state they share is
 * whichever instance Context.Default holds at the moment of the call. Blocking forms that return
 * rows copy them into a new List with ToList before returning, while the asynchronous forms hand
 * back Context's task as it is, without awaiting it. Neither form adds validation, retries or
 * error handling, so any failure from Context reaches the caller directly.
 */
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Data.Common;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Threading.Tasks;
using Privobex.Data;

#nullable disable

namespace Privobex.Otter.Data
{
    public static partial class DB
    {
        /// <summary>
        /// Returns the log scopes of one execution. Execution_Id is nullable only because it is
        /// passed straight through, and Context decides how a null id is handled.
        /// </summary>
        public static IList<Tables.ScopedExecutionLogs> Executions_GetExecutionLogScopes(int? Execution_Id)
        {
            // ToList forces full enumeration here, so every row is read before the method returns,
            // and the caller gets a List it can index and count without going back to Context.
            return Context.Default.Executions_GetExecutionLogScopes(Execution_Id).ToList();
        }

        /// <summary>
        /// This form does not call ToList, so the IList produced by the task is the one Context
        /// builds. The method is not marked async, so an exception thrown while Context creates the
        /// task escapes from this call itself rather than from the await.
        /// </summary>
        public static Task<IList<Tables.ScopedExecutionLogs>> Executions_GetExecutionLogScopesAsync(int? Execution_Id)
        {
            return Context.Default.Executions_GetExecutionLogScopesAsync(Execution_Id);
        }

        /// <summary>
        /// All four filters default to null, so Executions_GetExecutions() sends four nulls. For
        /// example, Executions_GetExecutions(10) passes 10 as Execution_Count and null for each of
        /// the three codes.
        /// </summary>
        public static IList<Tables.Executions_Extended> Executions_GetExecutions(int? Execution_Count = null, string ExecutionRunState_Code = null, string ExecutionStatus_Code = null, string ExecutionType_Code = null)
        {
            return Context.Default.Executions_GetExecutions(Execution_Count, ExecutionRunState_Code, ExecutionStatus_Code, ExecutionType_Code).ToList();
        }

        /// <summary>
        /// Keeps the same parameter order and null defaults as the blocking overload, so moving a
        /// caller between the two needs only an await and no change to the arguments.
        /// </summary>
        public static Task<IList<Tables.Executions_Extended>> Executions_GetExecutionsAsync(int? Execution_Count = null, string ExecutionRunState_Code = null, string ExecutionStatus_Code = null, string ExecutionType_Code = null)
        {
            return Context.Default.Executions_GetExecutionsAsync(Execution_Count, ExecutionRunState_Code, ExecutionStatus_Code, ExecutionType_Code);
        }

        /// <summary>
        /// Server_Id comes first and has no default, so it must be written out even when it is
        /// null. The remaining filters follow in the same order as in Executions_GetExecutions.
        /// </summary>
        public static IList<Tables.Executions_Extended> Executions_GetExecutionsForServer(int? Server_Id, int? Execution_Count = null, string ExecutionRunState_Code = null, string ExecutionStatus_Code = null, string ExecutionType_Code = null)
        {
            return Context.Default.Executions_GetExecutionsForServer(Server_Id, Execution_Count, ExecutionRunState_Code, ExecutionStatus_Code, ExecutionType_Code).ToList();
        }

        public static Task<IList<Tables.Executions_Extended>> Executions_GetExecutionsForServerAsync(int? Server_Id, int? Execution_Count = null, string ExecutionRunState_Code = null, string ExecutionStatus_Code = null, string ExecutionType_Code = null)
        {
            // The task is returned without being awaited, so the rows come back in whatever
            // collection Context chose, not in a List built by this wrapper.
            return Context.Default.Executions_GetExecutionsForServerAsync(Server_Id, Execution_Count, ExecutionRunState_Code, ExecutionStatus_Code, ExecutionType_Code);
        }

        /// <summary>
        /// Leaving out ClusterNode_Id sends null to Context, and Context decides which executions a
        /// null node returns.
        /// </summary>
        public static IList<Tables.Executions_Extended> Executions_GetExecutionsToExecuteOrCancel(int? ClusterNode_Id = null)
        {
            return Context.Default.Executions_GetExecutionsToExecuteOrCancel(ClusterNode_Id).ToList();
        }

        public static Task<IList<Tables.Executions_Extended>> Executions_GetExecutionsToExecuteOrCancelAsync(int? ClusterNode_Id = null)
        {
            return Context.Default.Executions_GetExecutionsToExecuteOrCancelAsync(ClusterNode_Id);
        }

        /// <summary>
        /// In this blocking form all four arguments are required, while the asynchronous overload
        /// lets the last three be left out. The call Executions_GetLogEntries(5, null, null, null)
        /// therefore forwards the same values as Executions_GetLogEntriesAsync(5).
        /// </summary>
        public static IList<Tables.ScopedExecutionLogEntries> Executions_GetLogEntries(int? Execution_Id, int? Scope_Sequence, int? Minimum_Scope_HighestLogEntry_Level, YNIndicator? IncludeDebug_Indicator)
        {
            return Context.Default.Executions_GetLogEntries(Execution_Id, Scope_Sequence, Minimum_Scope_HighestLogEntry_Level, IncludeDebug_Indicator).ToList();
        }

        public static Task<IList<Tables.ScopedExecutionLogEntries>> Executions_GetLogEntriesAsync(int? Execution_Id, int? Scope_Sequence = null, int? Minimum_Scope_HighestLogEntry_Level = null, YNIndicator? IncludeDebug_Indicator = null)
        {
            return Context.Default.Executions_GetLogEntriesAsync(Execution_Id, Scope_Sequence, Minimum_Scope_HighestLogEntry_Level, IncludeDebug_Indicator);
        }

        /// <summary>
        /// Minimum_LogEntry_Sequence is forwarded as given and no position is stored here. A caller
        /// that reads a log in several pieces has to track the sequence it last received and pass
        /// the next lower bound itself.
        /// </summary>
        public static IList<Tables.ScopedExecutionLogEntries> Executions_GetPartialExecutionLog(int? Execution_Id, int? Minimum_LogEntry_Sequence, YNIndicator? IncludeDebug_Indicator)
        {
            return Context.Default.Executions_GetPartialExecutionLog(Execution_Id, Minimum_LogEntry_Sequence, IncludeDebug_Indicator).ToList();
        }

        public static Task<IList<Tables.ScopedExecutionLogEntries>> Executions_GetPartialExecutionLogAsync(int? Execution_Id, int? Minimum_LogEntry_Sequence, YNIndicator? IncludeDebug_Indicator)
        {
            return Context.Default.Executions_GetPartialExecutionLogAsync(Execution_Id, Minimum_LogEntry_Sequence, IncludeDebug_Indicator);
        }

        /// <summary>
        /// Takes no arguments and returns nothing, so the whole effect is whatever Context.Default
        /// performs. Nothing here limits how often or when it runs.
        /// </summary>
        public static void Executions_ServiceStartCleanup()
        {
            Context.Default.Executions_ServiceStartCleanup();
        }

        public static Task Executions_ServiceStartCleanupAsync()
        {
            // Returns Context's task without awaiting it, so completion and failure are seen only
            // by whoever awaits the returned Task.
            return Context.Default.Executions_ServiceStartCleanupAsync();
        }

        /// <summary>
        /// Both ids are forwarded as given. A null LatestRemediation_Execution_Id is sent as null,
        /// not skipped.
        /// </summary>
        public static void Executions_SetLatestOnServerRole(int? ServerRole_Id, int? LatestRemediation_Execution_Id)
        {
            Context.Default.Executions_SetLatestOnServerRole(ServerRole_Id, LatestRemediation_Execution_Id);
        }

        public static Task Executions_SetLatestOnServerRoleAsync(int? ServerRole_Id, int? LatestRemediation_Execution_Id)
        {
            return Context.Default.Executions_SetLatestOnServerRoleAsync(ServerRole_Id, LatestRemediation_Execution_Id);
        }

        /// <summary>
        /// ServerId_Csv is forwarded as one string and is not split, parsed or checked here, so
        /// building it correctly is up to the caller. Both execution ids default to null when left
        /// out.
        /// </summary>
        public static void Executions_SetLatestOnServers(string ServerId_Csv, int? LatestCollection_Execution_Id = null, int? LatestRemediation_Execution_Id = null)
        {
            Context.Default.Executions_SetLatestOnServers(ServerId_Csv, LatestCollection_Execution_Id, LatestRemediation_Execution_Id);
        }

        public static Task Executions_SetLatestOnServersAsync(string ServerId_Csv, int? LatestCollection_Execution_Id = null, int? LatestRemediation_Execution_Id = null)
        {
            return Context.Default.Executions_SetLatestOnServersAsync(ServerId_Csv, LatestCollection_Execution_Id, LatestRemediation_Execution_Id);
        }

        /// <summary>
        /// LastRun_Date defaults to null, so a call that changes only JobState_Code sends null for
        /// the date. Context decides what that null means for the stored date.
        /// </summary>
        public static void Executions_UpdateJobState(int? Job_Id, string JobState_Code, DateTime? LastRun_Date = null)
        {
            Context.Default.Executions_UpdateJobState(Job_Id, JobState_Code, LastRun_Date);
        }

        public static Task Executions_UpdateJobStateAsync(int? Job_Id, string JobState_Code, DateTime? LastRun_Date = null)
        {
            return Context.Default.Executions_UpdateJobStateAsync(Job_Id, JobState_Code, LastRun_Date);
        }

        /// <summary>
        /// Takes no arguments, so this wrapper carries no error information of its own. The call is
        /// forwarded exactly as made.
        /// </summary>
        public static void HandleError()
        {
            Context.Default.HandleError();
        }

        public static Task HandleErrorAsync()
        {
            return Context.Default.HandleErrorAsync();
        }

        /// <summary>
        /// Returns a single Outputs object rather than a list, so no ToList step applies and the
        /// object from Context is handed back as received.
        /// </summary>
        public static Outputs.Infrastructure_GetInfrastructure Infrastructure_GetInfrastructure()
        {
            return Context.Default.Infrastructure_GetInfrastructure();
        }

        public static Task<Outputs.Infrastructure_GetInfrastructure> Infrastructure_GetInfrastructureAsync()
        {
            // The task from Context is returned directly, and the object it yields is the same
            // shape as the one the blocking form returns.
            return Context.Default.Infrastructure_GetInfrastructureAsync();
        }

        /// <summary>
        /// Every parameter except Job_Name is optional and defaults to null. The returned int? is
        /// Context's result unchanged, so a caller that needs the new job id has to check it for
        /// null.
        /// </summary>
        public static int? Jobs_CreateNonRecurringJob(string Job_Name, string Job_Configuration = null, string TriggeredByTemplate_Name = null, DateTime? Start_Date = null, string CreatedBy_User_Name = null, int? Execution_Id = null)
        {
            return Context.Default.Jobs_CreateNonRecurringJob(Job_Name, Job_Configuration, TriggeredByTemplate_Name, Start_Date, CreatedBy_User_Name, Execution_Id);
        }

        public static Task<int?> Jobs_CreateNonRecurringJobAsync(string Job_Name, string Job_Configuration = null, string TriggeredByTemplate_Name = null, DateTime? Start_Date = null, string CreatedBy_User_Name = null, int? Execution_Id = null)
        {
            // The task's result is the same int? the blocking form returns, and nothing here
            // unwraps or checks it.
            return Context.Default.Jobs_CreateNonRecurringJobAsync(Job_Name, Job_Configuration, TriggeredByTemplate_Name, Start_Date, CreatedBy_User_Name, Execution_Id);
        }

        /// <summary>
        /// Job_Id is optional and comes last. When it is left out Context receives null for it, and
        /// the returned int? comes straight from Context.
        /// </summary>
        public static int? Jobs_CreateRecurringJob(string Job_Name, string Job_Configuration, int? Job_Id = null)
        {
            return Context.Default.Jobs_CreateRecurringJob(Job_Name, Job_Configuration, Job_Id);
        }

        public static Task<int?> Jobs_CreateRecurringJobAsync(string Job_Name, string Job_Configuration, int? Job_Id = null)
        {
            return Context.Default.Jobs_CreateRecurringJobAsync(Job_Name, Job_Configuration, Job_Id);
        }

        /// <summary>
        /// Forwards the id only. Nothing here checks that the job exists, so the result for an
        /// unknown or null id is whatever Context does.
        /// </summary>
        public static void Jobs_DeleteJob(int? Job_Id)
        {
            Context.Default.Jobs_DeleteJob(Job_Id);
        }

        public static Task Jobs_DeleteJobAsync(int? Job_Id)
        {
            return Context.Default.Jobs_DeleteJobAsync(Job_Id);
        }

        /// <summary>
        /// Single-row lookup: the Jobs_Extended object comes from Context as it is, with no list
        /// wrapping and no null check, so callers must handle a null result if Context yields one.
        /// </summary>
        public static Tables.Jobs_Extended Jobs_GetJob(int? Job_Id)
        {
            return Context.Default.Jobs_GetJob(Job_Id);
        }

        public static Task<Tables.Jobs_Extended> Jobs_GetJobAsync(int? Job_Id)
        {
            return Context.Default.Jobs_GetJobAsync(Job_Id);
        }

        /// <summary>
        /// Here Execution_Count comes before Server_Id, the reverse of
        /// Executions_GetExecutionsForServer. A positional call such as Jobs_GetJobHistory(10, 3)
        /// therefore means a count of 10 for server 3.
        /// </summary>
        public static IList<Tables.Executions_Extended> Jobs_GetJobHistory(int? Execution_Count = null, int? Server_Id = null, string ExecutionStatus_Code = null)
        {
            return Context.Default.Jobs_GetJobHistory(Execution_Count, Server_Id, ExecutionStatus_Code).ToList();
        }

        public static Task<IList<Tables.Executions_Extended>> Jobs_GetJobHistoryAsync(int? Execution_Count = null, int? Server_Id = null, string ExecutionStatus_Code = null)
        {
            return Context.Default.Jobs_GetJobHistoryAsync(Execution_Count, Server_Id, ExecutionStatus_Code);
        }

        /// <summary>
        /// Takes no filters and copies every row Context returns into a new List.
        /// </summary>
        public static IList<Tables.Jobs_Extended> Jobs_GetJobHistoryForTemplates()
        {
            return Context.Default.Jobs_GetJobHistoryForTemplates().ToList();
        }

        public static Task<IList<Tables.Jobs_Extended>> Jobs_GetJobHistoryForTemplatesAsync()
        {
            return Context.Default.Jobs_GetJobHistoryForTemplatesAsync();
        }

        /// <summary>
        /// Accepts both a single JobState_Code and JobState_CodesCsv and forwards both unchanged.
        /// This wrapper does not decide how they combine when both are set.
        /// </summary>
        public static IList<Tables.Jobs_Extended> Jobs_GetJobs(string JobState_Code = null, int? Job_Count = null, string JobState_CodesCsv = null)
        {
            return Context.Default.Jobs_GetJobs(JobState_Code, Job_Count, JobState_CodesCsv).ToList();
        }

        public static Task<IList<Tables.Jobs_Extended>> Jobs_GetJobsAsync(string JobState_Code = null, int? Job_Count = null, string JobState_CodesCsv = null)
        {
            return Context.Default.Jobs_GetJobsAsync(JobState_Code, Job_Count, JobState_CodesCsv);
        }

        /// <summary>
        /// Disabled_Indicator is the only optional argument. Leaving it out sends null, which is
        /// not the same as sending an explicit YNIndicator value.
        /// </summary>
        public static void Jobs_UpdateRecurringJobConfiguration(int? Job_Id, string Job_Name, string Job_Configuration, YNIndicator? Disabled_Indicator = null)
        {
            Context.Default.Jobs_UpdateRecurringJobConfiguration(Job_Id, Job_Name, Job_Configuration, Disabled_Indicator);
        }

        public static Task Jobs_UpdateRecurringJobConfigurationAsync(int? Job_Id, string Job_Name, string Job_Configuration, YNIndicator? Disabled_Indicator = null)
        {
            return Context.Default.Jobs_UpdateRecurringJobConfigurationAsync(Job_Id, Job_Name, Job_Configuration, Disabled_Indicator);
        }

        /// <summary>
        /// Only Message_Text is required. Details_Bytes defaults to the default value of
        /// VarBinaryInput, the other optional arguments default to null, and all of them are
        /// forwarded in the declared order.
        /// </summary>
        public static void LogMessages_AddMessage(string Message_Text, int? Message_Level = null, string Category_Name = null, VarBinaryInput Details_Bytes = default, YNIndicator? ShowNotification_Indicator = null, int? Job_Id = null, int? Server_Id = null, int? Environment_Id = null)
        {
            Context.Default.LogMessages_AddMessage(Message_Text, Message_Level, Category_Name, Details_Bytes, ShowNotification_Indicator, Job_Id, Server_Id, Environment_Id);
        }

        public static Task LogMessages_AddMessageAsync(string Message_Text, int? Message_Level = null, string Category_Name = null, VarBinaryInput Details_Bytes = default, YNIndicator? ShowNotification_Indicator = null, int? Job_Id = null, int? Server_Id = null, int? Environment_Id = null)
        {
            return Context.Default.LogMessages_AddMessageAsync(Message_Text, Message_Level, Category_Name, Details_Bytes, ShowNotification_Indicator, Job_Id, Server_Id, Environment_Id);
        }

        /// <summary>
        /// Both filters are optional, so LogMessages_DeleteMessages() forwards two nulls. Context
        /// decides how much a call with neither filter removes, and nothing here checks it.
        /// </summary>
        public static void LogMessages_DeleteMessages(int? LogMessage_Id = null, string Category_Name = null)
        {
            Context.Default.LogMessages_DeleteMessages(LogMessage_Id, Category_Name);
        }

        public static Task LogMessages_DeleteMessagesAsync(int? LogMessage_Id = null, string Category_Name = null)
        {
            return Context.Default.LogMessages_DeleteMessagesAsync(LogMessage_Id, Category_Name);
        }

        /// <summary>
        /// Returns the categories as a new List built by ToList.
        /// </summary>
        public static IList<Tables.LogMessages_Categories> LogMessages_GetCategories()
        {
            return Context.Default.LogMessages_GetCategories().ToList();
        }

        public static Task<IList<Tables.LogMessages_Categories>> LogMessages_GetCategoriesAsync()
        {
            return Context.Default.LogMessages_GetCategoriesAsync();
        }

        /// <summary>
        /// Returns one message object, or whatever Context yields, with no ToList and no null
        /// check.
        /// </summary>
        public static Tables.LogMessages_Extended LogMessages_GetMessage(int? LogMessage_Id)
        {
            return Context.Default.LogMessages_GetMessage(LogMessage_Id);
        }

        public static Task<Tables.LogMessages_Extended> LogMessages_GetMessageAsync(int? LogMessage_Id)
        {
            return Context.Default.LogMessages_GetMessageAsync(LogMessage_Id);
        }

        /// <summary>
        /// Row_Count is first and required, though nullable, and the other filters default to null.
        /// For example, LogMessages_GetMessages(50) passes 50 as Row_Count and null for the five
        /// filters.
        /// </summary>
        public static IList<Tables.LogMessages_Extended> LogMessages_GetMessages(int? Row_Count, int? Message_Level = null, string Category_Name = null, int? Job_Id = null, int? Server_Id = null, int? Environment_Id = null)
        {
            return Context.Default.LogMessages_GetMessages(Row_Count, Message_Level, Category_Name, Job_Id, Server_Id, Environment_Id).ToList();
        }

        public static Task<IList<Tables.LogMessages_Extended>> LogMessages_GetMessagesAsync(int? Row_Count, int? Message_Level = null, string Category_Name = null, int? Job_Id = null, int? Server_Id = null, int? Environment_Id = null)
        {
            return Context.Default.LogMessages_GetMessagesAsync(Row_Count, Message_Level, Category_Name, Job_Id, Server_Id, Environment_Id);
        }

        /// <summary>
        /// Max_Count is forwarded as given, and this wrapper does not check it for zero, negative
        /// or null values.
        /// </summary>
        public static void LogMessages_PurgeOldMessages(int? Max_Count)
        {
            Context.Default.LogMessages_PurgeOldMessages(Max_Count);
        }

        public static Task LogMessages_PurgeOldMessagesAsync(int? Max_Count)
        {
            return Context.Default.LogMessages_PurgeOldMessagesAsync(Max_Count);
        }

        /// <summary>
        /// Message_Bytes is passed through without inspection, and the NodeMessages rows Context
        /// produces for the broadcast are copied into a new List.
        /// </summary>
        public static IList<Tables.NodeMessages> NodeMessages_BroadcastMessage(int? Source_ClusterNode_Id, VarBinaryInput Message_Bytes, YNIndicator? ResponseExpected_Indicator = null, string NodeType_Code = null)
        {
            return Context.Default.NodeMessages_BroadcastMessage(Source_ClusterNode_Id, Message_Bytes, ResponseExpected_Indicator, NodeType_Code).ToList();
        }

        public static Task<IList<Tables.NodeMessages>> NodeMessages_BroadcastMessageAsync(int? Source_ClusterNode_Id, VarBinaryInput Message_Bytes, YNIndicator? ResponseExpected_Indicator = null, string NodeType_Code = null)
        {
            return Context.Default.NodeMessages_BroadcastMessageAsync(Source_ClusterNode_Id, Message_Bytes, ResponseExpected_Indicator, NodeType_Code);
        }

        /// <summary>
        /// NodeMessage_Id is optional and comes last. It and ResponseTo_NodeMessage_Id default to
        /// null, and the returned int? is Context's result unchanged.
        /// </summary>
        public static int? NodeMessages_CreateMessage(int? Source_ClusterNode_Id, int? Target_ClusterNode_Id, VarBinaryInput Message_Bytes, int? ResponseTo_NodeMessage_Id = null, YNIndicator? ResponseExpected_Indicator = null, int? NodeMessage_Id = null)
        {
            return Context.Default.NodeMessages_CreateMessage(Source_ClusterNode_Id, Target_ClusterNode_Id, Message_Bytes, ResponseTo_NodeMessage_Id, ResponseExpected_Indicator, NodeMessage_Id);
        }

        public static Task<int?> NodeMessages_CreateMessageAsync(int? Source_ClusterNode_Id, int? Target_ClusterNode_Id, VarBinaryInput Message_Bytes, int? ResponseTo_NodeMessage_Id = null, YNIndicator? ResponseExpected_Indicator = null, int? NodeMessage_Id = null)
        {
            return Context.Default.NodeMessages_CreateMessageAsync(Source_ClusterNode_Id, Target_ClusterNode_Id, Message_Bytes, ResponseTo_NodeMessage_Id, ResponseExpected_Indicator, NodeMessage_Id);
        }

        public static IList<Tables.NodeMessages> NodeMessages_GetMessagesForNode(int? Target_ClusterNode_Id)
        {
            // Nothing is cached here, so each call asks Context again, and ToList reads all
            // messages for the node before returning.
            return Context.Default.NodeMessages_GetMessagesForNode(Target_ClusterNode_Id).ToList();
        }

        public static Task<IList<Tables.NodeMessages>> NodeMessages_GetMessagesForNodeAsync(int? Target_ClusterNode_Id)
        {
            return Context.Default.NodeMessages_GetMessagesForNodeAsync(Target_ClusterNode_Id);
        }

        /// <summary>
        /// Subject_Text and Body_Text have no defaults and are not trimmed or checked for length
        /// before they are forwarded.
        /// </summary>
        public static void Notifications_AddNotification(string Subject_Text, string Body_Text)
        {
            Context.Default.Notifications_AddNotification(Subject_Text, Body_Text);
        }

        public static Task Notifications_AddNotificationAsync(string Subject_Text, string Body_Text)
        {
            return Context.Default.Notifications_AddNotificationAsync(Subject_Text, Body_Text);
        }

        /// <summary>
        /// Forwards only the id, and no existence check is made here.
        /// </summary>
        public static void Notifications_DeleteNotification(int? Notification_Id)
        {
            Context.Default.Notifications_DeleteNotification(Notification_Id);
        }

        public static Task Notifications_DeleteNotificationAsync(int? Notification_Id)
        {
            return Context.Default.Notifications_DeleteNotificationAsync(Notification_Id);
        }

        public static Tables.Notifications Notifications_GetNotification(int? Notification_Id)
        {
            return Context.Default.Notifications_GetNotification(Notification_Id);
        }

        public static Task<Tables.Notifications> Notifications_GetNotificationAsync(int? Notification_Id)
        {
            return Context.Default.Notifications_GetNotificationAsync(Notification_Id);
        }

        /// <summary>
        /// Both arguments are required though nullable, so a caller must state
        /// IncludeUnread_Indicator explicitly, even as null.
        /// </summary>
        public static IList<Tables.Notifications> Notifications_GetNotifications(int? Row_Count, YNIndicator? IncludeUnread_Indicator)
        {
            return Context.Default.Notifications_GetNotifications(Row_Count, IncludeUnread_Indicator).ToList();
        }

        public static Task<IList<Tables.Notifications>> Notifications_GetNotificationsAsync(int? Row_Count, YNIndicator? IncludeUnread_Indicator)
        {
            return Context.Default.Notifications_GetNotificationsAsync(Row_Count, IncludeUnread_Indicator);
        }

        /// <summary>
        /// Has the same shape as LogMessages_PurgeOldMessages: one count, forwarded untouched.
        /// </summary>
        public static void Notifications_PurgeOldNotifications(int? Max_Count)
        {
            Context.Default.Notifications_PurgeOldNotifications(Max_Count);
        }

        public static Task Notifications_PurgeOldNotificationsAsync(int? Max_Count)
        {
            return Context.Default.Notifications_PurgeOldNotificationsAsync(Max_Count);
        }

        /// <summary>
        /// Read_Indicator is nullable and required. A null value is forwarded as null, and Context
        /// decides its effect.
        /// </summary>
        public static void Notifications_SetReadIndicator(int? Notification_Id, YNIndicator? Read_Indicator)
        {
            Context.Default.Notifications_SetReadIndicator(Notification_Id, Read_Indicator);
        }

        public static Task Notifications_SetReadIndicatorAsync(int? Notification_Id, YNIndicator? Read_Indicator)
        {
            return Context.Default.Notifications_SetReadIndicatorAsync(Notification_Id, Read_Indicator);
        }

        /// <summary>
        /// Raft_Id is optional and comes last, and the returned int? comes from Context. Whether a
        /// given call creates or updates is decided in Context, not in this wrapper.
        /// </summary>
        public static int? Rafts_CreateOrUpdateRaft(string Raft_Name, int? Environment_Id, string Raft_Configuration, YNIndicator? RestrictToPipelineRafts_Indicator, int? Raft_Id = null)
        {
            return Context.Default.Rafts_CreateOrUpdateRaft(Raft_Name, Environment_Id, Raft_Configuration, RestrictToPipelineRafts_Indicator, Raft_Id);
        }

        public static Task<int?> Rafts_CreateOrUpdateRaftAsync(string Raft_Name, int? Environment_Id, string Raft_Configuration, YNIndicator? RestrictToPipelineRafts_Indicator, int? Raft_Id = null)
        {
            return Context.Default.Rafts_CreateOrUpdateRaftAsync(Raft_Name, Environment_Id, Raft_Configuration, RestrictToPipelineRafts_Indicator, Raft_Id);
        }

        /// <summary>
        /// Seven values are forwarded in declared order, with RaftItem_Id last and optional.
        /// ModifiedOn_Date and ModifiedBy_User_Name are required, so callers supply the timestamp
        /// and user themselves rather than this wrapper filling them in.
        /// </summary>
        public static int? Rafts_CreateOrUpdateRaftItem(int? Raft_Id, int? RaftItemType_Code, string RaftItem_Name, DateTime? ModifiedOn_Date, string ModifiedBy_User_Name, VarBinaryInput Content_Bytes, int? RaftItem_Id = null)
        {
            return Context.Default.Rafts_CreateOrUpdateRaftItem(Raft_Id, RaftItemType_Code, RaftItem_Name, ModifiedOn_Date, ModifiedBy_User_Name, Content_Bytes, RaftItem_Id);
        }

        public static Task<int?> Rafts_CreateOrUpdateRaftItemAsync(int? Raft_Id, int? RaftItemType_Code, string RaftItem_Name, DateTime? ModifiedOn_Date, string ModifiedBy_User_Name, VarBinaryInput Content_Bytes, int? RaftItem_Id = null)
        {
            return Context.Default.Rafts_CreateOrUpdateRaftItemAsync(Raft_Id, RaftItemType_Code, RaftItem_Name, ModifiedOn_Date, ModifiedBy_User_Name, Content_Bytes, RaftItem_Id);
        }

        /// <summary>
        /// Forwards only the raft id.
        /// </summary>
        public static void Rafts_DeleteRaft(int? Raft_Id)
        {
            Context.Default.Rafts_DeleteRaft(Raft_Id);
        }

        public static Task Rafts_DeleteRaftAsync(int? Raft_Id)
        {
            return Context.Default.Rafts_DeleteRaftAsync(Raft_Id);
        }

        /// <summary>
        /// Addresses a raft item by raft id, type code and name rather than by RaftItem_Id.
        /// PurgeHistory_Indicator has no default, so callers must pass it explicitly.
        /// </summary>
        public static void Rafts_DeleteRaftItem(int? Raft_Id, int? RaftItemType_Code, string RaftItem_Name, YNIndicator? PurgeHistory_Indicator)
        {
            Context.Default.Rafts_DeleteRaftItem(Raft_Id, RaftItemType_Code, RaftItem_Name, PurgeHistory_Indicator);
        }

        public static Task Rafts_DeleteRaftItemAsync(int? Raft_Id, int? RaftItemType_Code, string RaftItem_Name, YNIndicator? PurgeHistory_Indicator)
        {
            return Context.Default.Rafts_DeleteRaftItemAsync(Raft_Id, RaftItemType_Code, RaftItem_Name, PurgeHistory_Indicator);
        }

        /// <summary>
        /// Unlike Rafts_DeleteRaftItem, this call addresses an item by RaftItem_Id together with a
        /// version number.
        /// </summary>
        public static void Rafts_DeleteRaftItemVersion(int? RaftItem_Id, int? RaftItemVersion_Number)
        {
            Context.Default.Rafts_DeleteRaftItemVersion(RaftItem_Id, RaftItemVersion_Number);
        }

        public static Task Rafts_DeleteRaftItemVersionAsync(int? RaftItem_Id, int? RaftItemVersion_Number)
        {
            return Context.Default.Rafts_DeleteRaftItemVersionAsync(RaftItem_Id, RaftItemVersion_Number);
        }

        /// <summary>
        /// Returns a single Rafts object from Context unchanged.
        /// </summary>
        public static Tables.Rafts Rafts_GetRaft(int? Raft_Id)
        {
            return Context.Default.Rafts_GetRaft(Raft_Id);
        }

        public static Task<Tables.Rafts> Rafts_GetRaftAsync(int? Raft_Id)
        {
            return Context.Default.Rafts_GetRaftAsync(Raft_Id);
        }

        /// <summary>
        /// Only Raft_Id is required, and IncludeContents_Indicator defaults to null and is
        /// forwarded as null.
        /// </summary>
        public static IList<Tables.RaftItems_Extended> Rafts_GetRaftItems(int? Raft_Id, int? RaftItemType_Code = null, string RaftItem_Name = null, YNIndicator? IncludeContents_Indicator = null)
        {
            // Because of the ToList copy, any content bytes in the returned rows are all held in
            // memory together once this method returns.
            return Context.Default.Rafts_GetRaftItems(Raft_Id, RaftItemType_Code, RaftItem_Name, IncludeContents_Indicator).ToList();
        }

        public static Task<IList<Tables.RaftItems_Extended>> Rafts_GetRaftItemsAsync(int? Raft_Id, int? RaftItemType_Code = null, string RaftItem_Name = null, YNIndicator? IncludeContents_Indicator = null)
        {
            return Context.Default.Rafts_GetRaftItemsAsync(Raft_Id, RaftItemType_Code, RaftItem_Name, IncludeContents_Indicator);
        }

        /// <summary>
        /// Returns the version rows for one item, copied into a new List.
        /// </summary>
        public static IList<Tables.RaftItemVersions> Rafts_GetRaftItemVersions(int? RaftItem_Id)
        {
            return Context.Default.Rafts_GetRaftItemVersions(RaftItem_Id).ToList();
        }

        public static Task<IList<Tables.RaftItemVersions>> Rafts_GetRaftItemVersionsAsync(int? RaftItem_Id)
        {
            return Context.Default.Rafts_GetRaftItemVersionsAsync(RaftItem_Id);
        }

        /// <summary>
        /// Takes no filters and buffers every row Context returns into a new List.
        /// </summary>
        public static IList<Tables.Rafts> Rafts_GetRafts()
        {
            return Context.Default.Rafts_GetRafts().ToList();
        }

        public static Task<IList<Tables.Rafts>> Rafts_GetRaftsAsync()
        {
            return Context.Default.Rafts_GetRaftsAsync();
        }

        /// <summary>
        /// Returns Context's task directly, and no ToList is applied to its rows.
        /// </summary>
        public static Task<IList<Tables.DiscoveredRaftItems_Extended>> Rafts_GetDiscoveredItemsAsync()
        {
            return Context.Default.Rafts_GetDiscoveredItemsAsync();
        }

        /// <summary>
        /// The type parameter lets callers pass a sequence of any type that implements
        /// IDiscoveredRaftItemEntry, value types included, without first converting it to a
        /// sequence of the interface. The sequence is forwarded without being enumerated here, so
        /// Context decides when and how often it is read.
        /// </summary>
        public static void Rafts_RecordDiscoveredItems<TDiscoveredRaftItemEntry>(IEnumerable<TDiscoveredRaftItemEntry> DiscoveredRaftItemEntry_Table) where TDiscoveredRaftItemEntry : TableTypes.IDiscoveredRaftItemEntry
        {
            Context.Default.Rafts_RecordDiscoveredItems<TDiscoveredRaftItemEntry>(DiscoveredRaftItemEntry_Table);
        }

        /// <summary>
        /// The sequence is handed over without being copied, so a lazily built sequence may still
        /// be read after this method returns, while the task is pending. Its source must stay
        /// usable until the task completes.
        /// </summary>
        public static Task Rafts_RecordDiscoveredItemsAsync<TDiscoveredRaftItemEntry>(IEnumerable<TDiscoveredRaftItemEntry> DiscoveredRaftItemEntry_Table) where TDiscoveredRaftItemEntry : TableTypes.IDiscoveredRaftItemEntry
        {
            return Context.Default.Rafts_RecordDiscoveredItemsAsync<TDiscoveredRaftItemEntry>(DiscoveredRaftItemEntry_Table);
        }
    }
}
