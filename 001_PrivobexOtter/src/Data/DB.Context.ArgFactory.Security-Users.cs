/*
 * Builds, for each named database call, a fresh array of named, typed parameters from the method's
 * arguments, in the same order as the arguments. Each entry is a GenericDbParameter carrying an
 * "@"-prefixed name, a DbType, a size, a direction and the value; the two table arguments use a
 * shorter constructor with only a name and the sequence. Methods share no state and do not call
 * each other. Those that take arguments return a new array on every call; those with none return
 * the shared empty array. ArgFactory is private and nested in Context, so only Context code can
 * reach these builders.
 */
using System;
using System.Data;
using Privobex.Data;
using Privobex.Otter;

namespace Privobex.Otter.Data
{
    public static partial class DB
    {
        public sealed partial class Context : OtterDatabaseContext
        {
            private static partial class ArgFactory
            {
				/// <summary>
				/// Role_Id is the only InputOutput parameter here, so the call can write a value
				/// back into it. The array is the only handle on that parameter, so code that wants
				/// the returned id must keep this array rather than build a new one. Tasks_Csv is
				/// passed as a single ANSI string with size -1, not as a list.
				/// </summary>
				public static GenericDbParameter[] Security_CreateOrUpdateRole(Int32?	Role_Id, String Role_Name, String Role_Description, String Tasks_Csv)
				{
					return new GenericDbParameter[]
					{
						new GenericDbParameter("@Role_Id", System.Data.DbType.Int32, -1, ParameterDirection.InputOutput, Role_Id),
						new GenericDbParameter("@Role_Name", System.Data.DbType.String, 50, ParameterDirection.Input, Role_Name),
						new GenericDbParameter("@Role_Description", System.Data.DbType.String, -1, ParameterDirection.Input, Role_Description),
						new GenericDbParameter("@Tasks_Csv", System.Data.DbType.AnsiString, -1, ParameterDirection.Input, Tasks_Csv),
					};
				}
				public static GenericDbParameter[] Security_DeleteRole(Int32?	Role_Id)
				{
					return new GenericDbParameter[]
					{
						new GenericDbParameter("@Role_Id", System.Data.DbType.Int32, -1, ParameterDirection.Input, Role_Id),
					};
				}
				/// <summary>
				/// An argument left at its default still yields its parameter, with a null value;
				/// the array is never shortened. That holds for every defaulted argument in this
				/// class. The code is sent as fixed-length ANSI with size 1.
				/// </summary>
				public static GenericDbParameter[] Security_GetPrivileges(String PrincipalType_Code = default)
				{
					return new GenericDbParameter[]
					{
						new GenericDbParameter("@PrincipalType_Code", System.Data.DbType.AnsiStringFixedLength, 1, ParameterDirection.Input, PrincipalType_Code),
					};
				}
				public static GenericDbParameter[] Security_GetRoles(Int32? Role_Id = default)
				{
					return new GenericDbParameter[]
					{
						new GenericDbParameter("@Role_Id", System.Data.DbType.Int32, -1, ParameterDirection.Input, Role_Id),
					};
				}
				public static GenericDbParameter[] Security_GetRoleTasks(Int32? Role_Id = default)
				{
					return new GenericDbParameter[]
					{
						new GenericDbParameter("@Role_Id", System.Data.DbType.Int32, -1, ParameterDirection.Input, Role_Id),
					};
				}
				/// <summary>
				/// Array.Empty returns the same zero-length instance on every call, so no
				/// allocation happens. Sharing it is harmless because a zero-length array has no
				/// elements to change.
				/// </summary>
				public static GenericDbParameter[] Security_GetTasks()
				{
					return Array.Empty<GenericDbParameter>();
				}
				/// <summary>
				/// A single nullable Int32 input. A null Privilege_Id still produces the parameter.
				/// </summary>
				public static GenericDbParameter[] Security_RemovePrivilege(Int32?	Privilege_Id)
				{
					return new GenericDbParameter[]
					{
						new GenericDbParameter("@Privilege_Id", System.Data.DbType.Int32, -1, ParameterDirection.Input, Privilege_Id),
					};
				}
				/// <summary>
				/// All three arguments are required by the signature, but Server_Id is nullable, so
				/// null can still be passed. The two names are Unicode strings, with sizes 50 and
				/// 255.
				/// </summary>
				public static GenericDbParameter[] ServerConfigurations_GetConfiguration(Int32? Server_Id, String ServerConfigurationType_Name, String ServerConfigurationKey_Name)
				{
					return new GenericDbParameter[]
					{
						new GenericDbParameter("@Server_Id", System.Data.DbType.Int32, -1, ParameterDirection.Input, Server_Id),
						new GenericDbParameter("@ServerConfigurationType_Name", System.Data.DbType.String, 50, ParameterDirection.Input, ServerConfigurationType_Name),
						new GenericDbParameter("@ServerConfigurationKey_Name", System.Data.DbType.String, 255, ParameterDirection.Input, ServerConfigurationKey_Name),
					};
				}
				/// <summary>
				/// Both filters are optional. Container_Name is sent as ANSI with size 256, while
				/// most other name parameters in this class are Unicode.
				/// </summary>
				public static GenericDbParameter[] ServerContainers_GetContainers(Int32? Server_Id = default, String Container_Name = default)
				{
					return new GenericDbParameter[]
					{
						new GenericDbParameter("@Server_Id", System.Data.DbType.Int32, -1, ParameterDirection.Input, Server_Id),
						new GenericDbParameter("@Container_Name", System.Data.DbType.AnsiString, 256, ParameterDirection.Input, Container_Name),
					};
				}
				/// <summary>
				/// The table argument goes through the two-argument constructor, which gets only
				/// the name and the sequence; no DbType, size or direction is given for it here.
				/// The sequence object itself becomes the value, and its rows are not read or
				/// checked in this method.
				/// </summary>
				public static GenericDbParameter[] ServerContainers_RecordConfiguration(Int32?	Server_Id, Int32?	Execution_Id, System.Collections.IEnumerable ServerContainerConfigurationEntry_Table)
				{
					return new GenericDbParameter[]
					{
						new GenericDbParameter("@Server_Id", System.Data.DbType.Int32, -1, ParameterDirection.Input, Server_Id),
						new GenericDbParameter("@Execution_Id", System.Data.DbType.Int32, -1, ParameterDirection.Input, Execution_Id),
						new GenericDbParameter("@ServerContainerConfigurationEntry_Table", ServerContainerConfigurationEntry_Table),
					};
				}
				/// <summary>
				/// Eight parameters, one for each argument in order. Only PackageDetails_Xml is
				/// optional, and it comes last because C# requires optional arguments to follow the
				/// required ones. The XML is passed as a string under DbType.Xml. Package_Version
				/// is ANSI with size 50, while Package_Name is Unicode with size 255.
				/// </summary>
				public static GenericDbParameter[] ServerPackages_CreateOrUpdatePackage(Int32? Server_Id, String PackageType_Name, String Package_Name, String Package_Version, Int32?	CollectedOn_Execution_Id, String Url_Text, Int32?	CollectedFor_ServerRole_Id, String PackageDetails_Xml = default)
				{
					return new GenericDbParameter[]
					{
						new GenericDbParameter("@Server_Id", System.Data.DbType.Int32, -1, ParameterDirection.Input, Server_Id),
						new GenericDbParameter("@PackageType_Name", System.Data.DbType.String, 50, ParameterDirection.Input, PackageType_Name),
						new GenericDbParameter("@Package_Name", System.Data.DbType.String, 255, ParameterDirection.Input, Package_Name),
						new GenericDbParameter("@Package_Version", System.Data.DbType.AnsiString, 50, ParameterDirection.Input, Package_Version),
						new GenericDbParameter("@CollectedOn_Execution_Id", System.Data.DbType.Int32, -1, ParameterDirection.Input, CollectedOn_Execution_Id),
						new GenericDbParameter("@Url_Text", System.Data.DbType.String, 255, ParameterDirection.Input, Url_Text),
						new GenericDbParameter("@CollectedFor_ServerRole_Id", System.Data.DbType.Int32, -1, ParameterDirection.Input, CollectedFor_ServerRole_Id),
						new GenericDbParameter("@PackageDetails_Xml", System.Data.DbType.Xml, -1, ParameterDirection.Input, PackageDetails_Xml),
					};
				}
				/// <summary>
				/// All four filters are optional. Calling with none still sends four parameters,
				/// each with a null value. The names, types and sizes match
				/// ServerPackages_GetPackages exactly.
				/// </summary>
				public static GenericDbParameter[] ServerPackages_DeletePackages(Int32? Server_Id = default, String PackageType_Name = default, String Package_Name = default, String Package_Version = default)
				{
					return new GenericDbParameter[]
					{
						new GenericDbParameter("@Server_Id", System.Data.DbType.Int32, -1, ParameterDirection.Input, Server_Id),
						new GenericDbParameter("@PackageType_Name", System.Data.DbType.String, 50, ParameterDirection.Input, PackageType_Name),
						new GenericDbParameter("@Package_Name", System.Data.DbType.String, 255, ParameterDirection.Input, Package_Name),
						new GenericDbParameter("@Package_Version", System.Data.DbType.AnsiString, 50, ParameterDirection.Input, Package_Version),
					};
				}
				/// <summary>
				/// Same shape as ServerPackages_DeletePackages, so a change to one parameter's type
				/// or size here would leave the two builders describing the same columns
				/// differently.
				/// </summary>
				public static GenericDbParameter[] ServerPackages_GetPackages(Int32? Server_Id = default, String PackageType_Name = default, String Package_Name = default, String Package_Version = default)
				{
					return new GenericDbParameter[]
					{
						new GenericDbParameter("@Server_Id", System.Data.DbType.Int32, -1, ParameterDirection.Input, Server_Id),
						new GenericDbParameter("@PackageType_Name", System.Data.DbType.String, 50, ParameterDirection.Input, PackageType_Name),
						new GenericDbParameter("@Package_Name", System.Data.DbType.String, 255, ParameterDirection.Input, Package_Name),
						new GenericDbParameter("@Package_Version", System.Data.DbType.AnsiString, 50, ParameterDirection.Input, Package_Version),
					};
				}
				/// <summary>
				/// Only ServerRole_Name is required. ServerRole_Id is the last argument and the
				/// last parameter; it is optional and InputOutput, so it can go in as null and
				/// carry a value back. The three CSV arguments are each sent as one unbounded ANSI
				/// string.
				/// </summary>
				public static GenericDbParameter[] ServerRoles_CreateOrUpdateServerRole(String ServerRole_Name, String Description_Text = default, Int32? Raft_Id = default, String ServerIds_Csv = default, String DependsOnServerRoleIds_Csv = default, String CollectOperations_Csv = default, Int32? ServerRole_Id = default)
				{
					return new GenericDbParameter[]
					{
						new GenericDbParameter("@ServerRole_Name", System.Data.DbType.String, 50, ParameterDirection.Input, ServerRole_Name),
						new GenericDbParameter("@Description_Text", System.Data.DbType.String, -1, ParameterDirection.Input, Description_Text),
						new GenericDbParameter("@Raft_Id", System.Data.DbType.Int32, -1, ParameterDirection.Input, Raft_Id),
						new GenericDbParameter("@ServerIds_Csv", System.Data.DbType.AnsiString, -1, ParameterDirection.Input, ServerIds_Csv),
						new GenericDbParameter("@DependsOnServerRoleIds_Csv", System.Data.DbType.AnsiString, -1, ParameterDirection.Input, DependsOnServerRoleIds_Csv),
						new GenericDbParameter("@CollectOperations_Csv", System.Data.DbType.AnsiString, -1, ParameterDirection.Input, CollectOperations_Csv),
						new GenericDbParameter("@ServerRole_Id", System.Data.DbType.Int32, -1, ParameterDirection.InputOutput, ServerRole_Id),
					};
				}
				public static GenericDbParameter[] ServerRoles_DeleteServerRole(Int32?	ServerRole_Id)
				{
					return new GenericDbParameter[]
					{
						new GenericDbParameter("@ServerRole_Id", System.Data.DbType.Int32, -1, ParameterDirection.Input, ServerRole_Id),
					};
				}
				public static GenericDbParameter[] ServerRoles_GetAllServerRoleServers()
				{
					return Array.Empty<GenericDbParameter>();
				}
				public static GenericDbParameter[] ServerRoles_GetServerRole(Int32? ServerRole_Id = default, String ServerRole_Name = default)
				{
					return new GenericDbParameter[]
					{
						new GenericDbParameter("@ServerRole_Id", System.Data.DbType.Int32, -1, ParameterDirection.Input, ServerRole_Id),
						new GenericDbParameter("@ServerRole_Name", System.Data.DbType.String, 50, ParameterDirection.Input, ServerRole_Name),
					};
				}
				public static GenericDbParameter[] ServerRoles_GetServerRoleDependencies(Int32? ServerRole_Id = default)
				{
					return new GenericDbParameter[]
					{
						new GenericDbParameter("@ServerRole_Id", System.Data.DbType.Int32, -1, ParameterDirection.Input, ServerRole_Id),
					};
				}
				/// <summary>
				/// No arguments, so the shared empty array is returned.
				/// </summary>
				public static GenericDbParameter[] ServerRoles_GetServerRoles()
				{
					return Array.Empty<GenericDbParameter>();
				}
				/// <summary>
				/// Two optional Int32 filters, always sent in the order environment, then role.
				/// </summary>
				public static GenericDbParameter[] ServerRoles_GetServerRolesEnvironments(Int32? Environment_Id = default, Int32? ServerRole_Id = default)
				{
					return new GenericDbParameter[]
					{
						new GenericDbParameter("@Environment_Id", System.Data.DbType.Int32, -1, ParameterDirection.Input, Environment_Id),
						new GenericDbParameter("@ServerRole_Id", System.Data.DbType.Int32, -1, ParameterDirection.Input, ServerRole_Id),
					};
				}
				/// <summary>
				/// The id list is a required Unicode string with size 500 here. The parameter with
				/// the same name in Servers_CreateOrUpdateServer uses size -1 instead.
				/// </summary>
				public static GenericDbParameter[] ServerRoles_GetServerRoleServers(String ServerRoleIds_Csv)
				{
					return new GenericDbParameter[]
					{
						new GenericDbParameter("@ServerRoleIds_Csv", System.Data.DbType.String, 500, ParameterDirection.Input, ServerRoleIds_Csv),
					};
				}
				/// <summary>
				/// Same as ServerRoles_GetServerRoles: no arguments, so the shared empty array is
				/// returned.
				/// </summary>
				public static GenericDbParameter[] ServerRoles_GetServerRolesSlim()
				{
					return Array.Empty<GenericDbParameter>();
				}
				/// <summary>
				/// One optional Int32 filter, sent as null when the argument is left out.
				/// </summary>
				public static GenericDbParameter[] ServerRoles_SearchServerRoles(Int32? Environment_Id = default)
				{
					return new GenericDbParameter[]
					{
						new GenericDbParameter("@Environment_Id", System.Data.DbType.Int32, -1, ParameterDirection.Input, Environment_Id),
					};
				}
				/// <summary>
				/// Server_Name and RoutineConfigurationUsage_Code are required; the code is
				/// fixed-length ANSI with size 1. Active_Indicator is passed as the nullable
				/// YNIndicator enum value itself, not as a string. Agent_Configuration goes in as
				/// an XML string. Server_Id is last and InputOutput, so a value can come back
				/// through this array.
				/// </summary>
				public static GenericDbParameter[] Servers_CreateOrUpdateServer(String Server_Name, String RoutineConfigurationUsage_Code, String ServerRoleIds_Csv = default, String EnvironmentIds_Csv = default, String Agent_Configuration = default, YNIndicator?	Active_Indicator = default, String CollectOperations_Csv = default, Int32? Server_Id = default)
				{
					return new GenericDbParameter[]
					{
						new GenericDbParameter("@Server_Name", System.Data.DbType.String, 50, ParameterDirection.Input, Server_Name),
						new GenericDbParameter("@RoutineConfigurationUsage_Code", System.Data.DbType.AnsiStringFixedLength, 1, ParameterDirection.Input, RoutineConfigurationUsage_Code),
						new GenericDbParameter("@ServerRoleIds_Csv", System.Data.DbType.String, -1, ParameterDirection.Input, ServerRoleIds_Csv),
						new GenericDbParameter("@EnvironmentIds_Csv", System.Data.DbType.String, -1, ParameterDirection.Input, EnvironmentIds_Csv),
						new GenericDbParameter("@Agent_Configuration", System.Data.DbType.Xml, -1, ParameterDirection.Input, Agent_Configuration),
						new GenericDbParameter("@Active_Indicator", System.Data.DbType.AnsiStringFixedLength, -1, ParameterDirection.Input, Active_Indicator),
						new GenericDbParameter("@CollectOperations_Csv", System.Data.DbType.AnsiString, -1, ParameterDirection.Input, CollectOperations_Csv),
						new GenericDbParameter("@Server_Id", System.Data.DbType.Int32, -1, ParameterDirection.InputOutput, Server_Id),
					};
				}
				/// <summary>
				/// Input-only delete by id; a null id still produces the parameter.
				/// </summary>
				public static GenericDbParameter[] Servers_DeleteServer(Int32?	Server_Id)
				{
					return new GenericDbParameter[]
					{
						new GenericDbParameter("@Server_Id", System.Data.DbType.Int32, -1, ParameterDirection.Input, Server_Id),
					};
				}
				/// <summary>
				/// Either key may be given; both parameters are always present. The layout is
				/// identical to Servers_GetServerSlim.
				/// </summary>
				public static GenericDbParameter[] Servers_GetServer(Int32? Server_Id = default, String Server_Name = default)
				{
					return new GenericDbParameter[]
					{
						new GenericDbParameter("@Server_Id", System.Data.DbType.Int32, -1, ParameterDirection.Input, Server_Id),
						new GenericDbParameter("@Server_Name", System.Data.DbType.String, 50, ParameterDirection.Input, Server_Name),
					};
				}
				/// <summary>
				/// The optional indicator is passed as the nullable enum value. With no argument,
				/// the parameter's value is null.
				/// </summary>
				public static GenericDbParameter[] Servers_GetServers(YNIndicator? IncludeInactive_Indicator = default)
				{
					return new GenericDbParameter[]
					{
						new GenericDbParameter("@IncludeInactive_Indicator", System.Data.DbType.AnsiStringFixedLength, -1, ParameterDirection.Input, IncludeInactive_Indicator),
					};
				}
				public static GenericDbParameter[] Servers_GetServersByRoleName(String ServerRole_Name)
				{
					return new GenericDbParameter[]
					{
						new GenericDbParameter("@ServerRole_Name", System.Data.DbType.String, 50, ParameterDirection.Input, ServerRole_Name),
					};
				}
				/// <summary>
				/// Same names, types and sizes as Servers_GetServer.
				/// </summary>
				public static GenericDbParameter[] Servers_GetServerSlim(Int32? Server_Id = default, String Server_Name = default)
				{
					return new GenericDbParameter[]
					{
						new GenericDbParameter("@Server_Id", System.Data.DbType.Int32, -1, ParameterDirection.Input, Server_Id),
						new GenericDbParameter("@Server_Name", System.Data.DbType.String, 50, ParameterDirection.Input, Server_Name),
					};
				}
				/// <summary>
				/// Same single parameter as Servers_GetServers.
				/// </summary>
				public static GenericDbParameter[] Servers_GetServersSlim(YNIndicator?	IncludeInactive_Indicator = default)
				{
					return new GenericDbParameter[]
					{
						new GenericDbParameter("@IncludeInactive_Indicator", System.Data.DbType.AnsiStringFixedLength, -1, ParameterDirection.Input, IncludeInactive_Indicator),
					};
				}
				public static GenericDbParameter[] Servers_RecordConfiguration(Int32?	Server_Id, Int32?	Execution_Id, String LimitToRoleIds_Csv, System.Collections.IEnumerable ServerConfigurationEntry_Table)
				{
					return new GenericDbParameter[]
					{
						new GenericDbParameter("@Server_Id", System.Data.DbType.Int32, -1, ParameterDirection.Input, Server_Id),
						new GenericDbParameter("@Execution_Id", System.Data.DbType.Int32, -1, ParameterDirection.Input, Execution_Id),
						new GenericDbParameter("@LimitToRoleIds_Csv", System.Data.DbType.AnsiString, -1, ParameterDirection.Input, LimitToRoleIds_Csv),
						new GenericDbParameter("@ServerConfigurationEntry_Table", ServerConfigurationEntry_Table),
					};
				}
				/// <summary>
				/// All five filters are optional and all five are always sent. The two ids are
				/// Int32, and the three name lists are unbounded Unicode strings.
				/// </summary>
				public static GenericDbParameter[] Servers_SearchServers(Int32? Has_ServerRole_Id = default, Int32? In_Environment_Id = default, String Server_NamesCsv = default, String Has_ServerRole_NamesCsv = default, String In_Environment_NamesCsv = default)
				{
					return new GenericDbParameter[]
					{
						new GenericDbParameter("@Has_ServerRole_Id", System.Data.DbType.Int32, -1, ParameterDirection.Input, Has_ServerRole_Id),
						new GenericDbParameter("@In_Environment_Id", System.Data.DbType.Int32, -1, ParameterDirection.Input, In_Environment_Id),
						new GenericDbParameter("@Server_NamesCsv", System.Data.DbType.String, -1, ParameterDirection.Input, Server_NamesCsv),
						new GenericDbParameter("@Has_ServerRole_NamesCsv", System.Data.DbType.String, -1, ParameterDirection.Input, Has_ServerRole_NamesCsv),
						new GenericDbParameter("@In_Environment_NamesCsv", System.Data.DbType.String, -1, ParameterDirection.Input, In_Environment_NamesCsv),
					};
				}
				/// <summary>
				/// ServerStatus_Code is fixed-length ANSI with size 5. Agent_Version is ANSI with
				/// size 20. Both trailing arguments are optional and are sent as null when left
				/// out.
				/// </summary>
				public static GenericDbParameter[] Servers_UpdateServerStatus(Int32?	Server_Id, String ServerStatus_Code, String Agent_Version = default, String ServerInformation_Configuration = default)
				{
					return new GenericDbParameter[]
					{
						new GenericDbParameter("@Server_Id", System.Data.DbType.Int32, -1, ParameterDirection.Input, Server_Id),
						new GenericDbParameter("@ServerStatus_Code", System.Data.DbType.AnsiStringFixedLength, 5, ParameterDirection.Input, ServerStatus_Code),
						new GenericDbParameter("@Agent_Version", System.Data.DbType.AnsiString, 20, ParameterDirection.Input, Agent_Version),
						new GenericDbParameter("@ServerInformation_Configuration", System.Data.DbType.Xml, -1, ParameterDirection.Input, ServerInformation_Configuration),
					};
				}
				/// <summary>
				/// Takes no arguments, so it returns the shared empty array.
				/// </summary>
				public static GenericDbParameter[] System_GetIndexStatistics()
				{
					return Array.Empty<GenericDbParameter>();
				}
				/// <summary>
				/// File_Name is sent as ANSI with size 250.
				/// </summary>
				public static GenericDbParameter[] TemporaryFiles_DeleteFile(String File_Name)
				{
					return new GenericDbParameter[]
					{
						new GenericDbParameter("@File_Name", System.Data.DbType.AnsiString, 250, ParameterDirection.Input, File_Name),
					};
				}
				public static GenericDbParameter[] TemporaryFiles_GetFiles(String File_Name = default)
				{
					return new GenericDbParameter[]
					{
						new GenericDbParameter("@File_Name", System.Data.DbType.String, 250, ParameterDirection.Input, File_Name),
					};
				}
				/// <summary>
				/// Content_Bytes is converted with ToSqlValue before it is stored, so the parameter
				/// holds the converted value, not the VarBinaryInput itself. It is declared Binary
				/// with size -1.
				/// </summary>
				public static GenericDbParameter[] TemporaryFiles_WriteFile(String File_Name, VarBinaryInput Content_Bytes)
				{
					return new GenericDbParameter[]
					{
						new GenericDbParameter("@File_Name", System.Data.DbType.String, 250, ParameterDirection.Input, File_Name),
						new GenericDbParameter("@Content_Bytes", System.Data.DbType.Binary, -1, ParameterDirection.Input, Content_Bytes.ToSqlValue()),
					};
				}
				public static GenericDbParameter[] UserConfiguration_GetUserConfiguration(String User_Name = default)
				{
					return new GenericDbParameter[]
					{
						new GenericDbParameter("@User_Name", System.Data.DbType.String, 255, ParameterDirection.Input, User_Name),
					};
				}
				public static GenericDbParameter[] UserConfiguration_SetValue(String User_Name, String Key_Name, String Value_Text = default)
				{
					return new GenericDbParameter[]
					{
						new GenericDbParameter("@User_Name", System.Data.DbType.String, 255, ParameterDirection.Input, User_Name),
						new GenericDbParameter("@Key_Name", System.Data.DbType.AnsiString, 250, ParameterDirection.Input, Key_Name),
						new GenericDbParameter("@Value_Text", System.Data.DbType.AnsiString, -1, ParameterDirection.Input, Value_Text),
					};
				}
				/// <summary>
				/// UserDirectory_Id is last, optional and InputOutput, so a value can come back
				/// through this array. The configuration is passed as an XML string, and the
				/// enabled flag as the nullable enum value.
				/// </summary>
				public static GenericDbParameter[] UserDirectories_CreateOrUpdateDirectory(String UserDirectory_Name, String UserDirectory_Configuration, YNIndicator?	Enabled_Indicator = default, Int32? UserDirectory_Id = default)
				{
					return new GenericDbParameter[]
					{
						new GenericDbParameter("@UserDirectory_Name", System.Data.DbType.String, 50, ParameterDirection.Input, UserDirectory_Name),
						new GenericDbParameter("@UserDirectory_Configuration", System.Data.DbType.Xml, -1, ParameterDirection.Input, UserDirectory_Configuration),
						new GenericDbParameter("@Enabled_Indicator", System.Data.DbType.AnsiStringFixedLength, -1, ParameterDirection.Input, Enabled_Indicator),
						new GenericDbParameter("@UserDirectory_Id", System.Data.DbType.Int32, -1, ParameterDirection.InputOutput, UserDirectory_Id),
					};
				}
				public static GenericDbParameter[] UserDirectories_DeleteDirectory(Int32? UserDirectory_Id)
				{
					return new GenericDbParameter[]
					{
						new GenericDbParameter("@UserDirectory_Id", System.Data.DbType.Int32, -1, ParameterDirection.Input, UserDirectory_Id),
					};
				}
				/// <summary>
				/// No arguments, so the shared empty array is returned.
				/// </summary>
				public static GenericDbParameter[] UserDirectories_GetDirectories()
				{
					return Array.Empty<GenericDbParameter>();
				}
				/// <summary>
				/// Both arguments are required by the signature, but both types are nullable, so
				/// null values can still be sent.
				/// </summary>
				public static GenericDbParameter[] UserDirectories_SetEnabled(Int32? UserDirectory_Id, YNIndicator? Enabled_Indicator)
				{
					return new GenericDbParameter[]
					{
						new GenericDbParameter("@UserDirectory_Id", System.Data.DbType.Int32, -1, ParameterDirection.Input, UserDirectory_Id),
						new GenericDbParameter("@Enabled_Indicator", System.Data.DbType.AnsiStringFixedLength, -1, ParameterDirection.Input, Enabled_Indicator),
					};
				}
				/// <summary>
				/// A single Unicode group name with size 50.
				/// </summary>
				public static GenericDbParameter[] Users_CreateGroup(String Group_Name)
				{
					return new GenericDbParameter[]
					{
						new GenericDbParameter("@Group_Name", System.Data.DbType.String, 50, ParameterDirection.Input, Group_Name),
					};
				}
				/// <summary>
				/// All four arguments are required. Groups_Xml is passed as an XML string, while
				/// Display_Name and Email_Address are ANSI with sizes 100 and 250.
				/// </summary>
				public static GenericDbParameter[] Users_CreateOrUpdateUser(String User_Name, String Display_Name, String Email_Address, String Groups_Xml)
				{
					return new GenericDbParameter[]
					{
						new GenericDbParameter("@User_Name", System.Data.DbType.String, 255, ParameterDirection.Input, User_Name),
						new GenericDbParameter("@Display_Name", System.Data.DbType.AnsiString, 100, ParameterDirection.Input, Display_Name),
						new GenericDbParameter("@Email_Address", System.Data.DbType.AnsiString, 250, ParameterDirection.Input, Email_Address),
						new GenericDbParameter("@Groups_Xml", System.Data.DbType.Xml, -1, ParameterDirection.Input, Groups_Xml),
					};
				}
				public static GenericDbParameter[] Users_DeleteGroup(String Group_Name)
				{
					return new GenericDbParameter[]
					{
						new GenericDbParameter("@Group_Name", System.Data.DbType.AnsiString, 50, ParameterDirection.Input, Group_Name),
					};
				}
				/// <summary>
				/// A single Unicode user name with size 255, as in the other user builders.
				/// </summary>
				public static GenericDbParameter[] Users_DeleteUser(String User_Name)
				{
					return new GenericDbParameter[]
					{
						new GenericDbParameter("@User_Name", System.Data.DbType.String, 255, ParameterDirection.Input, User_Name),
					};
				}
				/// <summary>
				/// No arguments, so the shared empty array is returned.
				/// </summary>
				public static GenericDbParameter[] Users_GetGroups()
				{
					return Array.Empty<GenericDbParameter>();
				}
				public static GenericDbParameter[] Users_GetUserGroups(String User_Name = default)
				{
					return new GenericDbParameter[]
					{
						new GenericDbParameter("@User_Name", System.Data.DbType.String, 255, ParameterDirection.Input, User_Name),
					};
				}
				/// <summary>
				/// Same parameter layout as Users_GetUserGroups.
				/// </summary>
				public static GenericDbParameter[] Users_GetUsers(String User_Name = default)
				{
					return new GenericDbParameter[]
					{
						new GenericDbParameter("@User_Name", System.Data.DbType.String, 255, ParameterDirection.Input, User_Name),
					};
				}
				/// <summary>
				/// A required group name, sent as ANSI with size 50.
				/// </summary>
				public static GenericDbParameter[] Users_GetUsersInGroup(String Group_Name)
				{
					return new GenericDbParameter[]
					{
						new GenericDbParameter("@Group_Name", System.Data.DbType.AnsiString, 50, ParameterDirection.Input, Group_Name),
					};
				}
				/// <summary>
				/// Both byte arrays are placed into the parameters exactly as received, with no
				/// conversion in this method. They are declared Binary with sizes 20 and 10.
				/// </summary>
				public static GenericDbParameter[] Users_SetPassword(String User_Name, Byte[]	Password_Bytes, Byte[]	Salt_Bytes)
				{
					return new GenericDbParameter[]
					{
						new GenericDbParameter("@User_Name", System.Data.DbType.String, 255, ParameterDirection.Input, User_Name),
						new GenericDbParameter("@Password_Bytes", System.Data.DbType.Binary, 20, ParameterDirection.Input, Password_Bytes),
						new GenericDbParameter("@Salt_Bytes", System.Data.DbType.Binary, 10, ParameterDirection.Input, Salt_Bytes),
					};
				}
            }
        }
    }
}
