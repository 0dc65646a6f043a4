/*
 * Exposes database stored procedures as typed methods on the Context class, covering
 * infrastructure, jobs, log messages, node messages, notifications and rafts. Each method builds
 * its parameter list through ArgFactory and passes the procedure name and those parameters to a
 * base-class helper picked by the shape of the result: ExecuteNonQuery when nothing comes back,
 * ExecuteScalar for one value, ExecuteRow for one record, and EnumerateTable or ExecuteTableAsync
 * for a list of rows. Most procedures have a synchronous and an asynchronous method that send the
 * same name and arguments, so a change to one must be copied to the other.
 * Infrastructure_GetInfrastructure is the one call that reads several result sets from a single
 * execution and combines them into one output object.
 */
using System;
using System.Threading.Tasks;
using System.Collections.Generic;
using System.Collections.Concurrent;
using Privobex.Data;

namespace Privobex.Otter.Data
{
    public static partial class DB
    {
        public sealed partial class Context : OtterDatabaseContext
        {
            /// <summary>
            /// Runs one procedure that returns seven result sets and packs them into a single
            /// Outputs.Infrastructure_GetInfrastructure. It has no synchronous twin, and it handles
            /// the raw result itself instead of using the single-table helpers, because those read
            /// only one table.
            /// </summary>
            public async Task<Outputs.Infrastructure_GetInfrastructure> Infrastructure_GetInfrastructureAsync()
            {
                // The parameter list is kept in p so that CopyOutputValues can write the
                // procedure's output values back into it after the reads.
                var p = ArgFactory.Infrastructure_GetInfrastructure();
                // DatabaseCommandReturnType.Table asks for the raw multi-table result rather than
                // a scalar or a row count. ConfigureAwait(false) here and on every read lets the
                // method resume on any thread instead of the caller's captured context.
                var d = await ExecuteAsync("Infrastructure_GetInfrastructure", p, DatabaseCommandReturnType.Table).ConfigureAwait(false);
                try
                {
                    // Each ReadAndAdvanceAsync reads the current result set and then moves to the
                    // next one. The seven reads must therefore stay in the exact order the
                    // procedure emits its tables: Servers, Environments, ServerRoles,
                    // EnvironmentServers, ServerRoleServers, ServerRoleDependencies, Variables.
                    // Swapping two lines would map rows onto the wrong table type.
                    var tableServers_Slim = await DatabaseContext.ReadAndAdvanceAsync<Tables.Servers_Slim>(d).ConfigureAwait(false);
                    var tableEnvironments_Slim = await DatabaseContext.ReadAndAdvanceAsync<Tables.Environments_Slim>(d).ConfigureAwait(false);
                    var tableServerRoles_Slim = await DatabaseContext.ReadAndAdvanceAsync<Tables.ServerRoles_Slim>(d).ConfigureAwait(false);
                    var tableEnvironmentServers = await DatabaseContext.ReadAndAdvanceAsync<Tables.EnvironmentServers>(d).ConfigureAwait(false);
                    var tableServerRoleServers_Slim = await DatabaseContext.ReadAndAdvanceAsync<Tables.ServerRoleServers_Slim>(d).ConfigureAwait(false);
                    var tableServerRoleDependencies_Extended = await DatabaseContext.ReadAndAdvanceAsync<Tables.ServerRoleDependencies_Extended>(d).ConfigureAwait(false);
                    var tableVariables = await DatabaseContext.ReadAndAdvanceAsync<Tables.Variables>(d).ConfigureAwait(false);
              // Output values are copied into p only after every result set has been read, so the
              // copy sees the execution after all tables are consumed.
              d.CopyOutputValues(p);
                    // Each table read above goes to the property of the same name. Adding a result
                    // set to the procedure needs both a new read in the right position and a new
                    // property here.
                    return new Outputs.Infrastructure_GetInfrastructure
                    {
                        Servers_Slim = tableServers_Slim,
                        Environments_Slim = tableEnvironments_Slim,
                        ServerRoles_Slim = tableServerRoles_Slim,
                        EnvironmentServers = tableEnvironmentServers,
                        ServerRoleServers_Slim = tableServerRoleServers_Slim,
                        ServerRoleDependencies_Extended = tableServerRoleDependencies_Extended,
                        Variables = tableVariables,
                    };
                }
                finally
                {
                    // The finally block disposes the result even when a read or the copy throws.
                    // The null-conditional operator skips disposal when d is null.
                    d?.Dispose();
                }
            }
            /// <summary>
            /// Sends the job fields to Jobs_CreateNonRecurringJob and returns its single value as
            /// int?. Every argument after Job_Name is optional and goes to ArgFactory as null when
            /// left out. The trailing literal 5 is passed unchanged to ExecuteScalar; the async
            /// twin passes the same value, so keep the two in step.
            /// </summary>
            public int? Jobs_CreateNonRecurringJob(string Job_Name, string Job_Configuration = null, string TriggeredByTemplate_Name = null, DateTime? Start_Date = null, string CreatedBy_User_Name = null, int? Execution_Id = null)
            {
                return ExecuteScalar<int?>("Jobs_CreateNonRecurringJob", ArgFactory.Jobs_CreateNonRecurringJob(Job_Name, Job_Configuration, TriggeredByTemplate_Name, Start_Date, CreatedBy_User_Name, Execution_Id), 5);
            }

