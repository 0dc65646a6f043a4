/*
 * Typed wrappers over named database procedures for rafts, secure resources, security roles and
 * privileges, server configurations, containers, packages, server roles and servers. Each wrapper
 * passes its parameters unchanged to the ArgFactory method of the same name, then hands the
 * procedure name and the built arguments to a base-class helper picked by result shape: non-query,
 * scalar, single row, row sequence, or several result sets read one after another. Most operations
 * come as a blocking method and a Task-returning twin that share the procedure name and argument
 * builder, so a change to one must be copied to the other. The server lookup pair is the only
 * place with its own control flow: it reads four result sets in a fixed order and then copies
 * output values back into its arguments.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Threading.Tasks;
using Privobex.Data;
using static Privobex.Otter.Data.TableTypes;
using static Privobex.Otter.Data.Tables;
using static Privobex.Otter.Data.DB;
using Outputs = Privobex.Otter.Data.DB.Outputs;

namespace Privobex.Otter.Data;

public static partial class DB
{

public sealed partial class Context : OtterDatabaseContext
{
    /// <summary>
    /// The helper's Task is returned directly instead of awaited, so this method adds no async
    /// state machine. ArgFactory runs while the call's arguments are evaluated, before
    /// ExecuteNonQueryAsync is entered, so an exception from building the arguments is thrown at
    /// the call site rather than stored in a Task.
    /// </summary>
    public Task Rafts_RenameRaftItemAsync(System.Int32? RaftItem_Id, System.String RaftItem_Name) => this.ExecuteNonQueryAsync(
            "Rafts_RenameRaftItem",
            ArgFactory.Rafts_RenameRaftItem(RaftItem_Id, RaftItem_Name)
        );
    /// <summary>
    /// The trailing 5 goes straight to ExecuteScalar as its third argument. The value differs by
    /// procedure: 0 for the security calls, 6 for server roles and 7 for servers. It has to stay
    /// identical in the async twin below. SecureResource_Id is last because it is the only optional
    /// parameter, so a call that omits it passes null, while the five values before it must be
    /// given positionally.
    /// </summary>
    public System.Int32? SecureResources_CreateOrUpdateSecureResource(System.String SecureResource_Name, System.String SecureResource_Description, System.String ResourceType_Code, System.String Configuration_Xml, System.String Credential_Name, System.Int32? SecureResource_Id = default) => this.ExecuteScalar<System.Int32?>(
            "SecureResources_CreateOrUpdateSecureResource",
            ArgFactory.SecureResources_CreateOrUpdateSecureResource(SecureResource_Name, SecureResource_Description, ResourceType_Code, Configuration_Xml, Credential_Name, SecureResource_Id),
            5
        );
    /// <summary>
    /// Async twin of the call above with the same procedure name, argument order and trailing 5.
    /// Any change to the parameter list must be made in both places, or the two entry points will
    /// send different arguments to the same procedure.
    /// </summary>
    public Task<System.Int32?> SecureResources_CreateOrUpdateSecureResourceAsync(System.String SecureResource_Name, System.String SecureResource_Description, System.String ResourceType_Code, System.String Configuration_Xml, System.String Credential_Name, System.Int32? SecureResource_Id = default) => this.ExecuteScalarAsync<System.Int32?>(
            "SecureResources_CreateOrUpdateSecureResource",
            ArgFactory.SecureResources_CreateOrUpdateSecureResource(SecureResource_Name, SecureResource_Description, ResourceType_Code, Configuration_Xml, Credential_Name, SecureResource_Id),
            5
        );
    /// <summary>
    /// Deletes by identifier only. Because the parameter is a nullable int, a null can reach
    /// ArgFactory unchanged. This wrapper performs no check of its own, so the outcome of a null
    /// identifier is left to the procedure.
    /// </summary>
    public void SecureResources_DeleteSecureResource(System.Int32? SecureResource_Id) => this.ExecuteNonQuery(
            "SecureResources_DeleteSecureResource",
            ArgFactory.SecureResources_DeleteSecureResource(SecureResource_Id)
        );
    /// <summary>
    /// Async delete that returns the helper's Task unawaited, so callers must await it to see
    /// completion or failure.
    /// </summary>
    public Task SecureResources_DeleteSecureResourceAsync(System.Int32? SecureResource_Id) => this.ExecuteNonQueryAsync(
            "SecureResources_DeleteSecureResource",
            ArgFactory.SecureResources_DeleteSecureResource(SecureResource_Id)
        );
    /// <summary>
    /// The single-row result is typed as nullable SecureResources, so callers must check for null
    /// before reading fields. Which outcome produces null is decided in ExecuteRow, not here.
    /// </summary>
    public SecureResources? SecureResources_GetSecureResource(System.Int32? SecureResource_Id) => this.ExecuteRow<SecureResources>(
            "SecureResources_GetSecureResource",
            ArgFactory.SecureResources_GetSecureResource(SecureResource_Id)
        );
    /// <summary>
    /// Async single-row read. The awaited value is still nullable, so the same null check applies
    /// as in the blocking version.
    /// </summary>
    public Task<SecureResources?> SecureResources_GetSecureResourceAsync(System.Int32? SecureResource_Id) => this.ExecuteRowAsync<SecureResources>(
            "SecureResources_GetSecureResource",
            ArgFactory.SecureResources_GetSecureResource(SecureResource_Id)
        );
    /// <summary>
    /// The blocking list reads are typed as IEnumerable, while their async twins return IList. Code
    /// that needs Count or indexing from this one must materialize it first, for example with
    /// ToList.
    /// </summary>
    public IEnumerable<SecureResources> SecureResources_GetSecureResources() => this.EnumerateTable<SecureResources>(
            "SecureResources_GetSecureResources",
            ArgFactory.SecureResources_GetSecureResources()
        );
    /// <summary>
    /// Async list read returning IList. It takes no filter, so every call sends the same empty
    /// argument set built by ArgFactory.
    /// </summary>
    public Task<IList<SecureResources>> SecureResources_GetSecureResourcesAsync() => this.ExecuteTableAsync<SecureResources>(
            "SecureResources_GetSecureResources",
            ArgFactory.SecureResources_GetSecureResources()
        );
    /// <summary>
    /// Privilege_Id comes first and must be passed even though it is nullable. Principal, role,
    /// environment and privilege type follow in that order. The scalar result is read as a nullable
    /// int and passed with a trailing 0, which must match the async twin.
    /// </summary>
    public System.Int32? Security_AddPrivilege(System.Int32? Privilege_Id, System.String Principal_Name, System.String PrincipalType_Code, System.Int32? Role_Id, System.Int32? Environment_Id, System.String PrivilegeType_Code) => this.ExecuteScalar<System.Int32?>(
            "Security_AddPrivilege",
            ArgFactory.Security_AddPrivilege(Privilege_Id, Principal_Name, PrincipalType_Code, Role_Id, Environment_Id, PrivilegeType_Code),
            0
        );
    /// <summary>
    /// Async twin of the privilege add, with the same six arguments in the same order and the same
    /// trailing 0.
    /// </summary>
    public Task<System.Int32?> Security_AddPrivilegeAsync(System.Int32? Privilege_Id, System.String Principal_Name, System.String PrincipalType_Code, System.Int32? Role_Id, System.Int32? Environment_Id, System.String PrivilegeType_Code) => this.ExecuteScalarAsync<System.Int32?>(
            "Security_AddPrivilege",
            ArgFactory.Security_AddPrivilege(Privilege_Id, Principal_Name, PrincipalType_Code, Role_Id, Environment_Id, PrivilegeType_Code),
            0
        );
    /// <summary>
    /// The role's tasks go in as one comma-separated string built by the caller. This wrapper
    /// neither splits nor validates it, so the string's format is entirely the caller's
    /// responsibility.
    /// </summary>
    public System.Int32? Security_CreateOrUpdateRole(System.Int32? Role_Id, System.String Role_Name, System.String Role_Description, System.String Tasks_Csv) => this.ExecuteScalar<System.Int32?>(
            "Security_CreateOrUpdateRole",
            ArgFactory.Security_CreateOrUpdateRole(Role_Id, Role_Name, Role_Description, Tasks_Csv),
            0
        );
    /// <summary>
    /// Async twin of the role upsert. Role_Id is required in position even when null, unlike the
    /// secure-resource upsert, where the identifier is optional and last.
    /// </summary>
    public Task<System.Int32?> Security_CreateOrUpdateRoleAsync(System.Int32? Role_Id, System.String Role_Name, System.String Role_Description, System.String Tasks_Csv) => this.ExecuteScalarAsync<System.Int32?>(
            "Security_CreateOrUpdateRole",
            ArgFactory.Security_CreateOrUpdateRole(Role_Id, Role_Name, Role_Description, Tasks_Csv),
            0
        );
    /// <summary>
    /// Removes a role by identifier, using the same non-query path as the other deletes.
    /// </summary>
    public void Security_DeleteRole(System.Int32? Role_Id) => this.ExecuteNonQuery(
            "Security_DeleteRole",
            ArgFactory.Security_DeleteRole(Role_Id)
        );
    /// <summary>
    /// Async role delete, returned without awaiting.
    /// </summary>
    public Task Security_DeleteRoleAsync(System.Int32? Role_Id) => this.ExecuteNonQueryAsync(
            "Security_DeleteRole",
            ArgFactory.Security_DeleteRole(Role_Id)
        );
    /// <summary>
    /// PrincipalType_Code defaults to null, so a call with no arguments sends null for the filter.
    /// How null is treated is decided by the procedure.
    /// </summary>
    public IEnumerable<Privileges_Extended> Security_GetPrivileges(System.String PrincipalType_Code = null) => this.EnumerateTable<Privileges_Extended>(
            "Security_GetPrivileges",
            ArgFactory.Security_GetPrivileges(PrincipalType_Code)
        );
    public Task<IList<Privileges_Extended>> Security_GetPrivilegesAsync(System.String PrincipalType_Code = null) => this.ExecuteTableAsync<Privileges_Extended>(
            "Security_GetPrivileges",
            ArgFactory.Security_GetPrivileges(PrincipalType_Code)
        );
    /// <summary>
    /// Role_Id is optional here. A call without it passes null, and the result may contain several
    /// rows, unlike the single-row reads.
    /// </summary>
    public IEnumerable<Roles> Security_GetRoles(System.Int32? Role_Id = default) => this.EnumerateTable<Roles>(
            "Security_GetRoles",
            ArgFactory.Security_GetRoles(Role_Id)
        );
    public Task<IList<Roles>> Security_GetRolesAsync(System.Int32? Role_Id = default) => this.ExecuteTableAsync<Roles>(
            "Security_GetRoles",
            ArgFactory.Security_GetRoles(Role_Id)
        );
    /// <summary>
    /// Uses the same optional Role_Id pattern as the role list but maps rows to RoleTasks_Extended.
    /// </summary>
    public IEnumerable<RoleTasks_Extended> Security_GetRoleTasks(System.Int32? Role_Id = default) => this.EnumerateTable<RoleTasks_Extended>(
            "Security_GetRoleTasks",
            ArgFactory.Security_GetRoleTasks(Role_Id)
        );
    public Task<IList<RoleTasks_Extended>> Security_GetRoleTasksAsync(System.Int32? Role_Id = default) => this.ExecuteTableAsync<RoleTasks_Extended>(
            "Security_GetRoleTasks",
            ArgFactory.Security_GetRoleTasks(Role_Id)
        );
    /// <summary>
    /// Reads the task list that the role upsert's CSV refers to. It takes no arguments.
    /// </summary>
    public IEnumerable<Tasks> Security_GetTasks() => this.EnumerateTable<Tasks>(
            "Security_GetTasks",
            ArgFactory.Security_GetTasks()
        );
    public Task<IList<Tasks>> Security_GetTasksAsync() => this.ExecuteTableAsync<Tasks>(
            "Security_GetTasks",
            ArgFactory.Security_GetTasks()
        );
    /// <summary>
    /// Counterpart to Security_AddPrivilege. It takes the same identifier that the add returns as
    /// its scalar.
    /// </summary>
    public void Security_RemovePrivilege(System.Int32? Privilege_Id) => this.ExecuteNonQuery(
            "Security_RemovePrivilege",
            ArgFactory.Security_RemovePrivilege(Privilege_Id)
        );
    public Task Security_RemovePrivilegeAsync(System.Int32? Privilege_Id) => this.ExecuteNonQueryAsync(
            "Security_RemovePrivilege",
            ArgFactory.Security_RemovePrivilege(Privilege_Id)
        );
    /// <summary>
    /// All three lookup values are required in position. Two of them are names rather than
    /// identifiers, so the caller must pass the exact strings.
    /// </summary>
    public ServerConfigurations_Extended? ServerConfigurations_GetConfiguration(System.Int32? Server_Id, System.String ServerConfigurationType_Name, System.String ServerConfigurationKey_Name) => this.ExecuteRow<ServerConfigurations_Extended>(
            "ServerConfigurations_GetConfiguration",
            ArgFactory.ServerConfigurations_GetConfiguration(Server_Id, ServerConfigurationType_Name, ServerConfigurationKey_Name)
        );
    public Task<ServerConfigurations_Extended?> ServerConfigurations_GetConfigurationAsync(System.Int32? Server_Id, System.String ServerConfigurationType_Name, System.String ServerConfigurationKey_Name) => this.ExecuteRowAsync<ServerConfigurations_Extended>(
            "ServerConfigurations_GetConfiguration",
            ArgFactory.ServerConfigurations_GetConfiguration(Server_Id, ServerConfigurationType_Name, ServerConfigurationKey_Name)
        );
    /// <summary>
    /// Both filters are optional and default to null, so the procedure receives null for any filter
    /// the caller leaves out.
    /// </summary>
    public IEnumerable<ServerContainers_Extended> ServerContainers_GetContainers(System.Int32? Server_Id = default, System.String Container_Name = null) => this.EnumerateTable<ServerContainers_Extended>(
            "ServerContainers_GetContainers",
            ArgFactory.ServerContainers_GetContainers(Server_Id, Container_Name)
        );
    public Task<IList<ServerContainers_Extended>> ServerContainers_GetContainersAsync(System.Int32? Server_Id = default, System.String Container_Name = null) => this.ExecuteTableAsync<ServerContainers_Extended>(
            "ServerContainers_GetContainers",
            ArgFactory.ServerContainers_GetContainers(Server_Id, Container_Name)
        );
    /// <summary>
    /// Generic over the entry type so that any sequence of IServerContainerConfigurationEntry
    /// implementations can be passed without first converting it to one concrete type. The
    /// constraint is the only check made here. The sequence is handed as it is to ArgFactory, which
    /// builds the argument from it.
    /// </summary>
    public void ServerContainers_RecordConfiguration<TServerContainerConfigurationEntry>(System.Int32? Server_Id, System.Int32? Execution_Id, IEnumerable<TServerContainerConfigurationEntry> ServerContainerConfigurationEntry_Table) where TServerContainerConfigurationEntry : IServerContainerConfigurationEntry => this.ExecuteNonQuery(
            "ServerContainers_RecordConfiguration",
            ArgFactory.ServerContainers_RecordConfiguration(Server_Id, Execution_Id, ServerContainerConfigurationEntry_Table)
        );
    /// <summary>
    /// Async twin with the same generic constraint. Any change to the entry interface affects both
    /// entry points.
    /// </summary>
    public Task ServerContainers_RecordConfigurationAsync<TServerContainerConfigurationEntry>(System.Int32? Server_Id, System.Int32? Execution_Id, IEnumerable<TServerContainerConfigurationEntry> ServerContainerConfigurationEntry_Table) where TServerContainerConfigurationEntry : IServerContainerConfigurationEntry => this.ExecuteNonQueryAsync(
            "ServerContainers_RecordConfiguration",
            ArgFactory.ServerContainers_RecordConfiguration(Server_Id, Execution_Id, ServerContainerConfigurationEntry_Table)
        );
    /// <summary>
    /// Although the name says create-or-update, this runs as a non-query and returns nothing,
    /// unlike the secure-resource, role, server-role and server upserts, which return an
    /// identifier. PackageDetails_Xml is the only optional parameter of the eight.
    /// </summary>
    public void ServerPackages_CreateOrUpdatePackage(System.Int32? Server_Id, System.String PackageType_Name, System.String Package_Name, System.String Package_Version, System.Int32? CollectedOn_Execution_Id, System.String Url_Text, System.Int32? CollectedFor_ServerRole_Id, System.String PackageDetails_Xml = null) => this.ExecuteNonQuery(
            "ServerPackages_CreateOrUpdatePackage",
            ArgFactory.ServerPackages_CreateOrUpdatePackage(Server_Id, PackageType_Name, Package_Name, Package_Version, CollectedOn_Execution_Id, Url_Text, CollectedFor_ServerRole_Id, PackageDetails_Xml)
        );
    /// <summary>
    /// Async twin of the package upsert. It also returns no identifier, so callers needing the row
    /// must read it back with the package query.
    /// </summary>
    public Task ServerPackages_CreateOrUpdatePackageAsync(System.Int32? Server_Id, System.String PackageType_Name, System.String Package_Name, System.String Package_Version, System.Int32? CollectedOn_Execution_Id, System.String Url_Text, System.Int32? CollectedFor_ServerRole_Id, System.String PackageDetails_Xml = null) => this.ExecuteNonQueryAsync(
            "ServerPackages_CreateOrUpdatePackage",
            ArgFactory.ServerPackages_CreateOrUpdatePackage(Server_Id, PackageType_Name, Package_Name, Package_Version, CollectedOn_Execution_Id, Url_Text, CollectedFor_ServerRole_Id, PackageDetails_Xml)
        );
    /// <summary>
    /// Every filter is optional, so a bare call sends null for all four. This wrapper adds no
    /// guard, so the procedure alone decides how many rows a call without filters removes.
    /// </summary>
    public void ServerPackages_DeletePackages(System.Int32? Server_Id = default, System.String PackageType_Name = null, System.String Package_Name = null, System.String Package_Version = null) => this.ExecuteNonQuery(
            "ServerPackages_DeletePackages",
            ArgFactory.ServerPackages_DeletePackages(Server_Id, PackageType_Name, Package_Name, Package_Version)
        );
    /// <summary>
    /// Async twin of the package delete, with the same four optional filters in the same order.
    /// </summary>
    public Task ServerPackages_DeletePackagesAsync(System.Int32? Server_Id = default, System.String PackageType_Name = null, System.String Package_Name = null, System.String Package_Version = null) => this.ExecuteNonQueryAsync(
            "ServerPackages_DeletePackages",
            ArgFactory.ServerPackages_DeletePackages(Server_Id, PackageType_Name, Package_Name, Package_Version)
        );
    /// <summary>
    /// Takes the same four optional filters in the same order as the package delete, so the same
    /// argument values can be passed to either.
    /// </summary>
    public IEnumerable<ServerPackages_Extended> ServerPackages_GetPackages(System.Int32? Server_Id = default, System.String PackageType_Name = null, System.String Package_Name = null, System.String Package_Version = null) => this.EnumerateTable<ServerPackages_Extended>(
            "ServerPackages_GetPackages",
            ArgFactory.ServerPackages_GetPackages(Server_Id, PackageType_Name, Package_Name, Package_Version)
        );
    public Task<IList<ServerPackages_Extended>> ServerPackages_GetPackagesAsync(System.Int32? Server_Id = default, System.String PackageType_Name = null, System.String Package_Name = null, System.String Package_Version = null) => this.ExecuteTableAsync<ServerPackages_Extended>(
            "ServerPackages_GetPackages",
            ArgFactory.ServerPackages_GetPackages(Server_Id, PackageType_Name, Package_Name, Package_Version)
        );
    /// <summary>
    /// Only ServerRole_Name is required. ServerRole_Id is last and defaults to null. The server,
    /// dependency and operation lists are comma-separated strings passed through untouched. The
    /// trailing 6 must match the async twin.
    /// </summary>
    public System.Int32? ServerRoles_CreateOrUpdateServerRole(System.String ServerRole_Name, System.String Description_Text = null, System.Int32? Raft_Id = default, System.String ServerIds_Csv = null, System.String DependsOnServerRoleIds_Csv = null, System.String CollectOperations_Csv = null, System.Int32? ServerRole_Id = default) => this.ExecuteScalar<System.Int32?>(
            "ServerRoles_CreateOrUpdateServerRole",
            ArgFactory.ServerRoles_CreateOrUpdateServerRole(ServerRole_Name, Description_Text, Raft_Id, ServerIds_Csv, DependsOnServerRoleIds_Csv, CollectOperations_Csv, ServerRole_Id),
            6
        );
    /// <summary>
    /// Async twin of the server-role upsert. Because the parameters are mostly optional, callers
    /// passing some of them by position must keep the exact order shown.
    /// </summary>
    public Task<System.Int32?> ServerRoles_CreateOrUpdateServerRoleAsync(System.String ServerRole_Name, System.String Description_Text = null, System.Int32? Raft_Id = default, System.String ServerIds_Csv = null, System.String DependsOnServerRoleIds_Csv = null, System.String CollectOperations_Csv = null, System.Int32? ServerRole_Id = default) => this.ExecuteScalarAsync<System.Int32?>(
            "ServerRoles_CreateOrUpdateServerRole",
            ArgFactory.ServerRoles_CreateOrUpdateServerRole(ServerRole_Name, Description_Text, Raft_Id, ServerIds_Csv, DependsOnServerRoleIds_Csv, CollectOperations_Csv, ServerRole_Id),
            6
        );
    /// <summary>
    /// Deletes a server role by identifier through the non-query helper.
    /// </summary>
    public void ServerRoles_DeleteServerRole(System.Int32? ServerRole_Id) => this.ExecuteNonQuery(
            "ServerRoles_DeleteServerRole",
            ArgFactory.ServerRoles_DeleteServerRole(ServerRole_Id)
        );
    /// <summary>
    /// Async server-role delete, returned without awaiting.
    /// </summary>
    public Task ServerRoles_DeleteServerRoleAsync(System.Int32? ServerRole_Id) => this.ExecuteNonQueryAsync(
            "ServerRoles_DeleteServerRole",
            ArgFactory.ServerRoles_DeleteServerRole(ServerRole_Id)
        );
    /// <summary>
    /// Reads the server-role-to-server pairs as slim rows. It takes no filter.
    /// </summary>
    public IEnumerable<ServerRoleServers_Slim> ServerRoles_GetAllServerRoleServers() => this.EnumerateTable<ServerRoleServers_Slim>(
            "ServerRoles_GetAllServerRoleServers",
            ArgFactory.ServerRoles_GetAllServerRoleServers()
        );
    /// <summary>
    /// Async version, returning an IList of the same slim rows.
    /// </summary>
    public Task<IList<ServerRoleServers_Slim>> ServerRoles_GetAllServerRoleServersAsync() => this.ExecuteTableAsync<ServerRoleServers_Slim>(
            "ServerRoles_GetAllServerRoleServers",
            ArgFactory.ServerRoles_GetAllServerRoleServers()
        );
    /// <summary>
    /// Either an identifier or a name can select the role. Both default to null, and the result is
    /// nullable, so a call with neither must still handle a null result.
    /// </summary>
    public ServerRoles_Extended? ServerRoles_GetServerRole(System.Int32? ServerRole_Id = default, System.String ServerRole_Name = null) => this.ExecuteRow<ServerRoles_Extended>(
            "ServerRoles_GetServerRole",
            ArgFactory.ServerRoles_GetServerRole(ServerRole_Id, ServerRole_Name)
        );
    /// <summary>
    /// Async single-role read. The awaited value is nullable, as in the blocking version.
    /// </summary>
    public Task<ServerRoles_Extended?> ServerRoles_GetServerRoleAsync(System.Int32? ServerRole_Id = default, System.String ServerRole_Name = null) => this.ExecuteRowAsync<ServerRoles_Extended>(
            "ServerRoles_GetServerRole",
            ArgFactory.ServerRoles_GetServerRole(ServerRole_Id, ServerRole_Name)
        );
    /// <summary>
    /// ServerRole_Id is optional, so omitting it sends null to the procedure.
    /// </summary>
    public IEnumerable<ServerRoleDependencies_Extended> ServerRoles_GetServerRoleDependencies(System.Int32? ServerRole_Id = default) => this.EnumerateTable<ServerRoleDependencies_Extended>(
            "ServerRoles_GetServerRoleDependencies",
            ArgFactory.ServerRoles_GetServerRoleDependencies(ServerRole_Id)
        );
    public Task<IList<ServerRoleDependencies_Extended>> ServerRoles_GetServerRoleDependenciesAsync(System.Int32? ServerRole_Id = default) => this.ExecuteTableAsync<ServerRoleDependencies_Extended>(
            "ServerRoles_GetServerRoleDependencies",
            ArgFactory.ServerRoles_GetServerRoleDependencies(ServerRole_Id)
        );
    /// <summary>
    /// Returns the same Extended row type as the single-role read and the search below, so mapping
    /// changes affect all three.
    /// </summary>
    public IEnumerable<ServerRoles_Extended> ServerRoles_GetServerRoles() => this.EnumerateTable<ServerRoles_Extended>(
            "ServerRoles_GetServerRoles",
            ArgFactory.ServerRoles_GetServerRoles()
        );
    public Task<IList<ServerRoles_Extended>> ServerRoles_GetServerRolesAsync() => this.ExecuteTableAsync<ServerRoles_Extended>(
            "ServerRoles_GetServerRoles",
            ArgFactory.ServerRoles_GetServerRoles()
        );
    /// <summary>
    /// Two independent optional filters, environment first and role second. Swapping them by
    /// position would pass an environment identifier as a role identifier, and the compiler would
    /// not complain because both are nullable ints.
    /// </summary>
    public IEnumerable<ServerRolesEnvironments_Merged> ServerRoles_GetServerRolesEnvironments(System.Int32? Environment_Id = default, System.Int32? ServerRole_Id = default) => this.EnumerateTable<ServerRolesEnvironments_Merged>(
            "ServerRoles_GetServerRolesEnvironments",
            ArgFactory.ServerRoles_GetServerRolesEnvironments(Environment_Id, ServerRole_Id)
        );
    public Task<IList<ServerRolesEnvironments_Merged>> ServerRoles_GetServerRolesEnvironmentsAsync(System.Int32? Environment_Id = default, System.Int32? ServerRole_Id = default) => this.ExecuteTableAsync<ServerRolesEnvironments_Merged>(
            "ServerRoles_GetServerRolesEnvironments",
            ArgFactory.ServerRoles_GetServerRolesEnvironments(Environment_Id, ServerRole_Id)
        );
    /// <summary>
    /// Takes roles as one comma-separated identifier string and maps the result to
    /// Servers_Extended, the same row type as the server list queries.
    /// </summary>
    public IEnumerable<Servers_Extended> ServerRoles_GetServerRoleServers(System.String ServerRoleIds_Csv) => this.EnumerateTable<Servers_Extended>(
            "ServerRoles_GetServerRoleServers",
            ArgFactory.ServerRoles_GetServerRoleServers(ServerRoleIds_Csv)
        );
    public Task<IList<Servers_Extended>> ServerRoles_GetServerRoleServersAsync(System.String ServerRoleIds_Csv) => this.ExecuteTableAsync<Servers_Extended>(
            "ServerRoles_GetServerRoleServers",
            ArgFactory.ServerRoles_GetServerRoleServers(ServerRoleIds_Csv)
        );
    /// <summary>
    /// Slim projection of server roles with no arguments.
    /// </summary>
    public IEnumerable<ServerRoles_Slim> ServerRoles_GetServerRolesSlim() => this.EnumerateTable<ServerRoles_Slim>(
            "ServerRoles_GetServerRolesSlim",
            ArgFactory.ServerRoles_GetServerRolesSlim()
        );
    public Task<IList<ServerRoles_Slim>> ServerRoles_GetServerRolesSlimAsync() => this.ExecuteTableAsync<ServerRoles_Slim>(
            "ServerRoles_GetServerRolesSlim",
            ArgFactory.ServerRoles_GetServerRolesSlim()
        );
    /// <summary>
    /// Filters by environment only. Leaving the filter out sends null and returns the same row type
    /// as the unfiltered role list.
    /// </summary>
    public IEnumerable<ServerRoles_Extended> ServerRoles_SearchServerRoles(System.Int32? Environment_Id = default) => this.EnumerateTable<ServerRoles_Extended>(
            "ServerRoles_SearchServerRoles",
            ArgFactory.ServerRoles_SearchServerRoles(Environment_Id)
        );
    public Task<IList<ServerRoles_Extended>> ServerRoles_SearchServerRolesAsync(System.Int32? Environment_Id = default) => this.ExecuteTableAsync<ServerRoles_Extended>(
            "ServerRoles_SearchServerRoles",
            ArgFactory.ServerRoles_SearchServerRoles(Environment_Id)
        );
    /// <summary>
    /// Server_Name and the routine configuration usage code are required, and everything after them
    /// is optional, ending with Server_Id. Active_Indicator is a nullable YNIndicator, so leaving
    /// it out sends null rather than a yes or no value. The trailing 7 must match the async twin.
    /// </summary>
    public System.Int32? Servers_CreateOrUpdateServer(System.String Server_Name, System.String RoutineConfigurationUsage_Code, System.String ServerRoleIds_Csv = null, System.String EnvironmentIds_Csv = null, System.String Agent_Configuration = null, Privobex.Data.YNIndicator? Active_Indicator = default, System.String CollectOperations_Csv = null, System.Int32? Server_Id = default) => this.ExecuteScalar<System.Int32?>(
            "Servers_CreateOrUpdateServer",
            ArgFactory.Servers_CreateOrUpdateServer(Server_Name, RoutineConfigurationUsage_Code, ServerRoleIds_Csv, EnvironmentIds_Csv, Agent_Configuration, Active_Indicator, CollectOperations_Csv, Server_Id),
            7
        );
    /// <summary>
    /// Async twin of the server upsert, with the same eight parameters, defaults and trailing 7.
    /// </summary>
    public Task<System.Int32?> Servers_CreateOrUpdateServerAsync(System.String Server_Name, System.String RoutineConfigurationUsage_Code, System.String ServerRoleIds_Csv = null, System.String EnvironmentIds_Csv = null, System.String Agent_Configuration = null, Privobex.Data.YNIndicator? Active_Indicator = default, System.String CollectOperations_Csv = null, System.Int32? Server_Id = default) => this.ExecuteScalarAsync<System.Int32?>(
            "Servers_CreateOrUpdateServer",
            ArgFactory.Servers_CreateOrUpdateServer(Server_Name, RoutineConfigurationUsage_Code, ServerRoleIds_Csv, EnvironmentIds_Csv, Agent_Configuration, Active_Indicator, CollectOperations_Csv, Server_Id),
            7
        );
    /// <summary>
    /// Deletes a server by identifier through the non-query helper.
    /// </summary>
    public void Servers_DeleteServer(System.Int32? Server_Id) => this.ExecuteNonQuery(
            "Servers_DeleteServer",
            ArgFactory.Servers_DeleteServer(Server_Id)
        );
    public Task Servers_DeleteServerAsync(System.Int32? Server_Id) => this.ExecuteNonQueryAsync(
            "Servers_DeleteServer",
            ArgFactory.Servers_DeleteServer(Server_Id)
        );
    /// <summary>
    /// Unlike the other reads, this one is written out by hand because the procedure returns
    /// several result sets. Each set is read into its own typed page, and all of them are gathered
    /// into one Outputs object.
    /// </summary>
    public DB.Outputs.Servers_GetServer Servers_GetServer(System.Int32? Server_Id = default, System.String Server_Name = null)
    {
        // The arguments are kept in a local because the same object is used twice: once to run the
        // command and again afterwards, when output values are copied back into it.
        var args = ArgFactory.Servers_GetServer(Server_Id, Server_Name);
        // Requests a data reader so that several result sets can be read from one execution. The
        // using declaration disposes it when the method exits, after the result object has been
        // built.
        using var ___pr = this.Execute(
            "Servers_GetServer",
            args,
            DatabaseCommandReturnType.SqlDataReader
        );
        // The four reads must follow the order in which the procedure emits its result sets. Each
        // call reads the current set and moves the reader to the next one. If servers and
        // configurations were swapped here, the configuration rows would be mapped as
        // Servers_Extended.
        var PageResult_Servers_Extended = ReadAndAdvance<Servers_Extended>(___pr);
        var PageResult_ServerConfigurations_Extended = ReadAndAdvance<ServerConfigurations_Extended>(___pr);
        var PageResult_Environments_Slim = ReadAndAdvance<Environments_Slim>(___pr);
        var PageResult_ServerRoleServers_Extended = ReadAndAdvance<ServerRoleServers_Extended>(___pr);
        // Runs only after all four sets have been read, and copies output values from the
        // execution back into args.
        ___pr.CopyOutputValues(args);
        return new Outputs.Servers_GetServer
        {
            Servers_Extended = PageResult_Servers_Extended,
            ServerConfigurations_Extended = PageResult_ServerConfigurations_Extended,
            Environments_Slim = PageResult_Environments_Slim,
            ServerRoleServers_Extended = PageResult_ServerRoleServers_Extended,
        };
    }
    /// <summary>
    /// Async version of the multi-set read. It keeps the same read order and the same output copy
    /// step at the end.
    /// </summary>
    public async Task<Outputs.Servers_GetServer> Servers_GetServerAsync(System.Int32? Server_Id = default, System.String Server_Name = null)
    {
        var args = ArgFactory.Servers_GetServer(Server_Id, Server_Name);
        // ConfigureAwait(false) lets each continuation run without returning to the caller's
        // captured synchronization context. This step and the four reads below all use it.
        using var ___pr = await this.ExecuteAsync(
            "Servers_GetServer",
            args,
            DatabaseCommandReturnType.SqlDataReader
        ).ConfigureAwait(false);
        // Each read is awaited before the next begins, because all four share one reader and have
        // to move through its result sets in sequence.
        var PageResult_Servers_Extended = await ReadAndAdvanceAsync<Servers_Extended>(___pr).ConfigureAwait(false);
        var PageResult_ServerConfigurations_Extended = await ReadAndAdvanceAsync<ServerConfigurations_Extended>(___pr).ConfigureAwait(false);
        var PageResult_Environments_Slim = await ReadAndAdvanceAsync<Environments_Slim>(___pr).ConfigureAwait(false);
        var PageResult_ServerRoleServers_Extended = await ReadAndAdvanceAsync<ServerRoleServers_Extended>(___pr).ConfigureAwait(false);
        // Output values are copied only after the last awaited read, matching the blocking
        // version.
        ___pr.CopyOutputValues(args);
        return new Outputs.Servers_GetServer
        {
            Servers_Extended = PageResult_Servers_Extended,
            ServerConfigurations_Extended = PageResult_ServerConfigurations_Extended,
            Environments_Slim = PageResult_Environments_Slim,
            ServerRoleServers_Extended = PageResult_ServerRoleServers_Extended,
        };
    }
    /// <summary>
    /// IncludeInactive_Indicator is an optional YNIndicator that defaults to null, so a call with
    /// no argument passes null rather than an explicit yes or no.
    /// </summary>
    public IEnumerable<Servers_Extended> Servers_GetServers(Privobex.Data.YNIndicator? IncludeInactive_Indicator = default) => this.EnumerateTable<Servers_Extended>(
            "Servers_GetServers",
            ArgFactory.Servers_GetServers(IncludeInactive_Indicator)
        );
    public Task<IList<Servers_Extended>> Servers_GetServersAsync(Privobex.Data.YNIndicator? IncludeInactive_Indicator = default) => this.ExecuteTableAsync<Servers_Extended>(
            "Servers_GetServers",
            ArgFactory.Servers_GetServers(IncludeInactive_Indicator)
        );
    /// <summary>
    /// The role is matched by name, passed as a required string.
    /// </summary>
    public IEnumerable<Servers_Extended> Servers_GetServersByRoleName(System.String ServerRole_Name) => this.EnumerateTable<Servers_Extended>(
            "Servers_GetServersByRoleName",
            ArgFactory.Servers_GetServersByRoleName(ServerRole_Name)
        );
    public Task<IList<Servers_Extended>> Servers_GetServersByRoleNameAsync(System.String ServerRole_Name) => this.ExecuteTableAsync<Servers_Extended>(
            "Servers_GetServersByRoleName",
            ArgFactory.Servers_GetServersByRoleName(ServerRole_Name)
        );
    /// <summary>
    /// Slim single-server read by identifier or name. Both are optional, and the nullable result
    /// must be checked before use.
    /// </summary>
    public Servers_Slim? Servers_GetServerSlim(System.Int32? Server_Id = default, System.String Server_Name = null) => this.ExecuteRow<Servers_Slim>(
            "Servers_GetServerSlim",
            ArgFactory.Servers_GetServerSlim(Server_Id, Server_Name)
        );
    public Task<Servers_Slim?> Servers_GetServerSlimAsync(System.Int32? Server_Id = default, System.String Server_Name = null) => this.ExecuteRowAsync<Servers_Slim>(
            "Servers_GetServerSlim",
            ArgFactory.Servers_GetServerSlim(Server_Id, Server_Name)
        );
    /// <summary>
    /// Slim server list with the same optional inactive-server indicator as the full list.
    /// </summary>
    public IEnumerable<Servers_Slim> Servers_GetServersSlim(Privobex.Data.YNIndicator? IncludeInactive_Indicator = default) => this.EnumerateTable<Servers_Slim>(
            "Servers_GetServersSlim",
            ArgFactory.Servers_GetServersSlim(IncludeInactive_Indicator)
        );
    /// <summary>
    /// Async slim list returning IList, the counterpart of the IEnumerable returned by the blocking
    /// version.
    /// </summary>
    public Task<IList<Servers_Slim>> Servers_GetServersSlimAsync(Privobex.Data.YNIndicator? IncludeInactive_Indicator = default) => this.ExecuteTableAsync<Servers_Slim>(
            "Servers_GetServersSlim",
            ArgFactory.Servers_GetServersSlim(IncludeInactive_Indicator)
        );
}

}
