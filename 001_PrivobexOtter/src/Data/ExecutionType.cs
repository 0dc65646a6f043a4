namespace Privobex.Otter.Data;

public static partial class Domains
{
    /// <summary>
    /// "C" means Routine Configuration here, while other domains use "C" for Current or Completed,
    /// so a code is meaningful only with its domain.
    /// </summary>
    [Privobex.Data.DbDataDomain]
    public static class ExecutionType
    {
        public const string RoutineConfiguration = "C"; // "Routine Configuration"
        public const string Job = "J"; // "Job"
        public const string General = "G"; // "General"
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
            "C" => "Routine Configuration",
            "J" => "Job",
            "G" => "General",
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

            // The label with a space must match in full, "routine configuration" in any case;
            // "RoutineConfiguration" without the space does not match.
            var code = name switch
            {
                _ when name.Equals("Routine Configuration", StringComparison.OrdinalIgnoreCase) => "C",
                _ when name.Equals("Job", StringComparison.OrdinalIgnoreCase) => "J",
                _ when name.Equals("General", StringComparison.OrdinalIgnoreCase) => "G",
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
        /// Must hold exactly the codes GetName accepts; order here is the enumeration order.
        /// </summary>
        private static readonly System.Collections.ObjectModel.ReadOnlyCollection<string> values = Array.AsReadOnly(new string[] { "C", "J", "G" });
    }
}
