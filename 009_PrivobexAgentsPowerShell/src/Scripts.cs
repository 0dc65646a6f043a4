/*
 * Supplies the text of PowerShell scripts embedded as resources in this assembly, read from the
 * resource stream anew on every property access.
 */
using System.IO;
using System.Runtime.CompilerServices;
using Privobex;

namespace Privobex.Agents.PowerShell
{
    internal static class Scripts
    {
        /// <summary>
        /// Each property loads the embedded script named after itself; CreateZip reads
        /// Privobex.Agents.PowerShell.Scripts.CreateZip.ps1.
        /// </summary>
        public static string CreateZip => GetScript();
        public static string ExecuteJob => GetScript();
        public static string ExecuteProcess => GetScript();
        public static string ExtractZip => GetScript();
        public static string FileCopyBatch => GetScript();
        public static string InvokeMethod => GetScript();

        private static string GetScript([CallerMemberName]string name = null)
        {
            // If no resource has this name, GetManifestResourceStream returns null and the
            // StreamReader constructor throws ArgumentNullException.
            using (var r = typeof(PowerShellFileOperationsExecuter).Assembly.GetManifestResourceStream("Privobex.Agents.PowerShell.Scripts." + name + ".ps1"))
            using (var sr = new StreamReader(r, PrivobexLib.UTF8Encoding))
            {
                return sr.ReadToEnd();
            }
        }
    }
}
