namespace Privobex.Otter.Data
{
    using System;
    using Privobex.Data;
    using Privobex.Otter;
    using Privobex.Serialization;

    public static class Tables
    {
#pragma warning disable
        /// <summary>
        /// Satisfies Privobex.Web.Handlers.IApiKeyData with auto-properties alone; ApiKey_Id is an
        /// Int32, so it reads as 0 until set, while the three strings stay null.
        /// </summary>
        public class ApiKeys : Privobex.Web.Handlers.IApiKeyData
        {
            public string ApiKey_Configuration { get; set; }
            public string ApiKey_Description { get; set; }
            public int ApiKey_Id { get; set; }
            public string ApiKey_Text { get; set; }
        }

        /// <summary>
        /// Widens RaftItems with content, size, version and modification fields, and implements
        /// IRaftItem as RaftItemVersions does; the properties the two share are Content_Bytes,
        /// ModifiedBy_User_Name, ModifiedOn_Date, RaftItem_Id and RaftItemVersion_Number, and
        /// either shape can be passed where IRaftItem is expected.
        /// </summary>
        public class RaftItems_Extended : IRaftItem
        {
            public YNIndicator Active_Indicator { get; set; }
            public Byte[] Content_Bytes { get; set; }
            public String ModifiedBy_User_Name { get; set; }
            public DateTime ModifiedOn_Date { get; set; }
            public Int32 Raft_Id { get; set; }
            public Int32 RaftItem_Id { get; set; }
            public String RaftItem_Name { get; set; }
            /// <summary>
            /// Nullable, so an item can carry no size at all, and Int64, so sizes past Int32's
            /// 2,147,483,647 still fit.
            /// </summary>
            public Int64? RaftItem_Size { get; set; }
            public Int32 RaftItemType_Code { get; set; }
            public Int32 RaftItemVersion_Number { get; set; }
        }
        /// <summary>
        /// Lacks the name, type, raft and active fields of RaftItems_Extended; an item and one of
        /// its versions are told apart only by the pair RaftItem_Id and RaftItemVersion_Number.
        /// </summary>
        public class RaftItemVersions : IRaftItem
        {
            public Byte[] Content_Bytes { get; set; }
            public String ModifiedBy_User_Name { get; set; }
            public DateTime ModifiedOn_Date { get; set; }
            public Int32 RaftItem_Id { get; set; }
            public Int32 RaftItemVersion_Number { get; set; }
        }
        /// <summary>
        /// Repeats ServerRoles and adds configuration state, raft name, counts, error and pending
        /// indicators, and the run-state, status and start date of the latest collection and
        /// remediation; it implements IServerRole through its public ServerRole_Id,
        /// ServerRole_Name, Raft_Id and CollectOperations_Csv.
        /// </summary>
        public class ServerRoles_Extended: IServerRole
        {
            public String CollectOperations_Csv { get; set; }
            public String ConfigurationState_Code { get; set; }
            public String Description_Text { get; set; }
            /// <summary>
            /// The three counts are Int32? rather than Int32, so a count that was never supplied
            /// stays null instead of reading as 0, and callers must tell null apart from zero.
            /// </summary>
            public Int32? Environments_Count { get; set; }
            /// <summary>
            /// Each latest-execution group is a nullable id, two string codes and a nullable start
            /// date, so a role with no such execution can leave the whole group null.
            /// </summary>
            public Int32? LatestCollection_Execution_Id { get; set; }
            public String LatestCollection_ExecutionRunState_Code { get; set; }
            public String LatestCollection_ExecutionStatus_Code { get; set; }
            public DateTime? LatestCollection_Start_Date { get; set; }
            public Int32? LatestRemediation_Execution_Id { get; set; }
            public String LatestRemediation_ExecutionRunState_Code { get; set; }
            public String LatestRemediation_ExecutionStatus_Code { get; set; }
            public DateTime? LatestRemediation_Start_Date { get; set; }
            public YNIndicator PendingRemediation_Indicator { get; set; }
            public Int32? Raft_Id { get; set; }
            public String Raft_Name { get; set; }
            public Int32? Remediable_Servers_Count { get; set; }
            public YNIndicator ServerAgentError_Indicator { get; set; }
            public YNIndicator ServerCollectionError_Indicator { get; set; }
            public Int32 ServerRole_Id { get; set; }
            public String ServerRole_Name { get; set; }
            public Int32? Servers_Count { get; set; }
        }
        /// <summary>
        /// Holds exactly the four members IServerRole declares and nothing more, the smallest shape
        /// here that satisfies that interface.
        /// </summary>
        public class ServerRoles_Slim: IServerRole
        {
            public String CollectOperations_Csv { get; set; }
            public Int32? Raft_Id { get; set; }
            public Int32 ServerRole_Id { get; set; }
            public String ServerRole_Name { get; set; }
        }
        /// <summary>
        /// Holds one server and one of its roles in one object and implements both IServer and
        /// IServerRole; because both interfaces declare CollectOperations_Csv, the class has no
        /// public property of that name and instead maps each interface's member to its own
        /// prefixed property.
        /// </summary>
        public class ServerRoleServers_Extended : IServer, IServerRole
        {
            /// <summary>
            /// Read-only explicit mapping. With Server_CollectOperations_Csv set to "a" and
            /// ServerRole_CollectOperations_Csv set to "b", ((IServer)x).CollectOperations_Csv
            /// yields "a" and ((IServerRole)x).CollectOperations_Csv yields "b"; to change either,
            /// set the prefixed property.
            /// </summary>
            string IServer.CollectOperations_Csv => this.Server_CollectOperations_Csv;

