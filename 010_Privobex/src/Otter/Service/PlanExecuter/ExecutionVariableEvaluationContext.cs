/*
 * Resolves variables and named functions while a plan operation runs. A variable lookup checks the
 * optional extra dictionary first and then falls back to the executer context. A function call
 * looks up a registered function type by name and creates an instance. It fills the parameter
 * properties from the positional arguments in parameter-index order, and can gather any leftover
 * arguments into a variadic list property. It then evaluates the function against the operation
 * context.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using Privobex.Diagnostics;
using Privobex.ExecutionEngine;
using Privobex.ExecutionEngine.Executer;
using Privobex.ExecutionEngine.Variables;
using Privobex.Extensibility.VariableFunctions;
using Privobex.Otter.Extensions;

#nullable enable

namespace Privobex.Otter.Service.PlanExecuter
{
    internal sealed class ExecutionVariableEvaluationContext : IVariableEvaluationContext
    {
        private readonly IExecuterContext executerContext;
        private readonly OperationExecutionContext operationContext;
        /// <summary>
        /// Matched by the variable's Name, so an entry here shadows an executer variable of the
        /// same name.
        /// </summary>
        private readonly IReadOnlyDictionary<string, RuntimeValue>? additionalVariables;

        public ExecutionVariableEvaluationContext(OperationExecutionContext operationContext, IExecuterContext executerContext, IReadOnlyDictionary<string, RuntimeValue>? additionalVariables = null)
        {
            this.operationContext = operationContext;
            this.executerContext = executerContext;
            this.additionalVariables = additionalVariables;
        }

        public RuntimeValue? TryEvaluateFunction(RuntimeVariableName functionName, IList<RuntimeValue> arguments)
        {
            var func = this.GetVariableFunctionInternal(functionName, arguments);
            if (func == null)
                return null;

            if (func is IAsyncVariableFunction aFunc)
            {
                // The synchronous path blocks on the async function. GetAwaiter().GetResult()
                // rethrows the original exception instead of an AggregateException.
                return aFunc.EvaluateAsync(this.operationContext).GetAwaiter().GetResult();
            }
            else
            {
                return func.Evaluate(this.operationContext);
            }
        }

        public async Task<RuntimeValue?> TryEvaluateFunctionAsync(RuntimeVariableName functionName, IList<RuntimeValue> arguments)
        {
            var func = this.GetVariableFunctionInternal(functionName, arguments);
            if (func == null)
                return null;

            if (func is IAsyncVariableFunction aFunc)
            {
                return await aFunc.EvaluateAsync(this.operationContext).ConfigureAwait(false);
            }
            else
            {
                return func.Evaluate(this.operationContext);
            }
        }
        public RuntimeValue? TryGetVariableValue(RuntimeVariableName variableName)
        {
            if (this.additionalVariables != null && this.additionalVariables.TryGetValue(variableName.Name, out var value))
                return value;

            return this.executerContext.GetVariableValue(variableName);
        }
        public ValueTask<RuntimeValue?> TryGetVariableValueAsync(RuntimeVariableName variableName)
        {
            // Lookups never await, so the value is wrapped in an already-completed ValueTask.
            return new ValueTask<RuntimeValue?>(this.TryGetVariableValue(variableName));
        }

        private VariableFunction? GetVariableFunctionInternal(RuntimeVariableName functionName, IList<RuntimeValue> arguments)
        {
            if (functionName == null)
                throw new ArgumentNullException(nameof(functionName));
            if (arguments == null)
                throw new ArgumentNullException(nameof(arguments));

            var funcType = ExtensionsManager.TryGetVariableFunction(functionName.Name);
            // An unregistered name yields null rather than an error, and both evaluate methods
            // pass that null straight back.
            if (funcType == null)
                return null;

            var func = (VariableFunction)Activator.CreateInstance(funcType);
            // Only properties carrying VariableFunctionParameterAttribute take part, sorted by its
            // Index. The DisplayName, when present, labels the missing-argument error.
            var properties = funcType.GetProperties()
                .Select(p => new
                {
                    Property = p,
                    Parameter = p.GetCustomAttribute<VariableFunctionParameterAttribute>()
                })
                .Where(a => a.Parameter != null)
                .Select(a => new { a.Parameter, a.Property, DisplayName = a.Property.GetCustomAttribute<DisplayNameAttribute>() })
                .OrderBy(p => p.Parameter!.Index)
                .Select(a => new { a.Property, a.Parameter!.Optional, DisplayName = a.DisplayName?.DisplayName })
                .ToList();

            // Binds only as many positions as both lists share. With 3 parameters and 5 arguments,
            // the first 3 are bound and 2 remain for the variadic property. With 3 parameters and
            // 2 arguments, the third parameter stays unset and goes to the optional check.
            var maxIndex = Math.Min(properties.Count, arguments.Count);
            for (int i = 0; i < maxIndex; i++)
            {
                var value = arguments[i];
                var prop = properties[i];

                var coerced = ScriptPropertyMapper.CoerceValue(value, prop.Property);
                prop.Property.SetValue(func, coerced);
            }

            if (maxIndex < properties.Count)
            {
                // The first non-optional unbound parameter is reported, even when optional ones
                // come before it.
                var missingArg = properties.Skip(maxIndex).FirstOrDefault(p => !p.Optional);
                if (missingArg != null)
                {
                    throw new VariableFunctionArgumentMissingException(missingArg.DisplayName ?? missingArg.Property.Name);
                }
            }

            // Arguments beyond the bound parameters go here. Without this attribute they are
            // dropped.
            var variadicAttr = funcType.GetCustomAttribute<VariadicVariableFunctionAttribute>();
            if (variadicAttr != null)
            {
                var property = funcType.GetProperty(variadicAttr.VariadicPropertyName);
                if (property != null)
                {
                    // The property is left unset when its name does not resolve or its type yields
                    // no element type.
                    var elementType = ScriptPropertyMapper.GetEnumerableType(property.PropertyType);
                    if (elementType != null)
                    {
                        // A concrete List<T> of the element type is built even when no arguments
                        // remain, so the property then gets an empty list. Each value is coerced
                        // to the element type.
                        var variadicList = (System.Collections.IList)Activator.CreateInstance(typeof(List<>).MakeGenericType(elementType));

                        foreach (var value in arguments.Skip(maxIndex))
                        {
                            variadicList.Add(ScriptPropertyMapper.CoerceValue(value, property, elementType));
                        }

                        property.SetValue(func, variadicList);
                    }
                }
            }

            return func;
        }
    }
}