            /// <summary>
            /// Async counterpart of Jobs_CreateNonRecurringJob, with the same procedure, arguments
            /// and trailing literal 5, returning the scalar through ExecuteScalarAsync.
            /// </summary>
            public Task<int?> Jobs_CreateNonRecurringJobAsync(string Job_Name, string Job_Configuration = null, string TriggeredByTemplate_Name = null, DateTime? Start_Date = null, string CreatedBy_User_Name = null, int? Execution_Id = null)
            {
                return ExecuteScalarAsync<int?>("Jobs_CreateNonRecurringJob", ArgFactory.Jobs_CreateNonRecurringJob(Job_Name, Job_Configuration, TriggeredByTemplate_Name, Start_Date, CreatedBy_User_Name, Execution_Id), 5);
            }

            /// <summary>
            /// Creates a recurring job from a name and configuration and returns the procedure's
            /// scalar result. Job_Id is optional and forwarded as null when omitted. This method
            /// passes the literal 2 to ExecuteScalar, not the 5 used by the non-recurring variant.
            /// </summary>
            public int? Jobs_CreateRecurringJob(string Job_Name, string Job_Configuration, int? Job_Id = null)
            {
                return ExecuteScalar<int?>("Jobs_CreateRecurringJob", ArgFactory.Jobs_CreateRecurringJob(Job_Name, Job_Configuration, Job_Id), 2);
            }

            public Task<int?> Jobs_CreateRecurringJobAsync(string Job_Name, string Job_Configuration, int? Job_Id = null)
            {
                return ExecuteScalarAsync<int?>("Jobs_CreateRecurringJob", ArgFactory.Jobs_CreateRecurringJob(Job_Name, Job_Configuration, Job_Id), 2);
            }

            /// <summary>
            /// Deletes the job with the given Job_Id through a non-query call, so the caller gets
            /// no count or result back; anything the procedure reports only arrives as an exception
            /// from ExecuteNonQuery.
            /// </summary>
            public void Jobs_DeleteJob(int? Job_Id)
            {
                ExecuteNonQuery("Jobs_DeleteJob", ArgFactory.Jobs_DeleteJob(Job_Id));
            }

            public Task Jobs_DeleteJobAsync(int? Job_Id)
            {
                return ExecuteNonQueryAsync("Jobs_DeleteJob", ArgFactory.Jobs_DeleteJob(Job_Id));
            }

            /// <summary>
            /// Returns the single Jobs_Extended record that ExecuteRow maps from Jobs_GetJob. The
            /// async version below uses the same procedure and row type.
            /// </summary>
            public Tables.Jobs_Extended Jobs_GetJob(int? Job_Id)
            {
                return ExecuteRow<Tables.Jobs_Extended>("Jobs_GetJob", ArgFactory.Jobs_GetJob(Job_Id));
            }

            public Task<Tables.Jobs_Extended> Jobs_GetJobAsync(int? Job_Id)
            {
                return ExecuteRowAsync<Tables.Jobs_Extended>("Jobs_GetJob", ArgFactory.Jobs_GetJob(Job_Id));
            }

            /// <summary>
            /// Reads job execution history as Executions_Extended rows, not Jobs_Extended. All
            /// three filters are optional and go to the procedure as null when omitted. The sync
            /// version returns whatever EnumerateTable yields, while the async one returns an IList
            /// from ExecuteTableAsync.
            /// </summary>
            public IEnumerable<Tables.Executions_Extended> Jobs_GetJobHistory(int? Execution_Count = null, int? Server_Id = null, string ExecutionStatus_Code = null)
            {
                return EnumerateTable<Tables.Executions_Extended>("Jobs_GetJobHistory", ArgFactory.Jobs_GetJobHistory(Execution_Count, Server_Id, ExecutionStatus_Code));
            }