            /// <summary>
            /// Because neither mapping is public, x.CollectOperations_Csv on the class type does
            /// not compile, so callers must cast to one interface and thereby choose which of the
            /// two values they get.
            /// </summary>
            string IServerRole.CollectOperations_Csv => this.ServerRole_CollectOperations_Csv;
            public YNIndicator Active_Indicator { get; set; }
            public String Agent_Configuration { get; set; }
            public String Agent_Version { get; set; }
            public String AgentStatus_Code { get; set; }
            /// <summary>
            /// Two configuration-state codes sit side by side here, this one and
            /// Role_ConfigurationState_Code; neither interface exposes either, so only code using
            /// the concrete type can read them.
            /// </summary>
            public String ConfigurationState_Code { get; set; }
            public String Description_Text { get; set; }
            /// <summary>
            /// Int32? to match IServerRole.Raft_Id exactly; implicit interface implementation needs
            /// the same type, so changing it to Int32 would break the IServerRole implementation.
            /// </summary>
            public Int32? Raft_Id { get; set; }
            public String Role_ConfigurationState_Code { get; set; }
            public String RoutineConfigurationUsage_Code { get; set; }
            public String Server_CollectOperations_Csv { get; set; }
            public Int32 Server_Id { get; set; }
            /// <summary>
            /// Latest-execution ids come in server and role pairs, one per prefix, and none of the
            /// four belong to either interface.
            /// </summary>
            public Int32? Server_LatestCollection_Execution_Id { get; set; }
            public Int32? Server_LatestRemediation_Execution_Id { get; set; }
            public String Server_Name { get; set; }
            public String ServerRole_CollectOperations_Csv { get; set; }
            public Int32 ServerRole_Id { get; set; }
            public Int32? ServerRole_LatestCollection_Execution_Id { get; set; }
            public Int32? ServerRole_LatestRemediation_Execution_Id { get; set; }
            public String ServerRole_Name { get; set; }
        }
        /// <summary>
        /// Has every Servers property plus configuration state, role and pending-remediation
        /// indicators, and run-state, status and start date for the latest collection and
        /// remediation; it implements IServer through its public members.
        /// </summary>
        public class Servers_Extended : IServer
        {
            public YNIndicator Active_Indicator { get; set; }
            public String Agent_Configuration { get; set; }
            public String Agent_Version { get; set; }
            public String AgentStatus_Code { get; set; }
            public String CollectOperations_Csv { get; set; }
            public String ConfigurationState_Code { get; set; }
            public YNIndicator HasRoles_Indicator { get; set; }
            public Int32? LatestCollection_Execution_Id { get; set; }
            public String LatestCollection_ExecutionRunState_Code { get; set; }
            public String LatestCollection_ExecutionStatus_Code { get; set; }
            public DateTime? LatestCollection_Start_Date { get; set; }
            public Int32? LatestRemediation_Execution_Id { get; set; }
            public String LatestRemediation_ExecutionRunState_Code { get; set; }
            public String LatestRemediation_ExecutionStatus_Code { get; set; }
            public DateTime? LatestRemediation_Start_Date { get; set; }
            public YNIndicator PendingRemediation_Indicator { get; set; }
            public String RoutineConfigurationUsage_Code { get; set; }
            public Int32 Server_Id { get; set; }
            public String Server_Name { get; set; }
            public String ServerInformation_Configuration { get; set; }
        }
        /// <summary>
        /// Holds the same eleven properties as Servers, but unlike Servers it implements IServer,
        /// so this shape rather than Servers is the one that can be passed where IServer is
        /// expected.
        /// </summary>
        public class Servers_Slim : IServer
        {
            public YNIndicator Active_Indicator { get; set; }
            public String Agent_Configuration { get; set; }
            public String Agent_Version { get; set; }
            public String AgentStatus_Code { get; set; }
            public String CollectOperations_Csv { get; set; }
            public Int32? LatestCollection_Execution_Id { get; set; }
            public Int32? LatestRemediation_Execution_Id { get; set; }
            public String RoutineConfigurationUsage_Code { get; set; }
            public Int32 Server_Id { get; set; }
            public String Server_Name { get; set; }
            public String ServerInformation_Configuration { get; set; }

        }
        /// <summary>
        /// Implements IEnvironment and adds the parent's name, configuration state, error
        /// indicators and nullable role and server counts on top of the id, name and parent id that
        /// interface requires.
        /// </summary>
        public class Environments_Extended : IEnvironment
        {
            public String ConfigurationState_Code { get; set; }
            public Int32 Environment_Id { get; set; }
            public String Environment_Name { get; set; }
            /// <summary>
            /// Nullable, so an environment can have no parent; IEnvironment declares it as Int32?
            /// too, and the types must match for the implicit implementation.
            /// </summary>
            public Int32? Parent_Environment_Id { get; set; }
            public String Parent_Environment_Name { get; set; }
            public Int32? Roles_Count { get; set; }
            public YNIndicator ServerAgentError_Indicator { get; set; }
            public YNIndicator ServerCollectionError_Indicator { get; set; }
            public Int32? Servers_Count { get; set; }
        }
        /// <summary>
        /// Holds the three IEnvironment members plus the parent's name beside its id, and nothing
        /// from the _Extended counts or indicators.
        /// </summary>
        public class Environments_Slim : IEnvironment
        {
            public Int32 Environment_Id { get; set; }
            public String Environment_Name { get; set; }
            public Int32? Parent_Environment_Id { get; set; }
            public String Parent_Environment_Name { get; set; }
        }
        /// <summary>
        /// Through IPackageOrContainer it shares only Server_Id and Server_Name with
        /// ServerContainers_Extended, so code holding a mixed list of packages and containers can
        /// read the server of each without knowing which shape it holds.
        /// </summary>
        public class ServerPackages_Extended: IPackageOrContainer
        {
            /// <summary>
            /// The role id, execution id and both execution dates are nullable, so a package can
            /// carry no link to a role or to an execution.
            /// </summary>
            public Int32? CollectedFor_ServerRole_Id { get; set; }
            public String CollectedFor_ServerRole_Name { get; set; }
            public DateTime? CollectedOn_Execution_End_Date { get; set; }
            public Int32? CollectedOn_Execution_Id { get; set; }
            public DateTime? CollectedOn_Execution_Start_Date { get; set; }
            public String Package_Name { get; set; }
            public String Package_Version { get; set; }
            public String PackageDetails_Xml { get; set; }
            public String PackageType_Name { get; set; }
            public Int32 Server_Id { get; set; }
            public String Server_Name { get; set; }
            public String Url_Text { get; set; }
        }
        /// <summary>
        /// Carries the same collection fields as ServerPackages_Extended, but container and image
        /// ids and names replace the package name, version, type, details and url.
        /// </summary>
        public class ServerContainers_Extended: IPackageOrContainer
        {
            public Int32? CollectedFor_ServerRole_Id { get; set; }
            public String CollectedFor_ServerRole_Name { get; set; }
            public DateTime? CollectedOn_Execution_End_Date { get; set; }
            public Int32? CollectedOn_Execution_Id { get; set; }
            public DateTime? CollectedOn_Execution_Start_Date { get; set; }
            /// <summary>
            /// A String, unlike the Int32 ids elsewhere in this class, so container ids are
            /// compared as text.
            /// </summary>
            public String Container_Id { get; set; }
            public String Container_Name { get; set; }
            public String ContainerDetails_Configuration { get; set; }
            public String Image_Id { get; set; }
            public String Image_Tag_Name { get; set; }
            public Int32 Server_Id { get; set; }
            public String Server_Name { get; set; }
        }
        /// <summary>
        /// Beyond its stored strings, exposes a computed Resource built from Configuration_Xml and
        /// Credential_Name and a ResourceType derived from ResourceType_Code; the two read-only
        /// properties are views over those strings.
        /// </summary>
        public class SecureResources
        {
            /// <summary>
            /// Backs Resource; created once per instance in the constructor, so the object it
            /// builds is shared by every later read of Resource on that instance.
            /// </summary>
            private readonly Lazy<Privobex.Extensibility.SecureResources.SecureResource> resource;

