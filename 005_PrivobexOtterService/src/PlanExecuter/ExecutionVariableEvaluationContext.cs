/*
 * Resolves variable and function references while a plan executes. Variable lookups check an
 * optional caller-supplied dictionary first and then fall back to the executer context. For a
 * function call, it looks up an extension type by name and creates an instance. It fills the
 * instance's indexed parameter properties, and any variadic property, from the argument list by
 * reflection. It then evaluates the instance against the operation context and converts a scalar
 * or list result toward the type the caller asked for.
 */
using System.Collections;
using System.ComponentModel;
using System.Reflection;
using Privobex.ExecutionEngine;
using Privobex.ExecutionEngine.Executer;
using Privobex.ExecutionEngine.Variables;
using Privobex.Extensibility.VariableFunctions;

namespace Privobex.Otter.Service.PlanExecuter;

internal sealed class ExecutionVariableEvaluationContext : IVariableEvaluationContext
{
    private readonly IExecuterContext executerContext;
    private readonly OperationExecutionContext operationContext;
    private readonly IReadOnlyDictionary<string, RuntimeValue>? additionalVariables;

    public ExecutionVariableEvaluationContext(OperationExecutionContext operationContext, IExecuterContext executerContext, IReadOnlyDictionary<string, RuntimeValue>? additionalVariables = null)
    {
        this.operationContext = operationContext;
        this.executerContext = executerContext;
        this.additionalVariables = additionalVariables;
    }

    /// <summary>
    /// Blocks on the async path, so synchronous and asynchronous callers share one implementation.
    /// </summary>
    public RuntimeValue? TryEvaluateFunction(RuntimeVariableName functionName, IReadOnlyList<RuntimeValue> arguments)
        => this.TryEvaluateFunctionAsync(functionName, arguments).GetAwaiter().GetResult();

    public async ValueTask<RuntimeValue?> TryEvaluateFunctionAsync(RuntimeVariableName functionName, IReadOnlyList<RuntimeValue> arguments)
    {
        var function = GetVariableFunctionInternal(functionName, arguments);
        if (function == null)
            return null;
        // Async functions are awaited and other functions run synchronously; both results go
        // through the same conversion to the requested type.
        if (function is IAsyncVariableFunction asyncFunction)
        {
            var expectedReturnType = functionName.Type;
            var result = await asyncFunction.EvaluateAsync(this.operationContext).ConfigureAwait(false);
            return CoerceReturnValue(expectedReturnType, result);
        }
        return CoerceReturnValue(functionName.Type, function.Evaluate(this.operationContext));
    }

    public RuntimeValue? TryGetVariableValue(RuntimeVariableName variableName)
    {
        // The match is by name only, so an additional variable hides an executer variable of the
        // same name whatever type the reference asked for.
        if (this.additionalVariables != null && this.additionalVariables.TryGetValue(variableName.Name, out var value))
            return value;

        return this.executerContext.GetVariableValue(variableName);
    }

    public ValueTask<RuntimeValue?> TryGetVariableValueAsync(RuntimeVariableName variableName)
        => new(this.TryGetVariableValue(variableName));

    /// <summary>
    /// Only scalar-to-list and list-to-scalar mismatches are converted; any other mismatch, or a
    /// conversion that cannot apply, returns the value unchanged.
    /// </summary>
    private static RuntimeValue CoerceReturnValue(RuntimeValueType expectedType, RuntimeValue value)
    {
        if (value.ValueType == expectedType)
            return value;

        switch ((value.ValueType, expectedType))
        {
            case (RuntimeValueType.Scalar, RuntimeValueType.Enumerable):
                // A null or empty string becomes an empty list rather than a list holding one
                // empty item; "a" becomes ["a"].
                return string.IsNullOrEmpty(value.AsString())
                    ? new RuntimeValue([])
                    : new RuntimeValue([value]);
            case (RuntimeValueType.Enumerable, RuntimeValueType.Scalar):
                return TryCoerceEnumerableToScalar(value, out var coercedValue)
                    ? coercedValue
                    : value;
            default:
                return value;
        }
    }

