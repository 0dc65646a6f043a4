/*
 * Pairs a model property name with its computed function, one entry for each property marked with
 * DpComputedAttribute.
 */
namespace Privobex.Otter.WebApplication.Controls.DP
{
    [Privobex.Undisclosed]
    public class DpComputedProperty
    {
        public string Name { get; set; }

        /// <summary>
        /// Holds the JavaScript function built from the attribute's expression.
        /// </summary>
        public object Computed { get; set; }
    }
}