            /// <summary>
            /// Async form of Jobs_GetJobHistory: same filters and row type, but the rows arrive as
            /// an IList from ExecuteTableAsync.
            /// </summary>
            public Task<IList<Tables.Executions_Extended>> Jobs_GetJobHistoryAsync(int? Execution_Count = null, int? Server_Id = null, string ExecutionStatus_Code = null)
            {
                return ExecuteTableAsync<Tables.Executions_Extended>("Jobs_GetJobHistory", ArgFactory.Jobs_GetJobHistory(Execution_Count, Server_Id, ExecutionStatus_Code));
            }

            /// <summary>
            /// Takes no arguments; ArgFactory still builds the parameter list, so the procedure
            /// call goes through the same path as the parameterised reads.
            /// </summary>
            public IEnumerable<Tables.Jobs_Extended> Jobs_GetJobHistoryForTemplates()
            {
                return EnumerateTable<Tables.Jobs_Extended>("Jobs_GetJobHistoryForTemplates", ArgFactory.Jobs_GetJobHistoryForTemplates());
            }

            public Task<IList<Tables.Jobs_Extended>> Jobs_GetJobHistoryForTemplatesAsync()
            {
                return ExecuteTableAsync<Tables.Jobs_Extended>("Jobs_GetJobHistoryForTemplates", ArgFactory.Jobs_GetJobHistoryForTemplates());
            }

            /// <summary>
            /// Both a single JobState_Code and a comma-separated JobState_CodesCsv are forwarded
            /// unchanged, together with Job_Count. How they combine is left to the procedure.
            /// </summary>
            public IEnumerable<Tables.Jobs_Extended> Jobs_GetJobs(string JobState_Code = null, int? Job_Count = null, string JobState_CodesCsv = null)
            {
                return EnumerateTable<Tables.Jobs_Extended>("Jobs_GetJobs", ArgFactory.Jobs_GetJobs(JobState_Code, Job_Count, JobState_CodesCsv));
            }

            public Task<IList<Tables.Jobs_Extended>> Jobs_GetJobsAsync(string JobState_Code = null, int? Job_Count = null, string JobState_CodesCsv = null)
            {
                return ExecuteTableAsync<Tables.Jobs_Extended>("Jobs_GetJobs", ArgFactory.Jobs_GetJobs(JobState_Code, Job_Count, JobState_CodesCsv));
            }

            /// <summary>
            /// Updates a recurring job's name and configuration by Job_Id. Disabled_Indicator is a
            /// nullable YNIndicator and defaults to null when the caller does not set it.
            /// </summary>
            public void Jobs_UpdateRecurringJobConfiguration(int? Job_Id, string Job_Name, string Job_Configuration, YNIndicator? Disabled_Indicator = null)
            {
                ExecuteNonQuery("Jobs_UpdateRecurringJobConfiguration", ArgFactory.Jobs_UpdateRecurringJobConfiguration(Job_Id, Job_Name, Job_Configuration, Disabled_Indicator));
            }

            public Task Jobs_UpdateRecurringJobConfigurationAsync(int? Job_Id, string Job_Name, string Job_Configuration, YNIndicator? Disabled_Indicator = null)
            {
                return ExecuteNonQueryAsync("Jobs_UpdateRecurringJobConfiguration", ArgFactory.Jobs_UpdateRecurringJobConfiguration(Job_Id, Job_Name, Job_Configuration, Disabled_Indicator));
            }

            /// <summary>
            /// Writes one log entry. Only Message_Text is required. Details_Bytes defaults to the
            /// default value of VarBinaryInput, and the job, server and environment ids are
            /// optional links that go to the procedure as null when omitted.
            /// </summary>
            public void LogMessages_AddMessage(string Message_Text, int? Message_Level = null, string Category_Name = null, VarBinaryInput Details_Bytes = default, YNIndicator? ShowNotification_Indicator = null, int? Job_Id = null, int? Server_Id = null, int? Environment_Id = null)
            {
                ExecuteNonQuery("LogMessages_AddMessage", ArgFactory.LogMessages_AddMessage(Message_Text, Message_Level, Category_Name, Details_Bytes, ShowNotification_Indicator, Job_Id, Server_Id, Environment_Id));
            }

            public Task LogMessages_AddMessageAsync(string Message_Text, int? Message_Level = null, string Category_Name = null, VarBinaryInput Details_Bytes = default, YNIndicator? ShowNotification_Indicator = null, int? Job_Id = null, int? Server_Id = null, int? Environment_Id = null)
            {
                return ExecuteNonQueryAsync("LogMessages_AddMessage", ArgFactory.LogMessages_AddMessage(Message_Text, Message_Level, Category_Name, Details_Bytes, ShowNotification_Indicator, Job_Id, Server_Id, Environment_Id));
            }

