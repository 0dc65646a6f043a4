/*
 * Marks a property with an expression string, which is stored unchanged and returned by
 * Expression. A property may carry only one, and derived overrides do not inherit it.
 */
using System;

namespace Privobex.Web.DP
{
    [AttributeUsage(AttributeTargets.Property, Inherited = false, AllowMultiple = false)]
    public sealed class DpComputedAttribute : Attribute
    {
        private readonly string expression;

        public DpComputedAttribute(string expression)
        {
            this.expression = expression;
        }

        public string Expression => this.expression;
    }
}
