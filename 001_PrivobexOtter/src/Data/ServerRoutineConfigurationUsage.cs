using System.ComponentModel;

namespace Privobex.Otter.Data;

public static partial class Domains
{
    /// <summary>
    /// The Description attributes repeat the labels in GetName and TryParseName; all three must
    /// change together or display and parsing disagree.
    /// </summary>
    [Privobex.Data.DbDataDomain]
    public static class ServerRoutineConfigurationUsage
    {
        [Description("Do not detect")]
        public const string None = "N"; // "Do not detect"
        [Description("Verify / report only")]
        public const string VerifyOnly = "V"; // "Verify / report only"
        [Description("Remediate On-demand")]
        public const string ManuallyRemediate = "M"; // "Remediate On-demand"
        [Description("Remediate Immediately")]
        public const string AutomaticallyRemediate = "A"; // "Remediate Immediately"
        /// <summary>
        /// Gets an enumerator over all values in this data domain.
        /// </summary>
        /// <returns>IEnumerable<string>.</returns>
        public static IEnumerable<string> GetValues() => values;
        /// <summary>
        /// Returns an array of all values in this data domain.
        /// </summary>
        /// <returns>An array of all values in this data domain.</returns>
        public static string[] ToArray() => [.. values];
        /// <summary>
        /// Gets a label corresponding to the specified code.
        /// </summary>
        /// <param name="code">Code to look up.</param>
        /// <returns>The label corresponding to the specified code.</returns>
        /// <exception cref="ArgumentOutOfRangeException">code does not exist in this data domain.</exception>
        public static string GetName(string code) => code switch
        {
            "N" => "Do not detect",
            "V" => "Verify / report only",
            "M" => "Remediate On-demand",
            "A" => "Remediate Immediately",
            _ => throw new ArgumentOutOfRangeException(nameof(code))
        };
        /// <summary>
        /// Validates the specified code, which may not be null/empty/whitespace.
        /// </summary>
        /// <param name="code">Code to validate.</param>
        /// <exception cref="ArgumentOutOfRangeException">code does not exist in this data domain.</exception>
        public static void Validate(string code) => _ = GetName(code);

        /// <summary>
        /// Returns null for a null, empty or unknown label rather than throwing.
        /// </summary>
        public static string? TryParseName(string name) => TryParseName(name, out _);
        /// <summary>
        /// Throws ArgumentNullException for null or empty input and ArgumentException for an
        /// unknown label.
        /// </summary>
        public static string ParseName(string name) => TryParseName(name, out var error) ?? throw error!;
        private static string? TryParseName(string? name, out Exception? error)
        {
            if (string.IsNullOrEmpty(name))
            {
                error = new ArgumentNullException(nameof(name));
                return null;
            }

            // Labels contain spaces and a slash and must match in full, ignoring case; "verify /
            // REPORT only" yields "V", "Verify/report only" yields null.
            var code = name switch
            {
                _ when name.Equals("Do not detect", StringComparison.OrdinalIgnoreCase) => "N",
                _ when name.Equals("Verify / report only", StringComparison.OrdinalIgnoreCase) => "V",
                _ when name.Equals("Remediate On-demand", StringComparison.OrdinalIgnoreCase) => "M",
                _ when name.Equals("Remediate Immediately", StringComparison.OrdinalIgnoreCase) => "A",
                _ => null
            };

            if (code == null)
            {
                error = new ArgumentException($"Domain name {name} is not valid.");
                return null;
            }

            error = null;
            return code;
        }

        /// <summary>
        /// Must hold exactly the codes GetName accepts; the order runs from no detection to
        /// immediate remediation.
        /// </summary>
        private static readonly System.Collections.ObjectModel.ReadOnlyCollection<string> values = Array.AsReadOnly(new string[] { "N", "V", "M", "A" });
    }
}
