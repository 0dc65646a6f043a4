/*
 * Runs a nested script built by a derived class and passes variables into and out of it. Execution
 * builds one table of variables keyed by name: declared script parameters first, then the caller's
 * extra variables, then empty slots for requested outputs. The table is handed to the nested
 * script before it runs. Afterwards the values of the names listed as outputs are copied back into
 * the calling context. The nested script is kept in a field so progress can be read while it runs.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using Privobex.Diagnostics;
using Privobex.Documentation;
using Privobex.ExecutionEngine;
using Privobex.ExecutionEngine.Executer;
using Privobex.Extensibility;
using Privobex.Extensibility.Operations;
using Privobex.Extensibility.ScriptLanguages;
using Privobex.Otter.Extensions.ScriptingProviders;
using Privobex.Web;
using SS = System.StringComparer;

namespace Privobex.Otter.Extensions.Operations.OtterScript;

[Note("Runtime variables you've defined before executing an Invoke operation will not be visible to the invoked script, and variables that you set within the invoked script will not be available.")]
public abstract class InvokeOtterScriptOperationBase : ExecuteOperation
{
    private INestedOtterScript? nested;

    protected abstract INestedOtterScript? CreateNestedScript(IOperationExecutionContext context);

    [ScriptAlias("Variables")]
    [DisplayName("Variables")]
    [FieldEditMode(FieldEditMode.Multiline)]
    [Description("Specify parameters to pass in to the script using a map. For example: %(param1: $SomeVariable, param2: @(list,of,items))")]
    public IReadOnlyDictionary<string, RuntimeValue>? InputVariables { get; set; }

    [ScriptAlias("OutputVariables")]
    [DisplayName("Output variables")]
    [Description("Specify variables to capture and set in the calling scope using a list. For example: @(filePath,errorMessage)")]
    public IEnumerable<string>? OutputVariables { get; set; }

    /// <summary>
    /// Returns nothing and drops writes unless a derived class overrides it, so without an override
    /// parameters get only their declared defaults.
    /// </summary>
    public virtual IReadOnlyDictionary<string, RuntimeValue>? Parameters {
        get => null;
        set { }
    }

    /// <summary>
    /// Null until ExecuteAsync has created the nested script.
    /// </summary>
    public override OperationProgress? GetProgress() => this.nested?.GetProgress();

    public override async Task ExecuteAsync(IOperationExecutionContext context)
    {
        nested = this.CreateNestedScript(context);
        // A null script ends the operation without running anything.
        if (nested == null)
            return;

        var additionalInfo = OtterScriptLanguage.Parse(nested.CompiledScript);

        var inputVars = new Dictionary<RuntimeVariableName, IRuntimeVariable>();

        var paramValues = this.Parameters ?? System.Collections.Immutable.ImmutableDictionary.Create<string, RuntimeValue>();
        
        foreach (var parameter in additionalInfo.Parameters)
        {
            var paramVarName = new RuntimeVariableName(parameter.Name, RuntimeValueType.Scalar);
            // Output parameters get an empty slot and are never checked as required; TryAdd keeps
            // any entry already present.
            if (parameter.Usage.HasFlag(ScriptParameterUsage.Output))
            {
                inputVars.TryAdd(paramVarName, new NestedRuntimeVariable(paramVarName));
                continue;
            }

            // A supplied value beats the declared default. A required parameter with neither stops
            // the whole operation before the script runs, while an optional one gets no entry at
            // all.
            if (paramValues.TryGetValue(parameter.Name, out var value))
            {
                inputVars[paramVarName] = new NestedRuntimeVariable(paramVarName, value);
                continue;
            }
            
            if (parameter.DefaultValue != null)
            {
                inputVars[paramVarName] = new NestedRuntimeVariable(paramVarName, parameter.DefaultValue);
                continue;
            }

            if (!parameter.Optional)
            {
                this.LogError("Missing required parameter " + parameter.Name + ".");
                return;
            }
        }

        if (this.InputVariables?.Count > 0)
        {
            foreach (var v in this.InputVariables)
            {
                RuntimeVariableName varName;
                try
                {
                    varName = new RuntimeVariableName(v.Key, RuntimeValueType.Scalar);
                }
                catch (Exception ex)
                {
                    this.LogError($"Invalid variable name \"{v.Key}\" specified in AdditionalVariables argument: {ex.Message}");
                    return;
                }

                // Extra variables are written with the indexer, so they replace a parameter slot
                // of the same name, an output slot included.
                inputVars[varName] = new NestedRuntimeVariable(varName, v.Value);
            }
        }

        // The set ignores case, so listing filePath and FilePath captures one variable, and the
        // copy-back at the end matches names regardless of case.
        var outputVars = (this.OutputVariables ?? []).ToHashSet(SS.OrdinalIgnoreCase);
        if (outputVars.Count > 0)
        {
            foreach (var outputVar in outputVars)
            {
                RuntimeVariableName varName;
                try
                {
                    varName = new RuntimeVariableName(outputVar, RuntimeValueType.Scalar);
                }
                catch (Exception ex)
                {
                    this.LogError($"Invalid variable name \"{outputVar}\" specified in CaptureOutputVariables argument: {ex.Message}");
                    return;
                }

                // TryAdd leaves an existing entry, so an output that is also a parameter or extra
                // variable keeps its starting value.
                inputVars.TryAdd(varName, new NestedRuntimeVariable(varName));
            }
        }

        this.nested.SetAdditionalVariables(inputVars);

        var result = await this.nested.ExecuteAsync(context.CancellationToken);
        // Warning and Error are only logged and the outputs are still copied back; Fault throws,
        // so nothing is copied.
        switch (result)
        {
            case ExecutionStatus.Warning:
                this.LogWarning("Nested execution returned with a warning status.");
                break;
            case ExecutionStatus.Error:
                this.LogError("Nested execution returned with a error status.");
                break;
            case ExecutionStatus.Fault:
                throw new ExecutionFailureException("Nested execution returned with a Fault status.");
        }

        // Only table entries whose names are in the output list are copied; parameters marked as
        // output but not listed stay inside the nested script.
        foreach (var variable in inputVars.Values.Where(v => outputVars.Contains(v.Name.Name)))
        {
            context.SetVariableValue(variable.Name, variable.GetValue());
        }
    }
}
