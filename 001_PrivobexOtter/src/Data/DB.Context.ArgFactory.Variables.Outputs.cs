using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using Privobex.Data;

namespace Privobex.Otter.Data
{
    #pragma warning disable CS0618 // Member is obsolete

    public static partial class DB
    {
        public sealed partial class Context : OtterDatabaseContext
        {
            private static partial class ArgFactory
            {
                /// <summary>
                /// Gathers everything needed to create or update one variable. The scope ids, the
                /// indicators and Variable_Id default to null, so callers name only what they set.
                /// Each value, null included, goes into its parameter unchanged, except
                /// Variable_Value, which is converted by ToSqlValue first.
                /// </summary>
                public static GenericDbParameter[] Variables_CreateOrUpdateVariable(string Variable_Name, string ValueType_Code, VarBinaryInput Variable_Value, int? Server_Id = null, int? Environment_Id = null, int? ServerRole_Id = null, YNIndicator? Sensitive_Indicator = null, YNIndicator? EvaluateVariables_Indicator = null, int? Variable_Id = null)
                {
                    // Names are capped at 50 characters and ValueType_Code is one fixed-length
                    // character; the -1 sizes leave the length unset for the ints, the binary
                    // value and the indicators. Variable_Id is the only InputOutput entry, so
                    // after execution a caller may read a value back from it, unlike the
                    // Input-only entries.
                    return new GenericDbParameter[] 
                    {
                        new GenericDbParameter("@Variable_Name", System.Data.DbType.AnsiString, 50, System.Data.ParameterDirection.Input, Variable_Name),
                        new GenericDbParameter("@ValueType_Code", System.Data.DbType.AnsiStringFixedLength, 1, System.Data.ParameterDirection.Input, ValueType_Code),
                        new GenericDbParameter("@Variable_Value", System.Data.DbType.Binary, -1, System.Data.ParameterDirection.Input, Variable_Value.ToSqlValue()),
                        new GenericDbParameter("@Server_Id", System.Data.DbType.Int32, -1, System.Data.ParameterDirection.Input, Server_Id),
                        new GenericDbParameter("@Environment_Id", System.Data.DbType.Int32, -1, System.Data.ParameterDirection.Input, Environment_Id),
                        new GenericDbParameter("@ServerRole_Id", System.Data.DbType.Int32, -1, System.Data.ParameterDirection.Input, ServerRole_Id),
                        new GenericDbParameter("@Sensitive_Indicator", System.Data.DbType.AnsiStringFixedLength, -1, System.Data.ParameterDirection.Input, Sensitive_Indicator),
                        new GenericDbParameter("@EvaluateVariables_Indicator", System.Data.DbType.AnsiStringFixedLength, -1, System.Data.ParameterDirection.Input, EvaluateVariables_Indicator),
                        new GenericDbParameter("@Variable_Id", System.Data.DbType.Int32, -1, System.Data.ParameterDirection.InputOutput, Variable_Id)
                    };
                }

                public static GenericDbParameter[] Variables_DeleteVariable(int? Variable_Id)
                {
                    // A null id is stored as the parameter value as it is; no check is made here.
                    return new GenericDbParameter[] 
                    {
                        new GenericDbParameter("@Variable_Id", System.Data.DbType.Int32, -1, System.Data.ParameterDirection.Input, Variable_Id)
                    };
                }

                public static GenericDbParameter[] Variables_GetVariable(int? Variable_Id)
                {
                    // Same single Input parameter shape as Variables_DeleteVariable; the two
                    // differ only in the method they are built for.
                    return new GenericDbParameter[] 
                    {
                        new GenericDbParameter("@Variable_Id", System.Data.DbType.Int32, -1, System.Data.ParameterDirection.Input, Variable_Id)
                    };
                }

                public static GenericDbParameter[] Variables_GetVariables()
                {
                    // Array.Empty hands back a shared zero-length array, so repeated calls
                    // allocate nothing and the command gets no parameters.
                    return Array.Empty<GenericDbParameter>();
                }

