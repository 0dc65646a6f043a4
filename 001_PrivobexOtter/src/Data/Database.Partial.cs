/*
 * Wraps named stored procedures as typed methods on a shared database context, each with a
 * blocking form and a Task-returning form that send the same procedure name and the same argument
 * array. Every wrapper builds its parameters through the nested ArgFactory, so a procedure's
 * parameter names, database types, sizes and directions are defined once and used by both forms.
 * Results come back in one of five shapes: nothing, a scalar, a single row, a sequence of rows, or
 * several result sets read in order from one reader for the server search. The create-or-update
 * wrappers pass the scalar call a number that matches the id argument's position in the factory
 * list, so that number and the factory order have to stay in step.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Threading.Tasks;
using Privobex.Data;
using Privobex.Diagnostics;
using static Privobex.Otter.Data.TableTypes;

namespace Privobex.Otter.Data
{
    public static partial class DB
    {
        public sealed partial class Context : OtterDatabaseContext
        {
            /// <summary>
            /// One instance is created when the type is first used and is handed out on every read
            /// of Default. The false passed to the constructor is fixed for that shared instance.
            /// </summary>
            public static Context Default { get; } = new Context(false);

            /// <summary>
            /// The generic parameter lets callers pass a sequence of any type that implements
            /// IServerConfigurationEntry, without first copying it into a common list type. The
            /// whole sequence goes to the factory as a single argument.
            /// </summary>
            public void Servers_RecordConfiguration<TServerConfigurationEntry>(Int32? Server_Id, Int32? Execution_Id, String LimitToRoleIds_Csv, IEnumerable<TServerConfigurationEntry> ServerConfigurationEntry_Table) where TServerConfigurationEntry : IServerConfigurationEntry
            {
                // The procedure name string must match the database procedure exactly, because
                // nothing here checks it before ExecuteNonQuery sends it.
                this.ExecuteNonQuery("Servers_RecordConfiguration", DB.Context.ArgFactory.Servers_RecordConfiguration(Server_Id, Execution_Id, LimitToRoleIds_Csv, ServerConfigurationEntry_Table));
            }

            /// <summary>
            /// Returns the Task from ExecuteNonQueryAsync directly instead of awaiting it, so the
            /// argument array is built synchronously on the caller's thread before the call starts.
            /// Every Task-returning wrapper in this class follows this pattern except the server
            /// search.
            /// </summary>
            public Task Servers_RecordConfigurationAsync<TServerConfigurationEntry>(Int32? Server_Id, Int32? Execution_Id, String LimitToRoleIds_Csv, IEnumerable<TServerConfigurationEntry> ServerConfigurationEntry_Table) where TServerConfigurationEntry : IServerConfigurationEntry
            {
                return this.ExecuteNonQueryAsync("Servers_RecordConfiguration", DB.Context.ArgFactory.Servers_RecordConfiguration(Server_Id, Execution_Id, LimitToRoleIds_Csv, ServerConfigurationEntry_Table));
            }

            /// <summary>
            /// All five filters are optional, and leaving one null passes null for that parameter;
            /// the database procedure decides what a null filter means. Each name filter is one
            /// string, not a collection, so callers join multiple names themselves.
            /// </summary>
            public DB.Outputs.Servers_SearchServers Servers_SearchServers(Int32? Has_ServerRole_Id = null, Int32? In_Environment_Id = null, String Server_NamesCsv = null, String Has_ServerRole_NamesCsv = null, String In_Environment_NamesCsv = null)
            {
                // The argument array is kept in a local because it is used twice: once to run the
                // command, and again after reading, when output values are copied back into it.
                var __args = DB.Context.ArgFactory.Servers_SearchServers(Has_ServerRole_Id, In_Environment_Id, Server_NamesCsv, Has_ServerRole_NamesCsv, In_Environment_NamesCsv);
                // The using block disposes the reader even if a read throws, and the return inside
                // the block still runs that disposal after the result object is built.
                using (var __r = this.Execute("Servers_SearchServers", __args, DatabaseCommandReturnType.Query))
                {
                    // Object initializer assignments run in textual order, and each ReadAndAdvance
                    // call reads from the same reader. The five properties are therefore filled
                    // from consecutive result sets: servers, role links, environment links, roles,
                    // then environments. Reordering these lines, or changing the procedure's
                    // result-set order, would put rows into the wrong typed list.
                    var __rs = new DB.Outputs.Servers_SearchServers
                    {
                        Servers_Extended = DatabaseContext.ReadAndAdvance<Tables.Servers_Extended>(__r),
                        ServerRoleServers_Slim = DatabaseContext.ReadAndAdvance<Tables.ServerRoleServers_Slim>(__r),
                        EnvironmentServers = DatabaseContext.ReadAndAdvance<Tables.EnvironmentServers>(__r),
                        ServerRoles_Slim = DatabaseContext.ReadAndAdvance<Tables.ServerRoles_Slim>(__r),
                        Environments_Slim = DatabaseContext.ReadAndAdvance<Tables.Environments_Slim>(__r)
                    };
                    // This runs only after every result set has been read. With ADO.NET data
                    // readers, output parameter values are generally not available until the
                    // results have been consumed, so the copy comes last rather than right after
                    // Execute.
                    __r.CopyOutputValues(__args);
                    return __rs;
                }
            }

            /// <summary>
            /// Mirrors Servers_SearchServers step for step. It is the only wrapper here marked
            /// async, because it must await several reads on one reader before it can build and
            /// return its result.
            /// </summary>
            public async Task<DB.Outputs.Servers_SearchServers> Servers_SearchServersAsync(Int32? Has_ServerRole_Id = null, Int32? In_Environment_Id = null, String Server_NamesCsv = null, String Has_ServerRole_NamesCsv = null, String In_Environment_NamesCsv = null)
            {
                var __args = DB.Context.ArgFactory.Servers_SearchServers(Has_ServerRole_Id, In_Environment_Id, Server_NamesCsv, Has_ServerRole_NamesCsv, In_Environment_NamesCsv);
                // ConfigureAwait(false) on this call and on each read means continuations do not
                // post back to the caller's synchronization context.
                using (var __r = await this.ExecuteAsync("Servers_SearchServers", __args, DatabaseCommandReturnType.Query).ConfigureAwait(false))
                {
                    // The awaits run one after another and never concurrently, so the reader moves
                    // through its result sets in the same order as in the synchronous version.
                    var __rs = new DB.Outputs.Servers_SearchServers
                    {
                        Servers_Extended = await DatabaseContext.ReadAndAdvanceAsync<Tables.Servers_Extended>(__r).ConfigureAwait(false),
                        ServerRoleServers_Slim = await DatabaseContext.ReadAndAdvanceAsync<Tables.ServerRoleServers_Slim>(__r).ConfigureAwait(false),
                        EnvironmentServers = await DatabaseContext.ReadAndAdvanceAsync<Tables.EnvironmentServers>(__r).ConfigureAwait(false),
                        ServerRoles_Slim = await DatabaseContext.ReadAndAdvanceAsync<Tables.ServerRoles_Slim>(__r).ConfigureAwait(false),
                        Environments_Slim = await DatabaseContext.ReadAndAdvanceAsync<Tables.Environments_Slim>(__r).ConfigureAwait(false)
                    };
                    // Follows the same placement rule as the synchronous search: outputs are
                    // copied into the argument array only after all five reads have completed.
                    __r.CopyOutputValues(__args);
                    return __rs;
                }
            }

            /// <summary>
            /// Server id and status code are always passed. Agent version and configuration default
            /// to null, so an update that sets only the status sends null for both.
            /// </summary>
            public void Servers_UpdateServerStatus(Int32? Server_Id, String ServerStatus_Code, String Agent_Version = null, String ServerInformation_Configuration = null)
            {
                this.ExecuteNonQuery("Servers_UpdateServerStatus", DB.Context.ArgFactory.Servers_UpdateServerStatus(Server_Id, ServerStatus_Code, Agent_Version, ServerInformation_Configuration));
            }

            public Task Servers_UpdateServerStatusAsync(Int32? Server_Id, String ServerStatus_Code, String Agent_Version = null, String ServerInformation_Configuration = null)
            {
                return this.ExecuteNonQueryAsync("Servers_UpdateServerStatus", DB.Context.ArgFactory.Servers_UpdateServerStatus(Server_Id, ServerStatus_Code, Agent_Version, ServerInformation_Configuration));
            }

            /// <summary>
            /// The blocking form returns IEnumerable, while the Task form returns IList. Only the
            /// Task result can be indexed or counted without enumerating, so callers of the
            /// blocking form should not assume the rows are already materialized.
            /// </summary>
            public IEnumerable<Tables.IndexStatistics> System_GetIndexStatistics()
            {
                return this.EnumerateTable<Tables.IndexStatistics>("System_GetIndexStatistics", DB.Context.ArgFactory.System_GetIndexStatistics());
            }

            public Task<IList<Tables.IndexStatistics>> System_GetIndexStatisticsAsync()
            {
                return this.ExecuteTableAsync<Tables.IndexStatistics>("System_GetIndexStatistics", DB.Context.ArgFactory.System_GetIndexStatistics());
            }

            public void TemporaryFiles_DeleteFile(String File_Name)
            {
                this.ExecuteNonQuery("TemporaryFiles_DeleteFile", DB.Context.ArgFactory.TemporaryFiles_DeleteFile(File_Name));
            }

            public Task TemporaryFiles_DeleteFileAsync(String File_Name)
            {
                return this.ExecuteNonQueryAsync("TemporaryFiles_DeleteFile", DB.Context.ArgFactory.TemporaryFiles_DeleteFile(File_Name));
            }

            /// <summary>
            /// File_Name defaults to null, and a call without a name passes null through; the
            /// procedure decides whether that selects every file.
            /// </summary>
            public IEnumerable<Tables.TemporaryFiles> TemporaryFiles_GetFiles(String File_Name = null)
            {
                return this.EnumerateTable<Tables.TemporaryFiles>("TemporaryFiles_GetFiles", DB.Context.ArgFactory.TemporaryFiles_GetFiles(File_Name));
            }

            public Task<IList<Tables.TemporaryFiles>> TemporaryFiles_GetFilesAsync(String File_Name = null)
            {
                return this.ExecuteTableAsync<Tables.TemporaryFiles>("TemporaryFiles_GetFiles", DB.Context.ArgFactory.TemporaryFiles_GetFiles(File_Name));
            }

            /// <summary>
            /// The VarBinaryInput is handed to the factory unchanged, and this method neither reads
            /// nor disposes it.
            /// </summary>
            public void TemporaryFiles_WriteFile(String File_Name, VarBinaryInput Content_Bytes)
            {
                this.ExecuteNonQuery("TemporaryFiles_WriteFile", DB.Context.ArgFactory.TemporaryFiles_WriteFile(File_Name, Content_Bytes));
            }

            public Task TemporaryFiles_WriteFileAsync(String File_Name, VarBinaryInput Content_Bytes)
            {
                return this.ExecuteNonQueryAsync("TemporaryFiles_WriteFile", DB.Context.ArgFactory.TemporaryFiles_WriteFile(File_Name, Content_Bytes));
            }

            /// <summary>
            /// User_Name defaults to null in the same way as the file lookup, and null goes to the
            /// procedure unchanged.
            /// </summary>
            public IEnumerable<Tables.UserConfiguration> UserConfiguration_GetUserConfiguration(String User_Name = null)
            {
                return this.EnumerateTable<Tables.UserConfiguration>("UserConfiguration_GetUserConfiguration", DB.Context.ArgFactory.UserConfiguration_GetUserConfiguration(User_Name));
            }

            public Task<IList<Tables.UserConfiguration>> UserConfiguration_GetUserConfigurationAsync(String User_Name = null)
            {
                return this.ExecuteTableAsync<Tables.UserConfiguration>("UserConfiguration_GetUserConfiguration", DB.Context.ArgFactory.UserConfiguration_GetUserConfiguration(User_Name));
            }

            /// <summary>
            /// Value_Text defaults to null, so a call with only user and key sends a null value.
            /// Whether that clears the setting or stores null is settled by the procedure.
            /// </summary>
            public void UserConfiguration_SetValue(String User_Name, String Key_Name, String Value_Text = null)
            {
                this.ExecuteNonQuery("UserConfiguration_SetValue", DB.Context.ArgFactory.UserConfiguration_SetValue(User_Name, Key_Name, Value_Text));
            }

            public Task UserConfiguration_SetValueAsync(String User_Name, String Key_Name, String Value_Text = null)
            {
                return this.ExecuteNonQueryAsync("UserConfiguration_SetValue", DB.Context.ArgFactory.UserConfiguration_SetValue(User_Name, Key_Name, Value_Text));
            }

            /// <summary>
            /// The trailing 3 is the zero-based position of UserDirectory_Id among the four factory
            /// arguments: name 0, configuration 1, enabled 2, id 3. In the ApiKeys factory below,
            /// the matching id sits last and is declared InputOutput. Keep this number in step with
            /// the factory order if parameters are added or moved.
            /// </summary>
            public Int32? UserDirectories_CreateOrUpdateDirectory(String UserDirectory_Name, String UserDirectory_Configuration, YNIndicator? Enabled_Indicator = null, Int32? UserDirectory_Id = null)
            {
                return this.ExecuteScalar<Int32?>("UserDirectories_CreateOrUpdateDirectory", DB.Context.ArgFactory.UserDirectories_CreateOrUpdateDirectory(UserDirectory_Name, UserDirectory_Configuration, Enabled_Indicator, UserDirectory_Id), 3);
            }

            /// <summary>
            /// Passes the same 3 as the blocking form. The two numbers must be kept identical
            /// whenever either one changes.
            /// </summary>
            public Task<Int32?> UserDirectories_CreateOrUpdateDirectoryAsync(String UserDirectory_Name, String UserDirectory_Configuration, YNIndicator? Enabled_Indicator = null, Int32? UserDirectory_Id = null)
            {
                return this.ExecuteScalarAsync<Int32?>("UserDirectories_CreateOrUpdateDirectory", DB.Context.ArgFactory.UserDirectories_CreateOrUpdateDirectory(UserDirectory_Name, UserDirectory_Configuration, Enabled_Indicator, UserDirectory_Id), 3);
            }

            public void UserDirectories_DeleteDirectory(Int32? UserDirectory_Id)
            {
                this.ExecuteNonQuery("UserDirectories_DeleteDirectory", DB.Context.ArgFactory.UserDirectories_DeleteDirectory(UserDirectory_Id));
            }

            public Task UserDirectories_DeleteDirectoryAsync(Int32? UserDirectory_Id)
            {
                return this.ExecuteNonQueryAsync("UserDirectories_DeleteDirectory", DB.Context.ArgFactory.UserDirectories_DeleteDirectory(UserDirectory_Id));
            }

            public IEnumerable<Tables.UserDirectories> UserDirectories_GetDirectories()
            {
                return this.EnumerateTable<Tables.UserDirectories>("UserDirectories_GetDirectories", DB.Context.ArgFactory.UserDirectories_GetDirectories());
            }

            public Task<IList<Tables.UserDirectories>> UserDirectories_GetDirectoriesAsync()
            {
                return this.ExecuteTableAsync<Tables.UserDirectories>("UserDirectories_GetDirectories", DB.Context.ArgFactory.UserDirectories_GetDirectories());
            }

            /// <summary>
            /// Both arguments are nullable value types with no defaults. Callers must always supply
            /// both, even though the signature accepts null for each.
            /// </summary>
            public void UserDirectories_SetEnabled(Int32? UserDirectory_Id, YNIndicator? Enabled_Indicator)
            {
                this.ExecuteNonQuery("UserDirectories_SetEnabled", DB.Context.ArgFactory.UserDirectories_SetEnabled(UserDirectory_Id, Enabled_Indicator));
            }

            public Task UserDirectories_SetEnabledAsync(Int32? UserDirectory_Id, YNIndicator? Enabled_Indicator)
            {
                return this.ExecuteNonQueryAsync("UserDirectories_SetEnabled", DB.Context.ArgFactory.UserDirectories_SetEnabled(UserDirectory_Id, Enabled_Indicator));
            }

            public void Users_CreateGroup(String Group_Name)
            {
                this.ExecuteNonQuery("Users_CreateGroup", DB.Context.ArgFactory.Users_CreateGroup(Group_Name));
            }

            public Task Users_CreateGroupAsync(String Group_Name)
            {
                return this.ExecuteNonQueryAsync("Users_CreateGroup", DB.Context.ArgFactory.Users_CreateGroup(Group_Name));
            }

            /// <summary>
            /// Groups_Xml is passed as one string. This wrapper neither builds nor checks the XML,
            /// so the caller supplies it already formed.
            /// </summary>
            public void Users_CreateOrUpdateUser(String User_Name, String Display_Name, String Email_Address, String Groups_Xml)
            {
                this.ExecuteNonQuery("Users_CreateOrUpdateUser", DB.Context.ArgFactory.Users_CreateOrUpdateUser(User_Name, Display_Name, Email_Address, Groups_Xml));
            }

            public Task Users_CreateOrUpdateUserAsync(String User_Name, String Display_Name, String Email_Address, String Groups_Xml)
            {
                return this.ExecuteNonQueryAsync("Users_CreateOrUpdateUser", DB.Context.ArgFactory.Users_CreateOrUpdateUser(User_Name, Display_Name, Email_Address, Groups_Xml));
            }

            public void Users_DeleteGroup(String Group_Name)
            {
                this.ExecuteNonQuery("Users_DeleteGroup", DB.Context.ArgFactory.Users_DeleteGroup(Group_Name));
            }

            public Task Users_DeleteGroupAsync(String Group_Name)
            {
                return this.ExecuteNonQueryAsync("Users_DeleteGroup", DB.Context.ArgFactory.Users_DeleteGroup(Group_Name));
            }

            public void Users_DeleteUser(String User_Name)
            {
                this.ExecuteNonQuery("Users_DeleteUser", DB.Context.ArgFactory.Users_DeleteUser(User_Name));
            }

            public Task Users_DeleteUserAsync(String User_Name)
            {
                return this.ExecuteNonQueryAsync("Users_DeleteUser", DB.Context.ArgFactory.Users_DeleteUser(User_Name));
            }

            public IEnumerable<Tables.Groups> Users_GetGroups()
            {
                return this.EnumerateTable<Tables.Groups>("Users_GetGroups", DB.Context.ArgFactory.Users_GetGroups());
            }

            public Task<IList<Tables.Groups>> Users_GetGroupsAsync()
            {
                return this.ExecuteTableAsync<Tables.Groups>("Users_GetGroups", DB.Context.ArgFactory.Users_GetGroups());
            }

            public IEnumerable<Tables.UserGroups> Users_GetUserGroups(String User_Name = null)
            {
                return this.EnumerateTable<Tables.UserGroups>("Users_GetUserGroups", DB.Context.ArgFactory.Users_GetUserGroups(User_Name));
            }

            public Task<IList<Tables.UserGroups>> Users_GetUserGroupsAsync(String User_Name = null)
            {
                return this.ExecuteTableAsync<Tables.UserGroups>("Users_GetUserGroups", DB.Context.ArgFactory.Users_GetUserGroups(User_Name));
            }

            public IEnumerable<Tables.Users> Users_GetUsers(String User_Name = null)
            {
                return this.EnumerateTable<Tables.Users>("Users_GetUsers", DB.Context.ArgFactory.Users_GetUsers(User_Name));
            }

            public Task<IList<Tables.Users>> Users_GetUsersAsync(String User_Name = null)
            {
                return this.ExecuteTableAsync<Tables.Users>("Users_GetUsers", DB.Context.ArgFactory.Users_GetUsers(User_Name));
            }

            /// <summary>
            /// Uses the same Tables.Users row type as Users_GetUsers, so code reading either result
            /// can share one mapping. Unlike Users_GetUsers, the group name here has no default.
            /// </summary>
            public IEnumerable<Tables.Users> Users_GetUsersInGroup(String Group_Name)
            {
                return this.EnumerateTable<Tables.Users>("Users_GetUsersInGroup", DB.Context.ArgFactory.Users_GetUsersInGroup(Group_Name));
            }

            public Task<IList<Tables.Users>> Users_GetUsersInGroupAsync(String Group_Name)
            {
                return this.ExecuteTableAsync<Tables.Users>("Users_GetUsersInGroup", DB.Context.ArgFactory.Users_GetUsersInGroup(Group_Name));
            }

            /// <summary>
            /// The password and salt byte arrays are forwarded to the factory exactly as given;
            /// this method does not hash, copy or clear them.
            /// </summary>
            public void Users_SetPassword(String User_Name, Byte[] Password_Bytes, Byte[] Salt_Bytes)
            {
                this.ExecuteNonQuery("Users_SetPassword", DB.Context.ArgFactory.Users_SetPassword(User_Name, Password_Bytes, Salt_Bytes));
            }

            public Task Users_SetPasswordAsync(String User_Name, Byte[] Password_Bytes, Byte[] Salt_Bytes)
            {
                return this.ExecuteNonQueryAsync("Users_SetPassword", DB.Context.ArgFactory.Users_SetPassword(User_Name, Password_Bytes, Salt_Bytes));
            }

            /// <summary>
            /// The trailing 8 is the zero-based position of Variable_Id among the nine factory
            /// arguments: name 0, value type 1, value 2, server 3, environment 4, role 5, sensitive
            /// 6, evaluate 7, id 8. Adding an argument before Variable_Id shifts that position, and
            /// this number must shift with it. The scope ids default to null, so a caller sets only
            /// the scope it targets.
            /// </summary>
            public Int32? Variables_CreateOrUpdateVariable(String Variable_Name, String ValueType_Code, VarBinaryInput Variable_Value, Int32? Server_Id = null, Int32? Environment_Id = null, Int32? ServerRole_Id = null, YNIndicator? Sensitive_Indicator = null, YNIndicator? EvaluateVariables_Indicator = null, Int32? Variable_Id = null)
            {
                return this.ExecuteScalar<Int32?>("Variables_CreateOrUpdateVariable", DB.Context.ArgFactory.Variables_CreateOrUpdateVariable(Variable_Name, ValueType_Code, Variable_Value, Server_Id, Environment_Id, ServerRole_Id, Sensitive_Indicator, EvaluateVariables_Indicator, Variable_Id), 8);
            }

            /// <summary>
            /// Keep this 8 identical to the one in the blocking form.
            /// </summary>
            public Task<Int32?> Variables_CreateOrUpdateVariableAsync(String Variable_Name, String ValueType_Code, VarBinaryInput Variable_Value, Int32? Server_Id = null, Int32? Environment_Id = null, Int32? ServerRole_Id = null, YNIndicator? Sensitive_Indicator = null, YNIndicator? EvaluateVariables_Indicator = null, Int32? Variable_Id = null)
            {
                return this.ExecuteScalarAsync<Int32?>("Variables_CreateOrUpdateVariable", DB.Context.ArgFactory.Variables_CreateOrUpdateVariable(Variable_Name, ValueType_Code, Variable_Value, Server_Id, Environment_Id, ServerRole_Id, Sensitive_Indicator, EvaluateVariables_Indicator, Variable_Id), 8);
            }

            public void Variables_DeleteVariable(Int32? Variable_Id)
            {
                this.ExecuteNonQuery("Variables_DeleteVariable", DB.Context.ArgFactory.Variables_DeleteVariable(Variable_Id));
            }

            public Task Variables_DeleteVariableAsync(Int32? Variable_Id)
            {
                return this.ExecuteNonQueryAsync("Variables_DeleteVariable", DB.Context.ArgFactory.Variables_DeleteVariable(Variable_Id));
            }

            /// <summary>
            /// Returns one row through ExecuteRow rather than a sequence. What comes back when no
            /// variable has that id is decided by ExecuteRow.
            /// </summary>
            public Tables.Variables Variables_GetVariable(Int32? Variable_Id)
            {
                return this.ExecuteRow<Tables.Variables>("Variables_GetVariable", DB.Context.ArgFactory.Variables_GetVariable(Variable_Id));
            }

            public Task<Tables.Variables> Variables_GetVariableAsync(Int32? Variable_Id)
            {
                return this.ExecuteRowAsync<Tables.Variables>("Variables_GetVariable", DB.Context.ArgFactory.Variables_GetVariable(Variable_Id));
            }

            public IEnumerable<Tables.Variables> Variables_GetVariables()
            {
                return this.EnumerateTable<Tables.Variables>("Variables_GetVariables", DB.Context.ArgFactory.Variables_GetVariables());
            }

            public Task<IList<Tables.Variables>> Variables_GetVariablesAsync()
            {
                return this.ExecuteTableAsync<Tables.Variables>("Variables_GetVariables", DB.Context.ArgFactory.Variables_GetVariables());
            }

            /// <summary>
            /// All six filters are optional. The two indicator flags are nullable YNIndicator
            /// values, so leaving one null sends neither yes nor no and leaves the choice to the
            /// procedure.
            /// </summary>
            public IEnumerable<Tables.Variables> Variables_GetVariablesAccessibleFromScope(Int32? Server_Id = null, Int32? Environment_Id = null, Int32? ServerRole_Id = null, String Variable_Name = null, YNIndicator? ExpandRolesAndEnvironments_Indicator = null, YNIndicator? IncludeSystemVariables_Indicator = null)
            {
                return this.EnumerateTable<Tables.Variables>("Variables_GetVariablesAccessibleFromScope", DB.Context.ArgFactory.Variables_GetVariablesAccessibleFromScope(Server_Id, Environment_Id, ServerRole_Id, Variable_Name, ExpandRolesAndEnvironments_Indicator, IncludeSystemVariables_Indicator));
            }

            public Task<IList<Tables.Variables>> Variables_GetVariablesAccessibleFromScopeAsync(Int32? Server_Id = null, Int32? Environment_Id = null, Int32? ServerRole_Id = null, String Variable_Name = null, YNIndicator? ExpandRolesAndEnvironments_Indicator = null, YNIndicator? IncludeSystemVariables_Indicator = null)
            {
                return this.ExecuteTableAsync<Tables.Variables>("Variables_GetVariablesAccessibleFromScope", DB.Context.ArgFactory.Variables_GetVariablesAccessibleFromScope(Server_Id, Environment_Id, ServerRole_Id, Variable_Name, ExpandRolesAndEnvironments_Indicator, IncludeSystemVariables_Indicator));
            }

            /// <summary>
            /// Takes only the three scope ids, without the name filter and flags of the
            /// accessible-from-scope query, yet returns the same Tables.Variables rows.
            /// </summary>
            public IEnumerable<Tables.Variables> Variables_GetVariablesForScope(Int32? Server_Id = null, Int32? Environment_Id = null, Int32? ServerRole_Id = null)
            {
                return this.EnumerateTable<Tables.Variables>("Variables_GetVariablesForScope", DB.Context.ArgFactory.Variables_GetVariablesForScope(Server_Id, Environment_Id, ServerRole_Id));
            }

            public Task<IList<Tables.Variables>> Variables_GetVariablesForScopeAsync(Int32? Server_Id = null, Int32? Environment_Id = null, Int32? ServerRole_Id = null)
            {
                return this.ExecuteTableAsync<Tables.Variables>("Variables_GetVariablesForScope", DB.Context.ArgFactory.Variables_GetVariablesForScope(Server_Id, Environment_Id, ServerRole_Id));
            }


            /// <summary>
            /// Contains static methods that create <see cref="GenericDbParameter"/> argument arrays for calling database stored procedures and functions.
            /// </summary>
            private static partial class ArgFactory
            {
                /// <summary>
                /// Parameter names carry the @ prefix of the procedure's declared parameters.
                /// FromAddress_Text is sent as a non-Unicode AnsiString sized at 100.
                /// AgentConnection_Id is InputOutput, so a value set by the procedure can come back
                /// in the same parameter.
                /// </summary>
                public static GenericDbParameter[] AgentConnections_CreateConnection(String FromAddress_Text, Int32? AgentConnection_Id = null)
                {
                    // Size -1 is used for types whose length the type itself fixes, such as Int32
                    // and DateTime, and for unbounded strings. Only the sized text parameters in
                    // this factory give a positive length: 100, 50 and 1.
                    return new GenericDbParameter[]
                    {
                        new GenericDbParameter("@FromAddress_Text", System.Data.DbType.AnsiString, 100, System.Data.ParameterDirection.Input, FromAddress_Text),
                        new GenericDbParameter("@AgentConnection_Id", System.Data.DbType.Int32, -1, System.Data.ParameterDirection.InputOutput, AgentConnection_Id),
                    };
                }

                /// <summary>
                /// Array.Empty returns a cached zero-length array, so parameterless procedures
                /// share one instance and allocate nothing per call.
                /// </summary>
                public static GenericDbParameter[] AgentConnections_DeactivateAll()
                {
                    return Array.Empty<GenericDbParameter>();
                }

                /// <summary>
                /// Unlike in the create call, the id here is Input only, so nothing is expected
                /// back in it.
                /// </summary>
                public static GenericDbParameter[] AgentConnections_DeleteConnection(Int32? AgentConnection_Id)
                {
                    return new GenericDbParameter[]
                    {
                        new GenericDbParameter("@AgentConnection_Id", System.Data.DbType.Int32, -1, System.Data.ParameterDirection.Input, AgentConnection_Id),
                    };
                }

                /// <summary>
                /// Max_Count defaults to null, and the null is passed as the parameter value rather
                /// than being replaced with a number here.
                /// </summary>
                public static GenericDbParameter[] AgentConnections_GetConnections(Int32? Max_Count = null)
                {
                    return new GenericDbParameter[]
                    {
                        new GenericDbParameter("@Max_Count", System.Data.DbType.Int32, -1, System.Data.ParameterDirection.Input, Max_Count),
                    };
                }

                /// <summary>
                /// ConnectionStatus_Code is AnsiStringFixedLength with size 1, so it is sized for a
                /// single character. Details_Text is a Unicode String with size -1.
                /// Disconnected_Date is a nullable DateTime passed as given.
                /// </summary>
                public static GenericDbParameter[] AgentConnections_UpdateConnection(Int32? AgentConnection_Id, DateTime? Disconnected_Date, String ConnectionStatus_Code, String Details_Text)
                {
                    return new GenericDbParameter[]
                    {
                        new GenericDbParameter("@AgentConnection_Id", System.Data.DbType.Int32, -1, System.Data.ParameterDirection.Input, AgentConnection_Id),
                        new GenericDbParameter("@Disconnected_Date", System.Data.DbType.DateTime, -1, System.Data.ParameterDirection.Input, Disconnected_Date),
                        new GenericDbParameter("@ConnectionStatus_Code", System.Data.DbType.AnsiStringFixedLength, 1, System.Data.ParameterDirection.Input, ConnectionStatus_Code),
                        new GenericDbParameter("@Details_Text", System.Data.DbType.String, -1, System.Data.ParameterDirection.Input, Details_Text),
                    };
                }

                /// <summary>
                /// The key text is an AnsiString capped at 50, the description is Unicode with no
                /// fixed size, and the configuration is DbType.Xml. As in the other
                /// create-or-update factory, the id is InputOutput.
                /// </summary>
                public static GenericDbParameter[] ApiKeys_CreateOrUpdateApiKey(String ApiKey_Text, String ApiKey_Description, String ApiKey_Configuration, Int32? ApiKey_Id = null)
                {
                    return new GenericDbParameter[]
                    {
                        new GenericDbParameter("@ApiKey_Text", System.Data.DbType.AnsiString, 50, System.Data.ParameterDirection.Input, ApiKey_Text),
                        new GenericDbParameter("@ApiKey_Description", System.Data.DbType.String, -1, System.Data.ParameterDirection.Input, ApiKey_Description),
                        new GenericDbParameter("@ApiKey_Configuration", System.Data.DbType.Xml, -1, System.Data.ParameterDirection.Input, ApiKey_Configuration),
                        new GenericDbParameter("@ApiKey_Id", System.Data.DbType.Int32, -1, System.Data.ParameterDirection.InputOutput, ApiKey_Id),
                    };
                }

                public static GenericDbParameter[] ApiKeys_DeleteApiKey(Int32? ApiKey_Id)
                {
                    return new GenericDbParameter[]
                    {
                        new GenericDbParameter("@ApiKey_Id", System.Data.DbType.Int32, -1, System.Data.ParameterDirection.Input, ApiKey_Id),
                    };
                }

                /// <summary>
                /// Takes a single access log id, not a key id. ApiKeys_GetAccessLogs below takes
                /// the key id plus a count instead.
                /// </summary>
                public static GenericDbParameter[] ApiKeys_GetAccessLog(Int32? ApiKeyAccessLog_Id)
                {
                    return new GenericDbParameter[]
                    {
                        new GenericDbParameter("@ApiKeyAccessLog_Id", System.Data.DbType.Int32, -1, System.Data.ParameterDirection.Input, ApiKeyAccessLog_Id),
                    };
                }

                /// <summary>
                /// Log_Count has no default and is sent as an Int32 Input, like the id.
                /// </summary>
                public static GenericDbParameter[] ApiKeys_GetAccessLogs(Int32? ApiKey_Id, Int32? Log_Count)
                {
                    return new GenericDbParameter[]
                    {
                        new GenericDbParameter("@ApiKey_Id", System.Data.DbType.Int32, -1, System.Data.ParameterDirection.Input, ApiKey_Id),
                        new GenericDbParameter("@Log_Count", System.Data.DbType.Int32, -1, System.Data.ParameterDirection.Input, Log_Count),
                    };
                }

                public static GenericDbParameter[] ApiKeys_GetApiKey(Int32? ApiKey_Id)
                {
                    return new GenericDbParameter[]
                    {
                        new GenericDbParameter("@ApiKey_Id", System.Data.DbType.Int32, -1, System.Data.ParameterDirection.Input, ApiKey_Id),
                    };
                }

                /// <summary>
                /// Uses the same name, type and 50 size as ApiKey_Text in the create call, so a
                /// lookup value is sent with the same definition as the stored one.
                /// </summary>
                public static GenericDbParameter[] ApiKeys_GetApiKeyByName(String ApiKey_Text)
                {
                    return new GenericDbParameter[]
                    {
                        new GenericDbParameter("@ApiKey_Text", System.Data.DbType.AnsiString, 50, System.Data.ParameterDirection.Input, ApiKey_Text),
                    };
                }

                /// <summary>
                /// Returns the shared empty array because the procedure takes no arguments, the
                /// same as AgentConnections_DeactivateAll.
                /// </summary>
                public static GenericDbParameter[] ApiKeys_GetApiKeys()
                {
                    return Array.Empty<GenericDbParameter>();
                }
            }
        }
    }
}
