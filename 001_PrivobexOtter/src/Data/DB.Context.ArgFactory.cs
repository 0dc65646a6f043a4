/*
 * Builds the parameter arrays for database procedure calls. Each static method takes the
 * procedure's arguments as nullable values and returns a new GenericDbParameter array. Every entry
 * carries an @-prefixed name, a DbType, a size, a direction and the value. Entries appear in the
 * same order as the method's arguments. Methods with no arguments return Array.Empty, which hands
 * back one shared zero-length array instead of allocating a new one. Parameters marked InputOutput
 * are the ones whose value the caller can read back from the parameter after the command has run.
 */
using System.Data;
using Privobex.Data;

namespace Privobex.Otter.Data;

public static partial class DB
{
    partial class Context
    {
        private static partial class ArgFactory
        {
            /// <summary>
            /// Sends three inputs. The two integers go as DbType.Int32 with size -1. The
            /// YNIndicator goes in as AnsiStringFixedLength, also with size -1 rather than the size
            /// 1 used for the string code parameters elsewhere in the class. Each argument, null
            /// included, is placed in the parameter as given.
            /// </summary>
            public static GenericDbParameter[] Executions_GetPartialExecutionLog (int? Execution_Id, int? Minimum_LogEntry_Sequence, YNIndicator? IncludeDebug_Indicator)
            {
                // The array literal fixes the order as @Execution_Id, @Minimum_LogEntry_Sequence,
                // then @IncludeDebug_Indicator, which follows the argument order.
                return new GenericDbParameter[]
                {
                    new GenericDbParameter("@Execution_Id", DbType.Int32, -1, ParameterDirection.Input, Execution_Id),
                    new GenericDbParameter("@Minimum_LogEntry_Sequence", DbType.Int32, -1, ParameterDirection.Input, Minimum_LogEntry_Sequence),
                    new GenericDbParameter("@IncludeDebug_Indicator", DbType.AnsiStringFixedLength, -1, ParameterDirection.Input, IncludeDebug_Indicator)
                };
            }

            /// <summary>
            /// Takes no arguments, so the result is an empty array and never null. Array.Empty
            /// returns the same cached instance on every call.
            /// </summary>
            public static GenericDbParameter[] Executions_ServiceStartCleanup ()
            {
                return Array.Empty<GenericDbParameter>();
            }

            /// <summary>
            /// Both values are plain Int32 inputs. Neither is InputOutput, so nothing comes back
            /// through these parameters.
            /// </summary>
            public static GenericDbParameter[] Executions_SetLatestOnServerRole (int? ServerRole_Id, int? LatestRemediation_Execution_Id)
            {
                return new GenericDbParameter[]
                {
                    new GenericDbParameter("@ServerRole_Id", DbType.Int32, -1, ParameterDirection.Input, ServerRole_Id),
                    new GenericDbParameter("@LatestRemediation_Execution_Id", DbType.Int32, -1, ParameterDirection.Input, LatestRemediation_Execution_Id)
                };
            }

            public static GenericDbParameter[] Executions_SetLatestOnServers (string? ServerId_Csv, int? LatestCollection_Execution_Id = null, int? LatestRemediation_Execution_Id = null)
            {
                return new GenericDbParameter[]
                {
                    new GenericDbParameter("@ServerId_Csv", DbType.AnsiString, -1, ParameterDirection.Input, ServerId_Csv),
                    new GenericDbParameter("@LatestCollection_Execution_Id", DbType.Int32, -1, ParameterDirection.Input, LatestCollection_Execution_Id),
                    new GenericDbParameter("@LatestRemediation_Execution_Id", DbType.Int32, -1, ParameterDirection.Input, LatestRemediation_Execution_Id)
                };
            }

            /// <summary>
            /// JobState_Code is declared as a fixed-length ANSI string of size 1, so it carries a
            /// one-character code. LastRun_Date is optional and keeps a null value when omitted.
            /// </summary>
            public static GenericDbParameter[] Executions_UpdateJobState (int? Job_Id, string? JobState_Code, DateTime? LastRun_Date = null)
            {
                return new GenericDbParameter[]
                {
                    new GenericDbParameter("@Job_Id", DbType.Int32, -1, ParameterDirection.Input, Job_Id),
                    new GenericDbParameter("@JobState_Code", DbType.AnsiStringFixedLength, 1, ParameterDirection.Input, JobState_Code),
                    new GenericDbParameter("@LastRun_Date", DbType.DateTime, -1, ParameterDirection.Input, LastRun_Date)
                };
            }