            /// <summary>
            /// Both selectors are optional; calling with neither sends two nulls and leaves it to
            /// the procedure to decide which messages are removed.
            /// </summary>
            public void LogMessages_DeleteMessages(int? LogMessage_Id = null, string Category_Name = null)
            {
                ExecuteNonQuery("LogMessages_DeleteMessages", ArgFactory.LogMessages_DeleteMessages(LogMessage_Id, Category_Name));
            }

            public Task LogMessages_DeleteMessagesAsync(int? LogMessage_Id = null, string Category_Name = null)
            {
                return ExecuteNonQueryAsync("LogMessages_DeleteMessages", ArgFactory.LogMessages_DeleteMessages(LogMessage_Id, Category_Name));
            }
            /// <summary>
            /// Lists log categories as LogMessages_Categories rows, using an argument-free
            /// parameter list from ArgFactory.
            /// </summary>
            public IEnumerable<Tables.LogMessages_Categories> LogMessages_GetCategories()
            {
                return EnumerateTable<Tables.LogMessages_Categories>("LogMessages_GetCategories", ArgFactory.LogMessages_GetCategories());
            }

            public Task<IList<Tables.LogMessages_Categories>> LogMessages_GetCategoriesAsync()
            {
                return ExecuteTableAsync<Tables.LogMessages_Categories>("LogMessages_GetCategories", ArgFactory.LogMessages_GetCategories());
            }

            /// <summary>
            /// Fetches one log message by id as a LogMessages_Extended record through ExecuteRow;
            /// LogMessages_GetMessages below returns the same row type as a list.
            /// </summary>
            public Tables.LogMessages_Extended LogMessages_GetMessage(int? LogMessage_Id)
            {
                return ExecuteRow<Tables.LogMessages_Extended>("LogMessages_GetMessage", ArgFactory.LogMessages_GetMessage(LogMessage_Id));
            }

            public Task<Tables.LogMessages_Extended> LogMessages_GetMessageAsync(int? LogMessage_Id)
            {
                return ExecuteRowAsync<Tables.LogMessages_Extended>("LogMessages_GetMessage", ArgFactory.LogMessages_GetMessage(LogMessage_Id));
            }

            /// <summary>
            /// Row_Count is the only argument with no default, so callers must pass it, even as
            /// null. The level, category and id filters are optional and forwarded as given.
            /// </summary>
            public IEnumerable<Tables.LogMessages_Extended> LogMessages_GetMessages(int? Row_Count, int? Message_Level = null, string Category_Name = null, int? Job_Id = null, int? Server_Id = null, int? Environment_Id = null)
            {
                return EnumerateTable<Tables.LogMessages_Extended>("LogMessages_GetMessages", ArgFactory.LogMessages_GetMessages(Row_Count, Message_Level, Category_Name, Job_Id, Server_Id, Environment_Id));
            }

            public Task<IList<Tables.LogMessages_Extended>> LogMessages_GetMessagesAsync(int? Row_Count, int? Message_Level = null, string Category_Name = null, int? Job_Id = null, int? Server_Id = null, int? Environment_Id = null)
            {
                return ExecuteTableAsync<Tables.LogMessages_Extended>("LogMessages_GetMessages", ArgFactory.LogMessages_GetMessages(Row_Count, Message_Level, Category_Name, Job_Id, Server_Id, Environment_Id));
            }

            /// <summary>
            /// Calls the purge procedure with Max_Count as its only argument and returns nothing,
            /// so the caller cannot tell from here how many messages were removed.
            /// </summary>
            public void LogMessages_PurgeOldMessages(int? Max_Count)
            {
                ExecuteNonQuery("LogMessages_PurgeOldMessages", ArgFactory.LogMessages_PurgeOldMessages(Max_Count));
            }

            public Task LogMessages_PurgeOldMessagesAsync(int? Max_Count)
            {
                return ExecuteNonQueryAsync("LogMessages_PurgeOldMessages", ArgFactory.LogMessages_PurgeOldMessages(Max_Count));
            }
            /// <summary>
            /// Unlike NodeMessages_CreateMessage, the broadcast returns a table of NodeMessages
            /// rows instead of one scalar. The source node id and message bytes are required; the
            /// response flag and node type code are optional.
            /// </summary>
            public IEnumerable<Tables.NodeMessages> NodeMessages_BroadcastMessage(int? Source_ClusterNode_Id, VarBinaryInput Message_Bytes, YNIndicator? ResponseExpected_Indicator = null, string NodeType_Code = null)
            {
                return EnumerateTable<Tables.NodeMessages>("NodeMessages_BroadcastMessage", ArgFactory.NodeMessages_BroadcastMessage(Source_ClusterNode_Id, Message_Bytes, ResponseExpected_Indicator, NodeType_Code));
            }

