/*
 * Immutable runtime variable that pairs a name with a value whose type must match the type the
 * name declares.
 */
using System;
using Privobex.ExecutionEngine;
using Privobex.ExecutionEngine.Executer;

namespace Privobex.Otter.Service.PlanExecuter
{
    internal sealed class ExecutionVariable : IRuntimeVariable
    {
        private RuntimeValue value;

        public ExecutionVariable(RuntimeVariableName name, RuntimeValue value)
        {
            if (name == null)
                throw new ArgumentNullException(nameof(name));
            // A value whose type differs from the name's declared type is rejected here, so
            // GetValue can return the stored value without checking.
            if (name.Type != value.ValueType)
                throw new ArgumentException("Invalid variable value type.");
            this.Name = name;
            this.value = value;
        }

        public RuntimeVariableName Name { get; }

        public RuntimeValue GetValue()
        {
            return this.value;
        }
    }
}