            /// <summary>
            /// Needs no parameters, so the shared zero-length array is returned.
            /// </summary>
            public static GenericDbParameter[] HandleError ()
            {
                return Array.Empty<GenericDbParameter>();
            }

            /// <summary>
            /// Has no arguments and returns the cached empty array; callers can pass it straight
            /// through without a null check.
            /// </summary>
            public static GenericDbParameter[] Infrastructure_GetInfrastructure ()
            {
                return Array.Empty<GenericDbParameter>();
            }

            public static GenericDbParameter[] Jobs_CreateNonRecurringJob (string? Job_Name, string? Job_Configuration = null, string? TriggeredByTemplate_Name = null, DateTime? Start_Date = null, string? CreatedBy_User_Name = null, int? Execution_Id = null)
            {
                return new GenericDbParameter[]
                {
                    new GenericDbParameter("@Job_Name", DbType.String, 50, ParameterDirection.Input, Job_Name),
                    new GenericDbParameter("@Job_Configuration", DbType.Xml, -1, ParameterDirection.Input, Job_Configuration),
                    new GenericDbParameter("@TriggeredByTemplate_Name", DbType.String, 250, ParameterDirection.Input, TriggeredByTemplate_Name),
                    new GenericDbParameter("@Start_Date", DbType.DateTime, -1, ParameterDirection.Input, Start_Date),
                    new GenericDbParameter("@CreatedBy_User_Name", DbType.String, 255, ParameterDirection.Input, CreatedBy_User_Name),
                    new GenericDbParameter("@Execution_Id", DbType.Int32, -1, ParameterDirection.InputOutput, Execution_Id)
                };
            }

            public static GenericDbParameter[] Jobs_CreateRecurringJob (string? Job_Name, string? Job_Configuration, int? Job_Id = null)
            {
                return new GenericDbParameter[]
                {
                    new GenericDbParameter("@Job_Name", DbType.String, 50, ParameterDirection.Input, Job_Name),
                    new GenericDbParameter("@Job_Configuration", DbType.Xml, -1, ParameterDirection.Input, Job_Configuration),
                    new GenericDbParameter("@Job_Id", DbType.Int32, -1, ParameterDirection.InputOutput, Job_Id)
                };
            }

            /// <summary>
            /// Returns a one-element array holding the job id as an Int32 input.
            /// </summary>
            public static GenericDbParameter[] Jobs_DeleteJob (int? Job_Id)
            {
                return new GenericDbParameter[]
                {
                    new GenericDbParameter("@Job_Id", DbType.Int32, -1, ParameterDirection.Input, Job_Id)
                };
            }

            public static GenericDbParameter[] Jobs_GetJob (int? Job_Id)
            {
                return new GenericDbParameter[]
                {
                    new GenericDbParameter("@Job_Id", DbType.Int32, -1, ParameterDirection.Input, Job_Id)
                };
            }

            /// <summary>
            /// All three filters are optional. Calling with no arguments still yields three
            /// parameters, each holding null, rather than an empty array, so the parameter count is
            /// fixed at three. ExecutionStatus_Code is a one-character fixed-length ANSI value.
            /// </summary>
            public static GenericDbParameter[] Jobs_GetJobHistory (int? Execution_Count = null, int? Server_Id = null, string? ExecutionStatus_Code = null)
            {
                return new GenericDbParameter[]
                {
                    new GenericDbParameter("@Execution_Count", DbType.Int32, -1, ParameterDirection.Input, Execution_Count),
                    new GenericDbParameter("@Server_Id", DbType.Int32, -1, ParameterDirection.Input, Server_Id),
                    new GenericDbParameter("@ExecutionStatus_Code", DbType.AnsiStringFixedLength, 1, ParameterDirection.Input, ExecutionStatus_Code)
                };
            }

            /// <summary>
            /// Takes no arguments and returns the shared empty array.
            /// </summary>
            public static GenericDbParameter[] Jobs_GetJobHistoryForTemplates ()
            {
                return Array.Empty<GenericDbParameter>();
            }

