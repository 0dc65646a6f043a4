#nullable enable
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading.Tasks;

namespace Privobex;

/// <summary>
/// Process-wide facts about the running application.
/// </summary>
public static partial class PrivobexLib
{
    /// <summary>
    /// UTF-8 without a byte order mark.
    /// </summary>
    public static readonly Encoding UTF8Encoding = new System.Text.UTF8Encoding(false);

    public static string ApplicationName { get; set; } = "Privobex";
    public static Version ApplicationVersion { get; set; } = new(0, 0, 0, 0);

    public static Task NullTask => Task.CompletedTask;

    /// <summary>
    /// Returns the operating system's own description of itself (e.g. PRETTY_NAME of /etc/os-release on Linux).
    /// </summary>
    public static async Task<string> GetFriendlyOSNameAsync()
    {
        if (OperatingSystem.IsLinux())
        {
            try
            {
                foreach (var line in await File.ReadAllLinesAsync("/etc/os-release").ConfigureAwait(false))
                {
                    if (line.StartsWith("PRETTY_NAME=", StringComparison.Ordinal))
                        return line["PRETTY_NAME=".Length..].Trim('"');
                }
            }
            catch (IOException)
            {
            }
            catch (UnauthorizedAccessException)
            {
            }
        }

        return RuntimeInformation.OSDescription;
    }
}
