/*
 * Each public method here is a static wrapper that reads DB.Context.Default at call time and
 * forwards its arguments, in the same order and unchanged, to the context member with the same
 * name. Methods come in pairs: a blocking form and an Async form that returns a Task. Callers can
 * therefore use the static DB class without holding a context instance. Blocking methods that
 * return lists copy the context's sequence into a new List with ToList, while their Async twins
 * pass back the context's Task untouched. Nothing is stored here, so call order, validation and
 * consistency rules all belong to the shared default context and the store behind it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Privobex.Data;
using TableTypes = Privobex.Otter.Data.TableTypes;
using ResultTables = Privobex.Otter.Data.Tables;
namespace Privobex.Otter.Data
{
    public static partial class DB
    {
		/// <summary>
		/// The optional AgentConnection_Id defaults to null and is forwarded unchanged, so omitting
		/// it gives the same call as passing null explicitly. The int? result is whatever the
		/// context returns, null included, with no check or conversion here.
		/// </summary>
		public static int? AgentConnections_CreateConnection(string FromAddress_Text, int? AgentConnection_Id = null)
			=> DB.Context.Default.AgentConnections_CreateConnection(FromAddress_Text, AgentConnection_Id);

		/// <summary>
		/// The context's Task is returned directly rather than awaited, so this wrapper adds no
		/// state machine. If the context throws before producing its Task, the exception comes from
		/// this call itself rather than from awaiting the result.
		/// </summary>
		public static Task<int?> AgentConnections_CreateConnectionAsync(string FromAddress_Text, int? AgentConnection_Id = null)
			=> DB.Context.Default.AgentConnections_CreateConnectionAsync(FromAddress_Text, AgentConnection_Id);

		/// <summary>
		/// There are no arguments and no result, so any effect comes from the context.
		/// DB.Context.Default is read on every call rather than cached, so the call goes to
		/// whichever default context exists at that moment.
		/// </summary>
		public static void AgentConnections_DeactivateAll()
			=> DB.Context.Default.AgentConnections_DeactivateAll();

		/// <summary>
		/// Nothing here awaits or observes the returned Task. A caller that drops it will not see
		/// completion or failure.
		/// </summary>
		public static Task AgentConnections_DeactivateAllAsync()
			=> DB.Context.Default.AgentConnections_DeactivateAllAsync();

		/// <summary>
		/// The nullable id reaches the context even when it is null, because this wrapper adds no
		/// validation. Rejecting or ignoring a missing id is left to the context.
		/// </summary>
		public static void AgentConnections_DeleteConnection(int? AgentConnection_Id)
			=> DB.Context.Default.AgentConnections_DeleteConnection(AgentConnection_Id);

		/// <summary>
		/// The contract is the same as the blocking delete above, but completion is reported
		/// through the returned Task.
		/// </summary>
		public static Task AgentConnections_DeleteConnectionAsync(int? AgentConnection_Id)
			=> DB.Context.Default.AgentConnections_DeleteConnectionAsync(AgentConnection_Id);

		/// <summary>
		/// Gets agent connections
		/// </summary>
		/// <param name="Max_Count">Maximum number of rows to return</param>
		public static IList<ResultTables.AgentConnections> AgentConnections_GetConnections(int? Max_Count = null)
			=> DB.Context.Default.AgentConnections_GetConnections(Max_Count).ToList();

		/// <summary>
		/// Gets agent connections
		/// </summary>
		/// <param name="Max_Count">Maximum number of rows to return</param>
		public static Task<IList<ResultTables.AgentConnections>> AgentConnections_GetConnectionsAsync(int? Max_Count = null)
			=> DB.Context.Default.AgentConnections_GetConnectionsAsync(Max_Count);

		/// <summary>
		/// All four arguments are forwarded by position. Passing null for Disconnected_Date,
		/// ConnectionStatus_Code or Details_Text reaches the context as null rather than being
		/// replaced by a default.
		/// </summary>
		public static void AgentConnections_UpdateConnection(int? AgentConnection_Id, DateTime? Disconnected_Date, string ConnectionStatus_Code, string Details_Text)
			=> DB.Context.Default.AgentConnections_UpdateConnection(AgentConnection_Id, Disconnected_Date, ConnectionStatus_Code, Details_Text);

		/// <summary>
		/// The argument order must stay the same as in the blocking form. Swapping the two string
		/// parameters would still compile and would silently exchange status and details.
		/// </summary>
		public static Task AgentConnections_UpdateConnectionAsync(int? AgentConnection_Id, DateTime? Disconnected_Date, string ConnectionStatus_Code, string Details_Text)
			=> DB.Context.Default.AgentConnections_UpdateConnectionAsync(AgentConnection_Id, Disconnected_Date, ConnectionStatus_Code, Details_Text);

		/// <summary>
		/// This has the same shape as the other CreateOrUpdate wrappers: an optional trailing id
		/// that defaults to null and an int? result. For example, ApiKeys_CreateOrUpdateApiKey("k",
		/// "d", "c") calls the context with ApiKey_Id set to null.
		/// </summary>
		public static int? ApiKeys_CreateOrUpdateApiKey(string ApiKey_Text, string ApiKey_Description, string ApiKey_Configuration, int? ApiKey_Id = null)
			=> DB.Context.Default.ApiKeys_CreateOrUpdateApiKey(ApiKey_Text, ApiKey_Description, ApiKey_Configuration, ApiKey_Id);

		/// <summary>
		/// The result is Task&lt;int?&gt;, so the id the context produces is read only after
		/// awaiting.
		/// </summary>
		public static Task<int?> ApiKeys_CreateOrUpdateApiKeyAsync(string ApiKey_Text, string ApiKey_Description, string ApiKey_Configuration, int? ApiKey_Id = null)
			=> DB.Context.Default.ApiKeys_CreateOrUpdateApiKeyAsync(ApiKey_Text, ApiKey_Description, ApiKey_Configuration, ApiKey_Id);

		/// <summary>
		/// Only the id is passed on, and no lookup or existence check happens first.
		/// </summary>
		public static void ApiKeys_DeleteApiKey(int? ApiKey_Id)
			=> DB.Context.Default.ApiKeys_DeleteApiKey(ApiKey_Id);

		/// <summary>
		/// The Task comes straight from the context, so cancellation or timeout behaviour is
		/// whatever the context gives it.
		/// </summary>
		public static Task ApiKeys_DeleteApiKeyAsync(int? ApiKey_Id)
			=> DB.Context.Default.ApiKeys_DeleteApiKeyAsync(ApiKey_Id);

		/// <summary>
		/// A single row object is returned as the context gives it. If the context returns null for
		/// an unknown id, that null reaches the caller unchanged.
		/// </summary>
		public static ResultTables.ApiKeyAccessLogs ApiKeys_GetAccessLog(int? ApiKeyAccessLog_Id)
			=> DB.Context.Default.ApiKeys_GetAccessLog(ApiKeyAccessLog_Id);

		/// <summary>
		/// This returns one log row, unlike ApiKeys_GetAccessLogsAsync below, which returns a list
		/// for a key. Both forward their ids without change.
		/// </summary>
		public static Task<ResultTables.ApiKeyAccessLogs> ApiKeys_GetAccessLogAsync(int? ApiKeyAccessLog_Id)
			=> DB.Context.Default.ApiKeys_GetAccessLogAsync(ApiKeyAccessLog_Id);

		/// <summary>
		/// Gets the access logs of an API key
		/// </summary>
		/// <param name="ApiKey_Id">ID for the API key</param>
		public static IList<ResultTables.ApiKeyAccessLogs> ApiKeys_GetAccessLogs(int? ApiKey_Id, int? Log_Count)
			=> DB.Context.Default.ApiKeys_GetAccessLogs(ApiKey_Id, Log_Count).ToList();

		/// <summary>
		/// Gets the access logs of an API key
		/// </summary>
		/// <param name="ApiKey_Id">ID for the API key</param>
		public static Task<IList<ResultTables.ApiKeyAccessLogs>> ApiKeys_GetAccessLogsAsync(int? ApiKey_Id, int? Log_Count)
			=> DB.Context.Default.ApiKeys_GetAccessLogsAsync(ApiKey_Id, Log_Count);

		/// <summary>
		/// The lookup is by numeric id. ApiKeys_GetApiKeyByName below is the text-based counterpart
		/// and returns the same row type.
		/// </summary>
		public static ResultTables.ApiKeys ApiKeys_GetApiKey(int? ApiKey_Id)
			=> DB.Context.Default.ApiKeys_GetApiKey(ApiKey_Id);

		/// <summary>
		/// The row type matches the blocking form, so callers can switch between the two without
		/// mapping.
		/// </summary>
		public static Task<ResultTables.ApiKeys> ApiKeys_GetApiKeyAsync(int? ApiKey_Id)
			=> DB.Context.Default.ApiKeys_GetApiKeyAsync(ApiKey_Id);

		/// <summary>
		/// ApiKey_Text is forwarded exactly as given. Trimming, case handling and null handling are
		/// all left to the context.
		/// </summary>
		public static ResultTables.ApiKeys ApiKeys_GetApiKeyByName(string ApiKey_Text)
			=> DB.Context.Default.ApiKeys_GetApiKeyByName(ApiKey_Text);

		/// <summary>
		/// The Task's result is a single ResultTables.ApiKeys object, not a list.
		/// </summary>
		public static Task<ResultTables.ApiKeys> ApiKeys_GetApiKeyByNameAsync(string ApiKey_Text)
			=> DB.Context.Default.ApiKeys_GetApiKeyByNameAsync(ApiKey_Text);

		/// <summary>
		/// Gets a list of API keys
		/// </summary>
		public static IList<ResultTables.ApiKeys> ApiKeys_GetApiKeys()
			=> DB.Context.Default.ApiKeys_GetApiKeys().ToList();

		/// <summary>
		/// Gets a list of API keys
		/// </summary>
		public static Task<IList<ResultTables.ApiKeys>> ApiKeys_GetApiKeysAsync()
			=> DB.Context.Default.ApiKeys_GetApiKeysAsync();

		/// <summary>
		/// Eight arguments are forwarded in declaration order. The two VarBinaryInput bodies are
		/// handed over without any conversion in this wrapper, and Response_StatusCode stays a
		/// nullable int.
		/// </summary>
		public static void ApiKeys_LogRequest(string ApiKey_Text, DateTime? Request_Date, string Request_Url, string Request_Method, string Request_Ip_Address, int? Response_StatusCode, VarBinaryInput Request_Body, VarBinaryInput Response_Body)
			=> DB.Context.Default.ApiKeys_LogRequest(ApiKey_Text, Request_Date, Request_Url, Request_Method, Request_Ip_Address, Response_StatusCode, Request_Body, Response_Body);

		/// <summary>
		/// Every argument is evaluated before the context is called, so building large
		/// VarBinaryInput bodies happens on the caller's thread before the Task exists.
		/// </summary>
		public static Task ApiKeys_LogRequestAsync(string ApiKey_Text, DateTime? Request_Date, string Request_Url, string Request_Method, string Request_Ip_Address, int? Response_StatusCode, VarBinaryInput Request_Body, VarBinaryInput Response_Body)
			=> DB.Context.Default.ApiKeys_LogRequestAsync(ApiKey_Text, Request_Date, Request_Url, Request_Method, Request_Ip_Address, Response_StatusCode, Request_Body, Response_Body);

		/// <summary>
		/// The same YNIndicator? type is both the optional last argument and the result. This
		/// wrapper only forwards the argument and returns whatever value the context returns.
		/// </summary>
		public static YNIndicator? CheckSqlServerDbo(YNIndicator? IsOwner_Indicator = null)
			=> DB.Context.Default.CheckSqlServerDbo(IsOwner_Indicator);

		/// <summary>
		/// Omitting IsOwner_Indicator forwards null, exactly as the blocking form does.
		/// </summary>
		public static Task<YNIndicator?> CheckSqlServerDboAsync(YNIndicator? IsOwner_Indicator = null)
			=> DB.Context.Default.CheckSqlServerDboAsync(IsOwner_Indicator);

		/// <summary>
		/// Sets/checks the primary node.
		/// </summary>
		public static YNIndicator? ClusterNodes_CheckPrimary(string Node_Name, string NodeType_Code, int? FailOver_Minutes, YNIndicator? Primary_Indicator = null)
			=> DB.Context.Default.ClusterNodes_CheckPrimary(Node_Name, NodeType_Code, FailOver_Minutes, Primary_Indicator);

		/// <summary>
		/// Sets/checks the primary node.
		/// </summary>
		public static Task<YNIndicator?> ClusterNodes_CheckPrimaryAsync(string Node_Name, string NodeType_Code, int? FailOver_Minutes, YNIndicator? Primary_Indicator = null)
			=> DB.Context.Default.ClusterNodes_CheckPrimaryAsync(Node_Name, NodeType_Code, FailOver_Minutes, Primary_Indicator);

		/// <summary>
		/// Node_Configuration is passed as plain text, so any format it must follow is enforced by
		/// the context or later readers, not here.
		/// </summary>
		public static int? ClusterNodes_CreateOrUpdate(string Node_Name, string NodeType_Code, string Node_Configuration, int? ClusterNode_Id = null)
			=> DB.Context.Default.ClusterNodes_CreateOrUpdate(Node_Name, NodeType_Code, Node_Configuration, ClusterNode_Id);

		/// <summary>
		/// The parameter list matches the blocking form, so the two stay interchangeable as long as
		/// both are changed together.
		/// </summary>
		public static Task<int?> ClusterNodes_CreateOrUpdateAsync(string Node_Name, string NodeType_Code, string Node_Configuration, int? ClusterNode_Id = null)
			=> DB.Context.Default.ClusterNodes_CreateOrUpdateAsync(Node_Name, NodeType_Code, Node_Configuration, ClusterNode_Id);

		/// <summary>
		/// A node is identified by both name and type code. Both are forwarded, so the context
		/// receives the pair rather than the name alone.
		/// </summary>
		public static void ClusterNodes_DeleteNode(string Node_Name, string NodeType_Code)
			=> DB.Context.Default.ClusterNodes_DeleteNode(Node_Name, NodeType_Code);

		/// <summary>
		/// Both strings are required parameters here, although null still compiles because they are
		/// reference types.
		/// </summary>
		public static Task ClusterNodes_DeleteNodeAsync(string Node_Name, string NodeType_Code)
			=> DB.Context.Default.ClusterNodes_DeleteNodeAsync(Node_Name, NodeType_Code);

		/// <summary>
		/// ToList enumerates the whole result before returning, so callers get a complete List they
		/// can modify without affecting later calls. An empty result gives an empty list, while a
		/// null sequence from the context would make ToList throw ArgumentNullException.
		/// </summary>
		public static IList<ResultTables.ClusterNodes> ClusterNodes_GetNodes(string NodeType_Code = null)
			=> DB.Context.Default.ClusterNodes_GetNodes(NodeType_Code).ToList();

		/// <summary>
		/// Unlike the blocking form, this applies no ToList. The IList the caller receives is
		/// exactly the object the context's Task yields.
		/// </summary>
		public static Task<IList<ResultTables.ClusterNodes>> ClusterNodes_GetNodesAsync(string NodeType_Code = null)
			=> DB.Context.Default.ClusterNodes_GetNodesAsync(NodeType_Code);

		/// <summary>
		/// No arguments are taken. Every input is whatever the context or the store already holds.
		/// </summary>
		public static void ClusterNodes_ReassignStaleJobs()
			=> DB.Context.Default.ClusterNodes_ReassignStaleJobs();

		/// <summary>
		/// The Task is forwarded as is, so callers that need the effect done before continuing must
		/// await it.
		/// </summary>
		public static Task ClusterNodes_ReassignStaleJobsAsync()
			=> DB.Context.Default.ClusterNodes_ReassignStaleJobsAsync();

		/// <summary>
		/// The result is copied into a fresh List on each call. Two calls never share a list even
		/// if the underlying rows are unchanged.
		/// </summary>
		public static IList<ResultTables.Configuration> Configuration_GetConfiguration()
			=> DB.Context.Default.Configuration_GetConfiguration().ToList();

		/// <summary>
		/// The list type is the same as the blocking form, but the instance comes from the context
		/// rather than from a ToList copy.
		/// </summary>
		public static Task<IList<ResultTables.Configuration>> Configuration_GetConfigurationAsync()
			=> DB.Context.Default.Configuration_GetConfigurationAsync();

		/// <summary>
		/// One row is returned for a single key. Key_Name is forwarded verbatim, so lookup rules
		/// such as case sensitivity depend on the context.
		/// </summary>
		public static ResultTables.Configuration Configuration_GetValue(string Key_Name)
			=> DB.Context.Default.Configuration_GetValue(Key_Name);

		/// <summary>
		/// The result is read only after awaiting. A null row, if the context produces one, arrives
		/// through the Task.
		/// </summary>
		public static Task<ResultTables.Configuration> Configuration_GetValueAsync(string Key_Name)
			=> DB.Context.Default.Configuration_GetValueAsync(Key_Name);

		/// <summary>
		/// Both the key and the value are strings forwarded unchanged. A null Value_Text reaches
		/// the context as null.
		/// </summary>
		public static void Configuration_SetValue(string Key_Name, string Value_Text)
			=> DB.Context.Default.Configuration_SetValue(Key_Name, Value_Text);

		/// <summary>
		/// The Task completes when the context's operation does, since nothing is chained onto it
		/// here.
		/// </summary>
		public static Task Configuration_SetValueAsync(string Key_Name, string Value_Text)
			=> DB.Context.Default.Configuration_SetValueAsync(Key_Name, Value_Text);

		/// <summary>
		/// Configuration_Xml is passed as a string with no parsing or validation here.
		/// AllowFunctionAccess_Indicator is a nullable YNIndicator, so null passes through
		/// alongside the optional trailing Credential_Id.
		/// </summary>
		public static int? Credentials_CreateOrUpdateCredential(string Credential_Name, int? Environment_Id, string LegacyResourceCredentialType_Name, string Configuration_Xml, YNIndicator? AllowFunctionAccess_Indicator, int? Credential_Id = null)
			=> DB.Context.Default.Credentials_CreateOrUpdateCredential(Credential_Name, Environment_Id, LegacyResourceCredentialType_Name, Configuration_Xml, AllowFunctionAccess_Indicator, Credential_Id);

		/// <summary>
		/// This is the same six-argument call as the blocking form, and the int? result is
		/// available after awaiting.
		/// </summary>
		public static Task<int?> Credentials_CreateOrUpdateCredentialAsync(string Credential_Name, int? Environment_Id, string LegacyResourceCredentialType_Name, string Configuration_Xml, YNIndicator? AllowFunctionAccess_Indicator, int? Credential_Id = null)
			=> DB.Context.Default.Credentials_CreateOrUpdateCredentialAsync(Credential_Name, Environment_Id, LegacyResourceCredentialType_Name, Configuration_Xml, AllowFunctionAccess_Indicator, Credential_Id);

		/// <summary>
		/// The credential id is forwarded alone, and no dependent rows are checked in this wrapper.
		/// </summary>
		public static void Credentials_DeleteCredential(int? Credential_Id)
			=> DB.Context.Default.Credentials_DeleteCredential(Credential_Id);

		/// <summary>
		/// Failures from the context's delete show up only when the returned Task is awaited or
		/// observed.
		/// </summary>
		public static Task Credentials_DeleteCredentialAsync(int? Credential_Id)
			=> DB.Context.Default.Credentials_DeleteCredentialAsync(Credential_Id);

		/// <summary>
		/// The returned type is the extended credential row, the same type that
		/// Credentials_GetCredentials lists.
		/// </summary>
		public static ResultTables.Credentials_Extended Credentials_GetCredential(int? Credential_Id)
			=> DB.Context.Default.Credentials_GetCredential(Credential_Id);

		/// <summary>
		/// The Task result is one extended row or whatever the context yields for a missing id.
		/// </summary>
		public static Task<ResultTables.Credentials_Extended> Credentials_GetCredentialAsync(int? Credential_Id)
			=> DB.Context.Default.Credentials_GetCredentialAsync(Credential_Id);

		/// <summary>
		/// There is no filter parameter, so the full sequence is enumerated by ToList before this
		/// method returns.
		/// </summary>
		public static IList<ResultTables.Credentials_Extended> Credentials_GetCredentials()
			=> DB.Context.Default.Credentials_GetCredentials().ToList();

		/// <summary>
		/// The list arrives without a ToList copy, so it is the context's own object.
		/// </summary>
		public static Task<IList<ResultTables.Credentials_Extended>> Credentials_GetCredentialsAsync()
			=> DB.Context.Default.Credentials_GetCredentialsAsync();

		/// <summary>
		/// This takes no arguments and returns a single extended info row straight from the
		/// context.
		/// </summary>
		public static ResultTables.DatabaseInfo_Extended Database_GetInfo()
			=> DB.Context.Default.Database_GetInfo();

		/// <summary>
		/// The result is the same row type as the blocking call, delivered through a Task.
		/// </summary>
		public static Task<ResultTables.DatabaseInfo_Extended> Database_GetInfoAsync()
			=> DB.Context.Default.Database_GetInfoAsync();

		/// <summary>
		/// This takes no inputs and returns no result, so success is only visible through the
		/// absence of an exception.
		/// </summary>
		public static void Database_UpdateStats()
			=> DB.Context.Default.Database_UpdateStats();

		/// <summary>
		/// Any exception from the context comes through the Task, or immediately if thrown before
		/// the Task exists.
		/// </summary>
		public static Task Database_UpdateStatsAsync()
			=> DB.Context.Default.Database_UpdateStatsAsync();

		/// <summary>
		/// All three filters default to null, so a call with no arguments forwards three nulls.
		/// What an all-null filter deletes is decided by the context.
		/// </summary>
		public static void DemoServerConfigurations_DeleteConfigurations(string Server_Name = null, string ServerConfigurationType_Name = null, string ServerConfigurationKey_Name = null)
			=> DB.Context.Default.DemoServerConfigurations_DeleteConfigurations(Server_Name, ServerConfigurationType_Name, ServerConfigurationKey_Name);

		/// <summary>
		/// The three optional filters have the same defaults as the blocking form.
		/// </summary>
		public static Task DemoServerConfigurations_DeleteConfigurationsAsync(string Server_Name = null, string ServerConfigurationType_Name = null, string ServerConfigurationKey_Name = null)
			=> DB.Context.Default.DemoServerConfigurations_DeleteConfigurationsAsync(Server_Name, ServerConfigurationType_Name, ServerConfigurationKey_Name);

		/// <summary>
		/// A call with no arguments forwards three null filters and copies the result into a new
		/// List with ToList.
		/// </summary>
		public static IList<ResultTables.DemoServerConfigurations> DemoServerConfigurations_GetConfigurations(string Server_Name = null, string ServerConfigurationType_Name = null, string ServerConfigurationKey_Name = null)
			=> DB.Context.Default.DemoServerConfigurations_GetConfigurations(Server_Name, ServerConfigurationType_Name, ServerConfigurationKey_Name).ToList();

		/// <summary>
		/// There is no ToList copy here. The caller gets the list the context's Task produces.
		/// </summary>
		public static Task<IList<ResultTables.DemoServerConfigurations>> DemoServerConfigurations_GetConfigurationsAsync(string Server_Name = null, string ServerConfigurationType_Name = null, string ServerConfigurationKey_Name = null)
			=> DB.Context.Default.DemoServerConfigurations_GetConfigurationsAsync(Server_Name, ServerConfigurationType_Name, ServerConfigurationKey_Name);

		/// <summary>
		/// Unlike the delete and get wrappers, all four parameters are required here, so no filter
		/// can be left out by default.
		/// </summary>
		public static void DemoServerConfigurations_SetConfiguration(string Server_Name, string ServerConfigurationType_Name, string ServerConfigurationKey_Name, string ServerConfiguration_Configuration)
			=> DB.Context.Default.DemoServerConfigurations_SetConfiguration(Server_Name, ServerConfigurationType_Name, ServerConfigurationKey_Name, ServerConfiguration_Configuration);

		/// <summary>
		/// The argument order is server, type, key, then configuration, and it must match the
		/// context's own order.
		/// </summary>
		public static Task DemoServerConfigurations_SetConfigurationAsync(string Server_Name, string ServerConfigurationType_Name, string ServerConfigurationKey_Name, string ServerConfiguration_Configuration)
			=> DB.Context.Default.DemoServerConfigurations_SetConfigurationAsync(Server_Name, ServerConfigurationType_Name, ServerConfigurationKey_Name, ServerConfiguration_Configuration);

		/// <summary>
		/// ServerIds_Csv is a single comma-separated string forwarded as is. For example, "1,2" is
		/// not split, trimmed or checked here.
		/// </summary>
		public static int? Environments_CreateOrUpdateEnvironment(string Environment_Name, string ServerIds_Csv, int? Parent_Environment_Id, int? Environment_Id = null)
			=> DB.Context.Default.Environments_CreateOrUpdateEnvironment(Environment_Name, ServerIds_Csv, Parent_Environment_Id, Environment_Id);

		/// <summary>
		/// Parent_Environment_Id is required but nullable, so passing null for it is allowed.
		/// </summary>
		public static Task<int?> Environments_CreateOrUpdateEnvironmentAsync(string Environment_Name, string ServerIds_Csv, int? Parent_Environment_Id, int? Environment_Id = null)
			=> DB.Context.Default.Environments_CreateOrUpdateEnvironmentAsync(Environment_Name, ServerIds_Csv, Parent_Environment_Id, Environment_Id);

		/// <summary>
		/// Only the id is forwarded. Handling of child environments, if any, is up to the context.
		/// </summary>
		public static void Environments_DeleteEnvironment(int? Environment_Id)
			=> DB.Context.Default.Environments_DeleteEnvironment(Environment_Id);

		/// <summary>
		/// The Task is returned without awaiting, like every other Async wrapper here.
		/// </summary>
		public static Task Environments_DeleteEnvironmentAsync(int? Environment_Id)
			=> DB.Context.Default.Environments_DeleteEnvironmentAsync(Environment_Id);

		/// <summary>
		/// Gets a single environment
		/// </summary>
		/// <param name="Environment_Id">ID of environment.</param>
		/// <param name="Environment_Name">Name of environment.</param>
		public static ResultTables.Environments_Extended Environments_GetEnvironment(int? Environment_Id = null, string Environment_Name = null)
			=> DB.Context.Default.Environments_GetEnvironment(Environment_Id, Environment_Name);

		/// <summary>
		/// Gets a single environment
		/// </summary>
		/// <param name="Environment_Id">ID of environment.</param>
		/// <param name="Environment_Name">Name of environment.</param>
		public static Task<ResultTables.Environments_Extended> Environments_GetEnvironmentAsync(int? Environment_Id = null, string Environment_Name = null)
			=> DB.Context.Default.Environments_GetEnvironmentAsync(Environment_Id, Environment_Name);

		/// <summary>
		/// The result is copied with ToList, so the caller gets a List even if the context returns
		/// a lazy sequence.
		/// </summary>
		public static IList<ResultTables.Environments_Extended> Environments_GetEnvironments()
			=> DB.Context.Default.Environments_GetEnvironments().ToList();

		/// <summary>
		/// The same extended row type as the blocking form is returned, without a copy.
		/// </summary>
		public static Task<IList<ResultTables.Environments_Extended>> Environments_GetEnvironmentsAsync()
			=> DB.Context.Default.Environments_GetEnvironmentsAsync();

		/// <summary>
		/// This returns slim rows rather than extended ones. Both optional ids default to null and
		/// are forwarded even when omitted.
		/// </summary>
		public static IList<ResultTables.Environments_Slim> Environments_GetEnvironmentsForContext(int? Server_Id = null, int? ServerRole_Id = null)
			=> DB.Context.Default.Environments_GetEnvironmentsForContext(Server_Id, ServerRole_Id).ToList();

		/// <summary>
		/// Server_Id and ServerRole_Id keep their null defaults here as well.
		/// </summary>
		public static Task<IList<ResultTables.Environments_Slim>> Environments_GetEnvironmentsForContextAsync(int? Server_Id = null, int? ServerRole_Id = null)
			=> DB.Context.Default.Environments_GetEnvironmentsForContextAsync(Server_Id, ServerRole_Id);

		/// <summary>
		/// There are no parameters. ToList reads the entire result before returning.
		/// </summary>
		public static IList<ResultTables.EnvironmentServers> EnvironmentServers_GetEnvironmentServers()
			=> DB.Context.Default.EnvironmentServers_GetEnvironmentServers().ToList();

		/// <summary>
		/// The IList comes straight from the context's Task.
		/// </summary>
		public static Task<IList<ResultTables.EnvironmentServers>> EnvironmentServers_GetEnvironmentServersAsync()
			=> DB.Context.Default.EnvironmentServers_GetEnvironmentServersAsync();

		/// <summary>
		/// Lock_Sequence is optional and defaults to null, while Token_Name and Execution_Id must
		/// be supplied. The int? result is returned unchanged.
		/// </summary>
		public static int? ExclusiveLocks_EnterLock(string Token_Name, int? Execution_Id, int? Lock_Sequence = null)
			=> DB.Context.Default.ExclusiveLocks_EnterLock(Token_Name, Execution_Id, Lock_Sequence);

		/// <summary>
		/// The parameters match the blocking form, and the result is read after awaiting.
		/// </summary>
		public static Task<int?> ExclusiveLocks_EnterLockAsync(string Token_Name, int? Execution_Id, int? Lock_Sequence = null)
			=> DB.Context.Default.ExclusiveLocks_EnterLockAsync(Token_Name, Execution_Id, Lock_Sequence);

		/// <summary>
		/// Unlike EnterLock, Lock_Sequence has no default here, so callers must supply it
		/// explicitly. Null still compiles because the type is int?.
		/// </summary>
		public static void ExclusiveLocks_ReleaseLock(string Token_Name, int? Lock_Sequence)
			=> DB.Context.Default.ExclusiveLocks_ReleaseLock(Token_Name, Lock_Sequence);

		/// <summary>
		/// If the Task is left unobserved, a failed release goes unnoticed.
		/// </summary>
		public static Task ExclusiveLocks_ReleaseLockAsync(string Token_Name, int? Lock_Sequence)
			=> DB.Context.Default.ExclusiveLocks_ReleaseLockAsync(Token_Name, Lock_Sequence);

		/// <summary>
		/// The optional Acquired_Indicator and the YNIndicator? result are forwarded and returned
		/// without interpretation.
		/// </summary>
		public static YNIndicator? ExclusiveLocks_TryAcquireLock(string Token_Name, int? Lock_Sequence, YNIndicator? Acquired_Indicator = null)
			=> DB.Context.Default.ExclusiveLocks_TryAcquireLock(Token_Name, Lock_Sequence, Acquired_Indicator);

		/// <summary>
		/// The parameter defaults are the same as in the blocking form.
		/// </summary>
		public static Task<YNIndicator?> ExclusiveLocks_TryAcquireLockAsync(string Token_Name, int? Lock_Sequence, YNIndicator? Acquired_Indicator = null)
			=> DB.Context.Default.ExclusiveLocks_TryAcquireLockAsync(Token_Name, Lock_Sequence, Acquired_Indicator);

		/// <summary>
		/// ServerId_Csv is one string, so any list of server ids must already be joined by the
		/// caller.
		/// </summary>
		public static void Executions_AddJobServers(int? Execution_Id, string ServerId_Csv)
			=> DB.Context.Default.Executions_AddJobServers(Execution_Id, ServerId_Csv);

		/// <summary>
		/// The Task completes with the context's call, and nothing is chained after it.
		/// </summary>
		public static Task Executions_AddJobServersAsync(int? Execution_Id, string ServerId_Csv)
			=> DB.Context.Default.Executions_AddJobServersAsync(Execution_Id, ServerId_Csv);

		/// <summary>
		/// The type constraint limits elements to implementations of
		/// TableTypes.IScopedExecutionLogEntry. The sequence is handed over without being
		/// enumerated here, so any enumeration happens inside the context call.
		/// </summary>
		public static void Executions_AddLogEntries<TScopedExecutionLogEntry>(int? Execution_Id, int? Scope_Sequence, IEnumerable<TScopedExecutionLogEntry> LogEntries_Table, int? Start_Sequence)
			where TScopedExecutionLogEntry : TableTypes.IScopedExecutionLogEntry
			=> DB.Context.Default.Executions_AddLogEntries(Execution_Id, Scope_Sequence, LogEntries_Table, Start_Sequence);

		/// <summary>
		/// The constraint is repeated here so the generic call to the context compiles with the
		/// same element type. A lazy sequence is still unread when the Task is returned.
		/// </summary>
		public static Task Executions_AddLogEntriesAsync<TScopedExecutionLogEntry>(int? Execution_Id, int? Scope_Sequence, IEnumerable<TScopedExecutionLogEntry> LogEntries_Table, int? Start_Sequence)
			where TScopedExecutionLogEntry : TableTypes.IScopedExecutionLogEntry
			=> DB.Context.Default.Executions_AddLogEntriesAsync(Execution_Id, Scope_Sequence, LogEntries_Table, Start_Sequence);

		/// <summary>
		/// This adds a single entry with its own level and date. LogEntry_Sequence is optional and
		/// forwarded as null when omitted.
		/// </summary>
		public static void Executions_AddLogEntry(int? Execution_Id, int? Scope_Sequence, int? LogEntry_Level, VarBinaryInput LogEntry_Text, DateTime? LogEntry_Date, int? LogEntry_Sequence = null)
			=> DB.Context.Default.Executions_AddLogEntry(Execution_Id, Scope_Sequence, LogEntry_Level, LogEntry_Text, LogEntry_Date, LogEntry_Sequence);

		/// <summary>
		/// LogEntry_Text is a VarBinaryInput in both forms, so the caller builds the binary text
		/// before either call.
		/// </summary>
		public static Task Executions_AddLogEntryAsync(int? Execution_Id, int? Scope_Sequence, int? LogEntry_Level, VarBinaryInput LogEntry_Text, DateTime? LogEntry_Date, int? LogEntry_Sequence = null)
			=> DB.Context.Default.Executions_AddLogEntryAsync(Execution_Id, Scope_Sequence, LogEntry_Level, LogEntry_Text, LogEntry_Date, LogEntry_Sequence);

		/// <summary>
		/// Only the id is forwarded. Any required ordering, such as creating the execution first,
		/// is enforced elsewhere.
		/// </summary>
		public static void Executions_BeginExecution(int? Execution_Id)
			=> DB.Context.Default.Executions_BeginExecution(Execution_Id);

		/// <summary>
		/// The id is passed unchanged, and the call completes when the returned Task does.
		/// </summary>
		public static Task Executions_BeginExecutionAsync(int? Execution_Id)
			=> DB.Context.Default.Executions_BeginExecutionAsync(Execution_Id);

		/// <summary>
		/// CanceledBy_User_Name is required here and is forwarded even if it is null.
		/// </summary>
		public static void Executions_CancelExecution(int? Execution_Id, string CanceledBy_User_Name)
			=> DB.Context.Default.Executions_CancelExecution(Execution_Id, CanceledBy_User_Name);

		/// <summary>
		/// The parameters and forwarding are the same as in the blocking form.
		/// </summary>
		public static Task Executions_CancelExecutionAsync(int? Execution_Id, string CanceledBy_User_Name)
			=> DB.Context.Default.Executions_CancelExecutionAsync(Execution_Id, CanceledBy_User_Name);

		/// <summary>
		/// Both End_Date and ExecutionStatus_Code default to null. A call with only the id
		/// therefore forwards two nulls.
		/// </summary>
		public static void Executions_CompleteExecution(int? Execution_Id, DateTime? End_Date = null, string ExecutionStatus_Code = null)
			=> DB.Context.Default.Executions_CompleteExecution(Execution_Id, End_Date, ExecutionStatus_Code);

		/// <summary>
		/// The optional arguments and their null defaults match the blocking form.
		/// </summary>
		public static Task Executions_CompleteExecutionAsync(int? Execution_Id, DateTime? End_Date = null, string ExecutionStatus_Code = null)
			=> DB.Context.Default.Executions_CompleteExecutionAsync(Execution_Id, End_Date, ExecutionStatus_Code);

		/// <summary>
		/// HighestLogEntry_Level and SetHighest_Indicator are optional and arrive as null when
		/// omitted. End_Date is required but nullable.
		/// </summary>
		public static void Executions_CompleteLogScope(int? Execution_Id, int? Scope_Sequence, DateTime? End_Date, int? HighestLogEntry_Level = null, YNIndicator? SetHighest_Indicator = null)
			=> DB.Context.Default.Executions_CompleteLogScope(Execution_Id, Scope_Sequence, End_Date, HighestLogEntry_Level, SetHighest_Indicator);

		/// <summary>
		/// The argument order is execution, scope, date, then the two optional values, as in the
		/// blocking form.
		/// </summary>
		public static Task Executions_CompleteLogScopeAsync(int? Execution_Id, int? Scope_Sequence, DateTime? End_Date, int? HighestLogEntry_Level = null, YNIndicator? SetHighest_Indicator = null)
			=> DB.Context.Default.Executions_CompleteLogScopeAsync(Execution_Id, Scope_Sequence, End_Date, HighestLogEntry_Level, SetHighest_Indicator);

		/// <summary>
		/// All parameters after ExecutionType_Code are optional, so callers usually name the ones
		/// they set. For example, passing only Job_Id forwards null for the other eight optional
		/// arguments, and the int? result is returned as given.
		/// </summary>
		public static int? Executions_CreateExecution(string ExecutionType_Code, DateTime? Start_Date = null, string ExecutionRunState_Code = null, string ExecutionType_Name = null, string Execution_Configuration = null, int? Job_Id = null, int? Server_Id = null, YNIndicator? AssignClusterNode_Indicator = null, string CreatedBy_User_Name = null, int? Execution_Id = null)
			=> DB.Context.Default.Executions_CreateExecution(ExecutionType_Code, Start_Date, ExecutionRunState_Code, ExecutionType_Name, Execution_Configuration, Job_Id, Server_Id, AssignClusterNode_Indicator, CreatedBy_User_Name, Execution_Id);

		/// <summary>
		/// The ten parameters must stay in step with the blocking form, since both forward
		/// positionally to the context.
		/// </summary>
		public static Task<int?> Executions_CreateExecutionAsync(string ExecutionType_Code, DateTime? Start_Date = null, string ExecutionRunState_Code = null, string ExecutionType_Name = null, string Execution_Configuration = null, int? Job_Id = null, int? Server_Id = null, YNIndicator? AssignClusterNode_Indicator = null, string CreatedBy_User_Name = null, int? Execution_Id = null)
			=> DB.Context.Default.Executions_CreateExecutionAsync(ExecutionType_Code, Start_Date, ExecutionRunState_Code, ExecutionType_Name, Execution_Configuration, Job_Id, Server_Id, AssignClusterNode_Indicator, CreatedBy_User_Name, Execution_Id);

		/// <summary>
		/// Scope_Name is binary input, and Parent_Scope_Sequence is required but nullable. The
		/// optional trailing Scope_Sequence and the int? result pass through unchanged.
		/// </summary>
		public static int? Executions_CreateLogScope(int? Execution_Id, VarBinaryInput Scope_Name, int? Parent_Scope_Sequence, DateTime? Start_Date, int? Scope_Sequence = null)
			=> DB.Context.Default.Executions_CreateLogScope(Execution_Id, Scope_Name, Parent_Scope_Sequence, Start_Date, Scope_Sequence);

		/// <summary>
		/// The result is available only after awaiting the Task.
		/// </summary>
		public static Task<int?> Executions_CreateLogScopeAsync(int? Execution_Id, VarBinaryInput Scope_Name, int? Parent_Scope_Sequence, DateTime? Start_Date, int? Scope_Sequence = null)
			=> DB.Context.Default.Executions_CreateLogScopeAsync(Execution_Id, Scope_Name, Parent_Scope_Sequence, Start_Date, Scope_Sequence);

		/// <summary>
		/// The execution id is forwarded with no guard against deleting an execution that is still
		/// running.
		/// </summary>
		public static void Executions_DeleteExecution(int? Execution_Id)
			=> DB.Context.Default.Executions_DeleteExecution(Execution_Id);

		/// <summary>
		/// The delete completes when the context's Task does, since nothing is awaited here.
		/// </summary>
		public static Task Executions_DeleteExecutionAsync(int? Execution_Id)
			=> DB.Context.Default.Executions_DeleteExecutionAsync(Execution_Id);

		/// <summary>
		/// This returns one extended execution row, exactly as the context provides it.
		/// </summary>
		public static ResultTables.Executions_Extended Executions_GetExecution(int? Execution_Id)
			=> DB.Context.Default.Executions_GetExecution(Execution_Id);

		/// <summary>
		/// The extended row type matches the blocking form and arrives through the Task without any
		/// mapping.
		/// </summary>
		public static Task<ResultTables.Executions_Extended> Executions_GetExecutionAsync(int? Execution_Id)
			=> DB.Context.Default.Executions_GetExecutionAsync(Execution_Id);
    }
}
