namespace Privobex.Otter.Data;

public static partial class Domains
{
    /// <summary>
    /// Codes are stored as single letters; GetName, TryParseName and the values array must list the
    /// same codes, or a stored code will fail validation or parsing.
    /// </summary>
    [Privobex.Data.DbDataDomain]
    public static class ExecutionRunState
    {
        public const string Pending = "P"; // "Pending"
        public const string Executing = "X"; // "Executing"
        public const string Completed = "C"; // "Completed"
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
            "X" => "Executing",
            "C" => "Completed",
            _ => throw new ArgumentOutOfRangeException(nameof(code))
        };
        /// <summary>
        /// Validates the specified code, which may not be null/empty/whitespace.
        /// </summary>
        /// <param name="code">Code to validate.</param>
        /// <exception cref="ArgumentOutOfRangeException">code does not exist in this data domain.</exception>
        public static void Validate(string code) => _ = GetName(code);

        /// <summary>
        /// Returns null for a null, empty or unknown label instead of throwing; the error is
        /// discarded.
        /// </summary>
        public static string? TryParseName(string name) => TryParseName(name, out _);
        /// <summary>
        /// Throws ArgumentNullException for null or empty input and ArgumentException for an
        /// unknown label.
        /// </summary>
        public static string ParseName(string name) => TryParseName(name, out var error) ?? throw error!;
        /// <summary>
        /// Matching is case-insensitive, so "pending" yields "P", but surrounding whitespace is not
        /// trimmed.
        /// </summary>
        private static string? TryParseName(string? name, out Exception? error)
        {
            if (string.IsNullOrEmpty(name))
            {
                error = new ArgumentNullException(nameof(name));
                return null;
            }

            var code = name switch
            {
                _ when name.Equals("Pending", StringComparison.OrdinalIgnoreCase) => "P",
                _ when name.Equals("Executing", StringComparison.OrdinalIgnoreCase) => "X",
                _ when name.Equals("Completed", StringComparison.OrdinalIgnoreCase) => "C",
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
        /// Order here is the order GetValues and ToArray return; ToArray copies, so callers cannot
        /// change this list.
        /// </summary>
        private static readonly System.Collections.ObjectModel.ReadOnlyCollection<string> values = Array.AsReadOnly(new string[] { "P", "X", "C" });
    }
}
