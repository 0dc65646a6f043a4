/*
 * Attaches a JavaScript expression to a model property; DpModelInfo.Get wraps it in a function and
 * sends it to the client as a computed value.
 */
using System;

namespace Privobex.Otter.WebApplication.Controls.DP
{
    [AttributeUsage( AttributeTargets.Property, Inherited = false, AllowMultiple = false )]
    [Privobex.Undisclosed]
    public sealed class DpComputedAttribute : Attribute
    {
        public DpComputedAttribute( string expression )
        {
            Expression = expression;
        }

        public string Expression { get; }
    }
}
