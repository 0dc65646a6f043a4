/*
 * Exposes static methods that forward each call to the method of the same name on
 * DB.Context.Default, with the arguments in the same order. Most operations come in a pair. The
 * synchronous form returns the context's result, and copies it into a new list with ToList when
 * the result is a collection. The Async form returns the context's Task unchanged. Nothing is
 * stored here, Context.Default is read anew on every call, and no method in this class part
 * depends on another having run first.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Privobex.Data;
using Privobex.Diagnostics;
using static Privobex.Otter.Data.Tables;

namespace Privobex.Otter.Data
{
    public static partial class DB
    {
        /// <summary>
        /// Arguments are forwarded positionally, so each wrapper's parameter order must match the
        /// context method's. Here the two parameters differ in type, so a swap would not compile;
        /// that protection is missing in the wrappers further down, where several strings sit side
        /// by side.
        /// </summary>
        public static void Rafts_RenameRaftItem(int? RaftItem_Id, string RaftItem_Name)
        {
            DB.Context.Default.Rafts_RenameRaftItem(RaftItem_Id, RaftItem_Name);
        }

        /// <summary>
        /// Not marked async; it returns the context's Task itself. An exception thrown while the
        /// context builds the task surfaces at this call. A failure inside the running task
        /// surfaces only when the caller awaits it.
        /// </summary>
        public static Task Rafts_RenameRaftItemAsync(int? RaftItem_Id, string RaftItem_Name)
        {
            return DB.Context.Default.Rafts_RenameRaftItemAsync(RaftItem_Id, RaftItem_Name);
        }
        /// <summary>
        /// SecureResource_Id comes last and defaults to null, so a call that omits it forwards a
        /// null id. The five strings before it are adjacent, so two of them swapped still compile
        /// and reach the context in the wrong slots.
        /// </summary>
        public static int? SecureResources_CreateOrUpdateSecureResource(string SecureResource_Name, string SecureResource_Description, string ResourceType_Code, string Configuration_Xml, string Credential_Name, int? SecureResource_Id = null)
        {
            return DB.Context.Default.SecureResources_CreateOrUpdateSecureResource(SecureResource_Name, SecureResource_Description, ResourceType_Code, Configuration_Xml, Credential_Name, SecureResource_Id);
        }

        /// <summary>
        /// Same parameters and order as the synchronous form; the Task&lt;int?&gt; from the context
        /// is handed back as is, so its result, including a possible null, is whatever the context
        /// produced.
        /// </summary>
        public static Task<int?> SecureResources_CreateOrUpdateSecureResourceAsync(string SecureResource_Name, string SecureResource_Description, string ResourceType_Code, string Configuration_Xml, string Credential_Name, int? SecureResource_Id = null)
        {
            return DB.Context.Default.SecureResources_CreateOrUpdateSecureResourceAsync(SecureResource_Name, SecureResource_Description, ResourceType_Code, Configuration_Xml, Credential_Name, SecureResource_Id);
        }
        /// <summary>
        /// No try/catch surrounds the call, so any exception from the context reaches the caller
        /// unchanged. The method returns nothing, so callers learn of success only from the absence
        /// of an exception.
        /// </summary>
        public static void SecureResources_DeleteSecureResource(int? SecureResource_Id)
        {
            DB.Context.Default.SecureResources_DeleteSecureResource(SecureResource_Id);
        }

        public static Task SecureResources_DeleteSecureResourceAsync(int? SecureResource_Id)
        {
            return DB.Context.Default.SecureResources_DeleteSecureResourceAsync(SecureResource_Id);
        }
        /// <summary>
        /// Single-object lookup: the context's SecureResources value is returned directly, with no
        /// ToList or copy made in this method, so the caller holds the same instance the context
        /// returned.
        /// </summary>
        public static SecureResources SecureResources_GetSecureResource(int? SecureResource_Id)
        {
            return DB.Context.Default.SecureResources_GetSecureResource(SecureResource_Id);
        }

        public static Task<SecureResources> SecureResources_GetSecureResourceAsync(int? SecureResource_Id)
        {
            return DB.Context.Default.SecureResources_GetSecureResourceAsync(SecureResource_Id);
        }
        /// <summary>
        /// ToList enumerates the context result once and stores the items in a new List. The caller
        /// can then index or re-enumerate it without enumerating the context result again. An empty
        /// result becomes a list with Count 0. If the context returned null, ToList would throw
        /// ArgumentNullException here rather than pass null on.
        /// </summary>
        public static IList<SecureResources> SecureResources_GetSecureResources()
        {
            return DB.Context.Default.SecureResources_GetSecureResources().ToList();
        }

        /// <summary>
        /// There is no ToList in the Async form; the IList inside the context's task reaches the
        /// caller as the same instance, so no copy is made in this method.
        /// </summary>
        public static Task<IList<SecureResources>> SecureResources_GetSecureResourcesAsync()
        {
            return DB.Context.Default.SecureResources_GetSecureResourcesAsync();
        }
        /// <summary>
        /// Privilege_Id is the first parameter here, whereas the secure-resource and server
        /// create-or-update wrappers take their id last. Keeping each wrapper in its own context
        /// method's order is what makes the positional forwarding correct. Principal_Name,
        /// PrincipalType_Code and PrivilegeType_Code are all strings, so misordering them would
        /// still compile.
        /// </summary>
        public static int? Security_AddPrivilege(int? Privilege_Id, string Principal_Name, string PrincipalType_Code, int? Role_Id, int? Environment_Id, string PrivilegeType_Code)
        {
            return DB.Context.Default.Security_AddPrivilege(Privilege_Id, Principal_Name, PrincipalType_Code, Role_Id, Environment_Id, PrivilegeType_Code);
        }

        public static Task<int?> Security_AddPrivilegeAsync(int? Privilege_Id, string Principal_Name, string PrincipalType_Code, int? Role_Id, int? Environment_Id, string PrivilegeType_Code)
        {
            return DB.Context.Default.Security_AddPrivilegeAsync(Privilege_Id, Principal_Name, PrincipalType_Code, Role_Id, Environment_Id, PrivilegeType_Code);
        }
        /// <summary>
        /// Tasks_Csv is forwarded as one string; nothing here splits, joins or checks it, so the
        /// caller builds the text and it reaches the context unchanged.
        /// </summary>
        public static int? Security_CreateOrUpdateRole(int? Role_Id, string Role_Name, string Role_Description, string Tasks_Csv)
        {
            return DB.Context.Default.Security_CreateOrUpdateRole(Role_Id, Role_Name, Role_Description, Tasks_Csv);
        }

        public static Task<int?> Security_CreateOrUpdateRoleAsync(int? Role_Id, string Role_Name, string Role_Description, string Tasks_Csv)
        {
            return DB.Context.Default.Security_CreateOrUpdateRoleAsync(Role_Id, Role_Name, Role_Description, Tasks_Csv);
        }
        /// <summary>
        /// Role_Id is int?, so a null id compiles and is forwarded; this method adds no check of
        /// its own.
        /// </summary>
        public static void Security_DeleteRole(int? Role_Id)
        {
            DB.Context.Default.Security_DeleteRole(Role_Id);
        }

        public static Task Security_DeleteRoleAsync(int? Role_Id)
        {
            return DB.Context.Default.Security_DeleteRoleAsync(Role_Id);
        }
        /// <summary>
        /// PrincipalType_Code defaults to null. Security_GetPrivileges() and
        /// Security_GetPrivileges(null) both send null, while Security_GetPrivileges(code) sends
        /// that code. The result is copied into a new list in every case.
        /// </summary>
        public static IList<Privileges_Extended> Security_GetPrivileges(string PrincipalType_Code = null)
        {
            return DB.Context.Default.Security_GetPrivileges(PrincipalType_Code).ToList();
        }

        public static Task<IList<Privileges_Extended>> Security_GetPrivilegesAsync(string PrincipalType_Code = null)
        {
            return DB.Context.Default.Security_GetPrivilegesAsync(PrincipalType_Code);
        }
        /// <summary>
        /// Security_GetRoles() forwards null and Security_GetRoles(5) forwards 5. ToList builds a
        /// new list on each call, so adding or removing items in one returned list does not touch
        /// the list any other call returns.
        /// </summary>
        public static IList<Roles> Security_GetRoles(int? Role_Id = null)
        {
            return DB.Context.Default.Security_GetRoles(Role_Id).ToList();
        }

        public static Task<IList<Roles>> Security_GetRolesAsync(int? Role_Id = null)
        {
            return DB.Context.Default.Security_GetRolesAsync(Role_Id);
        }
        public static IList<RoleTasks_Extended> Security_GetRoleTasks(int? Role_Id = null)
        {
            return DB.Context.Default.Security_GetRoleTasks(Role_Id).ToList();
        }

        public static Task<IList<RoleTasks_Extended>> Security_GetRoleTasksAsync(int? Role_Id = null)
        {
            return DB.Context.Default.Security_GetRoleTasksAsync(Role_Id);
        }
        /// <summary>
        /// Takes no arguments. Each call reads DB.Context.Default again, so if that value changes
        /// between calls, the next call goes to the new one.
        /// </summary>
        public static IList<Tasks> Security_GetTasks()
        {
            return DB.Context.Default.Security_GetTasks().ToList();
        }

        public static Task<IList<Tasks>> Security_GetTasksAsync()
        {
            return DB.Context.Default.Security_GetTasksAsync();
        }
        /// <summary>
        /// Removal by id only; like the other void wrappers, it returns nothing and lets any
        /// exception through.
        /// </summary>
        public static void Security_RemovePrivilege(int? Privilege_Id)
        {
            DB.Context.Default.Security_RemovePrivilege(Privilege_Id);
        }

        public static Task Security_RemovePrivilegeAsync(int? Privilege_Id)
        {
            return DB.Context.Default.Security_RemovePrivilegeAsync(Privilege_Id);
        }
        /// <summary>
        /// Three values identify the setting: a server id and two name strings. The two strings are
        /// adjacent and share a type, so their order at call sites must match the order here.
        /// </summary>
        public static ServerConfigurations_Extended ServerConfigurations_GetConfiguration(int? Server_Id, string ServerConfigurationType_Name, string ServerConfigurationKey_Name)
        {
            return DB.Context.Default.ServerConfigurations_GetConfiguration(Server_Id, ServerConfigurationType_Name, ServerConfigurationKey_Name);
        }

        public static Task<ServerConfigurations_Extended> ServerConfigurations_GetConfigurationAsync(int? Server_Id, string ServerConfigurationType_Name, string ServerConfigurationKey_Name)
        {
            return DB.Context.Default.ServerConfigurations_GetConfigurationAsync(Server_Id, ServerConfigurationType_Name, ServerConfigurationKey_Name);
        }
        /// <summary>
        /// Both filters are optional. A caller passing only a container name must use the named
        /// argument Container_Name or pass null for Server_Id first, because a string cannot bind
        /// positionally to the int? in first place.
        /// </summary>
        public static IList<ServerContainers_Extended> ServerContainers_GetContainers(int? Server_Id = null, string Container_Name = null)
        {
            return DB.Context.Default.ServerContainers_GetContainers(Server_Id, Container_Name).ToList();
        }

        public static Task<IList<ServerContainers_Extended>> ServerContainers_GetContainersAsync(int? Server_Id = null, string Container_Name = null)
        {
            return DB.Context.Default.ServerContainers_GetContainersAsync(Server_Id, Container_Name);
        }
        /// <summary>
        /// The where clause is needed for the forwarded call to compile. The context method's
        /// constraint has to be met, and inside this method the type parameter is known only
        /// through the constraint declared here. The sequence reference is handed on without being
        /// enumerated in this method.
        /// </summary>
        public static void ServerContainers_RecordConfiguration<TServerContainerConfigurationEntry>(int? Server_Id, int? Execution_Id, IEnumerable<TServerContainerConfigurationEntry> ServerContainerConfigurationEntry_Table) where TServerContainerConfigurationEntry : Privobex.Otter.Data.TableTypes.IServerContainerConfigurationEntry
        {
            DB.Context.Default.ServerContainers_RecordConfiguration<TServerContainerConfigurationEntry>(Server_Id, Execution_Id, ServerContainerConfigurationEntry_Table);
        }

        /// <summary>
        /// Same constraint and forwarding as the synchronous form; the explicit type argument is
        /// the same type the compiler would infer from the sequence parameter.
        /// </summary>
        public static Task ServerContainers_RecordConfigurationAsync<TServerContainerConfigurationEntry>(int? Server_Id, int? Execution_Id, IEnumerable<TServerContainerConfigurationEntry> ServerContainerConfigurationEntry_Table) where TServerContainerConfigurationEntry : Privobex.Otter.Data.TableTypes.IServerContainerConfigurationEntry
        {
            return DB.Context.Default.ServerContainers_RecordConfigurationAsync<TServerContainerConfigurationEntry>(Server_Id, Execution_Id, ServerContainerConfigurationEntry_Table);
        }
        /// <summary>
        /// Two int? values, CollectedOn_Execution_Id and CollectedFor_ServerRole_Id, are separated
        /// only by Url_Text, and four strings come before them. PackageDetails_Xml is the only
        /// optional parameter and is forwarded as null when omitted.
        /// </summary>
        public static void ServerPackages_CreateOrUpdatePackage(int? Server_Id, string PackageType_Name, string Package_Name, string Package_Version, int? CollectedOn_Execution_Id, string Url_Text, int? CollectedFor_ServerRole_Id, string PackageDetails_Xml = null)
        {
            DB.Context.Default.ServerPackages_CreateOrUpdatePackage(Server_Id, PackageType_Name, Package_Name, Package_Version, CollectedOn_Execution_Id, Url_Text, CollectedFor_ServerRole_Id, PackageDetails_Xml);
        }

        public static Task ServerPackages_CreateOrUpdatePackageAsync(int? Server_Id, string PackageType_Name, string Package_Name, string Package_Version, int? CollectedOn_Execution_Id, string Url_Text, int? CollectedFor_ServerRole_Id, string PackageDetails_Xml = null)
        {
            return DB.Context.Default.ServerPackages_CreateOrUpdatePackageAsync(Server_Id, PackageType_Name, Package_Name, Package_Version, CollectedOn_Execution_Id, Url_Text, CollectedFor_ServerRole_Id, PackageDetails_Xml);
        }
        /// <summary>
        /// Every filter is optional, so a call with no arguments sends four nulls to the context.
        /// Which packages such a call removes is decided by the context method, not by anything
        /// checked here.
        /// </summary>
        public static void ServerPackages_DeletePackages(int? Server_Id = null, string PackageType_Name = null, string Package_Name = null, string Package_Version = null)
        {
            DB.Context.Default.ServerPackages_DeletePackages(Server_Id, PackageType_Name, Package_Name, Package_Version);
        }

        public static Task ServerPackages_DeletePackagesAsync(int? Server_Id = null, string PackageType_Name = null, string Package_Name = null, string Package_Version = null)
        {
            return DB.Context.Default.ServerPackages_DeletePackagesAsync(Server_Id, PackageType_Name, Package_Name, Package_Version);
        }
        /// <summary>
        /// Takes the same four optional filters, in the same order, as the delete wrapper above. A
        /// set of filter values can therefore be used to read the matching packages here before
        /// passing the same values to ServerPackages_DeletePackages.
        /// </summary>
        public static IList<ServerPackages_Extended> ServerPackages_GetPackages(int? Server_Id = null, string PackageType_Name = null, string Package_Name = null, string Package_Version = null)
        {
            return DB.Context.Default.ServerPackages_GetPackages(Server_Id, PackageType_Name, Package_Name, Package_Version).ToList();
        }

        public static Task<IList<ServerPackages_Extended>> ServerPackages_GetPackagesAsync(int? Server_Id = null, string PackageType_Name = null, string Package_Name = null, string Package_Version = null)
        {
            return DB.Context.Default.ServerPackages_GetPackagesAsync(Server_Id, PackageType_Name, Package_Name, Package_Version);
        }
        /// <summary>
        /// ServerRole_Name is the only required argument. After it come optional text and a raft
        /// id, then three CSV strings for server ids, dependency role ids and collect operations.
        /// The role id comes last and defaults to null.
        /// </summary>
        public static int? ServerRoles_CreateOrUpdateServerRole(string ServerRole_Name, string Description_Text = null, int? Raft_Id = null, string ServerIds_Csv = null, string DependsOnServerRoleIds_Csv = null, string CollectOperations_Csv = null, int? ServerRole_Id = null)
        {
            return DB.Context.Default.ServerRoles_CreateOrUpdateServerRole(ServerRole_Name, Description_Text, Raft_Id, ServerIds_Csv, DependsOnServerRoleIds_Csv, CollectOperations_Csv, ServerRole_Id);
        }

        public static Task<int?> ServerRoles_CreateOrUpdateServerRoleAsync(string ServerRole_Name, string Description_Text = null, int? Raft_Id = null, string ServerIds_Csv = null, string DependsOnServerRoleIds_Csv = null, string CollectOperations_Csv = null, int? ServerRole_Id = null)
        {
            return DB.Context.Default.ServerRoles_CreateOrUpdateServerRoleAsync(ServerRole_Name, Description_Text, Raft_Id, ServerIds_Csv, DependsOnServerRoleIds_Csv, CollectOperations_Csv, ServerRole_Id);
        }
        public static void ServerRoles_DeleteServerRole(int? ServerRole_Id)
        {
            DB.Context.Default.ServerRoles_DeleteServerRole(ServerRole_Id);
        }

        public static Task ServerRoles_DeleteServerRoleAsync(int? ServerRole_Id)
        {
            return DB.Context.Default.ServerRoles_DeleteServerRoleAsync(ServerRole_Id);
        }
        /// <summary>
        /// Takes no filter; ToList keeps the rows in the order the context result yields them.
        /// </summary>
        public static IList<ServerRoleServers_Slim> ServerRoles_GetAllServerRoleServers()
        {
            return DB.Context.Default.ServerRoles_GetAllServerRoleServers().ToList();
        }

        public static Task<IList<ServerRoleServers_Slim>> ServerRoles_GetAllServerRoleServersAsync()
        {
            return DB.Context.Default.ServerRoles_GetAllServerRoleServersAsync();
        }
        /// <summary>
        /// Both identifiers are optional. ServerRoles_GetServerRole(ServerRole_Name: name) sends a
        /// null id and the name, and a call with neither argument sends two nulls. The single
        /// object that comes back is returned as the context gives it.
        /// </summary>
        public static ServerRoles_Extended ServerRoles_GetServerRole(int? ServerRole_Id = null, string ServerRole_Name = null)
        {
            return DB.Context.Default.ServerRoles_GetServerRole(ServerRole_Id, ServerRole_Name);
        }

        public static Task<ServerRoles_Extended> ServerRoles_GetServerRoleAsync(int? ServerRole_Id = null, string ServerRole_Name = null)
        {
            return DB.Context.Default.ServerRoles_GetServerRoleAsync(ServerRole_Id, ServerRole_Name);
        }
        public static IList<ServerRoleDependencies_Extended> ServerRoles_GetServerRoleDependencies(int? ServerRole_Id = null)
        {
            return DB.Context.Default.ServerRoles_GetServerRoleDependencies(ServerRole_Id).ToList();
        }

        public static Task<IList<ServerRoleDependencies_Extended>> ServerRoles_GetServerRoleDependenciesAsync(int? ServerRole_Id = null)
        {
            return DB.Context.Default.ServerRoles_GetServerRoleDependenciesAsync(ServerRole_Id);
        }
        /// <summary>
        /// This and the Slim listing below differ only in the row type the context returns; both
        /// are copied into new lists in the same way.
        /// </summary>
        public static IList<ServerRoles_Extended> ServerRoles_GetServerRoles()
        {
            return DB.Context.Default.ServerRoles_GetServerRoles().ToList();
        }

        public static Task<IList<ServerRoles_Extended>> ServerRoles_GetServerRolesAsync()
        {
            return DB.Context.Default.ServerRoles_GetServerRolesAsync();
        }
        /// <summary>
        /// Environment_Id comes before ServerRole_Id and both are int?.
        /// ServerRoles_GetServerRolesEnvironments(3, 7) therefore means environment 3 and role 7,
        /// and swapping the two at a call site compiles without warning.
        /// </summary>
        public static IList<ServerRolesEnvironments_Merged> ServerRoles_GetServerRolesEnvironments(int? Environment_Id = null, int? ServerRole_Id = null)
        {
            return DB.Context.Default.ServerRoles_GetServerRolesEnvironments(Environment_Id, ServerRole_Id).ToList();
        }

        public static Task<IList<ServerRolesEnvironments_Merged>> ServerRoles_GetServerRolesEnvironmentsAsync(int? Environment_Id = null, int? ServerRole_Id = null)
        {
            return DB.Context.Default.ServerRoles_GetServerRolesEnvironmentsAsync(Environment_Id, ServerRole_Id);
        }
        /// <summary>
        /// ServerRoleIds_Csv is required here and forwarded unchanged; the wrapper neither parses
        /// it nor checks for an empty string.
        /// </summary>
        public static IList<Servers_Extended> ServerRoles_GetServerRoleServers(string ServerRoleIds_Csv)
        {
            return DB.Context.Default.ServerRoles_GetServerRoleServers(ServerRoleIds_Csv).ToList();
        }

        public static Task<IList<Servers_Extended>> ServerRoles_GetServerRoleServersAsync(string ServerRoleIds_Csv)
        {
            return DB.Context.Default.ServerRoles_GetServerRoleServersAsync(ServerRoleIds_Csv);
        }
        public static IList<ServerRoles_Slim> ServerRoles_GetServerRolesSlim()
        {
            return DB.Context.Default.ServerRoles_GetServerRolesSlim().ToList();
        }

        public static Task<IList<ServerRoles_Slim>> ServerRoles_GetServerRolesSlimAsync()
        {
            return DB.Context.Default.ServerRoles_GetServerRolesSlimAsync();
        }
        /// <summary>
        /// Takes only an optional environment id; when it is omitted, null is forwarded.
        /// </summary>
        public static IList<ServerRoles_Extended> ServerRoles_SearchServerRoles(int? Environment_Id = null)
        {
            return DB.Context.Default.ServerRoles_SearchServerRoles(Environment_Id).ToList();
        }

        public static Task<IList<ServerRoles_Extended>> ServerRoles_SearchServerRolesAsync(int? Environment_Id = null)
        {
            return DB.Context.Default.ServerRoles_SearchServerRolesAsync(Environment_Id);
        }
        /// <summary>
        /// Two required strings come first, then six optional parameters ending with Server_Id.
        /// ServerRoleIds_Csv, EnvironmentIds_Csv and Agent_Configuration are consecutive strings,
        /// so a caller skipping one should use named arguments. Active_Indicator is a nullable
        /// YNIndicator, so omitting it sends null rather than either indicator value.
        /// </summary>
        public static int? Servers_CreateOrUpdateServer(string Server_Name, string RoutineConfigurationUsage_Code, string ServerRoleIds_Csv = null, string EnvironmentIds_Csv = null, string Agent_Configuration = null, YNIndicator? Active_Indicator = null, string CollectOperations_Csv = null, int? Server_Id = null)
        {
            return DB.Context.Default.Servers_CreateOrUpdateServer(Server_Name, RoutineConfigurationUsage_Code, ServerRoleIds_Csv, EnvironmentIds_Csv, Agent_Configuration, Active_Indicator, CollectOperations_Csv, Server_Id);
        }

        public static Task<int?> Servers_CreateOrUpdateServerAsync(string Server_Name, string RoutineConfigurationUsage_Code, string ServerRoleIds_Csv = null, string EnvironmentIds_Csv = null, string Agent_Configuration = null, YNIndicator? Active_Indicator = null, string CollectOperations_Csv = null, int? Server_Id = null)
        {
            return DB.Context.Default.Servers_CreateOrUpdateServerAsync(Server_Name, RoutineConfigurationUsage_Code, ServerRoleIds_Csv, EnvironmentIds_Csv, Agent_Configuration, Active_Indicator, CollectOperations_Csv, Server_Id);
        }
        public static void Servers_DeleteServer(int? Server_Id)
        {
            DB.Context.Default.Servers_DeleteServer(Server_Id);
        }

        public static Task Servers_DeleteServerAsync(int? Server_Id)
        {
            return DB.Context.Default.Servers_DeleteServerAsync(Server_Id);
        }
        /// <summary>
        /// Returns the Outputs.Servers_GetServer value from the context unchanged. Unlike the list
        /// getters, there is no ToList here, because the declared return type is that value itself.
        /// </summary>
        public static Outputs.Servers_GetServer Servers_GetServer(int? Server_Id = null, string Server_Name = null)
        {
            return DB.Context.Default.Servers_GetServer(Server_Id, Server_Name);
        }

        public static Task<Outputs.Servers_GetServer> Servers_GetServerAsync(int? Server_Id = null, string Server_Name = null)
        {
            return DB.Context.Default.Servers_GetServerAsync(Server_Id, Server_Name);
        }
        /// <summary>
        /// IncludeInactive_Indicator is a nullable YNIndicator; omitting it forwards null, and this
        /// method does not substitute either indicator value as a default.
        /// </summary>
        public static IList<Servers_Extended> Servers_GetServers(YNIndicator? IncludeInactive_Indicator = null)
        {
            return DB.Context.Default.Servers_GetServers(IncludeInactive_Indicator).ToList();
        }

        public static Task<IList<Servers_Extended>> Servers_GetServersAsync(YNIndicator? IncludeInactive_Indicator = null)
        {
            return DB.Context.Default.Servers_GetServersAsync(IncludeInactive_Indicator);
        }
        /// <summary>
        /// ServerRole_Name is required. Because the result goes through ToList, an empty context
        /// result becomes an empty list, not null.
        /// </summary>
        public static IList<Servers_Extended> Servers_GetServersByRoleName(string ServerRole_Name)
        {
            return DB.Context.Default.Servers_GetServersByRoleName(ServerRole_Name).ToList();
        }

        public static Task<IList<Servers_Extended>> Servers_GetServersByRoleNameAsync(string ServerRole_Name)
        {
            return DB.Context.Default.Servers_GetServersByRoleNameAsync(ServerRole_Name);
        }
        /// <summary>
        /// Same pair of optional identifiers as Servers_GetServer, but a Servers_Slim value is
        /// returned straight from the context.
        /// </summary>
        public static Servers_Slim Servers_GetServerSlim(int? Server_Id = null, string Server_Name = null)
        {
            return DB.Context.Default.Servers_GetServerSlim(Server_Id, Server_Name);
        }

        public static Task<Servers_Slim> Servers_GetServerSlimAsync(int? Server_Id = null, string Server_Name = null)
        {
            return DB.Context.Default.Servers_GetServerSlimAsync(Server_Id, Server_Name);
        }
        public static IList<Servers_Slim> Servers_GetServersSlim(YNIndicator? IncludeInactive_Indicator = null)
        {
            return DB.Context.Default.Servers_GetServersSlim(IncludeInactive_Indicator).ToList();
        }

        public static Task<IList<Servers_Slim>> Servers_GetServersSlimAsync(YNIndicator? IncludeInactive_Indicator = null)
        {
            return DB.Context.Default.Servers_GetServersSlimAsync(IncludeInactive_Indicator);
        }
        /// <summary>
        /// LimitToRoleIds_Csv has no default, so every call must supply it, possibly as null. The
        /// entry sequence is forwarded without being enumerated here, and the where clause must
        /// stay for the constrained context call to compile.
        /// </summary>
        public static void Servers_RecordConfiguration<TServerConfigurationEntry>(int? Server_Id, int? Execution_Id, string LimitToRoleIds_Csv, IEnumerable<TServerConfigurationEntry> ServerConfigurationEntry_Table) where TServerConfigurationEntry : Privobex.Otter.Data.TableTypes.IServerConfigurationEntry
        {
            DB.Context.Default.Servers_RecordConfiguration<TServerConfigurationEntry>(Server_Id, Execution_Id, LimitToRoleIds_Csv, ServerConfigurationEntry_Table);
        }

        public static Task Servers_RecordConfigurationAsync<TServerConfigurationEntry>(int? Server_Id, int? Execution_Id, string LimitToRoleIds_Csv, IEnumerable<TServerConfigurationEntry> ServerConfigurationEntry_Table) where TServerConfigurationEntry : Privobex.Otter.Data.TableTypes.IServerConfigurationEntry
        {
            return DB.Context.Default.Servers_RecordConfigurationAsync<TServerConfigurationEntry>(Server_Id, Execution_Id, LimitToRoleIds_Csv, ServerConfigurationEntry_Table);
        }
        /// <summary>
        /// Two optional id filters are followed by three optional CSV name filters. Because the
        /// three CSV strings are adjacent, a call giving only environment names should pass
        /// In_Environment_NamesCsv by name, so the value does not land in the server-name slot.
        /// </summary>
        public static Outputs.Servers_SearchServers Servers_SearchServers(int? Has_ServerRole_Id = null, int? In_Environment_Id = null, string Server_NamesCsv = null, string Has_ServerRole_NamesCsv = null, string In_Environment_NamesCsv = null)
        {
            return DB.Context.Default.Servers_SearchServers(Has_ServerRole_Id, In_Environment_Id, Server_NamesCsv, Has_ServerRole_NamesCsv, In_Environment_NamesCsv);
        }

        public static Task<Outputs.Servers_SearchServers> Servers_SearchServersAsync(int? Has_ServerRole_Id = null, int? In_Environment_Id = null, string Server_NamesCsv = null, string Has_ServerRole_NamesCsv = null, string In_Environment_NamesCsv = null)
        {
            return DB.Context.Default.Servers_SearchServersAsync(Has_ServerRole_Id, In_Environment_Id, Server_NamesCsv, Has_ServerRole_NamesCsv, In_Environment_NamesCsv);
        }
        /// <summary>
        /// Server_Id and ServerStatus_Code are required. Agent_Version and
        /// ServerInformation_Configuration are optional strings, so a status-only call sends null
        /// for both.
        /// </summary>
        public static void Servers_UpdateServerStatus(int? Server_Id, string ServerStatus_Code, string Agent_Version = null, string ServerInformation_Configuration = null)
        {
            DB.Context.Default.Servers_UpdateServerStatus(Server_Id, ServerStatus_Code, Agent_Version, ServerInformation_Configuration);
        }

        public static Task Servers_UpdateServerStatusAsync(int? Server_Id, string ServerStatus_Code, string Agent_Version = null, string ServerInformation_Configuration = null)
        {
            return DB.Context.Default.Servers_UpdateServerStatusAsync(Server_Id, ServerStatus_Code, Agent_Version, ServerInformation_Configuration);
        }
        /// <summary>
        /// Takes no arguments and returns the IndexStatistics rows copied into a new list by
        /// ToList.
        /// </summary>
        public static IList<IndexStatistics> System_GetIndexStatistics()
        {
            return DB.Context.Default.System_GetIndexStatistics().ToList();
        }

        public static Task<IList<IndexStatistics>> System_GetIndexStatisticsAsync()
        {
            return DB.Context.Default.System_GetIndexStatisticsAsync();
        }
        public static void TemporaryFiles_DeleteFile(string File_Name)
        {
            DB.Context.Default.TemporaryFiles_DeleteFile(File_Name);
        }

        public static Task TemporaryFiles_DeleteFileAsync(string File_Name)
        {
            return DB.Context.Default.TemporaryFiles_DeleteFileAsync(File_Name);
        }
        /// <summary>
        /// File_Name is optional here, unlike in the delete and write wrappers; when it is omitted,
        /// null goes to the context.
        /// </summary>
        public static IList<TemporaryFiles> TemporaryFiles_GetFiles(string File_Name = null)
        {
            return DB.Context.Default.TemporaryFiles_GetFiles(File_Name).ToList();
        }

        public static Task<IList<TemporaryFiles>> TemporaryFiles_GetFilesAsync(string File_Name = null)
        {
            return DB.Context.Default.TemporaryFiles_GetFilesAsync(File_Name);
        }
        /// <summary>
        /// Content_Bytes is a VarBinaryInput handed on as received; this method neither reads nor
        /// converts it.
        /// </summary>
        public static void TemporaryFiles_WriteFile(string File_Name, VarBinaryInput Content_Bytes)
        {
            DB.Context.Default.TemporaryFiles_WriteFile(File_Name, Content_Bytes);
        }

        public static Task TemporaryFiles_WriteFileAsync(string File_Name, VarBinaryInput Content_Bytes)
        {
            return DB.Context.Default.TemporaryFiles_WriteFileAsync(File_Name, Content_Bytes);
        }
        /// <summary>
        /// User_Name defaults to null, and the rows come back in a list built by ToList on each
        /// call.
        /// </summary>
        public static IList<UserConfiguration> UserConfiguration_GetUserConfiguration(string User_Name = null)
        {
            return DB.Context.Default.UserConfiguration_GetUserConfiguration(User_Name).ToList();
        }

        public static Task<IList<UserConfiguration>> UserConfiguration_GetUserConfigurationAsync(string User_Name = null)
        {
            return DB.Context.Default.UserConfiguration_GetUserConfigurationAsync(User_Name);
        }
        /// <summary>
        /// Value_Text is optional, so UserConfiguration_SetValue(user, key) sends null as the
        /// value. User_Name and Key_Name are adjacent strings, so their order matters at every call
        /// site.
        /// </summary>
        public static void UserConfiguration_SetValue(string User_Name, string Key_Name, string Value_Text = null)
        {
            DB.Context.Default.UserConfiguration_SetValue(User_Name, Key_Name, Value_Text);
        }

        public static Task UserConfiguration_SetValueAsync(string User_Name, string Key_Name, string Value_Text = null)
        {
            return DB.Context.Default.UserConfiguration_SetValueAsync(User_Name, Key_Name, Value_Text);
        }
        /// <summary>
        /// The id comes last and defaults to null, as in the secure-resource and server
        /// create-or-update wrappers. Enabled_Indicator is a nullable YNIndicator that is forwarded
        /// as null when omitted.
        /// </summary>
        public static int? UserDirectories_CreateOrUpdateDirectory(string UserDirectory_Name, string UserDirectory_Configuration, YNIndicator? Enabled_Indicator = null, int? UserDirectory_Id = null)
        {
            return DB.Context.Default.UserDirectories_CreateOrUpdateDirectory(UserDirectory_Name, UserDirectory_Configuration, Enabled_Indicator, UserDirectory_Id);
        }

        public static Task<int?> UserDirectories_CreateOrUpdateDirectoryAsync(string UserDirectory_Name, string UserDirectory_Configuration, YNIndicator? Enabled_Indicator = null, int? UserDirectory_Id = null)
        {
            return DB.Context.Default.UserDirectories_CreateOrUpdateDirectoryAsync(UserDirectory_Name, UserDirectory_Configuration, Enabled_Indicator, UserDirectory_Id);
        }
        public static void UserDirectories_DeleteDirectory(int? UserDirectory_Id)
        {
            DB.Context.Default.UserDirectories_DeleteDirectory(UserDirectory_Id);
        }

        public static Task UserDirectories_DeleteDirectoryAsync(int? UserDirectory_Id)
        {
            return DB.Context.Default.UserDirectories_DeleteDirectoryAsync(UserDirectory_Id);
        }
        public static IList<UserDirectories> UserDirectories_GetDirectories()
        {
            return DB.Context.Default.UserDirectories_GetDirectories().ToList();
        }

        public static Task<IList<UserDirectories>> UserDirectories_GetDirectoriesAsync()
        {
            return DB.Context.Default.UserDirectories_GetDirectoriesAsync();
        }
        /// <summary>
        /// Both parameters must be supplied, but both are nullable, so null is accepted for either
        /// and forwarded without a check.
        /// </summary>
        public static void UserDirectories_SetEnabled(int? UserDirectory_Id, YNIndicator? Enabled_Indicator)
        {
            DB.Context.Default.UserDirectories_SetEnabled(UserDirectory_Id, Enabled_Indicator);
        }
    }
}
