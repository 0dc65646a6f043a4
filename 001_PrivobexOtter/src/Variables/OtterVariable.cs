using Privobex.Data;
using Privobex.ExecutionEngine;
using Privobex.ExecutionEngine.Executer;
using Privobex.ExecutionEngine.Variables;
using Privobex.Otter.Data;

#nullable enable

namespace Privobex.Otter.Variables;

public class OtterVariable : IRuntimeVariable
{
    /// <summary>
    /// Holds the names being expanded on the current async flow so a variable that reaches itself
    /// through evaluation is detected instead of recursing forever.
    /// </summary>
    private static readonly AsyncLocal<HashSet<string>?> recursionCheck = new();

    public OtterVariable(Data.Tables.Variables variable)
    {
        if (variable == null)
            throw new ArgumentNullException(nameof(variable));

        this.Id = variable.Variable_Id;
        this.Name = new RuntimeVariableName(variable.Variable_Name, GetRuntimeValueType(variable.ValueType_Code));
        this.ServerId = variable.Server_Id;
        this.EnvironmentId = variable.Environment_Id;
        this.ServerRoleId = variable.ServerRole_Id;
        this.Sensitive = variable.Sensitive_Indicator;
        this.EvaluateVariables = variable.EvaluateVariables_Indicator;

        // Stored values are UTF-8 bytes; non-scalar values are parsed from this text, while the
        // raw text is kept for editing.
        var asUnicodeString = PrivobexLib.UTF8Encoding.GetString(variable.Variable_Value);
        this.Value = GetProcessedValue(asUnicodeString, this.Name.Type);
        this.UnprocessedValue = asUnicodeString;

        // Scope is a flag set: a variable bound to server and role gets Server|ServerRole, one
        // bound to nothing stays Global.
        OtterVariableScope scope = OtterVariableScope.Global;
        if (this.ServerId != null)
            scope |= OtterVariableScope.Server;
        if (this.EnvironmentId != null)
            scope |= OtterVariableScope.Environment;
        if (this.ServerRoleId != null)
            scope |= OtterVariableScope.ServerRole;

        this.Scope = scope;
    }

    public RuntimeVariableName Name { get; }
    public RuntimeValue Value { get; private set; }
    public OtterVariableScope Scope { get; }
    public string UnprocessedValue { get; }
    public bool Sensitive { get; }
    public bool EvaluateVariables { get; }
    public int Id { get; }
    public int? ServerId { get; }
    public int? EnvironmentId { get; }
    public int? ServerRoleId { get; }

    public bool HasMultipleScopes
    {
        get
        {
            // True only when more than one flag is set: value & (value - 1) clears the lowest bit,
            // e.g. 6 & 5 = 4 is nonzero, 4 & 3 = 0.
            var value = (int)this.Scope;
            return (value > 0) && ((value & (value - 1)) != 0);
        }
    }

    public override string ToString() => this.Name + " = " + this.Value;

    public async Task ExpandValueAsync(Func<RuntimeValue, ValueTask<RuntimeValue>> evaluateAsync)
    {
        // Does nothing unless the variable is marked for evaluation and an evaluator is given.
        if (this.EvaluateVariables && evaluateAsync != null)
        {
            var vars = recursionCheck.Value;
            // The outermost expansion creates the set; nested expansions on the same flow share
            // it.
            if (vars == null)
            {
                vars = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { this.Name.Name };
                recursionCheck.Value = vars;
            }
            else if (!vars.Add(this.Name.Name))
            {
                throw new VariableEvaluationException($"Error evaluating expression: Variable {this.Name} references itself.");
            }

            try
            {
                // Value is overwritten with the evaluated result, so calling again evaluates the
                // already expanded value.
                this.Value = await evaluateAsync(this.Value).ConfigureAwait(false);
            }
            finally
            {
                // Always remove this name, even on failure, and drop the set once empty so later
                // unrelated expansions start clean.
                vars.Remove(this.Name.Name);
                if (vars.Count == 0)
                    recursionCheck.Value = null;
            }
        }
    }

    RuntimeValue IRuntimeVariable.GetValue() => this.Value;

    /// <summary>
    /// Only the codes S, V and M are mapped.
    /// </summary>
    private static RuntimeValueType GetRuntimeValueType(string code) => AH.Switch<string, RuntimeValueType>(code)
        .Case("S", RuntimeValueType.Scalar)
        .Case("V", RuntimeValueType.Vector)
        .Case("M", RuntimeValueType.Map)
        .End();