            /// <summary>
            /// Offers two ways to pass job states. The first is a single one-character code of size
            /// 1. The second is JobState_CodesCsv, an unbounded AnsiString. Both default to null,
            /// as does Job_Count. This method passes them through unchanged and does not check
            /// whether one, both or neither is set.
            /// </summary>
            public static GenericDbParameter[] Jobs_GetJobs (string? JobState_Code = null, int? Job_Count = null, string? JobState_CodesCsv = null)
            {
                return new GenericDbParameter[]
                {
                    new GenericDbParameter("@JobState_Code", DbType.AnsiStringFixedLength, 1, ParameterDirection.Input, JobState_Code),
                    new GenericDbParameter("@Job_Count", DbType.Int32, -1, ParameterDirection.Input, Job_Count),
                    new GenericDbParameter("@JobState_CodesCsv", DbType.AnsiString, -1, ParameterDirection.Input, JobState_CodesCsv)
                };
            }

            /// <summary>
            /// Job_Id, name and configuration are required positional arguments. Disabled_Indicator
            /// is an optional YNIndicator sent as AnsiStringFixedLength with size -1. Job_Name
            /// keeps the size of 50 used by the job-creating methods, so a name accepted there fits
            /// here too.
            /// </summary>
            public static GenericDbParameter[] Jobs_UpdateRecurringJobConfiguration (int? Job_Id, string? Job_Name, string? Job_Configuration, YNIndicator? Disabled_Indicator = null)
            {
                return new GenericDbParameter[]
                {
                    new GenericDbParameter("@Job_Id", DbType.Int32, -1, ParameterDirection.Input, Job_Id),
                    new GenericDbParameter("@Job_Name", DbType.String, 50, ParameterDirection.Input, Job_Name),
                    new GenericDbParameter("@Job_Configuration", DbType.Xml, -1, ParameterDirection.Input, Job_Configuration),
                    new GenericDbParameter("@Disabled_Indicator", DbType.AnsiStringFixedLength, -1, ParameterDirection.Input, Disabled_Indicator)
                };
            }

            /// <summary>
            /// Only Message_Text is required; it goes as an unbounded AnsiString. Details_Bytes is
            /// not stored directly: its ToSqlValue() result becomes the parameter value, typed
            /// Binary. Category_Name is ANSI with size 30, the same length used by the delete and
            /// get message methods. The three optional ids are plain Int32 inputs.
            /// </summary>
            public static GenericDbParameter[] LogMessages_AddMessage (string? Message_Text, int? Message_Level = null, string? Category_Name = null, VarBinaryInput Details_Bytes = default, YNIndicator? ShowNotification_Indicator = null, int? Job_Id = null, int? Server_Id = null, int? Environment_Id = null)
            {
                return new GenericDbParameter[]
                {
                    new GenericDbParameter("@Message_Text", DbType.AnsiString, -1, ParameterDirection.Input, Message_Text),
                    new GenericDbParameter("@Message_Level", DbType.Int32, -1, ParameterDirection.Input, Message_Level),
                    new GenericDbParameter("@Category_Name", DbType.AnsiString, 30, ParameterDirection.Input, Category_Name),
                    new GenericDbParameter("@Details_Bytes", DbType.Binary, -1, ParameterDirection.Input, Details_Bytes.ToSqlValue()),
                    new GenericDbParameter("@ShowNotification_Indicator", DbType.AnsiStringFixedLength, -1, ParameterDirection.Input, ShowNotification_Indicator),
                    new GenericDbParameter("@Job_Id", DbType.Int32, -1, ParameterDirection.Input, Job_Id),
                    new GenericDbParameter("@Server_Id", DbType.Int32, -1, ParameterDirection.Input, Server_Id),
                    new GenericDbParameter("@Environment_Id", DbType.Int32, -1, ParameterDirection.Input, Environment_Id)
                };
            }

            /// <summary>
            /// Both filters default to null. Category_Name uses the same 30-character ANSI
            /// declaration as the other log message calls.
            /// </summary>
            public static GenericDbParameter[] LogMessages_DeleteMessages (int? LogMessage_Id = null, string? Category_Name = null)
            {
                return new GenericDbParameter[]
                {
                    new GenericDbParameter("@LogMessage_Id", DbType.Int32, -1, ParameterDirection.Input, LogMessage_Id),
                    new GenericDbParameter("@Category_Name", DbType.AnsiString, 30, ParameterDirection.Input, Category_Name)
                };
            }