            public SecureResources()
            {
                // The factory reads Configuration_Xml and Credential_Name when Resource is first
                // read, not when the constructor runs, so both must be set before that read;
                // changing them afterwards does not rebuild the cached object. A Lazy built from a
                // factory alone uses the thread-safe default mode, so concurrent first reads run
                // the factory once.
                this.resource = new Lazy<Privobex.Extensibility.SecureResources.SecureResource>(
                    () =>
                    {
                        // Any exception inside the factory, such as an InvalidCastException when
                        // the deserialised object is not a SecureResource, is swallowed and turned
                        // into null; because the factory never throws, Lazy caches that null and
                        // later reads return null instead of retrying.
                        try
                        {
                            // If the deserialiser returns null the cast still succeeds with null,
                            // and the next line then throws NullReferenceException, which the
                            // catch also turns into a null Resource.
                            var r = (Privobex.Extensibility.SecureResources.SecureResource)Persistence.DeserializeFromPersistedObjectXml(this.Configuration_Xml);
                            // Overwrites whatever credential name the deserialised object held
                            // with this instance's Credential_Name, so Resource always reports the
                            // name stored beside the XML.
                            r.CredentialName = this.Credential_Name;
                            return r;
                        }
                        catch
                        {
                            // Callers of Resource must handle null for every failure the factory
                            // hits; the exception itself is not kept, so the cause cannot be
                            // recovered from this object.
                            return null;
                        }
                    }
                );
            }

            /// <summary>
            /// Every read returns the same cached reference, so changes made to the resource
            /// through one reader are seen by all later readers of this instance.
            /// </summary>
            public Privobex.Extensibility.SecureResources.SecureResource Resource => this.resource.Value;
            /// <summary>
            /// Not cached: each read calls Domains.SecureResourceTypeCode.ToEnum on the current
            /// ResourceType_Code, so unlike Resource it follows later changes to that code.
            /// </summary>
            public Privobex.Extensibility.SecureResources.SecureResourceType ResourceType => Domains.SecureResourceTypeCode.ToEnum(this.ResourceType_Code);