            public Task<IList<Tables.NodeMessages>> NodeMessages_BroadcastMessageAsync(int? Source_ClusterNode_Id, VarBinaryInput Message_Bytes, YNIndicator? ResponseExpected_Indicator = null, string NodeType_Code = null)
            {
                return ExecuteTableAsync<Tables.NodeMessages>("NodeMessages_BroadcastMessage", ArgFactory.NodeMessages_BroadcastMessage(Source_ClusterNode_Id, Message_Bytes, ResponseExpected_Indicator, NodeType_Code));
            }

            /// <summary>
            /// Creates one message from a source node to a target node and returns the procedure's
            /// scalar result as int?. ResponseTo_NodeMessage_Id can link the message to an earlier
            /// one. The literal 5 handed to ExecuteScalar is repeated in the async twin.
            /// </summary>
            public int? NodeMessages_CreateMessage(int? Source_ClusterNode_Id, int? Target_ClusterNode_Id, VarBinaryInput Message_Bytes, int? ResponseTo_NodeMessage_Id = null, YNIndicator? ResponseExpected_Indicator = null, int? NodeMessage_Id = null)
            {
                return ExecuteScalar<int?>("NodeMessages_CreateMessage", ArgFactory.NodeMessages_CreateMessage(Source_ClusterNode_Id, Target_ClusterNode_Id, Message_Bytes, ResponseTo_NodeMessage_Id, ResponseExpected_Indicator, NodeMessage_Id), 5);
            }

            public Task<int?> NodeMessages_CreateMessageAsync(int? Source_ClusterNode_Id, int? Target_ClusterNode_Id, VarBinaryInput Message_Bytes, int? ResponseTo_NodeMessage_Id = null, YNIndicator? ResponseExpected_Indicator = null, int? NodeMessage_Id = null)
            {
                return ExecuteScalarAsync<int?>("NodeMessages_CreateMessage", ArgFactory.NodeMessages_CreateMessage(Source_ClusterNode_Id, Target_ClusterNode_Id, Message_Bytes, ResponseTo_NodeMessage_Id, ResponseExpected_Indicator, NodeMessage_Id), 5);
            }

            /// <summary>
            /// Reads the NodeMessages rows for the given Target_ClusterNode_Id. The async twin
            /// returns the same rows as an IList.
            /// </summary>
            public IEnumerable<Tables.NodeMessages> NodeMessages_GetMessagesForNode(int? Target_ClusterNode_Id)
            {
                return EnumerateTable<Tables.NodeMessages>("NodeMessages_GetMessagesForNode", ArgFactory.NodeMessages_GetMessagesForNode(Target_ClusterNode_Id));
            }

            public Task<IList<Tables.NodeMessages>> NodeMessages_GetMessagesForNodeAsync(int? Target_ClusterNode_Id)
            {
                return ExecuteTableAsync<Tables.NodeMessages>("NodeMessages_GetMessagesForNode", ArgFactory.NodeMessages_GetMessagesForNode(Target_ClusterNode_Id));
            }

            /// <summary>
            /// Both the subject and the body are required and sent as given through a non-query
            /// call.
            /// </summary>
            public void Notifications_AddNotification(string Subject_Text, string Body_Text)
            {
                ExecuteNonQuery("Notifications_AddNotification", ArgFactory.Notifications_AddNotification(Subject_Text, Body_Text));
            }

            public Task Notifications_AddNotificationAsync(string Subject_Text, string Body_Text)
            {
                return ExecuteNonQueryAsync("Notifications_AddNotification", ArgFactory.Notifications_AddNotification(Subject_Text, Body_Text));
            }

            /// <summary>
            /// Deletes a notification by id and returns nothing, matching the other delete wrappers
            /// in this class.
            /// </summary>
            public void Notifications_DeleteNotification(int? Notification_Id)
            {
                ExecuteNonQuery("Notifications_DeleteNotification", ArgFactory.Notifications_DeleteNotification(Notification_Id));
            }

            public Task Notifications_DeleteNotificationAsync(int? Notification_Id)
            {
                return ExecuteNonQueryAsync("Notifications_DeleteNotification", ArgFactory.Notifications_DeleteNotification(Notification_Id));
            }