            /// <summary>
            /// Takes no arguments, so the result is the cached empty array.
            /// </summary>
            public static GenericDbParameter[] LogMessages_GetCategories ()
            {
                return Array.Empty<GenericDbParameter>();
            }

            /// <summary>
            /// Returns one Int32 input for the message id.
            /// </summary>
            public static GenericDbParameter[] LogMessages_GetMessage (int? LogMessage_Id)
            {
                return new GenericDbParameter[]
                {
                    new GenericDbParameter("@LogMessage_Id", DbType.Int32, -1, ParameterDirection.Input, LogMessage_Id)
                };
            }

            /// <summary>
            /// Row_Count has no default and must be supplied, though null is allowed since it is
            /// int?. Level, category and the three ids default to null. The category is declared
            /// with length 30, matching LogMessages_AddMessage.
            /// </summary>
            public static GenericDbParameter[] LogMessages_GetMessages (int? Row_Count, int? Message_Level = null, string? Category_Name = null, int? Job_Id = null, int? Server_Id = null, int? Environment_Id = null)
            {
                return new GenericDbParameter[]
                {
                    new GenericDbParameter("@Row_Count", DbType.Int32, -1, ParameterDirection.Input, Row_Count),
                    new GenericDbParameter("@Message_Level", DbType.Int32, -1, ParameterDirection.Input, Message_Level),
                    new GenericDbParameter("@Category_Name", DbType.AnsiString, 30, ParameterDirection.Input, Category_Name),
                    new GenericDbParameter("@Job_Id", DbType.Int32, -1, ParameterDirection.Input, Job_Id),
                    new GenericDbParameter("@Server_Id", DbType.Int32, -1, ParameterDirection.Input, Server_Id),
                    new GenericDbParameter("@Environment_Id", DbType.Int32, -1, ParameterDirection.Input, Environment_Id)
                };
            }

            /// <summary>
            /// Sends Max_Count as a single Int32 input; this is the same shape as
            /// Notifications_PurgeOldNotifications.
            /// </summary>
            public static GenericDbParameter[] LogMessages_PurgeOldMessages (int? Max_Count)
            {
                return new GenericDbParameter[]
                {
                    new GenericDbParameter("@Max_Count", DbType.Int32, -1, ParameterDirection.Input, Max_Count)
                };
            }

            /// <summary>
            /// The source node id and message bytes are required. The bytes go through ToSqlValue()
            /// and are typed Binary. NodeType_Code is a one-character fixed ANSI value of size 1.
            /// The response indicator uses size -1. Unlike NodeMessages_CreateMessage, no target
            /// node parameter is built here.
            /// </summary>
            public static GenericDbParameter[] NodeMessages_BroadcastMessage (int? Source_ClusterNode_Id, VarBinaryInput Message_Bytes, YNIndicator? ResponseExpected_Indicator = null, string? NodeType_Code = null)
            {
                return new GenericDbParameter[]
                {
                    new GenericDbParameter("@Source_ClusterNode_Id", DbType.Int32, -1, ParameterDirection.Input, Source_ClusterNode_Id),
                    new GenericDbParameter("@Message_Bytes", DbType.Binary, -1, ParameterDirection.Input, Message_Bytes.ToSqlValue()),
                    new GenericDbParameter("@ResponseExpected_Indicator", DbType.AnsiStringFixedLength, -1, ParameterDirection.Input, ResponseExpected_Indicator),
                    new GenericDbParameter("@NodeType_Code", DbType.AnsiStringFixedLength, 1, ParameterDirection.Input, NodeType_Code)
                };
            }