            public string Configuration_Xml { get; set; }
            public string Credential_Name { get; set; }
            public string ResourceType_Code { get; set; }
            public string SecureResource_Description { get; set; }
            public int SecureResource_Id { get; set; }
            public string SecureResource_Name { get; set; }
        }
        /// <summary>
        /// Disconnected_Date is nullable while Established_Date is not, so a connection with no
        /// disconnect time keeps null there, and an unset Established_Date reads as
        /// DateTime.MinValue.
        /// </summary>
        public class AgentConnections
        {
            public Int32 AgentConnection_Id { get; set; }
            public String ConnectionStatus_Code { get; set; }
            public String Details_Text { get; set; }
            public DateTime? Disconnected_Date { get; set; }
            public DateTime Established_Date { get; set; }
            public String FromAddress_Text { get; set; }
        }
        /// <summary>
        /// Request and response bodies are raw Byte[] rather than strings, so any text encoding is
        /// left to whoever fills or reads them; ApiKey_Text holds the key's text rather than an
        /// ApiKey_Id.
        /// </summary>
        public class ApiKeyAccessLogs
        {
            public String ApiKey_Text { get; set; }
            public Int32 ApiKeyAccessLog_Id { get; set; }
            public Byte[] Request_Body { get; set; }
            public DateTime Request_Date { get; set; }
            public String Request_Ip_Address { get; set; }
            public String Request_Method { get; set; }
            public String Request_Url { get; set; }
            public Byte[] Response_Body { get; set; }
            public Int32 Response_StatusCode { get; set; }
        }
        /// <summary>
        /// Live and primary state are two separate YNIndicator fields, and this shape does nothing
        /// to keep them consistent with each other or with LastUpdated_Date.
        /// </summary>
        public class ClusterNodes
        {
            public Int32 ClusterNode_Id { get; set; }
            public DateTime LastUpdated_Date { get; set; }
            public YNIndicator Live_Indicator { get; set; }
            public String MessengerEndpointAddress_Text { get; set; }
            public String Node_Configuration { get; set; }
            public String Node_Name { get; set; }
            public String NodeType_Code { get; set; }
            public YNIndicator Primary_Indicator { get; set; }
        }
        /// <summary>
        /// A key and value pair of strings; UserConfiguration further down holds the same pair plus
        /// User_Name.
        /// </summary>
        public class Configuration
        {
            public String Key_Name { get; set; }
            public String Value_Text { get; set; }
        }
        /// <summary>
        /// Holds both a Configuration_Xml string and LegacyConfiguration_Bytes with a
        /// LegacyResourceCredentialType_Name; Environment_Id is nullable, so a credential can carry
        /// no environment.
        /// </summary>
        public class Credentials
        {
            public YNIndicator AllowFunctionAccess_Indicator { get; set; }
            public String Configuration_Xml { get; set; }
            public String Credential_Description { get; set; }
            public Int32 Credential_Id { get; set; }
            public String Credential_Name { get; set; }
            public Int32? Environment_Id { get; set; }
            public Byte[] LegacyConfiguration_Bytes { get; set; }
            public String LegacyResourceCredentialType_Name { get; set; }
        }
        /// <summary>
        /// Identical to Credentials except for the added Environment_Name beside Environment_Id.
        /// </summary>
        public class Credentials_Extended
        {
            public YNIndicator AllowFunctionAccess_Indicator { get; set; }
            public String Configuration_Xml { get; set; }
            public String Credential_Description { get; set; }
            public Int32 Credential_Id { get; set; }
            public String Credential_Name { get; set; }
            public Int32? Environment_Id { get; set; }
            public String Environment_Name { get; set; }
            public Byte[] LegacyConfiguration_Bytes { get; set; }
            public String LegacyResourceCredentialType_Name { get; set; }
        }
        /// <summary>
        /// The setting flags and RecoveryModel are Int32? rather than bool or an enum, so callers
        /// get the raw number or null and must interpret it themselves; RecoveryModelDesc_Text is a
        /// separate string.
        /// </summary>
        public class DatabaseInfo_Extended
        {
            public String Collation_Name { get; set; }
            public String Database_Name { get; set; }
            public Int32? IsAutoUpdateStatsOn { get; set; }
            public Int32? IsReadCommittedSnapshotOn { get; set; }
            public Int32? RecoveryModel { get; set; }
            public String RecoveryModelDesc_Text { get; set; }
            public String ServerVersion_Text { get; set; }
        }
        /// <summary>
        /// Same key, type and configuration strings as ServerConfigurations, but it identifies the
        /// server by Server_Name rather than Server_Id and has no execution, role or drift fields.
        /// </summary>
        public class DemoServerConfigurations
        {
            public String Server_Name { get; set; }
            public String ServerConfiguration_Configuration { get; set; }
            public String ServerConfigurationKey_Name { get; set; }
            public String ServerConfigurationType_Name { get; set; }
        }
        /// <summary>
        /// RaftItemType_Code is an Int32 here, as in RaftItems, while most other _Code properties
        /// in this file are strings.
        /// </summary>
        public class DiscoveredRaftItems
        {
            public String Description_Text { get; set; }
            public String DisplayName_Text { get; set; }
            public Int32 Raft_Id { get; set; }
            public String RaftItem_Name { get; set; }
            public Int32 RaftItemType_Code { get; set; }
        }
        /// <summary>
        /// Adds Raft_Name to the DiscoveredRaftItems properties and nothing else.
        /// </summary>
        public class DiscoveredRaftItems_Extended
        {
            public String Description_Text { get; set; }
            public String DisplayName_Text { get; set; }
            public Int32 Raft_Id { get; set; }
            public String Raft_Name { get; set; }
            public String RaftItem_Name { get; set; }
            public Int32 RaftItemType_Code { get; set; }
        }
        /// <summary>
        /// Has exactly the three members IEnvironment declares but does not implement it, so it
        /// cannot be passed where IEnvironment is expected; Environments_Slim or
        /// Environments_Extended can.
        /// </summary>
        public class Environments
        {
            public Int32 Environment_Id { get; set; }
            public String Environment_Name { get; set; }
            public Int32? Parent_Environment_Id { get; set; }
        }
        /// <summary>
        /// Pairs one environment id with one server id; both are non-nullable, so an unset side
        /// reads as 0.
        /// </summary>
        public class EnvironmentServers
        {
            public Int32 Environment_Id { get; set; }
            public Int32 Server_Id { get; set; }
        }
        /// <summary>
        /// Enter_Date is required while Acquire_Date is nullable, so an entry can exist with no
        /// acquire time; Lock_Sequence and Token_Name sit beside Execution_Id with no ordering
        /// enforced by this shape.
        /// </summary>
        public class ExclusiveLocks
        {
            public DateTime? Acquire_Date { get; set; }
            public DateTime Enter_Date { get; set; }
            public Int32 Execution_Id { get; set; }
            public Int32 Lock_Sequence { get; set; }
            public String Token_Name { get; set; }
        }
        /// <summary>
        /// Job_Id, Server_Id and ClusterNode_Id are nullable, so an execution need not carry a job,
        /// server or node; the execution type is held both as a code and as a name.
        /// </summary>
        public class Executions
        {
            public String CanceledBy_User_Name { get; set; }
            public DateTime? CanceledOn_Date { get; set; }
            public Int32? ClusterNode_Id { get; set; }
            public String CreatedBy_User_Name { get; set; }
            public YNIndicator DriftDetected_Indicator { get; set; }
            public DateTime? End_Date { get; set; }
            public String Execution_Configuration { get; set; }
            public Int32 Execution_Id { get; set; }
            public String ExecutionRunState_Code { get; set; }
            public String ExecutionStatus_Code { get; set; }
            public String ExecutionType_Code { get; set; }
            public String ExecutionType_Name { get; set; }
            public Int32? Job_Id { get; set; }
            public Int32? Server_Id { get; set; }
            public DateTime Start_Date { get; set; }
        }
        /// <summary>
        /// Every Executions property plus the job's configuration, name, state, last run date and
        /// triggering template, and Server_Name beside Server_Id.
        /// </summary>
        public class Executions_Extended
        {
            public String CanceledBy_User_Name { get; set; }
            public DateTime? CanceledOn_Date { get; set; }
            public Int32? ClusterNode_Id { get; set; }
            public String CreatedBy_User_Name { get; set; }
            public YNIndicator DriftDetected_Indicator { get; set; }
            public DateTime? End_Date { get; set; }
            public String Execution_Configuration { get; set; }
            public Int32 Execution_Id { get; set; }
            public String ExecutionRunState_Code { get; set; }
            public String ExecutionStatus_Code { get; set; }
            public String ExecutionType_Code { get; set; }
            public String ExecutionType_Name { get; set; }
            public String Job_Configuration { get; set; }
            public Int32? Job_Id { get; set; }
            public String Job_Name { get; set; }
            public String JobState_Code { get; set; }
            public DateTime? LastRun_Date { get; set; }
            public Int32? Server_Id { get; set; }
            public String Server_Name { get; set; }
            public DateTime Start_Date { get; set; }
            public String TriggeredBy_Template_Name { get; set; }
        }
        public class Groups
        {
            public String Group_Name { get; set; }
        }
        /// <summary>
        /// Every numeric field is nullable, so statistics that were never supplied stay null rather
        /// than zero; page and record counts are Int64, so they hold values past 2,147,483,647.
        /// </summary>
        public class IndexStatistics
        {
            public Int32? AverageFragmentation_Percent { get; set; }
            public Int32? AveragePageSpaceUsed_Percent { get; set; }
            public Int32? Index_Id { get; set; }
            public String Index_Name { get; set; }
            public String Index_Type { get; set; }
            public Int64? Page_Count { get; set; }
            public Int64? Record_Count { get; set; }
            public String Table_Name { get; set; }
        }
        /// <summary>
        /// TriggeredBy_Template_Name holds a template name rather than a JobTemplate_Id;
        /// LastRun_Date is nullable, so a job that has never run can keep null there.
        /// </summary>
        public class Jobs
        {
            public String Job_Configuration { get; set; }
            public Int32 Job_Id { get; set; }
            public String Job_Name { get; set; }
            public String JobState_Code { get; set; }
            public DateTime? LastRun_Date { get; set; }
            public YNIndicator Recurring_Indicator { get; set; }
            public String TriggeredBy_Template_Name { get; set; }
        }
        /// <summary>
        /// Adds four Latest_ fields for one execution: id, start date, run-state and status, all
        /// nullable or string, so a job with no such execution keeps them null.
        /// </summary>
        public class Jobs_Extended
        {
            public String Job_Configuration { get; set; }
            public Int32 Job_Id { get; set; }
            public String Job_Name { get; set; }
            public String JobState_Code { get; set; }
            public DateTime? LastRun_Date { get; set; }
            public Int32? Latest_Execution_Id { get; set; }
            public DateTime? Latest_Execution_Start_Date { get; set; }
            public String Latest_ExecutionRunState_Code { get; set; }
            public String Latest_ExecutionStatus_Code { get; set; }
            public YNIndicator Recurring_Indicator { get; set; }
            public String TriggeredBy_Template_Name { get; set; }
        }
        /// <summary>
        /// Pairs one execution id with one server id; both are non-nullable Int32.
        /// </summary>
        public class JobServerExecutions
        {
            public Int32 Execution_Id { get; set; }
            public Int32 Server_Id { get; set; }
        }
        public class JobTemplates
        {
            public String JobTemplate_Configuration { get; set; }
            public Int32 JobTemplate_Id { get; set; }
            public String JobTemplate_Name { get; set; }
        }
        /// <summary>
        /// Message_Level is a plain Int32, not an enum, and the environment, job and server ids are
        /// nullable, so a message can carry any subset of them; details are raw bytes.
        /// </summary>
        public class LogMessages
        {
            public String Category_Name { get; set; }
            public Byte[] Details_Bytes { get; set; }
            public Int32? Environment_Id { get; set; }
            public Int32? Job_Id { get; set; }
            public DateTime Logged_Date { get; set; }
            public Int32 LogMessage_Id { get; set; }
            public Int32 Message_Level { get; set; }
            public String Message_Text { get; set; }
            public Int32? Server_Id { get; set; }
            public YNIndicator ShowNotification_Indicator { get; set; }
        }
        public class LogMessages_Categories
        {
            public String Category_Name { get; set; }
        }
        /// <summary>
        /// Every LogMessages property plus Environment_Name, Job_Name and Server_Name beside their
        /// ids.
        /// </summary>
        public class LogMessages_Extended
        {
            public String Category_Name { get; set; }
            public Byte[] Details_Bytes { get; set; }
            public Int32? Environment_Id { get; set; }
            public String Environment_Name { get; set; }
            public Int32? Job_Id { get; set; }
            public String Job_Name { get; set; }
            public DateTime Logged_Date { get; set; }
            public Int32 LogMessage_Id { get; set; }
            public Int32 Message_Level { get; set; }
            public String Message_Text { get; set; }
            public Int32? Server_Id { get; set; }
            public String Server_Name { get; set; }
            public YNIndicator ShowNotification_Indicator { get; set; }
        }
        /// <summary>
        /// Source and target node ids are required while ResponseTo_NodeMessage_Id is nullable, so
        /// a message can stand alone without naming another message.
        /// </summary>
        public class NodeMessages
        {
            public DateTime Created_Date { get; set; }
            public Byte[] Message_Bytes { get; set; }
            public Int32 NodeMessage_Id { get; set; }
            public YNIndicator Processed_Indicator { get; set; }
            public YNIndicator ResponseExpected_Indicator { get; set; }
            public Int32? ResponseTo_NodeMessage_Id { get; set; }
            public Int32 Source_ClusterNode_Id { get; set; }
            public Int32 Target_ClusterNode_Id { get; set; }
        }
        public class Notifications
        {
            public String Body_Text { get; set; }
            public DateTime Created_Date { get; set; }
            public Int32 Notification_Id { get; set; }
            public YNIndicator Read_Indicator { get; set; }
            public String Subject_Text { get; set; }
        }
        /// <summary>
        /// PrincipalType_Code and PrivilegeType_Code are strings; Environment_Id and
        /// UserDirectory_Id are nullable, while Role_Id is required.
        /// </summary>
        public class Privileges
        {
            public Int32? Environment_Id { get; set; }
            public String Principal_Name { get; set; }
            public String PrincipalType_Code { get; set; }
            public Int32 Privilege_Id { get; set; }
            public String PrivilegeType_Code { get; set; }
            public Int32 Role_Id { get; set; }
            public Int32? UserDirectory_Id { get; set; }
        }
        /// <summary>
        /// Adds Environment_Name and Role_Name but, unlike Privileges, has no UserDirectory_Id, so
        /// copying from Privileges into this shape drops that value.
        /// </summary>
        public class Privileges_Extended
        {
            public Int32? Environment_Id { get; set; }
            public String Environment_Name { get; set; }
            public String Principal_Name { get; set; }
            public String PrincipalType_Code { get; set; }
            public Int32 Privilege_Id { get; set; }
            public String PrivilegeType_Code { get; set; }
            public Int32 Role_Id { get; set; }
            public String Role_Name { get; set; }
        }
        /// <summary>
        /// The item header without content; RaftItems_Extended repeats all five properties and adds
        /// content, size, version and modification fields.
        /// </summary>
        public class RaftItems
        {
            public YNIndicator Active_Indicator { get; set; }
            public Int32 Raft_Id { get; set; }
            public Int32 RaftItem_Id { get; set; }
            public String RaftItem_Name { get; set; }
            public Int32 RaftItemType_Code { get; set; }
        }
        public class Rafts
        {
            public Int32? Environment_Id { get; set; }
            public String Raft_Configuration { get; set; }
            public Int32 Raft_Id { get; set; }
            public String Raft_Name { get; set; }
            public YNIndicator RestrictToPipelineRafts_Indicator { get; set; }
        }
        /// <summary>
        /// Variable_Value is a String here but Byte[] in Variables, so values cannot be copied
        /// between the two shapes without a conversion.
        /// </summary>
        public class RaftVariables
        {
            public Int32 Raft_Id { get; set; }
            public String ValueType_Code { get; set; }
            public String Variable_Name { get; set; }
            public String Variable_Value { get; set; }
        }
        /// <summary>
        /// Roles and Tasks each carry EnvironmentScopable_Indicator; RoleTasks joins them by id
        /// only, and RoleTasks_Extended adds the names and role description.
        /// </summary>
        public class Roles
        {
            public YNIndicator EnvironmentScopable_Indicator { get; set; }
            public String Role_Description { get; set; }
            public Int32 Role_Id { get; set; }
            public String Role_Name { get; set; }
        }
        public class RoleTasks
        {
            public Int32 Role_Id { get; set; }
            public Int32 Task_Id { get; set; }
        }
        public class RoleTasks_Extended
        {
            public String Role_Description { get; set; }
            public Int32 Role_Id { get; set; }
            public String Role_Name { get; set; }
            public Int32 Task_Id { get; set; }
            public String Task_Name { get; set; }
        }
        public class Schedules
        {
            public YNIndicator Active_Indicator { get; set; }
            public String Schedule_Configuration { get; set; }
            public Int32 Schedule_Id { get; set; }
            public String Schedule_Name { get; set; }
        }
        /// <summary>
        /// An entry refers to its scope through Execution_Id plus Scope_Sequence and has its own
        /// LogEntry_Sequence; the text is held as Byte[], not a string.
        /// </summary>
        public class ScopedExecutionLogEntries
        {
            public Int32 Execution_Id { get; set; }
            public DateTime LogEntry_Date { get; set; }
            public Int32 LogEntry_Level { get; set; }
            public Int32 LogEntry_Sequence { get; set; }
            public Byte[] LogEntry_Text { get; set; }
            public Int32 Scope_Sequence { get; set; }
        }