                /// <summary>
                /// Every argument is optional, so a call with none still produces six parameters,
                /// all holding null, rather than an empty array. Unlike in
                /// Variables_CreateOrUpdateVariable, Variable_Name comes after the three scope ids
                /// here, and every entry is Input only.
                /// </summary>
                public static GenericDbParameter[] Variables_GetVariablesAccessibleFromScope(int? Server_Id = null, int? Environment_Id = null, int? ServerRole_Id = null, string Variable_Name = null, YNIndicator? ExpandRolesAndEnvironments_Indicator = null, YNIndicator? IncludeSystemVariables_Indicator = null)
                {
                    // The two indicator entries use the same fixed-length ANSI type and unset size
                    // as the indicators in Variables_CreateOrUpdateVariable.
                    return new GenericDbParameter[] 
                    {
                        new GenericDbParameter("@Server_Id", System.Data.DbType.Int32, -1, System.Data.ParameterDirection.Input, Server_Id),
                        new GenericDbParameter("@Environment_Id", System.Data.DbType.Int32, -1, System.Data.ParameterDirection.Input, Environment_Id),
                        new GenericDbParameter("@ServerRole_Id", System.Data.DbType.Int32, -1, System.Data.ParameterDirection.Input, ServerRole_Id),
                        new GenericDbParameter("@Variable_Name", System.Data.DbType.AnsiString, 50, System.Data.ParameterDirection.Input, Variable_Name),
                        new GenericDbParameter("@ExpandRolesAndEnvironments_Indicator", System.Data.DbType.AnsiStringFixedLength, -1, System.Data.ParameterDirection.Input, ExpandRolesAndEnvironments_Indicator),
                        new GenericDbParameter("@IncludeSystemVariables_Indicator", System.Data.DbType.AnsiStringFixedLength, -1, System.Data.ParameterDirection.Input, IncludeSystemVariables_Indicator)
                    };
                }

                /// <summary>
                /// Takes just the three scope ids, with the same order and types as the first three
                /// entries of Variables_GetVariablesAccessibleFromScope, and has no name filter or
                /// indicators.
                /// </summary>
                public static GenericDbParameter[] Variables_GetVariablesForScope(int? Server_Id = null, int? Environment_Id = null, int? ServerRole_Id = null)
                {
                    return new GenericDbParameter[] 
                    {
                        new GenericDbParameter("@Server_Id", System.Data.DbType.Int32, -1, System.Data.ParameterDirection.Input, Server_Id),
                        new GenericDbParameter("@Environment_Id", System.Data.DbType.Int32, -1, System.Data.ParameterDirection.Input, Environment_Id),
                        new GenericDbParameter("@ServerRole_Id", System.Data.DbType.Int32, -1, System.Data.ParameterDirection.Input, ServerRole_Id)
                    };
                }

            }

        }

        public static partial class Outputs
        {
            public sealed partial class Infrastructure_GetInfrastructure
            {
                /// <summary>
                /// Each list holds the rows of one result type. The required modifier forces the
                /// creator to assign every list, and init stops reassignment afterwards.
                /// </summary>
                public required System.Collections.Generic.IList<Privobex.Otter.Data.Tables.Servers_Slim> Servers_Slim { get; init; }
                public required System.Collections.Generic.IList<Privobex.Otter.Data.Tables.Environments_Slim> Environments_Slim { get; init; }
                public required System.Collections.Generic.IList<Privobex.Otter.Data.Tables.ServerRoles_Slim> ServerRoles_Slim { get; init; }
                public required System.Collections.Generic.IList<Privobex.Otter.Data.Tables.EnvironmentServers> EnvironmentServers { get; init; }
                public required System.Collections.Generic.IList<Privobex.Otter.Data.Tables.ServerRoleServers_Slim> ServerRoleServers_Slim { get; init; }
                public required System.Collections.Generic.IList<Privobex.Otter.Data.Tables.ServerRoleDependencies_Extended> ServerRoleDependencies_Extended { get; init; }
                /// <summary>
                /// Variables rows use the full Tables.Variables type, while most other lists here
                /// use Slim shapes.
                /// </summary>
                public required System.Collections.Generic.IList<Privobex.Otter.Data.Tables.Variables> Variables { get; init; }

                /// <summary>
                /// Allows a positional unpacking such as var (servers, environments, roles,
                /// envServers, roleServers, dependencies, variables) = result. The out order
                /// follows the property order, so adding or moving a property means changing this
                /// signature and every deconstructing caller.
                /// </summary>
                public void Deconstruct(out System.Collections.Generic.IList<Privobex.Otter.Data.Tables.Servers_Slim> servers_Slim, out System.Collections.Generic.IList<Privobex.Otter.Data.Tables.Environments_Slim> environments_Slim, out System.Collections.Generic.IList<Privobex.Otter.Data.Tables.ServerRoles_Slim> serverRoles_Slim, out System.Collections.Generic.IList<Privobex.Otter.Data.Tables.EnvironmentServers> environmentServers, out System.Collections.Generic.IList<Privobex.Otter.Data.Tables.ServerRoleServers_Slim> serverRoleServers_Slim, out System.Collections.Generic.IList<Privobex.Otter.Data.Tables.ServerRoleDependencies_Extended> serverRoleDependencies_Extended, out System.Collections.Generic.IList<Privobex.Otter.Data.Tables.Variables> variables)
                {
                    // Assigns the same list references, so a change made through a deconstructed
                    // variable is visible through the property too.
                    servers_Slim = this.Servers_Slim;
                    environments_Slim = this.Environments_Slim;
                    serverRoles_Slim = this.ServerRoles_Slim;
                    environmentServers = this.EnvironmentServers;
                    serverRoleServers_Slim = this.ServerRoleServers_Slim;
                    serverRoleDependencies_Extended = this.ServerRoleDependencies_Extended;
                    variables = this.Variables;
                }
            }
        }

