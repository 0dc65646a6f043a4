/*
 * Maps stored procedures onto C# methods of the Context class, with one sync and one async method
 * per procedure. Each method builds its argument object with the matching ArgFactory member and
 * passes it, along with the procedure name as a string, to an inherited executor chosen by the
 * result shape. ExecuteNonQuery is used where nothing comes back, ExecuteScalar with a columnIndex
 * for a single value, ExecuteRow for one typed row, and EnumerateTable or ExecuteTableAsync for
 * many rows. The two methods of a pair are linked only by duplicated text: the same procedure name
 * and the same ArgFactory call. Row types are reached through the static using of Tables.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Privobex.Data;
using static Privobex.Otter.Data.Tables;
using System.Data.Common;
using System;

namespace Privobex.Otter.Data
{
    public static partial class DB
    {
        public sealed partial class Context : OtterDatabaseContext
        {
            /// <summary>
            /// Leaves all setup to the parameterless OtterDatabaseContext constructor; this class
            /// adds nothing of its own.
            /// </summary>
            public Context()
            {
            }

            /// <summary>
            /// Forwards keepConnection unchanged to the base constructor; nothing in this class
            /// reads or stores the flag.
            /// </summary>
            public Context(bool keepConnection) : base(keepConnection)
            {
            }

          #region Procedures
            #region AgentConnections
            /// <summary>
            /// The result is what ExecuteScalar yields for columnIndex 1, which is the zero-based
            /// position of AgentConnection_Id among the two arguments (FromAddress_Text is 0).
            /// AgentConnection_Id defaults to null, so a caller that passes only an address sends
            /// null in that slot.
            /// </summary>
            public int? AgentConnections_CreateConnection(string FromAddress_Text, int? AgentConnection_Id = null)
            {
                return ExecuteScalar<int?>("AgentConnections_CreateConnection", ArgFactory.AgentConnections_CreateConnection(FromAddress_Text: FromAddress_Text, AgentConnection_Id: AgentConnection_Id), columnIndex: 1);
            }

            /// <summary>
            /// Uses the same procedure name, ArgFactory call and columnIndex as the sync form, so
            /// any change to one must be made to both.
            /// </summary>
            public Task<int?> AgentConnections_CreateConnectionAsync(string FromAddress_Text, int? AgentConnection_Id = null)
            {
                return ExecuteScalarAsync<int?>("AgentConnections_CreateConnection", ArgFactory.AgentConnections_CreateConnection(FromAddress_Text: FromAddress_Text, AgentConnection_Id: AgentConnection_Id), columnIndex: 1);
            }

            /// <summary>
            /// Takes no input, but ArgFactory still supplies an argument object, as it does for
            /// every call in this class.
            /// </summary>
            public void AgentConnections_DeactivateAll()
            {
                ExecuteNonQuery("AgentConnections_DeactivateAll", ArgFactory.AgentConnections_DeactivateAll());
            }

            public Task AgentConnections_DeactivateAllAsync()
            {
                return ExecuteNonQueryAsync("AgentConnections_DeactivateAll", ArgFactory.AgentConnections_DeactivateAll());
            }

            /// <summary>
            /// AgentConnection_Id has no default here, unlike in the create call, so every delete
            /// names its target explicitly, even when that value is null.
            /// </summary>
            public void AgentConnections_DeleteConnection(int? AgentConnection_Id)
            {
                ExecuteNonQuery("AgentConnections_DeleteConnection", ArgFactory.AgentConnections_DeleteConnection(AgentConnection_Id: AgentConnection_Id));
            }

            public Task AgentConnections_DeleteConnectionAsync(int? AgentConnection_Id)
            {
                return ExecuteNonQueryAsync("AgentConnections_DeleteConnection", ArgFactory.AgentConnections_DeleteConnection(AgentConnection_Id: AgentConnection_Id));
            }

            /// <summary>
            /// Returns the IEnumerable from EnumerateTable untouched, while the async form returns
            /// an IList. A sync caller that needs a list must materialize it, as the DB wrapper
            /// files do with ToList.
            /// </summary>
            public IEnumerable<AgentConnections> AgentConnections_GetConnections(int? Max_Count = null)
            {
                return EnumerateTable<AgentConnections>("AgentConnections_GetConnections", ArgFactory.AgentConnections_GetConnections(Max_Count: Max_Count));
            }

            /// <summary>
            /// Shares the procedure name and ArgFactory call with the sync form but goes through
            /// ExecuteTableAsync, so its result is Task&lt;IList&lt;AgentConnections&gt;&gt; rather
            /// than IEnumerable.
            /// </summary>
            public Task<IList<AgentConnections>> AgentConnections_GetConnectionsAsync(int? Max_Count = null)
            {
                return ExecuteTableAsync<AgentConnections>("AgentConnections_GetConnections", ArgFactory.AgentConnections_GetConnections(Max_Count: Max_Count));
            }

            /// <summary>
            /// None of the four parameters has a default, so a caller who wants to leave
            /// Disconnected_Date or Details_Text empty has to pass null explicitly. Every value
            /// reaches ArgFactory by name, so same-typed parameters cannot be swapped by position.
            /// </summary>
            public void AgentConnections_UpdateConnection(int? AgentConnection_Id, DateTime? Disconnected_Date, string ConnectionStatus_Code, string Details_Text)
            {
                ExecuteNonQuery("AgentConnections_UpdateConnection", ArgFactory.AgentConnections_UpdateConnection(AgentConnection_Id: AgentConnection_Id, Disconnected_Date: Disconnected_Date, ConnectionStatus_Code: ConnectionStatus_Code, Details_Text: Details_Text));
            }

            public Task AgentConnections_UpdateConnectionAsync(int? AgentConnection_Id, DateTime? Disconnected_Date, string ConnectionStatus_Code, string Details_Text)
            {
                return ExecuteNonQueryAsync("AgentConnections_UpdateConnection", ArgFactory.AgentConnections_UpdateConnection(AgentConnection_Id: AgentConnection_Id, Disconnected_Date: Disconnected_Date, ConnectionStatus_Code: ConnectionStatus_Code, Details_Text: Details_Text));
            }
            #endregion

            #region ApiKeys
            /// <summary>
            /// columnIndex 3 is the zero-based slot of ApiKey_Id, after ApiKey_Text,
            /// ApiKey_Description and ApiKey_Configuration. The same rule gives 1, 0, 3, 3 and 5
            /// for the other scalar calls in this class, so adding or reordering arguments means
            /// recounting the index.
            /// </summary>
            public int? ApiKeys_CreateOrUpdateApiKey(string ApiKey_Text, string ApiKey_Description, string ApiKey_Configuration, int? ApiKey_Id = null)
            {
                return ExecuteScalar<int?>("ApiKeys_CreateOrUpdateApiKey", ArgFactory.ApiKeys_CreateOrUpdateApiKey(ApiKey_Text: ApiKey_Text, ApiKey_Description: ApiKey_Description, ApiKey_Configuration: ApiKey_Configuration, ApiKey_Id: ApiKey_Id), columnIndex: 3);
            }

            public Task<int?> ApiKeys_CreateOrUpdateApiKeyAsync(string ApiKey_Text, string ApiKey_Description, string ApiKey_Configuration, int? ApiKey_Id = null)
            {
                return ExecuteScalarAsync<int?>("ApiKeys_CreateOrUpdateApiKey", ArgFactory.ApiKeys_CreateOrUpdateApiKey(ApiKey_Text: ApiKey_Text, ApiKey_Description: ApiKey_Description, ApiKey_Configuration: ApiKey_Configuration, ApiKey_Id: ApiKey_Id), columnIndex: 3);
            }

            public void ApiKeys_DeleteApiKey(int? ApiKey_Id)
            {
                ExecuteNonQuery("ApiKeys_DeleteApiKey", ArgFactory.ApiKeys_DeleteApiKey(ApiKey_Id: ApiKey_Id));
            }

            public Task ApiKeys_DeleteApiKeyAsync(int? ApiKey_Id)
            {
                return ExecuteNonQueryAsync("ApiKeys_DeleteApiKey", ArgFactory.ApiKeys_DeleteApiKey(ApiKey_Id: ApiKey_Id));
            }

            public ApiKeyAccessLogs ApiKeys_GetAccessLog(int? ApiKeyAccessLog_Id)
            {
                return ExecuteRow<ApiKeyAccessLogs>("ApiKeys_GetAccessLog", ArgFactory.ApiKeys_GetAccessLog(ApiKeyAccessLog_Id: ApiKeyAccessLog_Id));
            }

            public Task<ApiKeyAccessLogs> ApiKeys_GetAccessLogAsync(int? ApiKeyAccessLog_Id)
            {
                return ExecuteRowAsync<ApiKeyAccessLogs>("ApiKeys_GetAccessLog", ArgFactory.ApiKeys_GetAccessLog(ApiKeyAccessLog_Id: ApiKeyAccessLog_Id));
            }

            /// <summary>
            /// ApiKey_Id and Log_Count are both required, unlike Max_Count in
            /// AgentConnections_GetConnections, so a caller that wants either unset must pass null
            /// itself.
            /// </summary>
            public IEnumerable<ApiKeyAccessLogs> ApiKeys_GetAccessLogs(int? ApiKey_Id, int? Log_Count)
            {
                return EnumerateTable<ApiKeyAccessLogs>("ApiKeys_GetAccessLogs", ArgFactory.ApiKeys_GetAccessLogs(ApiKey_Id: ApiKey_Id, Log_Count: Log_Count));
            }

            public Task<IList<ApiKeyAccessLogs>> ApiKeys_GetAccessLogsAsync(int? ApiKey_Id, int? Log_Count)
            {
                return ExecuteTableAsync<ApiKeyAccessLogs>("ApiKeys_GetAccessLogs", ArgFactory.ApiKeys_GetAccessLogs(ApiKey_Id: ApiKey_Id, Log_Count: Log_Count));
            }

            public Tables.ApiKeys ApiKeys_GetApiKey(int? ApiKey_Id)
            {
                return ExecuteRow<Tables.ApiKeys>("ApiKeys_GetApiKey", ArgFactory.ApiKeys_GetApiKey(ApiKey_Id: ApiKey_Id));
            }

            public Task<Tables.ApiKeys> ApiKeys_GetApiKeyAsync(int? ApiKey_Id)
            {
                return ExecuteRowAsync<Tables.ApiKeys>("ApiKeys_GetApiKey", ArgFactory.ApiKeys_GetApiKey(ApiKey_Id: ApiKey_Id));
            }

            /// <summary>
            /// Looks the key up by ApiKey_Text instead of by Id, yet returns the same
            /// Tables.ApiKeys row type as the Id lookup.
            /// </summary>
            public Tables.ApiKeys ApiKeys_GetApiKeyByName(string ApiKey_Text)
            {
                return ExecuteRow<Tables.ApiKeys>("ApiKeys_GetApiKeyByName", ArgFactory.ApiKeys_GetApiKeyByName(ApiKey_Text: ApiKey_Text));
            }

            public Task<Tables.ApiKeys> ApiKeys_GetApiKeyByNameAsync(string ApiKey_Text)
            {
                return ExecuteRowAsync<Tables.ApiKeys>("ApiKeys_GetApiKeyByName", ArgFactory.ApiKeys_GetApiKeyByName(ApiKey_Text: ApiKey_Text));
            }

            public IEnumerable<Tables.ApiKeys> ApiKeys_GetApiKeys()
            {
                return EnumerateTable<Tables.ApiKeys>("ApiKeys_GetApiKeys", ArgFactory.ApiKeys_GetApiKeys());
            }

            public Task<IList<Tables.ApiKeys>> ApiKeys_GetApiKeysAsync()
            {
                return ExecuteTableAsync<Tables.ApiKeys>("ApiKeys_GetApiKeys", ArgFactory.ApiKeys_GetApiKeys());
            }

            /// <summary>
            /// Request_Body and Response_Body go straight to ArgFactory as VarBinaryInput values
            /// without any conversion here. The method returns nothing from the procedure.
            /// </summary>
            public void ApiKeys_LogRequest(string ApiKey_Text, DateTime? Request_Date, string Request_Url, string Request_Method, string Request_Ip_Address, int? Response_StatusCode, VarBinaryInput Request_Body, VarBinaryInput Response_Body)
            {
                ExecuteNonQuery("ApiKeys_LogRequest", ArgFactory.ApiKeys_LogRequest(ApiKey_Text: ApiKey_Text, Request_Date: Request_Date, Request_Url: Request_Url, Request_Method: Request_Method, Request_Ip_Address: Request_Ip_Address, Response_StatusCode: Response_StatusCode, Request_Body: Request_Body, Response_Body: Response_Body));
            }

            public Task ApiKeys_LogRequestAsync(string ApiKey_Text, DateTime? Request_Date, string Request_Url, string Request_Method, string Request_Ip_Address, int? Response_StatusCode, VarBinaryInput Request_Body, VarBinaryInput Response_Body)
            {
                return ExecuteNonQueryAsync("ApiKeys_LogRequest", ArgFactory.ApiKeys_LogRequest(ApiKey_Text: ApiKey_Text, Request_Date: Request_Date, Request_Url: Request_Url, Request_Method: Request_Method, Request_Ip_Address: Request_Ip_Address, Response_StatusCode: Response_StatusCode, Request_Body: Request_Body, Response_Body: Response_Body));
            }
            #endregion

            #region CheckSqlServerDbo
            /// <summary>
            /// The only argument is also the result slot: columnIndex 0 points at
            /// IsOwner_Indicator, and because that argument defaults to null the method can be
            /// called with no arguments at all.
            /// </summary>
            public YNIndicator? CheckSqlServerDbo(YNIndicator? IsOwner_Indicator = null)
            {
                return ExecuteScalar<YNIndicator?>("CheckSqlServerDbo", ArgFactory.CheckSqlServerDbo(IsOwner_Indicator: IsOwner_Indicator), columnIndex: 0);
            }

            public Task<YNIndicator?> CheckSqlServerDboAsync(YNIndicator? IsOwner_Indicator = null)
            {
                return ExecuteScalarAsync<YNIndicator?>("CheckSqlServerDbo", ArgFactory.CheckSqlServerDbo(IsOwner_Indicator: IsOwner_Indicator), columnIndex: 0);
            }
            #endregion

            #region ClusterNodes
            /// <summary>
            /// columnIndex 3 points at Primary_Indicator, the trailing optional argument after
            /// Node_Name, NodeType_Code and FailOver_Minutes. The result type is YNIndicator?, so
            /// callers must handle a null return.
            /// </summary>
            public YNIndicator? ClusterNodes_CheckPrimary(string Node_Name, string NodeType_Code, int? FailOver_Minutes, YNIndicator? Primary_Indicator = null)
            {
                return ExecuteScalar<YNIndicator?>("ClusterNodes_CheckPrimary", ArgFactory.ClusterNodes_CheckPrimary(Node_Name: Node_Name, NodeType_Code: NodeType_Code, FailOver_Minutes: FailOver_Minutes, Primary_Indicator: Primary_Indicator), columnIndex: 3);
            }

            public Task<YNIndicator?> ClusterNodes_CheckPrimaryAsync(string Node_Name, string NodeType_Code, int? FailOver_Minutes, YNIndicator? Primary_Indicator = null)
            {
                return ExecuteScalarAsync<YNIndicator?>("ClusterNodes_CheckPrimary", ArgFactory.ClusterNodes_CheckPrimary(Node_Name: Node_Name, NodeType_Code: NodeType_Code, FailOver_Minutes: FailOver_Minutes, Primary_Indicator: Primary_Indicator), columnIndex: 3);
            }

            /// <summary>
            /// As with ApiKeys_CreateOrUpdateApiKey, ClusterNode_Id defaults to null and
            /// columnIndex 3 is that argument's slot.
            /// </summary>
            public int? ClusterNodes_CreateOrUpdate(string Node_Name, string NodeType_Code, string Node_Configuration, int? ClusterNode_Id = null)
            {
                return ExecuteScalar<int?>("ClusterNodes_CreateOrUpdate", ArgFactory.ClusterNodes_CreateOrUpdate(Node_Name: Node_Name, NodeType_Code: NodeType_Code, Node_Configuration: Node_Configuration, ClusterNode_Id: ClusterNode_Id), columnIndex: 3);
            }

            public Task<int?> ClusterNodes_CreateOrUpdateAsync(string Node_Name, string NodeType_Code, string Node_Configuration, int? ClusterNode_Id = null)
            {
                return ExecuteScalarAsync<int?>("ClusterNodes_CreateOrUpdate", ArgFactory.ClusterNodes_CreateOrUpdate(Node_Name: Node_Name, NodeType_Code: NodeType_Code, Node_Configuration: Node_Configuration, ClusterNode_Id: ClusterNode_Id), columnIndex: 3);
            }

            /// <summary>
            /// Deletes by the pair Node_Name and NodeType_Code rather than by an Id, the same pair
            /// the check and create calls take.
            /// </summary>
            public void ClusterNodes_DeleteNode(string Node_Name, string NodeType_Code)
            {
                ExecuteNonQuery("ClusterNodes_DeleteNode", ArgFactory.ClusterNodes_DeleteNode(Node_Name: Node_Name, NodeType_Code: NodeType_Code));
            }

            public Task ClusterNodes_DeleteNodeAsync(string Node_Name, string NodeType_Code)
            {
                return ExecuteNonQueryAsync("ClusterNodes_DeleteNode", ArgFactory.ClusterNodes_DeleteNode(Node_Name: Node_Name, NodeType_Code: NodeType_Code));
            }

            /// <summary>
            /// NodeType_Code is optional and is forwarded even when it is null.
            /// </summary>
            public IEnumerable<ClusterNodes> ClusterNodes_GetNodes(string NodeType_Code = null)
            {
                return EnumerateTable<ClusterNodes>("ClusterNodes_GetNodes", ArgFactory.ClusterNodes_GetNodes(NodeType_Code: NodeType_Code));
            }

            public Task<IList<ClusterNodes>> ClusterNodes_GetNodesAsync(string NodeType_Code = null)
            {
                return ExecuteTableAsync<ClusterNodes>("ClusterNodes_GetNodes", ArgFactory.ClusterNodes_GetNodes(NodeType_Code: NodeType_Code));
            }

            public void ClusterNodes_ReassignStaleJobs()
            {
                ExecuteNonQuery("ClusterNodes_ReassignStaleJobs", ArgFactory.ClusterNodes_ReassignStaleJobs());
            }

            public Task ClusterNodes_ReassignStaleJobsAsync()
            {
                return ExecuteNonQueryAsync("ClusterNodes_ReassignStaleJobs", ArgFactory.ClusterNodes_ReassignStaleJobs());
            }
            #endregion

            #region Configuration
            /// <summary>
            /// Returns every row the procedure yields as Tables.Configuration;
            /// Configuration_GetValue below fetches a single row of the same type by Key_Name.
            /// </summary>
            public IEnumerable<Tables.Configuration> Configuration_GetConfiguration()
            {
                return EnumerateTable<Tables.Configuration>("Configuration_GetConfiguration", ArgFactory.Configuration_GetConfiguration());
            }

            public Task<IList<Tables.Configuration>> Configuration_GetConfigurationAsync()
            {
                return ExecuteTableAsync<Tables.Configuration>("Configuration_GetConfiguration", ArgFactory.Configuration_GetConfiguration());
            }

            /// <summary>
            /// Returns a whole Tables.Configuration row from ExecuteRow rather than a plain string,
            /// so callers read the value off that row.
            /// </summary>
            public Tables.Configuration Configuration_GetValue(string Key_Name)
            {
                return ExecuteRow<Tables.Configuration>("Configuration_GetValue", ArgFactory.Configuration_GetValue(Key_Name: Key_Name));
            }

            public Task<Tables.Configuration> Configuration_GetValueAsync(string Key_Name)
            {
                return ExecuteRowAsync<Tables.Configuration>("Configuration_GetValue", ArgFactory.Configuration_GetValue(Key_Name: Key_Name));
            }

            /// <summary>
            /// Key_Name and Value_Text pass through as given, nulls included; no check on either
            /// happens here.
            /// </summary>
            public void Configuration_SetValue(string Key_Name, string Value_Text)
            {
                ExecuteNonQuery("Configuration_SetValue", ArgFactory.Configuration_SetValue(Key_Name: Key_Name, Value_Text: Value_Text));
            }

            public Task Configuration_SetValueAsync(string Key_Name, string Value_Text)
            {
                return ExecuteNonQueryAsync("Configuration_SetValue", ArgFactory.Configuration_SetValue(Key_Name: Key_Name, Value_Text: Value_Text));
            }
            #endregion

            #region Credentials
            /// <summary>
            /// Credential_Id is the sixth argument, which is why columnIndex is 5.
            /// Configuration_Xml is an ordinary string here, so any XML handling happens outside
            /// this method.
            /// </summary>
            public int? Credentials_CreateOrUpdateCredential(string Credential_Name, int? Environment_Id, string LegacyResourceCredentialType_Name, string Configuration_Xml, YNIndicator? AllowFunctionAccess_Indicator, int? Credential_Id = null)
            {
                return ExecuteScalar<int?>("Credentials_CreateOrUpdateCredential", ArgFactory.Credentials_CreateOrUpdateCredential(Credential_Name: Credential_Name, Environment_Id: Environment_Id, LegacyResourceCredentialType_Name: LegacyResourceCredentialType_Name, Configuration_Xml: Configuration_Xml, AllowFunctionAccess_Indicator: AllowFunctionAccess_Indicator, Credential_Id: Credential_Id), columnIndex: 5);
            }

            public Task<int?> Credentials_CreateOrUpdateCredentialAsync(string Credential_Name, int? Environment_Id, string LegacyResourceCredentialType_Name, string Configuration_Xml, YNIndicator? AllowFunctionAccess_Indicator, int? Credential_Id = null)
            {
                return ExecuteScalarAsync<int?>("Credentials_CreateOrUpdateCredential", ArgFactory.Credentials_CreateOrUpdateCredential(Credential_Name: Credential_Name, Environment_Id: Environment_Id, LegacyResourceCredentialType_Name: LegacyResourceCredentialType_Name, Configuration_Xml: Configuration_Xml, AllowFunctionAccess_Indicator: AllowFunctionAccess_Indicator, Credential_Id: Credential_Id), columnIndex: 5);
            }

            /// <summary>
            /// Credential_Id is an int? with no default, so a null reaches the procedure exactly as
            /// the caller passed it.
            /// </summary>
            public void Credentials_DeleteCredential(int? Credential_Id)
            {
                ExecuteNonQuery("Credentials_DeleteCredential", ArgFactory.Credentials_DeleteCredential(Credential_Id: Credential_Id));
            }

            public Task Credentials_DeleteCredentialAsync(int? Credential_Id)
            {
                return ExecuteNonQueryAsync("Credentials_DeleteCredential", ArgFactory.Credentials_DeleteCredential(Credential_Id: Credential_Id));
            }

            /// <summary>
            /// Both the single-row and list reads use Credentials_Extended instead of a plain table
            /// row type.
            /// </summary>
            public Credentials_Extended Credentials_GetCredential(int? Credential_Id)
            {
                return ExecuteRow<Credentials_Extended>("Credentials_GetCredential", ArgFactory.Credentials_GetCredential(Credential_Id: Credential_Id));
            }

            public Task<Credentials_Extended> Credentials_GetCredentialAsync(int? Credential_Id)
            {
                return ExecuteRowAsync<Credentials_Extended>("Credentials_GetCredential", ArgFactory.Credentials_GetCredential(Credential_Id: Credential_Id));
            }

            public IEnumerable<Credentials_Extended> Credentials_GetCredentials()
            {
                return EnumerateTable<Credentials_Extended>("Credentials_GetCredentials", ArgFactory.Credentials_GetCredentials());
            }

            public Task<IList<Credentials_Extended>> Credentials_GetCredentialsAsync()
            {
                return ExecuteTableAsync<Credentials_Extended>("Credentials_GetCredentials", ArgFactory.Credentials_GetCredentials());
            }
            #endregion

            #region Database
            /// <summary>
            /// Takes no input and returns one DatabaseInfo_Extended row through ExecuteRow.
            /// </summary>
            public DatabaseInfo_Extended Database_GetInfo()
            {
                return ExecuteRow<DatabaseInfo_Extended>("Database_GetInfo", ArgFactory.Database_GetInfo());
            }

            public Task<DatabaseInfo_Extended> Database_GetInfoAsync()
            {
                return ExecuteRowAsync<DatabaseInfo_Extended>("Database_GetInfo", ArgFactory.Database_GetInfo());
            }

            public void Database_UpdateStats()
            {
                ExecuteNonQuery("Database_UpdateStats", ArgFactory.Database_UpdateStats());
            }

            public Task Database_UpdateStatsAsync()
            {
                return ExecuteNonQueryAsync("Database_UpdateStats", ArgFactory.Database_UpdateStats());
            }
            #endregion

            #region DemoServerConfigurations
            /// <summary>
            /// All three filters default to null and are forwarded by name, so a call with no
            /// arguments sends three nulls.
            /// </summary>
            public void DemoServerConfigurations_DeleteConfigurations(string Server_Name = null, string ServerConfigurationType_Name = null, string ServerConfigurationKey_Name = null)
            {
                ExecuteNonQuery("DemoServerConfigurations_DeleteConfigurations", ArgFactory.DemoServerConfigurations_DeleteConfigurations(Server_Name: Server_Name, ServerConfigurationType_Name: ServerConfigurationType_Name, ServerConfigurationKey_Name: ServerConfigurationKey_Name));
            }

            public Task DemoServerConfigurations_DeleteConfigurationsAsync(string Server_Name = null, string ServerConfigurationType_Name = null, string ServerConfigurationKey_Name = null)
            {
                return ExecuteNonQueryAsync("DemoServerConfigurations_DeleteConfigurations", ArgFactory.DemoServerConfigurations_DeleteConfigurations(Server_Name: Server_Name, ServerConfigurationType_Name: ServerConfigurationType_Name, ServerConfigurationKey_Name: ServerConfigurationKey_Name));
            }

            /// <summary>
            /// Takes exactly the same three filters as the delete above; keep the two signatures
            /// aligned when adding a filter.
            /// </summary>
            public IEnumerable<DemoServerConfigurations> DemoServerConfigurations_GetConfigurations(string Server_Name = null, string ServerConfigurationType_Name = null, string ServerConfigurationKey_Name = null)
            {
                return EnumerateTable<DemoServerConfigurations>("DemoServerConfigurations_GetConfigurations", ArgFactory.DemoServerConfigurations_GetConfigurations(Server_Name: Server_Name, ServerConfigurationType_Name: ServerConfigurationType_Name, ServerConfigurationKey_Name: ServerConfigurationKey_Name));
            }

            public Task<IList<DemoServerConfigurations>> DemoServerConfigurations_GetConfigurationsAsync(string Server_Name = null, string ServerConfigurationType_Name = null, string ServerConfigurationKey_Name = null)
            {
                return ExecuteTableAsync<DemoServerConfigurations>("DemoServerConfigurations_GetConfigurations", ArgFactory.DemoServerConfigurations_GetConfigurations(Server_Name: Server_Name, ServerConfigurationType_Name: ServerConfigurationType_Name, ServerConfigurationKey_Name: ServerConfigurationKey_Name));
            }
            #endregion

          #endregion
        }
    }
}