        /// <summary>
        /// Parent_Scope_Sequence is nullable, so a scope can have no parent; End_Date and
        /// HighestLogEntry_Level are nullable too, and Scope_Name is Byte[] rather than a string.
        /// </summary>
        public class ScopedExecutionLogs
        {
            public DateTime? End_Date { get; set; }
            public Int32 Execution_Id { get; set; }
            public Int32? HighestLogEntry_Level { get; set; }
            public Int32? Parent_Scope_Sequence { get; set; }
            public Byte[] Scope_Name { get; set; }
            public Int32 Scope_Sequence { get; set; }
            public DateTime Start_Date { get; set; }
        }
        /// <summary>
        /// CollectedOn_Execution_Id is a required Int32 here, while ServerPackages and
        /// ServerContainers make it nullable.
        /// </summary>
        public class ServerConfigurations
        {
            public Int32? CollectedFor_ServerRole_Id { get; set; }
            public Int32 CollectedOn_Execution_Id { get; set; }
            public YNIndicator DriftDetected_Indicator { get; set; }
            public Int32 Server_Id { get; set; }
            public String ServerConfiguration_Configuration { get; set; }
            public String ServerConfigurationKey_Name { get; set; }
            public String ServerConfigurationType_Name { get; set; }
        }
        /// <summary>
        /// Adds the execution start date, Server_Name and ServerRole_Name to the
        /// ServerConfigurations properties.
        /// </summary>
        public class ServerConfigurations_Extended
        {
            public Int32? CollectedFor_ServerRole_Id { get; set; }
            public Int32 CollectedOn_Execution_Id { get; set; }
            public DateTime? CollectedOn_Execution_Start_Date { get; set; }
            public YNIndicator DriftDetected_Indicator { get; set; }
            public Int32 Server_Id { get; set; }
            public String Server_Name { get; set; }
            public String ServerConfiguration_Configuration { get; set; }
            public String ServerConfigurationKey_Name { get; set; }
            public String ServerConfigurationType_Name { get; set; }
            public String ServerRole_Name { get; set; }
        }
        /// <summary>
        /// Has Server_Id but no Server_Name, so unlike ServerContainers_Extended it cannot
        /// implement IPackageOrContainer; the same holds for ServerPackages.
        /// </summary>
        public class ServerContainers
        {
            public Int32? CollectedFor_ServerRole_Id { get; set; }
            public Int32? CollectedOn_Execution_Id { get; set; }
            public String Container_Id { get; set; }
            public String Container_Name { get; set; }
            public String ContainerDetails_Configuration { get; set; }
            public String Image_Id { get; set; }
            public String Image_Tag_Name { get; set; }
            public Int32 Server_Id { get; set; }
        }
        public class ServerPackages
        {
            public Int32? CollectedFor_ServerRole_Id { get; set; }
            public Int32? CollectedOn_Execution_Id { get; set; }
            public String Package_Name { get; set; }
            public String Package_Version { get; set; }
            public String PackageDetails_Xml { get; set; }
            public String PackageType_Name { get; set; }
            public Int32 Server_Id { get; set; }
            public String Url_Text { get; set; }
        }
        /// <summary>
        /// Each instance is one directed pair of role ids; this shape does not stop a role from
        /// being paired with itself or the same pair from appearing twice.
        /// </summary>
        public class ServerRoleDependencies
        {
            public Int32 DependsOn_ServerRole_Id { get; set; }
            public Int32 ServerRole_Id { get; set; }
        }
        public class ServerRoleDependencies_Extended
        {
            public Int32 DependsOn_ServerRole_Id { get; set; }
            public String DependsOn_ServerRole_Name { get; set; }
            public Int32 ServerRole_Id { get; set; }
            public String ServerRole_Name { get; set; }
        }
        /// <summary>
        /// Holds the four members IServerRole declares plus description and latest ids, but does
        /// not implement IServerRole, so ServerRoles_Slim or ServerRoles_Extended must be used
        /// where that interface is expected.
        /// </summary>
        public class ServerRoles
        {
            public String CollectOperations_Csv { get; set; }
            public String Description_Text { get; set; }
            public Int32? LatestCollection_Execution_Id { get; set; }
            public Int32? LatestRemediation_Execution_Id { get; set; }
            public Int32? Raft_Id { get; set; }
            public Int32 ServerRole_Id { get; set; }
            public String ServerRole_Name { get; set; }
        }
        /// <summary>
        /// All four fields are non-nullable, so each instance always holds an environment id and a
        /// role id, with 0 when unset.
        /// </summary>
        public class ServerRolesEnvironments_Merged
        {
            public Int32 Environment_Id { get; set; }
            public String Environment_Name { get; set; }
            public Int32 ServerRole_Id { get; set; }
            public String ServerRole_Name { get; set; }
        }
        /// <summary>
        /// ServerRoleServers and ServerRoleServers_Slim declare the same three properties.
        /// </summary>
        public class ServerRoleServers
        {
            public String ConfigurationState_Code { get; set; }
            public Int32 Server_Id { get; set; }
            public Int32 ServerRole_Id { get; set; }

        }
        public class ServerRoleServers_Slim
        {
            public String ConfigurationState_Code { get; set; }
            public Int32 Server_Id { get; set; }
            public Int32 ServerRole_Id { get; set; }
        }