            public static GenericDbParameter[] NodeMessages_CreateMessage (int? Source_ClusterNode_Id, int? Target_ClusterNode_Id, VarBinaryInput Message_Bytes, int? ResponseTo_NodeMessage_Id = null, YNIndicator? ResponseExpected_Indicator = null, int? NodeMessage_Id = null)
            {
                return new GenericDbParameter[]
                {
                    new GenericDbParameter("@Source_ClusterNode_Id", DbType.Int32, -1, ParameterDirection.Input, Source_ClusterNode_Id),
                    new GenericDbParameter("@Target_ClusterNode_Id", DbType.Int32, -1, ParameterDirection.Input, Target_ClusterNode_Id),
                    new GenericDbParameter("@Message_Bytes", DbType.Binary, -1, ParameterDirection.Input, Message_Bytes.ToSqlValue()),
                    new GenericDbParameter("@ResponseTo_NodeMessage_Id", DbType.Int32, -1, ParameterDirection.Input, ResponseTo_NodeMessage_Id),
                    new GenericDbParameter("@ResponseExpected_Indicator", DbType.AnsiStringFixedLength, -1, ParameterDirection.Input, ResponseExpected_Indicator),
                    new GenericDbParameter("@NodeMessage_Id", DbType.Int32, -1, ParameterDirection.InputOutput, NodeMessage_Id)
                };
            }

            /// <summary>
            /// Returns a single Int32 input for the target node id.
            /// </summary>
            public static GenericDbParameter[] NodeMessages_GetMessagesForNode (int? Target_ClusterNode_Id)
            {
                return new GenericDbParameter[]
                {
                    new GenericDbParameter("@Target_ClusterNode_Id", DbType.Int32, -1, ParameterDirection.Input, Target_ClusterNode_Id)
                };
            }

            /// <summary>
            /// Both texts use DbType.String, which is Unicode, with size -1. Log message text, by
            /// contrast, is sent as AnsiString, so characters outside the ANSI range survive here
            /// in subject and body. Neither argument has a default.
            /// </summary>
            public static GenericDbParameter[] Notifications_AddNotification (string? Subject_Text, string? Body_Text)
            {
                return new GenericDbParameter[]
                {
                    new GenericDbParameter("@Subject_Text", DbType.String, -1, ParameterDirection.Input, Subject_Text),
                    new GenericDbParameter("@Body_Text", DbType.String, -1, ParameterDirection.Input, Body_Text)
                };
            }

            /// <summary>
            /// Builds a one-element array holding the notification id as an Int32 input.
            /// </summary>
            public static GenericDbParameter[] Notifications_DeleteNotification (int? Notification_Id)
            {
                return new GenericDbParameter[]
                {
                    new GenericDbParameter("@Notification_Id", DbType.Int32, -1, ParameterDirection.Input, Notification_Id)
                };
            }

            /// <summary>
            /// Has the same single-parameter shape as Notifications_DeleteNotification.
            /// </summary>
            public static GenericDbParameter[] Notifications_GetNotification (int? Notification_Id)
            {
                return new GenericDbParameter[]
                {
                    new GenericDbParameter("@Notification_Id", DbType.Int32, -1, ParameterDirection.Input, Notification_Id)
                };
            }

            /// <summary>
            /// Both arguments are required, with no defaults. IncludeUnread_Indicator is sent as
            /// AnsiStringFixedLength with size -1, like the other YNIndicator parameters.
            /// </summary>
            public static GenericDbParameter[] Notifications_GetNotifications (int? Row_Count, YNIndicator? IncludeUnread_Indicator)
            {
                return new GenericDbParameter[]
                {
                    new GenericDbParameter("@Row_Count", DbType.Int32, -1, ParameterDirection.Input, Row_Count),
                    new GenericDbParameter("@IncludeUnread_Indicator", DbType.AnsiStringFixedLength, -1, ParameterDirection.Input, IncludeUnread_Indicator)
                };
            }

            /// <summary>
            /// Sends Max_Count as the only Int32 input.
            /// </summary>
            public static GenericDbParameter[] Notifications_PurgeOldNotifications (int? Max_Count)
            {
                return new GenericDbParameter[]
                {
                    new GenericDbParameter("@Max_Count", DbType.Int32, -1, ParameterDirection.Input, Max_Count)
                };
            }

            /// <summary>
            /// Pairs the notification id with a YNIndicator; both are inputs and neither has a
            /// default.
            /// </summary>
            public static GenericDbParameter[] Notifications_SetReadIndicator (int? Notification_Id, YNIndicator? Read_Indicator)
            {
                return new GenericDbParameter[]
                {
                    new GenericDbParameter("@Notification_Id", DbType.Int32, -1, ParameterDirection.Input, Notification_Id),
                    new GenericDbParameter("@Read_Indicator", DbType.AnsiStringFixedLength, -1, ParameterDirection.Input, Read_Indicator)
                };
            }

