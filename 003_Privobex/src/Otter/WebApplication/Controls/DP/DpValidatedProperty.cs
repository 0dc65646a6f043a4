/*
 * Pairs a property name with its validator object.
 */
namespace Privobex.Otter.WebApplication.Controls.DP
{
    public class DpValidatedProperty
    {
        public string Name { get; set; }
        public object Validator { get; set; }
    }
}