        /// <summary>
        /// Does not implement IServer even though it has every member that interface declares;
        /// Servers_Slim holds the same properties and does implement it.
        /// </summary>
        public class Servers
        {
            public YNIndicator Active_Indicator { get; set; }
            public String Agent_Configuration { get; set; }
            public String Agent_Version { get; set; }
            public String AgentStatus_Code { get; set; }
            public String CollectOperations_Csv { get; set; }
            public Int32? LatestCollection_Execution_Id { get; set; }
            public Int32? LatestRemediation_Execution_Id { get; set; }
            public String RoutineConfigurationUsage_Code { get; set; }
            public Int32 Server_Id { get; set; }
            public String Server_Name { get; set; }
            public String ServerInformation_Configuration { get; set; }
        }
        public class Tasks
        {
            public YNIndicator EnvironmentScopable_Indicator { get; set; }
            public Int32 Task_Id { get; set; }
            public String Task_Name { get; set; }
        }
        /// <summary>
        /// Has no numeric id; File_Name is its only identifying field.
        /// </summary>
        public class TemporaryFiles
        {
            public Byte[] Content_Bytes { get; set; }
            public String File_Name { get; set; }
            public String ModifiedBy_User_Name { get; set; }
            public DateTime ModifiedOn_Date { get; set; }
        }
        public class UserConfiguration
        {
            public String Key_Name { get; set; }
            public String User_Name { get; set; }
            public String Value_Text { get; set; }
        }
        public class UserDirectories
        {
            public YNIndicator Enabled_Indicator { get; set; }
            public String UserDirectory_Configuration { get; set; }
            public Int32 UserDirectory_Id { get; set; }
            public String UserDirectory_Name { get; set; }
        }
        public class UserGroups
        {
            public String Group_Name { get; set; }
            public String User_Name { get; set; }
        }
        /// <summary>
        /// Password and salt are raw Byte[]; this shape does no hashing or comparison itself.
        /// </summary>
        public class Users
        {
            public YNIndicator ChangePasswordOnLogin_Indicator { get; set; }
            public String Display_Name { get; set; }
            public String Email_Address { get; set; }
            public Byte[] Password_Bytes { get; set; }
            public Byte[] Salt_Bytes { get; set; }
            public String User_Name { get; set; }
        }
        /// <summary>
        /// Environment_Id, Server_Id and ServerRole_Id are all nullable, so a variable can carry
        /// none, one or several of them; the value is Byte[], and Sensitive_Indicator and
        /// EvaluateVariables_Indicator are separate flags.
        /// </summary>
        public class Variables
        {
            public Int32? Environment_Id { get; set; }
            public YNIndicator EvaluateVariables_Indicator { get; set; }
            public YNIndicator Sensitive_Indicator { get; set; }
            public Int32? Server_Id { get; set; }
            public Int32? ServerRole_Id { get; set; }
            public String ValueType_Code { get; set; }
            public Int32 Variable_Id { get; set; }
            public String Variable_Name { get; set; }
            public Byte[] Variable_Value { get; set; }
        }