            /// <summary>
            /// Returns one Notifications record mapped by ExecuteRow for the given id.
            /// </summary>
            public Tables.Notifications Notifications_GetNotification(int? Notification_Id)
            {
                return ExecuteRow<Tables.Notifications>("Notifications_GetNotification", ArgFactory.Notifications_GetNotification(Notification_Id));
            }

            public Task<Tables.Notifications> Notifications_GetNotificationAsync(int? Notification_Id)
            {
                return ExecuteRowAsync<Tables.Notifications>("Notifications_GetNotification", ArgFactory.Notifications_GetNotification(Notification_Id));
            }

            /// <summary>
            /// Neither argument has a default, so callers must pass Row_Count and
            /// IncludeUnread_Indicator explicitly, even when one is null.
            /// </summary>
            public IEnumerable<Tables.Notifications> Notifications_GetNotifications(int? Row_Count, YNIndicator? IncludeUnread_Indicator)
            {
                return EnumerateTable<Tables.Notifications>("Notifications_GetNotifications", ArgFactory.Notifications_GetNotifications(Row_Count, IncludeUnread_Indicator));
            }

            public Task<IList<Tables.Notifications>> Notifications_GetNotificationsAsync(int? Row_Count, YNIndicator? IncludeUnread_Indicator)
            {
                return ExecuteTableAsync<Tables.Notifications>("Notifications_GetNotifications", ArgFactory.Notifications_GetNotifications(Row_Count, IncludeUnread_Indicator));
            }

            /// <summary>
            /// Follows the same pattern as LogMessages_PurgeOldMessages, with a single Max_Count
            /// argument and no result.
            /// </summary>
            public void Notifications_PurgeOldNotifications(int? Max_Count)
            {
                ExecuteNonQuery("Notifications_PurgeOldNotifications", ArgFactory.Notifications_PurgeOldNotifications(Max_Count));
            }

            public Task Notifications_PurgeOldNotificationsAsync(int? Max_Count)
            {
                return ExecuteNonQueryAsync("Notifications_PurgeOldNotifications", ArgFactory.Notifications_PurgeOldNotifications(Max_Count));
            }

            /// <summary>
            /// Sets the read flag of one notification. Read_Indicator is a nullable YNIndicator, so
            /// null is passed through as it is.
            /// </summary>
            public void Notifications_SetReadIndicator(int? Notification_Id, YNIndicator? Read_Indicator)
            {
                ExecuteNonQuery("Notifications_SetReadIndicator", ArgFactory.Notifications_SetReadIndicator(Notification_Id, Read_Indicator));
            }

            public Task Notifications_SetReadIndicatorAsync(int? Notification_Id, YNIndicator? Read_Indicator)
            {
                return ExecuteNonQueryAsync("Notifications_SetReadIndicator", ArgFactory.Notifications_SetReadIndicator(Notification_Id, Read_Indicator));
            }
            /// <summary>
            /// The same procedure handles both cases, with Raft_Id optional and last. The int?
            /// result comes from ExecuteScalar, which gets the literal 4 here; keep the async
            /// twin's value the same.
            /// </summary>
            public int? Rafts_CreateOrUpdateRaft(string Raft_Name, int? Environment_Id, string Raft_Configuration, YNIndicator? RestrictToPipelineRafts_Indicator, int? Raft_Id = null)
            {
                return ExecuteScalar<int?>("Rafts_CreateOrUpdateRaft", ArgFactory.Rafts_CreateOrUpdateRaft(Raft_Name, Environment_Id, Raft_Configuration, RestrictToPipelineRafts_Indicator, Raft_Id), 4);
            }

            public Task<int?> Rafts_CreateOrUpdateRaftAsync(string Raft_Name, int? Environment_Id, string Raft_Configuration, YNIndicator? RestrictToPipelineRafts_Indicator, int? Raft_Id = null)
            {
                return ExecuteScalarAsync<int?>("Rafts_CreateOrUpdateRaft", ArgFactory.Rafts_CreateOrUpdateRaft(Raft_Name, Environment_Id, Raft_Configuration, RestrictToPipelineRafts_Indicator, Raft_Id), 4);
            }

            /// <summary>
            /// Stores raft item content with its modification date and user. RaftItem_Id is
            /// optional and last, and the literal 6 goes to ExecuteScalar in both the sync and
            /// async methods.
            /// </summary>
            public int? Rafts_CreateOrUpdateRaftItem(int? Raft_Id, int? RaftItemType_Code, string RaftItem_Name, DateTime? ModifiedOn_Date, string ModifiedBy_User_Name, VarBinaryInput Content_Bytes, int? RaftItem_Id = null)
            {
                return ExecuteScalar<int?>("Rafts_CreateOrUpdateRaftItem", ArgFactory.Rafts_CreateOrUpdateRaftItem(Raft_Id, RaftItemType_Code, RaftItem_Name, ModifiedOn_Date, ModifiedBy_User_Name, Content_Bytes, RaftItem_Id), 6);
            }

