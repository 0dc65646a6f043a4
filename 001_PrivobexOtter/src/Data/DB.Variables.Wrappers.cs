/*
 * Static shortcuts on DB that forward each variable call to the same-named method on
 * Context.Default, always passing arguments by name. Single-row, scalar and void calls return the
 * Context result unchanged. The sync list reads call ToList, so they return IList just like the
 * async forms.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using static Privobex.Otter.Data.Tables;
using System.Linq;
using Privobex.Data;

namespace Privobex.Otter.Data
{
    public static partial class DB
    {
        #region Variables
        /// <summary>
        /// Server_Id, Environment_Id and ServerRole_Id are all int? and sit side by side. Because
        /// they are forwarded by name, a reordering in the Context signature cannot silently swap
        /// scopes. Each optional value defaults to null here, and that null is what gets sent.
        /// </summary>
        public static  int? Variables_CreateOrUpdateVariable(string Variable_Name, string ValueType_Code, VarBinaryInput Variable_Value, int? Server_Id = null, int? Environment_Id = null, int? ServerRole_Id = null, YNIndicator? Sensitive_Indicator = null, YNIndicator? EvaluateVariables_Indicator = null, int? Variable_Id = null) => Context.Default.Variables_CreateOrUpdateVariable(Variable_Name: Variable_Name, ValueType_Code: ValueType_Code, Variable_Value: Variable_Value, Server_Id: Server_Id, Environment_Id: Environment_Id, ServerRole_Id: ServerRole_Id, Sensitive_Indicator: Sensitive_Indicator, EvaluateVariables_Indicator: EvaluateVariables_Indicator, Variable_Id: Variable_Id);

        public static  Task<int?> Variables_CreateOrUpdateVariableAsync(string Variable_Name, string ValueType_Code, VarBinaryInput Variable_Value, int? Server_Id = null, int? Environment_Id = null, int? ServerRole_Id = null, YNIndicator? Sensitive_Indicator = null, YNIndicator? EvaluateVariables_Indicator = null, int? Variable_Id = null) => Context.Default.Variables_CreateOrUpdateVariableAsync(Variable_Name: Variable_Name, ValueType_Code: ValueType_Code, Variable_Value: Variable_Value, Server_Id: Server_Id, Environment_Id: Environment_Id, ServerRole_Id: ServerRole_Id, Sensitive_Indicator: Sensitive_Indicator, EvaluateVariables_Indicator: EvaluateVariables_Indicator, Variable_Id: Variable_Id);

        public static  void Variables_DeleteVariable(int? Variable_Id) => Context.Default.Variables_DeleteVariable(Variable_Id: Variable_Id);

        public static  Task Variables_DeleteVariableAsync(int? Variable_Id) => Context.Default.Variables_DeleteVariableAsync(Variable_Id: Variable_Id);

        /// <summary>
        /// A single row needs no ToList, so the Context result is returned as is.
        /// </summary>
        public static  Tables.Variables Variables_GetVariable(int? Variable_Id) => Context.Default.Variables_GetVariable(Variable_Id: Variable_Id);

        public static  Task<Tables.Variables> Variables_GetVariableAsync(int? Variable_Id) => Context.Default.Variables_GetVariableAsync(Variable_Id: Variable_Id);

        public static  IList<Tables.Variables> Variables_GetVariables() => Context.Default.Variables_GetVariables().ToList();

        public static  Task<IList<Tables.Variables>> Variables_GetVariablesAsync() => Context.Default.Variables_GetVariablesAsync();

        /// <summary>
        /// Six optional filters, all null by default, so a call with no arguments forwards six
        /// nulls. ToList reads the full result before it is returned.
        /// </summary>
        public static  IList<Tables.Variables> Variables_GetVariablesAccessibleFromScope(int? Server_Id = null, int? Environment_Id = null, int? ServerRole_Id = null, string Variable_Name = null, YNIndicator? ExpandRolesAndEnvironments_Indicator = null, YNIndicator? IncludeSystemVariables_Indicator = null) => Context.Default.Variables_GetVariablesAccessibleFromScope(Server_Id: Server_Id, Environment_Id: Environment_Id, ServerRole_Id: ServerRole_Id, Variable_Name: Variable_Name, ExpandRolesAndEnvironments_Indicator: ExpandRolesAndEnvironments_Indicator, IncludeSystemVariables_Indicator: IncludeSystemVariables_Indicator).ToList();

        public static  Task<IList<Tables.Variables>> Variables_GetVariablesAccessibleFromScopeAsync(int? Server_Id = null, int? Environment_Id = null, int? ServerRole_Id = null, string Variable_Name = null, YNIndicator? ExpandRolesAndEnvironments_Indicator = null, YNIndicator? IncludeSystemVariables_Indicator = null) => Context.Default.Variables_GetVariablesAccessibleFromScopeAsync(Server_Id: Server_Id, Environment_Id: Environment_Id, ServerRole_Id: ServerRole_Id, Variable_Name: Variable_Name, ExpandRolesAndEnvironments_Indicator: ExpandRolesAndEnvironments_Indicator, IncludeSystemVariables_Indicator: IncludeSystemVariables_Indicator);

        /// <summary>
        /// Takes only the three scope Ids, without the name and indicator filters of the
        /// AccessibleFromScope form; omitted Ids go through as null.
        /// </summary>
        public static  IList<Tables.Variables> Variables_GetVariablesForScope(int? Server_Id = null, int? Environment_Id = null, int? ServerRole_Id = null) => Context.Default.Variables_GetVariablesForScope(Server_Id: Server_Id, Environment_Id: Environment_Id, ServerRole_Id: ServerRole_Id).ToList();

        public static  Task<IList<Tables.Variables>> Variables_GetVariablesForScopeAsync(int? Server_Id = null, int? Environment_Id = null, int? ServerRole_Id = null) => Context.Default.Variables_GetVariablesForScopeAsync(Server_Id: Server_Id, Environment_Id: Environment_Id, ServerRole_Id: ServerRole_Id);
        #endregion
    }
}