        /// <summary>
        /// Get-only view implemented by Environments_Slim and Environments_Extended; the
        /// implementers keep their setters, but code holding an IEnvironment can only read.
        /// </summary>
        public interface IEnvironment
        {
            Int32 Environment_Id { get; }
            String Environment_Name { get; }
            Int32? Parent_Environment_Id { get; }
        }
        /// <summary>
        /// Declares only the server id and name, the two members ServerPackages_Extended and
        /// ServerContainers_Extended have in common.
        /// </summary>
        public interface IPackageOrContainer
        {
            Int32 Server_Id { get; }
            String Server_Name { get; }
        }
        /// <summary>
        /// Implemented by Servers_Slim, Servers_Extended and ServerRoleServers_Extended; the last
        /// implements CollectOperations_Csv explicitly, so reading it through this interface there
        /// returns Server_CollectOperations_Csv.
        /// </summary>
        public interface IServer
        {
            Int32 Server_Id { get; }
            String AgentStatus_Code { get; }
            String Server_Name { get; }
            String RoutineConfigurationUsage_Code { get; }
            String Agent_Configuration { get; }
            YNIndicator Active_Indicator { get; }
            String CollectOperations_Csv { get; }
            String Agent_Version { get; }
        }
        /// <summary>
        /// Implemented by ServerRoles_Slim, ServerRoles_Extended and ServerRoleServers_Extended,
        /// each declaring Raft_Id as Int32? as the implicit implementation requires; through
        /// ServerRoleServers_Extended, CollectOperations_Csv returns
        /// ServerRole_CollectOperations_Csv.
        /// </summary>
        public interface IServerRole
        {
            Int32 ServerRole_Id { get; }
            String ServerRole_Name { get; }
            Int32? Raft_Id { get; }
            String CollectOperations_Csv { get; }
        }
#pragma warning restore
    }
}