            /// <summary>
            /// Raft_Name is Unicode with size 50, and Raft_Configuration is Xml.
            /// RestrictToPipelineRafts_Indicator has no default, so the caller must pass it.
            /// Raft_Id defaults to null and is InputOutput, so whatever value the command leaves in
            /// it can be read afterwards.
            /// </summary>
            public static GenericDbParameter[] Rafts_CreateOrUpdateRaft (string? Raft_Name, int? Environment_Id, string? Raft_Configuration, YNIndicator? RestrictToPipelineRafts_Indicator, int? Raft_Id = null)
            {
                return new GenericDbParameter[]
                {
                    new GenericDbParameter("@Raft_Name", DbType.String, 50, ParameterDirection.Input, Raft_Name),
                    new GenericDbParameter("@Environment_Id", DbType.Int32, -1, ParameterDirection.Input, Environment_Id),
                    new GenericDbParameter("@Raft_Configuration", DbType.Xml, -1, ParameterDirection.Input, Raft_Configuration),
                    new GenericDbParameter("@RestrictToPipelineRafts_Indicator", DbType.AnsiStringFixedLength, -1, ParameterDirection.Input, RestrictToPipelineRafts_Indicator),
                    new GenericDbParameter("@Raft_Id", DbType.Int32, -1, ParameterDirection.InputOutput, Raft_Id)
                };
            }

            /// <summary>
            /// Builds seven parameters. RaftItemType_Code is an int sent as Int32, unlike the
            /// one-character text codes used elsewhere. RaftItem_Name is ANSI with size 200, and
            /// ModifiedBy_User_Name is Unicode with size 255, the same length as the other user and
            /// principal names. Content_Bytes passes through ToSqlValue(). RaftItem_Id is the
            /// InputOutput parameter.
            /// </summary>
            public static GenericDbParameter[] Rafts_CreateOrUpdateRaftItem (int? Raft_Id, int? RaftItemType_Code, string? RaftItem_Name, DateTime? ModifiedOn_Date, string? ModifiedBy_User_Name, VarBinaryInput Content_Bytes, int? RaftItem_Id = null)
            {
                return new GenericDbParameter[]
                {
                    new GenericDbParameter("@Raft_Id", DbType.Int32, -1, ParameterDirection.Input, Raft_Id),
                    new GenericDbParameter("@RaftItemType_Code", DbType.Int32, -1, ParameterDirection.Input, RaftItemType_Code),
                    new GenericDbParameter("@RaftItem_Name", DbType.AnsiString, 200, ParameterDirection.Input, RaftItem_Name),
                    new GenericDbParameter("@ModifiedOn_Date", DbType.DateTime, -1, ParameterDirection.Input, ModifiedOn_Date),
                    new GenericDbParameter("@ModifiedBy_User_Name", DbType.String, 255, ParameterDirection.Input, ModifiedBy_User_Name),
                    new GenericDbParameter("@Content_Bytes", DbType.Binary, -1, ParameterDirection.Input, Content_Bytes.ToSqlValue()),
                    new GenericDbParameter("@RaftItem_Id", DbType.Int32, -1, ParameterDirection.InputOutput, RaftItem_Id)
                };
            }

            /// <summary>
            /// Returns a single Int32 input for the raft id.
            /// </summary>
            public static GenericDbParameter[] Rafts_DeleteRaft (int? Raft_Id)
            {
                return new GenericDbParameter[]
                {
                    new GenericDbParameter("@Raft_Id", DbType.Int32, -1, ParameterDirection.Input, Raft_Id)
                };
            }