        public static partial class Outputs
        {
            public sealed partial class Servers_GetServer
            {
                /// <summary>
                /// Four row lists, led by extended server rows and their configurations, with
                /// environments and role memberships alongside.
                /// </summary>
                public required System.Collections.Generic.IList<Privobex.Otter.Data.Tables.Servers_Extended> Servers_Extended { get; init; }
                public required System.Collections.Generic.IList<Privobex.Otter.Data.Tables.ServerConfigurations_Extended> ServerConfigurations_Extended { get; init; }
                public required System.Collections.Generic.IList<Privobex.Otter.Data.Tables.Environments_Slim> Environments_Slim { get; init; }
                public required System.Collections.Generic.IList<Privobex.Otter.Data.Tables.ServerRoleServers_Extended> ServerRoleServers_Extended { get; init; }

                /// <summary>
                /// The out parameters follow the property order, so a positional deconstruction
                /// yields servers first and role memberships last.
                /// </summary>
                public void Deconstruct(out System.Collections.Generic.IList<Privobex.Otter.Data.Tables.Servers_Extended> servers_Extended, out System.Collections.Generic.IList<Privobex.Otter.Data.Tables.ServerConfigurations_Extended> serverConfigurations_Extended, out System.Collections.Generic.IList<Privobex.Otter.Data.Tables.Environments_Slim> environments_Slim, out System.Collections.Generic.IList<Privobex.Otter.Data.Tables.ServerRoleServers_Extended> serverRoleServers_Extended)
                {
                    // Each out value is the property's own list, not a copy.
                    servers_Extended = this.Servers_Extended;
                    serverConfigurations_Extended = this.ServerConfigurations_Extended;
                    environments_Slim = this.Environments_Slim;
                    serverRoleServers_Extended = this.ServerRoleServers_Extended;
                }
            }
        }

        public static partial class Outputs
        {
            public sealed partial class Servers_SearchServers
            {
                /// <summary>
                /// Shares several list names and types with Infrastructure_GetInfrastructure but is
                /// a separate class, so one cannot stand in for the other.
                /// </summary>
                public required System.Collections.Generic.IList<Privobex.Otter.Data.Tables.Servers_Extended> Servers_Extended { get; init; }
                public required System.Collections.Generic.IList<Privobex.Otter.Data.Tables.ServerRoleServers_Slim> ServerRoleServers_Slim { get; init; }
                public required System.Collections.Generic.IList<Privobex.Otter.Data.Tables.EnvironmentServers> EnvironmentServers { get; init; }
                public required System.Collections.Generic.IList<Privobex.Otter.Data.Tables.ServerRoles_Slim> ServerRoles_Slim { get; init; }
                public required System.Collections.Generic.IList<Privobex.Otter.Data.Tables.Environments_Slim> Environments_Slim { get; init; }

                /// <summary>
                /// The positional order here is servers, role memberships, environment memberships,
                /// roles, environments. This differs from the order in
                /// Infrastructure_GetInfrastructure, so code that deconstructs both must not assume
                /// one shared order.
                /// </summary>
                public void Deconstruct(out System.Collections.Generic.IList<Privobex.Otter.Data.Tables.Servers_Extended> servers_Extended, out System.Collections.Generic.IList<Privobex.Otter.Data.Tables.ServerRoleServers_Slim> serverRoleServers_Slim, out System.Collections.Generic.IList<Privobex.Otter.Data.Tables.EnvironmentServers> environmentServers, out System.Collections.Generic.IList<Privobex.Otter.Data.Tables.ServerRoles_Slim> serverRoles_Slim, out System.Collections.Generic.IList<Privobex.Otter.Data.Tables.Environments_Slim> environments_Slim)
                {
                    // As in the other Deconstruct methods, the lists are handed out by reference.
                    servers_Extended = this.Servers_Extended;
                    serverRoleServers_Slim = this.ServerRoleServers_Slim;
                    environmentServers = this.EnvironmentServers;
                    serverRoles_Slim = this.ServerRoles_Slim;
                    environments_Slim = this.Environments_Slim;
                }
            }
        }

    }

    #pragma warning restore CS0618 // Member is obsolete
}
