/*
 * Holds one parsed command-line token with its option value, flag state and raw text.
 */
namespace Privobex.Consolation
{
    internal sealed class ProcessedArgument
    {
        public string Name { get; set; }
        public bool IsOption { get; set; }
        public string OptionValue { get; set; }
        public bool? EnableDisable { get; set; }
        public string RawValue { get; set; }
    }
}