    private static VariableFunction? GetVariableFunctionInternal(RuntimeVariableName functionName, IReadOnlyList<RuntimeValue> arguments)
    {
        ArgumentNullException.ThrowIfNull(functionName);
        ArgumentNullException.ThrowIfNull(arguments);

        var functionType = ExtensionsManager.TryGetVariableFunction(functionName.Name);
        if (functionType == null)
            return null;

        // A new instance is made on each call, so parameter values set below never carry over
        // between evaluations; the type needs a public parameterless constructor.
        var functionInstance = (VariableFunction)Activator.CreateInstance(functionType)!;

        // Only properties marked as function parameters count, and they are ordered by their
        // declared Index so positional arguments map to them in that order.
        var parameterProperties = functionType.GetProperties()
            .Select(p => new { Property = p, Attribute = p.GetCustomAttribute<VariableFunctionParameterAttribute>() })
            .Where(a => a.Attribute != null)
            .Select(a => new { a, DisplayName = a.Property.GetCustomAttribute<DisplayNameAttribute>() })
            .OrderBy(a => a.a.Attribute!.Index)
            .Select(a => new { a.a.Property, a.a.Attribute!.Optional, a.DisplayName?.DisplayName })
            .ToList();

        // Arguments beyond the declared parameters go to the variadic property; with 2 parameters
        // and 4 arguments, both parameters are set and arguments 3 and 4 go on.
        var providedArgs = Math.Min(parameterProperties.Count, arguments.Count);
        for (int i = 0; i < providedArgs; i++)
        {
            var runtimeArg = arguments[i];
            var param = parameterProperties[i];

            object? coercedValue = ScriptPropertyMapper.CoerceValue(runtimeArg, param.Property);
            param.Property.SetValue(functionInstance, coercedValue);
        }

        if (providedArgs < parameterProperties.Count)
        {
            // Only the first required parameter with no argument is reported, by its display name
            // when one is given.
            var missingParam = parameterProperties.Skip(providedArgs).FirstOrDefault(p => !p.Optional);
            if (missingParam != null)
                throw new VariableFunctionArgumentMissingException(missingParam.DisplayName ?? missingParam.Property.Name);
        }

        var variadicAttribute = functionType.GetCustomAttribute<VariadicVariableFunctionAttribute>();
        if (variadicAttribute is not null)
        {
            var variadicProp = functionType.GetProperty(variadicAttribute.VariadicPropertyName);
            if (variadicProp is not null)
            {
                var innerType = ScriptPropertyMapper.GetEnumerableType(variadicProp.PropertyType);
                if (innerType is not null)
                {
                    // Builds a List of the property's element type so each converted argument can
                    // be added through the non-generic IList.
                    var list = (IList)Activator.CreateInstance(typeof(List<>).MakeGenericType(innerType))!;
                    foreach (var arg in arguments.Skip(providedArgs))
                        list.Add(ScriptPropertyMapper.CoerceValue(arg, variadicProp, innerType));

                    variadicProp.SetValue(functionInstance, list);
                }
            }
        }

        return functionInstance;
    }

    /// <summary>
    /// Returns false when the list holds several items or one non-scalar item; an empty list counts
    /// as the empty string.
    /// </summary>
    internal static bool TryCoerceEnumerableToScalar(RuntimeValue value, out RuntimeValue coercedValue)
    {
        var values = value.AsEnumerable().ToList();
        if (values.Count == 0)
        {
            coercedValue = string.Empty;
            return true;
        }
        else if (values.Count == 1 && values[0].ValueType == RuntimeValueType.Scalar)
        {
            coercedValue = values[0];
            return true;
        }
        else
        {
            coercedValue = default;
            return false;
        }
    }
}