    /// <summary>
    /// Unexpected fragment kinds become a visible placeholder string instead of throwing.
    /// </summary>
    private static RuntimeValue GetProcessedValue(TextValueFragment value) => value switch
    {
        ArrayTextValue array => new RuntimeValue(array.Items.Select(i => GetProcessedValue(i))),
        MapTextValue map => new RuntimeValue(map.Map.ToDictionary(v => v.Key, v => GetProcessedValue(v.Value))),
        LiteralTextValue lit => new RuntimeValue(lit.Text),
        _ => "<" + value.GetType().Name + " is invalid>"
    };

    /// <summary>
    /// Scalars are taken literally without parsing; vectors and maps are parsed from their text
    /// form.
    /// </summary>
    private static RuntimeValue GetProcessedValue(string unprocessedValue, RuntimeValueType type) =>
        type == RuntimeValueType.Scalar ? new RuntimeValue(unprocessedValue) : GetProcessedValue(ProcessedString.Parse(unprocessedValue).Value);

    // BEGIN DB-BOUND METHODS

    public static IEnumerable<OtterVariable> GetVariablesForScope(int? serverId = null, int? environmentId = null, int? serverRoleId = null) => DB.Variables_GetVariablesForScope(serverId, environmentId, serverRoleId).Select(v => new OtterVariable(v));
    public static IEnumerable<OtterVariable> GetVariablesAccessibleFromScope(int? serverId = null, int? environmentId = null, int? serverRoleId = null, string? variableName = null, bool? expandRolesAndEnvironments = null, bool? includeSystemVariables = null) => DB.Variables_GetVariablesAccessibleFromScope(serverId, environmentId, serverRoleId, variableName, expandRolesAndEnvironments, includeSystemVariables).Select(v => new OtterVariable(v));

    /// <summary>
    /// Gets the variable with the specified name from the most relevant scope. Casing does not matter.
    /// </summary>
    /// <remarks>
    /// The variable returned is the most relevant variable based upon the specified scope. For example, if the
    /// scope is Server = 10, and there are variables named Env.Temp defined in both the Global and Server 10 scopes,
    /// the variable defined in the Server 10 scope is returned since it is the more complex scope.
    /// <para>
    /// The variables are searched starting from the precedence with the lowest complexity based upon applicability
    /// then complexity of scope to the most complex (that is, variables defined on a Server are more complex than variables
    /// defined Globally since the server alone could specify all of the other scopes). E.g. Server10 is less
    /// complex than Server10+Role5 which is less complex than Server10+Environment2+Role6. This least to most
    /// complicated also determines what values are returned from a variable without a scope specified in a
    /// script or operation. Such a variable is resolved by using the values of the most complex scope
    /// available. E.g. if a variable $Var is defined in the role and global scopes with values Myrole and Global
    /// and got accessed without specifying a scope (in an operation that has all scopes available) then
    /// $Var would have the value Myrole since the Role is more complex than Global.
    /// </para>
    /// </remarks>
    /// <param name="variableName">Name of variable to retrieve.</param>
    /// <param name="serverId">Scope with server to use when searching for the variable or null.</param>
    /// <param name="environmentId">Scope with environment to use when searching for the variable or null.</param>
    /// <param name="serverRoleId">Scope with server role to use when searching for the variable or null.</param>
    /// <param name="expandRolesAndEnvironments">True to expand variables retrieved scoped against a server to also include all matching variables scoped at that server's environments and roles; otherwise, false.</param>
    /// <param name="includeSystemVariables">True to include the system variables if defined; otherwise, false.</param>
    public static OtterVariable? GetCascadedVariable(string variableName, int? serverId = null, int? environmentId = null, int? serverRoleId = null, bool? expandRolesAndEnvironments = null, bool? includeSystemVariables = null)
    {
        // An empty name is rejected as well as null.
        if (string.IsNullOrEmpty(variableName))
            throw new ArgumentNullException(nameof(variableName));

        // Higher flag values sort first, so more specific scopes win; ties prefer entries whose
        // role and then environment equal the requested ones.
        return GetVariablesAccessibleFromScope(serverId, environmentId, serverRoleId, variableName, expandRolesAndEnvironments, includeSystemVariables)
            .Where(v => string.Equals(v.Name.Name, variableName, StringComparison.OrdinalIgnoreCase))
            .OrderByDescending(v => v.Scope)
            .ThenByDescending(v => v.ServerRoleId == serverRoleId) // prefer a server-level variable matching the role, or the entire scope of a role-based variable
            .ThenByDescending(v => v.EnvironmentId == environmentId) // prefer a server-level variable matching the environment, or the entire scope of a environment-based variable
            .FirstOrDefault();
    }
}
