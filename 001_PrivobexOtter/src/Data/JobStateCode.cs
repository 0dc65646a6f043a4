namespace Privobex.Otter.Data;

public static partial class Domains
{
    /// <summary>
    /// Five codes; adding a state means extending GetName, TryParseName and the values array
    /// together, or the new code fails validation.
    /// </summary>
    [Privobex.Data.DbDataDomain]
    public static class JobStateCode
    {
        public const string Pending = "P"; // "Pending"
        public const string Running = "R"; // "Running"
        public const string Completed = "C"; // "Completed"
        public const string CompletedSuccess = Completed;
        public const string Faulted = "F"; // "Faulted"
        public const string Disabled = "D"; // "Disabled"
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
            "P" => "Pending",
            "R" => "Running",
            "C" => "Completed",
            "F" => "Faulted",
            "D" => "Disabled",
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

            // Case-insensitive match, so "faulted" yields "F"; whitespace is not trimmed.
            var code = name switch
            {
                _ when name.Equals("Pending", StringComparison.OrdinalIgnoreCase) => "P",
                _ when name.Equals("Running", StringComparison.OrdinalIgnoreCase) => "R",
                _ when name.Equals("Completed", StringComparison.OrdinalIgnoreCase) => "C",
                _ when name.Equals("Faulted", StringComparison.OrdinalIgnoreCase) => "F",
                _ when name.Equals("Disabled", StringComparison.OrdinalIgnoreCase) => "D",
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
        private static readonly System.Collections.ObjectModel.ReadOnlyCollection<string> values = Array.AsReadOnly(new string[] { "P", "R", "C", "F", "D" });
    }
}
