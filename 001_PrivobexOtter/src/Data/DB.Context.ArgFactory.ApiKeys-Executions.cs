/*
 * Builds the argument lists for the context's database calls. Each static method takes typed C#
 * values and returns a fresh array of GenericDbParameter, with one element per argument in
 * declaration order. Each element carries an '@'-prefixed name, a DbType, a size, a direction and
 * the value. The methods keep no state and share none, so they can be called in any order and any
 * number of times. ArgFactory is a private nested class of Context, so only code inside Context,
 * across its partial parts, can reach these builders.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using Privobex.Data;
using Privobex.Diagnostics;
using System.Diagnostics.CodeAnalysis;

#pragma warning disable 1591, 0612

namespace Privobex.Otter.Data
{
    public static partial class DB
    {
        public sealed partial class Context : OtterDatabaseContext
        {
            private static partial class ArgFactory
            {
                /// <summary>
                /// Gathers one logged API request: key text, timestamp, URL, method, client
                /// address, response status and both bodies. Every argument is always placed in the
                /// array, so a null value is passed on as a null value rather than dropped.
                /// </summary>
                public static GenericDbParameter[] ApiKeys_LogRequest(
                    String ApiKey_Text
                    , DateTime? Request_Date
                    , String Request_Url
                    , String Request_Method
                    , String Request_Ip_Address
                    , Int32? Response_StatusCode
                    , VarBinaryInput Request_Body
                    , VarBinaryInput Response_Body
                )
                {
                    // Declared lengths bound the string inputs: 50 for the key text, 6 for the
                    // method and 20 for the address. Parameters given -1 carry no fixed length
                    // here. The two bodies are VarBinaryInput values and go through ToSqlValue
                    // first, unlike the plain nullable values beside them, which are handed over
                    // as they are.
                    return new GenericDbParameter[] {
                        new GenericDbParameter("@ApiKey_Text", DbType.AnsiString, 50, ParameterDirection.Input, ApiKey_Text)
                        , new GenericDbParameter("@Request_Date", DbType.DateTime, -1, ParameterDirection.Input, Request_Date)
                        , new GenericDbParameter("@Request_Url", DbType.AnsiString, -1, ParameterDirection.Input, Request_Url)
                        , new GenericDbParameter("@Request_Method", DbType.AnsiString, 6, ParameterDirection.Input, Request_Method)
                        , new GenericDbParameter("@Request_Ip_Address", DbType.AnsiString, 20, ParameterDirection.Input, Request_Ip_Address)
                        , new GenericDbParameter("@Response_StatusCode", DbType.Int32, -1, ParameterDirection.Input, Response_StatusCode)
                        , new GenericDbParameter("@Request_Body", DbType.Binary, -1, ParameterDirection.Input, Request_Body.ToSqlValue())
                        , new GenericDbParameter("@Response_Body", DbType.Binary, -1, ParameterDirection.Input, Response_Body.ToSqlValue())
                    };
                }

                /// <summary>
                /// The only argument is optional and defaults to null, so a call with no arguments
                /// still yields a one-element array.
                /// </summary>
                public static GenericDbParameter[] CheckSqlServerDbo(
                    YNIndicator? IsOwner_Indicator = null
                )
                {
                    // InputOutput direction lets the database call send a value back through the
                    // same parameter, which is why a result slot sits in the argument list. The
                    // YNIndicator is passed without conversion, with DbType AnsiStringFixedLength
                    // and size -1.
                    return new GenericDbParameter[] {
                        new GenericDbParameter("@IsOwner_Indicator", DbType.AnsiStringFixedLength, -1, ParameterDirection.InputOutput, IsOwner_Indicator)
                    };
                }

                /// <summary>
                /// The node name uses DbType.String, the Unicode string type, while the node type
                /// is a one-character fixed-length ANSI code.
                /// </summary>
                public static GenericDbParameter[] ClusterNodes_CheckPrimary(
                    String Node_Name
                    , String NodeType_Code
                    , Int32? FailOver_Minutes
                    , YNIndicator? Primary_Indicator = null
                )
                {
                    // Primary_Indicator is last and defaults to null, so callers can leave it out.
                    // Its InputOutput direction is what allows a value to come back in it.
                    return new GenericDbParameter[] {
                        new GenericDbParameter("@Node_Name", DbType.String, 100, ParameterDirection.Input, Node_Name)
                        , new GenericDbParameter("@NodeType_Code", DbType.AnsiStringFixedLength, 1, ParameterDirection.Input, NodeType_Code)
                        , new GenericDbParameter("@FailOver_Minutes", DbType.Int32, -1, ParameterDirection.Input, FailOver_Minutes)
                        , new GenericDbParameter("@Primary_Indicator", DbType.AnsiStringFixedLength, -1, ParameterDirection.InputOutput, Primary_Indicator)
                    };
                }

                /// <summary>
                /// ClusterNode_Id defaults to null and is InputOutput, so the same builder works
                /// whether an id is supplied or left empty, and the id slot can carry a value back.
                /// </summary>
                public static GenericDbParameter[] ClusterNodes_CreateOrUpdate(
                    String Node_Name
                    , String NodeType_Code
                    , String Node_Configuration
                    , Int32? ClusterNode_Id = null
                )
                {
                    // Node_Configuration is typed DbType.Xml with size -1, so the string is
                    // described as XML rather than as a sized text value.
                    return new GenericDbParameter[] {
                        new GenericDbParameter("@Node_Name", DbType.String, 100, ParameterDirection.Input, Node_Name)
                        , new GenericDbParameter("@NodeType_Code", DbType.AnsiStringFixedLength, 1, ParameterDirection.Input, NodeType_Code)
                        , new GenericDbParameter("@Node_Configuration", DbType.Xml, -1, ParameterDirection.Input, Node_Configuration)
                        , new GenericDbParameter("@ClusterNode_Id", DbType.Int32, -1, ParameterDirection.InputOutput, ClusterNode_Id)
                    };
                }

                /// <summary>
                /// Identifies a node by the same name and code pair, with the same types and sizes
                /// (100 Unicode, 1 fixed ANSI) used by the other ClusterNodes builders, so the pair
                /// is described identically across these calls.
                /// </summary>
                public static GenericDbParameter[] ClusterNodes_DeleteNode(
                    String Node_Name
                    , String NodeType_Code
                )
                {
                    return new GenericDbParameter[] {
                        new GenericDbParameter("@Node_Name", DbType.String, 100, ParameterDirection.Input, Node_Name)
                        , new GenericDbParameter("@NodeType_Code", DbType.AnsiStringFixedLength, 1, ParameterDirection.Input, NodeType_Code)
                    };
                }

                /// <summary>
                /// NodeType_Code is optional. When it is omitted, the array still holds the
                /// parameter with a null value, so the parameter count is always one.
                /// </summary>
                public static GenericDbParameter[] ClusterNodes_GetNodes(
                    String NodeType_Code = null
                )
                {
                    return new GenericDbParameter[] {
                        new GenericDbParameter("@NodeType_Code", DbType.AnsiStringFixedLength, 1, ParameterDirection.Input, NodeType_Code)
                    };
                }

                /// <summary>
                /// Takes no input, so it returns an empty array. A new array is allocated on each
                /// call, so changing one result does not affect another.
                /// </summary>
                public static GenericDbParameter[] ClusterNodes_ReassignStaleJobs()
                {
                    return new GenericDbParameter[] {
                    };
                }

                /// <summary>
                /// Like the other argumentless builders, returns a zero-length array rather than
                /// null, so code that walks the result needs no null check.
                /// </summary>
                public static GenericDbParameter[] Configuration_GetConfiguration()
                {
                    return new GenericDbParameter[] {
                    };
                }

                /// <summary>
                /// Key_Name is a non-Unicode string limited to 200 characters.
                /// Configuration_SetValue uses the same name, type and size for its key.
                /// </summary>
                public static GenericDbParameter[] Configuration_GetValue(
                    String Key_Name
                )
                {
                    return new GenericDbParameter[] {
                        new GenericDbParameter("@Key_Name", DbType.AnsiString, 200, ParameterDirection.Input, Key_Name)
                    };
                }

                /// <summary>
                /// Key and value differ in encoding: the key is AnsiString with size 200, while
                /// Value_Text is DbType.String (Unicode) with no fixed length (-1).
                /// </summary>
                public static GenericDbParameter[] Configuration_SetValue(
                    String Key_Name
                    , String Value_Text
                )
                {
                    return new GenericDbParameter[] {
                        new GenericDbParameter("@Key_Name", DbType.AnsiString, 200, ParameterDirection.Input, Key_Name)
                        , new GenericDbParameter("@Value_Text", DbType.String, -1, ParameterDirection.Input, Value_Text)
                    };
                }

                /// <summary>
                /// Credential_Id is optional and InputOutput, so the same call shape serves whether
                /// the id is left null or given, and the id slot can carry a value back.
                /// </summary>
                public static GenericDbParameter[] Credentials_CreateOrUpdateCredential(
                    String Credential_Name
                    , Int32? Environment_Id
                    , String LegacyResourceCredentialType_Name
                    , String Configuration_Xml
                    , YNIndicator? AllowFunctionAccess_Indicator
                    , Int32? Credential_Id = null
                )
                {
                    // Mixes several encodings: the name is Unicode up to 50 characters, the type
                    // name is ANSI up to 50, the configuration is XML, and the function-access
                    // flag is a YNIndicator sent as AnsiStringFixedLength with size -1. Only the
                    // last element is InputOutput.
                    return new GenericDbParameter[] {
                        new GenericDbParameter("@Credential_Name", DbType.String, 50, ParameterDirection.Input, Credential_Name)
                        , new GenericDbParameter("@Environment_Id", DbType.Int32, -1, ParameterDirection.Input, Environment_Id)
                        , new GenericDbParameter("@LegacyResourceCredentialType_Name", DbType.AnsiString, 50, ParameterDirection.Input, LegacyResourceCredentialType_Name)
                        , new GenericDbParameter("@Configuration_Xml", DbType.Xml, -1, ParameterDirection.Input, Configuration_Xml)
                        , new GenericDbParameter("@AllowFunctionAccess_Indicator", DbType.AnsiStringFixedLength, -1, ParameterDirection.Input, AllowFunctionAccess_Indicator)
                        , new GenericDbParameter("@Credential_Id", DbType.Int32, -1, ParameterDirection.InputOutput, Credential_Id)
                    };
                }

                /// <summary>
                /// Unlike the create-or-update builder, the id here has no default and is Input
                /// only, so no value returns through it.
                /// </summary>
                public static GenericDbParameter[] Credentials_DeleteCredential(
                    Int32? Credential_Id
                )
                {
                    return new GenericDbParameter[] {
                        new GenericDbParameter("@Credential_Id", DbType.Int32, -1, ParameterDirection.Input, Credential_Id)
                    };
                }

                /// <summary>
                /// Produces the same single Input id parameter as Credentials_DeleteCredential.
                /// </summary>
                public static GenericDbParameter[] Credentials_GetCredential(
                    Int32? Credential_Id
                )
                {
                    return new GenericDbParameter[] {
                        new GenericDbParameter("@Credential_Id", DbType.Int32, -1, ParameterDirection.Input, Credential_Id)
                    };
                }

                /// <summary>
                /// Argumentless: returns a new empty array.
                /// </summary>
                public static GenericDbParameter[] Credentials_GetCredentials()
                {
                    return new GenericDbParameter[] {
                    };
                }

                /// <summary>
                /// Returns a new empty array; no arguments are sent.
                /// </summary>
                public static GenericDbParameter[] Database_GetInfo()
                {
                    return new GenericDbParameter[] {
                    };
                }

                /// <summary>
                /// Another argumentless builder; its result has length zero.
                /// </summary>
                public static GenericDbParameter[] Database_UpdateStats()
                {
                    return new GenericDbParameter[] {
                    };
                }

                /// <summary>
                /// All three filters default to null, so a call with no arguments still yields
                /// three parameters, each null. What a null filter means is decided on the database
                /// side.
                /// </summary>
                public static GenericDbParameter[] DemoServerConfigurations_DeleteConfigurations(
                    String Server_Name = null
                    , String ServerConfigurationType_Name = null
                    , String ServerConfigurationKey_Name = null
                )
                {
                    // Server and type names are Unicode up to 50 characters and the key is Unicode
                    // up to 255, matching the Get and Set builders.
                    return new GenericDbParameter[] {
                        new GenericDbParameter("@Server_Name", DbType.String, 50, ParameterDirection.Input, Server_Name)
                        , new GenericDbParameter("@ServerConfigurationType_Name", DbType.String, 50, ParameterDirection.Input, ServerConfigurationType_Name)
                        , new GenericDbParameter("@ServerConfigurationKey_Name", DbType.String, 255, ParameterDirection.Input, ServerConfigurationKey_Name)
                    };
                }

                /// <summary>
                /// Takes the same three optional filters as the delete builder and produces an
                /// identical array for the same inputs.
                /// </summary>
                public static GenericDbParameter[] DemoServerConfigurations_GetConfigurations(
                    String Server_Name = null
                    , String ServerConfigurationType_Name = null
                    , String ServerConfigurationKey_Name = null
                )
                {
                    return new GenericDbParameter[] {
                        new GenericDbParameter("@Server_Name", DbType.String, 50, ParameterDirection.Input, Server_Name)
                        , new GenericDbParameter("@ServerConfigurationType_Name", DbType.String, 50, ParameterDirection.Input, ServerConfigurationType_Name)
                        , new GenericDbParameter("@ServerConfigurationKey_Name", DbType.String, 255, ParameterDirection.Input, ServerConfigurationKey_Name)
                    };
                }

                /// <summary>
                /// All four arguments must be passed here, unlike in the Get and Delete builders.
                /// The configuration text is sent as DbType.Xml with size -1.
                /// </summary>
                public static GenericDbParameter[] DemoServerConfigurations_SetConfiguration(
                    String Server_Name
                    , String ServerConfigurationType_Name
                    , String ServerConfigurationKey_Name
                    , String ServerConfiguration_Configuration
                )
                {
                    // The first three elements repeat the names, types and sizes of the other
                    // DemoServerConfigurations builders, so the key columns are described the same
                    // way in all three.
                    return new GenericDbParameter[] {
                        new GenericDbParameter("@Server_Name", DbType.String, 50, ParameterDirection.Input, Server_Name)
                        , new GenericDbParameter("@ServerConfigurationType_Name", DbType.String, 50, ParameterDirection.Input, ServerConfigurationType_Name)
                        , new GenericDbParameter("@ServerConfigurationKey_Name", DbType.String, 255, ParameterDirection.Input, ServerConfigurationKey_Name)
                        , new GenericDbParameter("@ServerConfiguration_Configuration", DbType.Xml, -1, ParameterDirection.Input, ServerConfiguration_Configuration)
                    };
                }

                /// <summary>
                /// The server ids arrive as one ANSI string with no fixed length (-1). Nothing here
                /// parses or checks that string before it is sent.
                /// </summary>
                public static GenericDbParameter[] Environments_CreateOrUpdateEnvironment(
                    String Environment_Name
                    , String ServerIds_Csv
                    , Int32? Parent_Environment_Id
                    , Int32? Environment_Id = null
                )
                {
                    // Parent_Environment_Id must be passed but may be null. Environment_Id is
                    // last, optional and InputOutput.
                    return new GenericDbParameter[] {
                        new GenericDbParameter("@Environment_Name", DbType.String, 50, ParameterDirection.Input, Environment_Name)
                        , new GenericDbParameter("@ServerIds_Csv", DbType.AnsiString, -1, ParameterDirection.Input, ServerIds_Csv)
                        , new GenericDbParameter("@Parent_Environment_Id", DbType.Int32, -1, ParameterDirection.Input, Parent_Environment_Id)
                        , new GenericDbParameter("@Environment_Id", DbType.Int32, -1, ParameterDirection.InputOutput, Environment_Id)
                    };
                }

                /// <summary>
                /// A single id, with no default, sent as Input.
                /// </summary>
                public static GenericDbParameter[] Environments_DeleteEnvironment(
                    Int32? Environment_Id
                )
                {
                    return new GenericDbParameter[] {
                        new GenericDbParameter("@Environment_Id", DbType.Int32, -1, ParameterDirection.Input, Environment_Id)
                    };
                }

                /// <summary>
                /// Both lookups are optional, so the id or the name may be given. Both elements are
                /// always present, with the missing one carrying null.
                /// </summary>
                public static GenericDbParameter[] Environments_GetEnvironment(
                    Int32? Environment_Id = null
                    , String Environment_Name = null
                )
                {
                    // The name uses Unicode DbType.String with size 50, as in
                    // Environments_CreateOrUpdateEnvironment.
                    return new GenericDbParameter[] {
                        new GenericDbParameter("@Environment_Id", DbType.Int32, -1, ParameterDirection.Input, Environment_Id)
                        , new GenericDbParameter("@Environment_Name", DbType.String, 50, ParameterDirection.Input, Environment_Name)
                    };
                }

                /// <summary>
                /// Empty array; no filters are sent.
                /// </summary>
                public static GenericDbParameter[] Environments_GetEnvironments()
                {
                    return new GenericDbParameter[] {
                    };
                }

                /// <summary>
                /// Both filters are optional nullable ids sent as Int32. With neither given, the
                /// array holds two null-valued parameters.
                /// </summary>
                public static GenericDbParameter[] Environments_GetEnvironmentsForContext(
                    Int32? Server_Id = null
                    , Int32? ServerRole_Id = null
                )
                {
                    return new GenericDbParameter[] {
                        new GenericDbParameter("@Server_Id", DbType.Int32, -1, ParameterDirection.Input, Server_Id)
                        , new GenericDbParameter("@ServerRole_Id", DbType.Int32, -1, ParameterDirection.Input, ServerRole_Id)
                    };
                }

                /// <summary>
                /// No arguments; returns an empty array.
                /// </summary>
                public static GenericDbParameter[] EnvironmentServers_GetEnvironmentServers()
                {
                    return new GenericDbParameter[] {
                    };
                }

                /// <summary>
                /// Lock_Sequence defaults to null and is InputOutput, so a sequence number can come
                /// back from this call. The other two ExclusiveLocks builders take a Lock_Sequence
                /// of the same type as plain Input.
                /// </summary>
                public static GenericDbParameter[] ExclusiveLocks_EnterLock(
                    String Token_Name
                    , Int32? Execution_Id
                    , Int32? Lock_Sequence = null
                )
                {
                    // Token_Name is ANSI up to 50 characters in all three lock builders, so a
                    // token is described identically on enter, try and release.
                    return new GenericDbParameter[] {
                        new GenericDbParameter("@Token_Name", DbType.AnsiString, 50, ParameterDirection.Input, Token_Name)
                        , new GenericDbParameter("@Execution_Id", DbType.Int32, -1, ParameterDirection.Input, Execution_Id)
                        , new GenericDbParameter("@Lock_Sequence", DbType.Int32, -1, ParameterDirection.InputOutput, Lock_Sequence)
                    };
                }

                /// <summary>
                /// Both arguments must be passed, and neither parameter is InputOutput, so nothing
                /// comes back through this array.
                /// </summary>
                public static GenericDbParameter[] ExclusiveLocks_ReleaseLock(
                    String Token_Name
                    , Int32? Lock_Sequence
                )
                {
                    return new GenericDbParameter[] {
                        new GenericDbParameter("@Token_Name", DbType.AnsiString, 50, ParameterDirection.Input, Token_Name)
                        , new GenericDbParameter("@Lock_Sequence", DbType.Int32, -1, ParameterDirection.Input, Lock_Sequence)
                    };
                }

                /// <summary>
                /// Acquired_Indicator is the optional YNIndicator slot and the only InputOutput
                /// one. Token and sequence are plain inputs.
                /// </summary>
                public static GenericDbParameter[] ExclusiveLocks_TryAcquireLock(
                    String Token_Name
                    , Int32? Lock_Sequence
                    , YNIndicator? Acquired_Indicator = null
                )
                {
                    return new GenericDbParameter[] {
                        new GenericDbParameter("@Token_Name", DbType.AnsiString, 50, ParameterDirection.Input, Token_Name)
                        , new GenericDbParameter("@Lock_Sequence", DbType.Int32, -1, ParameterDirection.Input, Lock_Sequence)
                        , new GenericDbParameter("@Acquired_Indicator", DbType.AnsiStringFixedLength, -1, ParameterDirection.InputOutput, Acquired_Indicator)
                    };
                }

                /// <summary>
                /// The server ids again travel as one ANSI string of no fixed length, like
                /// ServerIds_Csv in the environment builder.
                /// </summary>
                public static GenericDbParameter[] Executions_AddJobServers(
                    Int32? Execution_Id
                    , String ServerId_Csv
                )
                {
                    return new GenericDbParameter[] {
                        new GenericDbParameter("@Execution_Id", DbType.Int32, -1, ParameterDirection.Input, Execution_Id)
                        , new GenericDbParameter("@ServerId_Csv", DbType.AnsiString, -1, ParameterDirection.Input, ServerId_Csv)
                    };
                }

                /// <summary>
                /// Sends a batch of entries for one execution and scope. Start_Sequence comes after
                /// the batch in the array, following the argument order.
                /// </summary>
                public static GenericDbParameter[] Executions_AddLogEntries(
                    Int32? Execution_Id
                    , Int32? Scope_Sequence
                    , System.Collections.IEnumerable LogEntries_Table
                    , Int32? Start_Sequence
                )
                {
                    // The entries use the two-argument GenericDbParameter constructor, so no
                    // DbType, size or direction is given here and those are left to that class.
                    // The IEnumerable is neither enumerated nor copied here.
                    return new GenericDbParameter[] {
                        new GenericDbParameter("@Execution_Id", DbType.Int32, -1, ParameterDirection.Input, Execution_Id)
                        , new GenericDbParameter("@Scope_Sequence", DbType.Int32, -1, ParameterDirection.Input, Scope_Sequence)
                        , new GenericDbParameter("@LogEntries_Table", LogEntries_Table)
                        , new GenericDbParameter("@Start_Sequence", DbType.Int32, -1, ParameterDirection.Input, Start_Sequence)
                    };
                }

                /// <summary>
                /// Single-entry counterpart of Executions_AddLogEntries: a level, text and date for
                /// one scope. Unlike the optional Scope_Sequence in Executions_CreateLogScope,
                /// LogEntry_Sequence is Input only, so no sequence comes back through it.
                /// </summary>
                public static GenericDbParameter[] Executions_AddLogEntry(
                    Int32? Execution_Id
                    , Int32? Scope_Sequence
                    , Int32? LogEntry_Level
                    , VarBinaryInput LogEntry_Text
                    , DateTime? LogEntry_Date
                    , Int32? LogEntry_Sequence = null
                )
                {
                    // Log text is a VarBinaryInput converted through ToSqlValue and sent as
                    // DbType.Binary with size -1. Request and response bodies in
                    // ApiKeys_LogRequest get the same treatment.
                    return new GenericDbParameter[] {
                        new GenericDbParameter("@Execution_Id", DbType.Int32, -1, ParameterDirection.Input, Execution_Id)
                        , new GenericDbParameter("@Scope_Sequence", DbType.Int32, -1, ParameterDirection.Input, Scope_Sequence)
                        , new GenericDbParameter("@LogEntry_Level", DbType.Int32, -1, ParameterDirection.Input, LogEntry_Level)
                        , new GenericDbParameter("@LogEntry_Text", DbType.Binary, -1, ParameterDirection.Input, LogEntry_Text.ToSqlValue())
                        , new GenericDbParameter("@LogEntry_Date", DbType.DateTime, -1, ParameterDirection.Input, LogEntry_Date)
                        , new GenericDbParameter("@LogEntry_Sequence", DbType.Int32, -1, ParameterDirection.Input, LogEntry_Sequence)
                    };
                }

                /// <summary>
                /// Only the execution id is sent.
                /// </summary>
                public static GenericDbParameter[] Executions_BeginExecution(
                    Int32? Execution_Id
                )
                {
                    return new GenericDbParameter[] {
                        new GenericDbParameter("@Execution_Id", DbType.Int32, -1, ParameterDirection.Input, Execution_Id)
                    };
                }

                /// <summary>
                /// The user name is Unicode up to 255 characters, the same type and size used for
                /// CreatedBy_User_Name in Executions_CreateExecution.
                /// </summary>
                public static GenericDbParameter[] Executions_CancelExecution(
                    Int32? Execution_Id
                    , String CanceledBy_User_Name
                )
                {
                    return new GenericDbParameter[] {
                        new GenericDbParameter("@Execution_Id", DbType.Int32, -1, ParameterDirection.Input, Execution_Id)
                        , new GenericDbParameter("@CanceledBy_User_Name", DbType.String, 255, ParameterDirection.Input, CanceledBy_User_Name)
                    };
                }

                /// <summary>
                /// End date and status code are optional and default to null, so a call with only
                /// the id still sends three parameters.
                /// </summary>
                public static GenericDbParameter[] Executions_CompleteExecution(
                    Int32? Execution_Id
                    , DateTime? End_Date = null
                    , String ExecutionStatus_Code = null
                )
                {
                    // The status code is a one-character fixed-length ANSI value.
                    return new GenericDbParameter[] {
                        new GenericDbParameter("@Execution_Id", DbType.Int32, -1, ParameterDirection.Input, Execution_Id)
                        , new GenericDbParameter("@End_Date", DbType.DateTime, -1, ParameterDirection.Input, End_Date)
                        , new GenericDbParameter("@ExecutionStatus_Code", DbType.AnsiStringFixedLength, 1, ParameterDirection.Input, ExecutionStatus_Code)
                    };
                }

                /// <summary>
                /// HighestLogEntry_Level and SetHighest_Indicator are optional. Both default to
                /// null and are always present in the array.
                /// </summary>
                public static GenericDbParameter[] Executions_CompleteLogScope(
                    Int32? Execution_Id
                    , Int32? Scope_Sequence
                    , DateTime? End_Date
                    , Int32? HighestLogEntry_Level = null
                    , YNIndicator? SetHighest_Indicator = null
                )
                {
                    return new GenericDbParameter[] {
                        new GenericDbParameter("@Execution_Id", DbType.Int32, -1, ParameterDirection.Input, Execution_Id)
                        , new GenericDbParameter("@Scope_Sequence", DbType.Int32, -1, ParameterDirection.Input, Scope_Sequence)
                        , new GenericDbParameter("@End_Date", DbType.DateTime, -1, ParameterDirection.Input, End_Date)
                        , new GenericDbParameter("@HighestLogEntry_Level", DbType.Int32, -1, ParameterDirection.Input, HighestLogEntry_Level)
                        , new GenericDbParameter("@SetHighest_Indicator", DbType.AnsiStringFixedLength, -1, ParameterDirection.Input, SetHighest_Indicator)
                    };
                }

                /// <summary>
                /// Only ExecutionType_Code is required. The other nine arguments default to null,
                /// so a call with only the type code yields ten parameters, nine of them null.
                /// </summary>
                public static GenericDbParameter[] Executions_CreateExecution(
                    String ExecutionType_Code
                    , DateTime? Start_Date = null
                    , String ExecutionRunState_Code = null
                    , String ExecutionType_Name = null
                    , String Execution_Configuration = null
                    , Int32? Job_Id = null
                    , Int32? Server_Id = null
                    , YNIndicator? AssignClusterNode_Indicator = null
                    , String CreatedBy_User_Name = null
                    , Int32? Execution_Id = null
                )
                {
                    // Execution_Id is the last element and the only InputOutput one, so the id can
                    // be returned through it. The two single-character codes share
                    // AnsiStringFixedLength size 1, while ExecutionType_Name is variable ANSI up
                    // to 50.
                    return new GenericDbParameter[] {
                        new GenericDbParameter("@ExecutionType_Code", DbType.AnsiStringFixedLength, 1, ParameterDirection.Input, ExecutionType_Code)
                        , new GenericDbParameter("@Start_Date", DbType.DateTime, -1, ParameterDirection.Input, Start_Date)
                        , new GenericDbParameter("@ExecutionRunState_Code", DbType.AnsiStringFixedLength, 1, ParameterDirection.Input, ExecutionRunState_Code)
                        , new GenericDbParameter("@ExecutionType_Name", DbType.AnsiString, 50, ParameterDirection.Input, ExecutionType_Name)
                        , new GenericDbParameter("@Execution_Configuration", DbType.Xml, -1, ParameterDirection.Input, Execution_Configuration)
                        , new GenericDbParameter("@Job_Id", DbType.Int32, -1, ParameterDirection.Input, Job_Id)
                        , new GenericDbParameter("@Server_Id", DbType.Int32, -1, ParameterDirection.Input, Server_Id)
                        , new GenericDbParameter("@AssignClusterNode_Indicator", DbType.AnsiStringFixedLength, -1, ParameterDirection.Input, AssignClusterNode_Indicator)
                        , new GenericDbParameter("@CreatedBy_User_Name", DbType.String, 255, ParameterDirection.Input, CreatedBy_User_Name)
                        , new GenericDbParameter("@Execution_Id", DbType.Int32, -1, ParameterDirection.InputOutput, Execution_Id)
                    };
                }

                /// <summary>
                /// Scope_Name is a VarBinaryInput sent as binary, not text. Parent_Scope_Sequence
                /// must be passed though it may be null, and Scope_Sequence is optional and
                /// InputOutput.
                /// </summary>
                public static GenericDbParameter[] Executions_CreateLogScope(
                    Int32? Execution_Id
                    , VarBinaryInput Scope_Name
                    , Int32? Parent_Scope_Sequence
                    , DateTime? Start_Date
                    , Int32? Scope_Sequence = null
                )
                {
                    // Elements follow the argument order, with the value-returning slot last, as
                    // in the other create builders.
                    return new GenericDbParameter[] {
                        new GenericDbParameter("@Execution_Id", DbType.Int32, -1, ParameterDirection.Input, Execution_Id)
                        , new GenericDbParameter("@Scope_Name", DbType.Binary, -1, ParameterDirection.Input, Scope_Name.ToSqlValue())
                        , new GenericDbParameter("@Parent_Scope_Sequence", DbType.Int32, -1, ParameterDirection.Input, Parent_Scope_Sequence)
                        , new GenericDbParameter("@Start_Date", DbType.DateTime, -1, ParameterDirection.Input, Start_Date)
                        , new GenericDbParameter("@Scope_Sequence", DbType.Int32, -1, ParameterDirection.InputOutput, Scope_Sequence)
                    };
                }

                /// <summary>
                /// Id-only builder with the same array shape as Executions_GetExecution and
                /// Executions_GetExecutionLogScopes.
                /// </summary>
                public static GenericDbParameter[] Executions_DeleteExecution(
                    Int32? Execution_Id
                )
                {
                    return new GenericDbParameter[] {
                        new GenericDbParameter("@Execution_Id", DbType.Int32, -1, ParameterDirection.Input, Execution_Id)
                    };
                }

                /// <summary>
                /// Sends the execution id as the sole Input.
                /// </summary>
                public static GenericDbParameter[] Executions_GetExecution(
                    Int32? Execution_Id
                )
                {
                    return new GenericDbParameter[] {
                        new GenericDbParameter("@Execution_Id", DbType.Int32, -1, ParameterDirection.Input, Execution_Id)
                    };
                }

                /// <summary>
                /// Sends the execution id as the sole Input.
                /// </summary>
                public static GenericDbParameter[] Executions_GetExecutionLogScopes(
                    Int32? Execution_Id
                )
                {
                    return new GenericDbParameter[] {
                        new GenericDbParameter("@Execution_Id", DbType.Int32, -1, ParameterDirection.Input, Execution_Id)
                    };
                }

                /// <summary>
                /// All four filters are optional. Execution_Count is an Int32 and the three codes
                /// are single-character fixed ANSI values, so a call with no arguments sends four
                /// null parameters.
                /// </summary>
                public static GenericDbParameter[] Executions_GetExecutions(
                    Int32? Execution_Count = null
                    , String ExecutionRunState_Code = null
                    , String ExecutionStatus_Code = null
                    , String ExecutionType_Code = null
                )
                {
                    return new GenericDbParameter[] {
                        new GenericDbParameter("@Execution_Count", DbType.Int32, -1, ParameterDirection.Input, Execution_Count)
                        , new GenericDbParameter("@ExecutionRunState_Code", DbType.AnsiStringFixedLength, 1, ParameterDirection.Input, ExecutionRunState_Code)
                        , new GenericDbParameter("@ExecutionStatus_Code", DbType.AnsiStringFixedLength, 1, ParameterDirection.Input, ExecutionStatus_Code)
                        , new GenericDbParameter("@ExecutionType_Code", DbType.AnsiStringFixedLength, 1, ParameterDirection.Input, ExecutionType_Code)
                    };
                }

                /// <summary>
                /// Takes the same four optional filters as Executions_GetExecutions, preceded by a
                /// Server_Id with no default, giving five elements.
                /// </summary>
                public static GenericDbParameter[] Executions_GetExecutionsForServer(
                    Int32? Server_Id
                    , Int32? Execution_Count = null
                    , String ExecutionRunState_Code = null
                    , String ExecutionStatus_Code = null
                    , String ExecutionType_Code = null
                )
                {
                    return new GenericDbParameter[] {
                        new GenericDbParameter("@Server_Id", DbType.Int32, -1, ParameterDirection.Input, Server_Id)
                        , new GenericDbParameter("@Execution_Count", DbType.Int32, -1, ParameterDirection.Input, Execution_Count)
                        , new GenericDbParameter("@ExecutionRunState_Code", DbType.AnsiStringFixedLength, 1, ParameterDirection.Input, ExecutionRunState_Code)
                        , new GenericDbParameter("@ExecutionStatus_Code", DbType.AnsiStringFixedLength, 1, ParameterDirection.Input, ExecutionStatus_Code)
                        , new GenericDbParameter("@ExecutionType_Code", DbType.AnsiStringFixedLength, 1, ParameterDirection.Input, ExecutionType_Code)
                    };
                }

                /// <summary>
                /// ClusterNode_Id is optional and Input only here, unlike
                /// ClusterNodes_CreateOrUpdate, where the same name is InputOutput.
                /// </summary>
                public static GenericDbParameter[] Executions_GetExecutionsToExecuteOrCancel(
                    Int32? ClusterNode_Id = null
                )
                {
                    return new GenericDbParameter[] {
                        new GenericDbParameter("@ClusterNode_Id", DbType.Int32, -1, ParameterDirection.Input, ClusterNode_Id)
                    };
                }

                /// <summary>
                /// All four arguments must be passed, though each may be null.
                /// IncludeDebug_Indicator is a YNIndicator passed without conversion.
                /// </summary>
                public static GenericDbParameter[] Executions_GetLogEntries(
                    Int32? Execution_Id
                    , Int32? Scope_Sequence
                    , Int32? Minimum_Scope_HighestLogEntry_Level
                    , YNIndicator? IncludeDebug_Indicator
                )
                {
                    // Minimum_Scope_HighestLogEntry_Level is sent as an Int32, like LogEntry_Level
                    // and HighestLogEntry_Level elsewhere in this class.
                    return new GenericDbParameter[] {
                        new GenericDbParameter("@Execution_Id", DbType.Int32, -1, ParameterDirection.Input, Execution_Id)
                        , new GenericDbParameter("@Scope_Sequence", DbType.Int32, -1, ParameterDirection.Input, Scope_Sequence)
                        , new GenericDbParameter("@Minimum_Scope_HighestLogEntry_Level", DbType.Int32, -1, ParameterDirection.Input, Minimum_Scope_HighestLogEntry_Level)
                        , new GenericDbParameter("@IncludeDebug_Indicator", DbType.AnsiStringFixedLength, -1, ParameterDirection.Input, IncludeDebug_Indicator)
                    };
                }
            }
        }
    }
}
#pragma warning restore 1591, 0612