            public Task<int?> Rafts_CreateOrUpdateRaftItemAsync(int? Raft_Id, int? RaftItemType_Code, string RaftItem_Name, DateTime? ModifiedOn_Date, string ModifiedBy_User_Name, VarBinaryInput Content_Bytes, int? RaftItem_Id = null)
            {
                return ExecuteScalarAsync<int?>("Rafts_CreateOrUpdateRaftItem", ArgFactory.Rafts_CreateOrUpdateRaftItem(Raft_Id, RaftItemType_Code, RaftItem_Name, ModifiedOn_Date, ModifiedBy_User_Name, Content_Bytes, RaftItem_Id), 6);
            }

            /// <summary>
            /// Deletes a raft by Raft_Id through a non-query call that returns nothing to the
            /// caller.
            /// </summary>
            public void Rafts_DeleteRaft(int? Raft_Id)
            {
                ExecuteNonQuery("Rafts_DeleteRaft", ArgFactory.Rafts_DeleteRaft(Raft_Id));
            }

            public Task Rafts_DeleteRaftAsync(int? Raft_Id)
            {
                return ExecuteNonQueryAsync("Rafts_DeleteRaft", ArgFactory.Rafts_DeleteRaft(Raft_Id));
            }

            /// <summary>
            /// Identifies the item by raft, type code and name rather than by RaftItem_Id.
            /// PurgeHistory_Indicator has no default and must always be supplied, even as null.
            /// </summary>
            public void Rafts_DeleteRaftItem(int? Raft_Id, int? RaftItemType_Code, string RaftItem_Name, YNIndicator? PurgeHistory_Indicator)
            {
                ExecuteNonQuery("Rafts_DeleteRaftItem", ArgFactory.Rafts_DeleteRaftItem(Raft_Id, RaftItemType_Code, RaftItem_Name, PurgeHistory_Indicator));
            }

            public Task Rafts_DeleteRaftItemAsync(int? Raft_Id, int? RaftItemType_Code, string RaftItem_Name, YNIndicator? PurgeHistory_Indicator)
            {
                return ExecuteNonQueryAsync("Rafts_DeleteRaftItem", ArgFactory.Rafts_DeleteRaftItem(Raft_Id, RaftItemType_Code, RaftItem_Name, PurgeHistory_Indicator));
            }

            /// <summary>
            /// Deletes one version of an item, chosen by RaftItem_Id together with
            /// RaftItemVersion_Number.
            /// </summary>
            public void Rafts_DeleteRaftItemVersion(int? RaftItem_Id, int? RaftItemVersion_Number)
            {
                ExecuteNonQuery("Rafts_DeleteRaftItemVersion", ArgFactory.Rafts_DeleteRaftItemVersion(RaftItem_Id, RaftItemVersion_Number));
            }

            public Task Rafts_DeleteRaftItemVersionAsync(int? RaftItem_Id, int? RaftItemVersion_Number)
            {
                return ExecuteNonQueryAsync("Rafts_DeleteRaftItemVersion", ArgFactory.Rafts_DeleteRaftItemVersion(RaftItem_Id, RaftItemVersion_Number));
            }

            /// <summary>
            /// Returns a single Rafts record by id; Rafts_GetRafts below returns the same row type
            /// for all rafts.
            /// </summary>
            public Tables.Rafts Rafts_GetRaft(int? Raft_Id)
            {
                return ExecuteRow<Tables.Rafts>("Rafts_GetRaft", ArgFactory.Rafts_GetRaft(Raft_Id));
            }

            public Task<Tables.Rafts> Rafts_GetRaftAsync(int? Raft_Id)
            {
                return ExecuteRowAsync<Tables.Rafts>("Rafts_GetRaft", ArgFactory.Rafts_GetRaft(Raft_Id));
            }

            /// <summary>
            /// Only Raft_Id is required. IncludeContents_Indicator is forwarded to the procedure,
            /// which may include or leave out item content based on it.
            /// </summary>
            public IEnumerable<Tables.RaftItems_Extended> Rafts_GetRaftItems(int? Raft_Id, int? RaftItemType_Code = null, string RaftItem_Name = null, YNIndicator? IncludeContents_Indicator = null)
            {
                return EnumerateTable<Tables.RaftItems_Extended>("Rafts_GetRaftItems", ArgFactory.Rafts_GetRaftItems(Raft_Id, RaftItemType_Code, RaftItem_Name, IncludeContents_Indicator));
            }