            /// <summary>
            /// All four arguments are required. The item is addressed by raft id, type code and
            /// name rather than by RaftItem_Id. The name is declared ANSI with size 200, matching
            /// the other raft item calls.
            /// </summary>
            public static GenericDbParameter[] Rafts_DeleteRaftItem (int? Raft_Id, int? RaftItemType_Code, string? RaftItem_Name, YNIndicator? PurgeHistory_Indicator)
            {
                return new GenericDbParameter[]
                {
                    new GenericDbParameter("@Raft_Id", DbType.Int32, -1, ParameterDirection.Input, Raft_Id),
                    new GenericDbParameter("@RaftItemType_Code", DbType.Int32, -1, ParameterDirection.Input, RaftItemType_Code),
                    new GenericDbParameter("@RaftItem_Name", DbType.AnsiString, 200, ParameterDirection.Input, RaftItem_Name),
                    new GenericDbParameter("@PurgeHistory_Indicator", DbType.AnsiStringFixedLength, -1, ParameterDirection.Input, PurgeHistory_Indicator)
                };
            }

            /// <summary>
            /// Sends two Int32 inputs, the item id and the version number, in that order.
            /// </summary>
            public static GenericDbParameter[] Rafts_DeleteRaftItemVersion (int? RaftItem_Id, int? RaftItemVersion_Number)
            {
                return new GenericDbParameter[]
                {
                    new GenericDbParameter("@RaftItem_Id", DbType.Int32, -1, ParameterDirection.Input, RaftItem_Id),
                    new GenericDbParameter("@RaftItemVersion_Number", DbType.Int32, -1, ParameterDirection.Input, RaftItemVersion_Number)
                };
            }

            /// <summary>
            /// Builds one Int32 input for the raft id.
            /// </summary>
            public static GenericDbParameter[] Rafts_GetRaft (int? Raft_Id)
            {
                return new GenericDbParameter[]
                {
                    new GenericDbParameter("@Raft_Id", DbType.Int32, -1, ParameterDirection.Input, Raft_Id)
                };
            }

            /// <summary>
            /// Only Raft_Id is required; type, name and the contents indicator default to null.
            /// With just a raft id, the array still holds four parameters, three of them null.
            /// </summary>
            public static GenericDbParameter[] Rafts_GetRaftItems (int? Raft_Id, int? RaftItemType_Code = null, string? RaftItem_Name = null, YNIndicator? IncludeContents_Indicator = null)
            {
                return new GenericDbParameter[]
                {
                    new GenericDbParameter("@Raft_Id", DbType.Int32, -1, ParameterDirection.Input, Raft_Id),
                    new GenericDbParameter("@RaftItemType_Code", DbType.Int32, -1, ParameterDirection.Input, RaftItemType_Code),
                    new GenericDbParameter("@RaftItem_Name", DbType.AnsiString, 200, ParameterDirection.Input, RaftItem_Name),
                    new GenericDbParameter("@IncludeContents_Indicator", DbType.AnsiStringFixedLength, -1, ParameterDirection.Input, IncludeContents_Indicator)
                };
            }

            /// <summary>
            /// Returns one Int32 input for the item id.
            /// </summary>
            public static GenericDbParameter[] Rafts_GetRaftItemVersions (int? RaftItem_Id)
            {
                return new GenericDbParameter[]
                {
                    new GenericDbParameter("@RaftItem_Id", DbType.Int32, -1, ParameterDirection.Input, RaftItem_Id)
                };
            }

            /// <summary>
            /// Takes no arguments and returns the shared empty array.
            /// </summary>
            public static GenericDbParameter[] Rafts_GetRafts ()
            {
                return Array.Empty<GenericDbParameter>();
            }

            /// <summary>
            /// Uses the two-argument GenericDbParameter constructor, giving only the name and the
            /// IEnumerable value. No DbType, size or direction is set here, unlike every other
            /// parameter in this class. This method does not enumerate the sequence itself.
            /// </summary>
            public static GenericDbParameter[] Rafts_RecordDiscoveredItems (System.Collections.IEnumerable DiscoveredRaftItemEntry_Table)
            {
                return new GenericDbParameter[]
                {
                    new GenericDbParameter("@DiscoveredRaftItemEntry_Table", DiscoveredRaftItemEntry_Table)
                };
            }

            /// <summary>
            /// Pairs the item id with the new name. The name uses the same 200-character ANSI
            /// declaration as the other raft item calls.
            /// </summary>
            public static GenericDbParameter[] Rafts_RenameRaftItem (int? RaftItem_Id, string? RaftItem_Name)
            {
                return new GenericDbParameter[]
                {
                    new GenericDbParameter("@RaftItem_Id", DbType.Int32, -1, ParameterDirection.Input, RaftItem_Id),
                    new GenericDbParameter("@RaftItem_Name", DbType.AnsiString, 200, ParameterDirection.Input, RaftItem_Name)
                };
            }

