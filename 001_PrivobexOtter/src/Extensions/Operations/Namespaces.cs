/*
 * Holds namespace names as string constants, and each constant's value is the same as its own
 * name.
 */
namespace Privobex.Otter.Extensions.Operations
{
    /// <summary>
    /// Being internal, these constants are visible only inside this assembly.
    /// </summary>
    internal static class Namespaces
    {
        public const string DotNet = "DotNet";
        public const string Files = "Files";
        public const string IIS = "IIS";
        public const string Otter = "Otter";
        public const string PowerShell = "PowerShell";
        public const string ProGet = "ProGet";

        public const string Network = "Network";
        public const string Windows = "Windows";
    }
}