            public Task<IList<Tables.RaftItems_Extended>> Rafts_GetRaftItemsAsync(int? Raft_Id, int? RaftItemType_Code = null, string RaftItem_Name = null, YNIndicator? IncludeContents_Indicator = null)
            {
                return ExecuteTableAsync<Tables.RaftItems_Extended>("Rafts_GetRaftItems", ArgFactory.Rafts_GetRaftItems(Raft_Id, RaftItemType_Code, RaftItem_Name, IncludeContents_Indicator));
            }

            /// <summary>
            /// Lists the RaftItemVersions rows for one RaftItem_Id.
            /// </summary>
            public IEnumerable<Tables.RaftItemVersions> Rafts_GetRaftItemVersions(int? RaftItem_Id)
            {
                return EnumerateTable<Tables.RaftItemVersions>("Rafts_GetRaftItemVersions", ArgFactory.Rafts_GetRaftItemVersions(RaftItem_Id));
            }

            public Task<IList<Tables.RaftItemVersions>> Rafts_GetRaftItemVersionsAsync(int? RaftItem_Id)
            {
                return ExecuteTableAsync<Tables.RaftItemVersions>("Rafts_GetRaftItemVersions", ArgFactory.Rafts_GetRaftItemVersions(RaftItem_Id));
            }

            /// <summary>
            /// Takes no filter and lists rafts as Rafts rows through EnumerateTable; the async twin
            /// uses ExecuteTableAsync.
            /// </summary>
            public IEnumerable<Tables.Rafts> Rafts_GetRafts()
            {
                return EnumerateTable<Tables.Rafts>("Rafts_GetRafts", ArgFactory.Rafts_GetRafts());
            }

            public Task<IList<Tables.Rafts>> Rafts_GetRaftsAsync()
            {
                return ExecuteTableAsync<Tables.Rafts>("Rafts_GetRafts", ArgFactory.Rafts_GetRafts());
            }

            /// <summary>
            /// Exists only in async form, and unlike the other wrappers it does not use ArgFactory.
            /// </summary>
            public Task<IList<Tables.DiscoveredRaftItems_Extended>> Rafts_GetDiscoveredItemsAsync()
            {
                // Array.Empty supplies a shared zero-length parameter array, so the procedure is
                // called with no parameters at all.
                return ExecuteTableAsync<Tables.DiscoveredRaftItems_Extended>("Rafts_GetDiscoveredItems", Array.Empty<GenericDbParameter>());
            }

            /// <summary>
            /// Generic over any entry type that implements TableTypes.IDiscoveredRaftItemEntry, so
            /// callers can pass their own entry objects. The whole sequence goes to ArgFactory as
            /// one table argument, and the call returns nothing.
            /// </summary>
            public void Rafts_RecordDiscoveredItems<TDiscoveredRaftItemEntry>(IEnumerable<TDiscoveredRaftItemEntry> DiscoveredRaftItemEntry_Table)
                where TDiscoveredRaftItemEntry : TableTypes.IDiscoveredRaftItemEntry
            {
                ExecuteNonQuery("Rafts_RecordDiscoveredItems", ArgFactory.Rafts_RecordDiscoveredItems(DiscoveredRaftItemEntry_Table));
            }

            /// <summary>
            /// Async twin of Rafts_RecordDiscoveredItems with the same type constraint, sending the
            /// same single table argument.
            /// </summary>
            public Task Rafts_RecordDiscoveredItemsAsync<TDiscoveredRaftItemEntry>(IEnumerable<TDiscoveredRaftItemEntry> DiscoveredRaftItemEntry_Table)
                where TDiscoveredRaftItemEntry : TableTypes.IDiscoveredRaftItemEntry
            {
                return ExecuteNonQueryAsync("Rafts_RecordDiscoveredItems", ArgFactory.Rafts_RecordDiscoveredItems(DiscoveredRaftItemEntry_Table));
            }

            /// <summary>
            /// Renames an item by RaftItem_Id. This is the last wrapper here and has only a
            /// synchronous form.
            /// </summary>
            public void Rafts_RenameRaftItem(int? RaftItem_Id, string RaftItem_Name)
            {
                ExecuteNonQuery("Rafts_RenameRaftItem", ArgFactory.Rafts_RenameRaftItem(RaftItem_Id, RaftItem_Name));
            }
        }
    }
}