            /// <summary>
            /// The name and credential name are ANSI with size 50, while the description is
            /// unbounded Unicode. ResourceType_Code is one fixed ANSI character, and
            /// Configuration_Xml is typed Xml. SecureResource_Id comes last, defaults to null and
            /// is InputOutput.
            /// </summary>
            public static GenericDbParameter[] SecureResources_CreateOrUpdateSecureResource (string? SecureResource_Name, string? SecureResource_Description, string? ResourceType_Code, string? Configuration_Xml, string? Credential_Name, int? SecureResource_Id = null)
            {
                return new GenericDbParameter[]
                {
                    new GenericDbParameter("@SecureResource_Name", DbType.AnsiString, 50, ParameterDirection.Input, SecureResource_Name),
                    new GenericDbParameter("@SecureResource_Description", DbType.String, -1, ParameterDirection.Input, SecureResource_Description),
                    new GenericDbParameter("@ResourceType_Code", DbType.AnsiStringFixedLength, 1, ParameterDirection.Input, ResourceType_Code),
                    new GenericDbParameter("@Configuration_Xml", DbType.Xml, -1, ParameterDirection.Input, Configuration_Xml),
                    new GenericDbParameter("@Credential_Name", DbType.AnsiString, 50, ParameterDirection.Input, Credential_Name),
                    new GenericDbParameter("@SecureResource_Id", DbType.Int32, -1, ParameterDirection.InputOutput, SecureResource_Id)
                };
            }

            /// <summary>
            /// Returns a single Int32 input for the resource id.
            /// </summary>
            public static GenericDbParameter[] SecureResources_DeleteSecureResource (int? SecureResource_Id)
            {
                return new GenericDbParameter[]
                {
                    new GenericDbParameter("@SecureResource_Id", DbType.Int32, -1, ParameterDirection.Input, SecureResource_Id)
                };
            }

            /// <summary>
            /// Has the same one-parameter shape as SecureResources_DeleteSecureResource.
            /// </summary>
            public static GenericDbParameter[] SecureResources_GetSecureResource (int? SecureResource_Id)
            {
                return new GenericDbParameter[]
                {
                    new GenericDbParameter("@SecureResource_Id", DbType.Int32, -1, ParameterDirection.Input, SecureResource_Id)
                };
            }

            /// <summary>
            /// Takes no arguments, so the cached empty array is returned.
            /// </summary>
            public static GenericDbParameter[] SecureResources_GetSecureResources ()
            {
                return Array.Empty<GenericDbParameter>();
            }

            /// <summary>
            /// Privilege_Id is first and InputOutput, yet it has no default, so callers must pass
            /// it explicitly, possibly as null. Principal_Name is Unicode with size 255.
            /// PrincipalType_Code and PrivilegeType_Code are each one fixed ANSI character. Role
            /// and environment ids are plain Int32 inputs.
            /// </summary>
            public static GenericDbParameter[] Security_AddPrivilege (int? Privilege_Id, string? Principal_Name, string? PrincipalType_Code, int? Role_Id, int? Environment_Id, string? PrivilegeType_Code)
            {
                return new GenericDbParameter[]
                {
                    new GenericDbParameter("@Privilege_Id", DbType.Int32, -1, ParameterDirection.InputOutput, Privilege_Id),
                    new GenericDbParameter("@Principal_Name", DbType.String, 255, ParameterDirection.Input, Principal_Name),
                    new GenericDbParameter("@PrincipalType_Code", DbType.AnsiStringFixedLength, 1, ParameterDirection.Input, PrincipalType_Code),
                    new GenericDbParameter("@Role_Id", DbType.Int32, -1, ParameterDirection.Input, Role_Id),
                    new GenericDbParameter("@Environment_Id", DbType.Int32, -1, ParameterDirection.Input, Environment_Id),
                    new GenericDbParameter("@PrivilegeType_Code", DbType.AnsiStringFixedLength, 1, ParameterDirection.Input, PrivilegeType_Code)
                };
            }
        }
    }
}
