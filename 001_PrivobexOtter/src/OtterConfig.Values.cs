using System.Globalization;
using System.Runtime.CompilerServices;

namespace Privobex.Otter;

/// <summary>
/// Typed reads and writes for the settings classes; each class keeps its own key prefix by
/// passing the key to its own string ReadValue and WriteValue.
/// </summary>
public static partial class OtterConfig
{
    /// <summary>
    /// Blank text reads as null, the same as unparsable text, so callers cannot tell a missing
    /// value from a malformed one.
    /// </summary>
    private static T? ParseValue<T>(string? value) where T : struct, IParsable<T>
    {
        if (string.IsNullOrWhiteSpace(value))
            return null;

        // RoundtripKind keeps the kind written by the "O" format, so a value ending in Z reads
        // back as UTC.
        if (typeof(T) == typeof(DateTime))
            return DateTime.TryParse(value, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var date) ? (T)(object)date : null;

        // Invariant culture on both read and write keeps values portable across machines: 1.5 is
        // stored as "1.5", never "1,5".
        return T.TryParse(value, CultureInfo.InvariantCulture, out var result) ? result : null;
    }

    private static string? FormatValue<T>(T value)
    {
        return value switch
        {
            null => null,
            DateTime date => date.ToUniversalTime().ToString("O"),
            IFormattable formattable => formattable.ToString(null, CultureInfo.InvariantCulture),
            _ => value.ToString()
        };
    }

    public static partial class Agents
    {
        /// <summary>
        /// CallerMemberName makes the calling property's name the key, so renaming a property
        /// changes the setting it reads and writes. The other classes below follow the same
        /// pattern.
        /// </summary>
        private static T? ReadValue<T>([CallerMemberName] string? key = null) where T : struct, IParsable<T> => ParseValue<T>(ReadValue(key));
        private static void WriteValue<T>(T value, [CallerMemberName] string? key = null) => WriteValue(FormatValue(value), key);
    }

    public static partial class Diagnostics
    {
        private static T? ReadValue<T>([CallerMemberName] string? key = null) where T : struct, IParsable<T> => ParseValue<T>(ReadValue(key));
        private static void WriteValue<T>(T value, [CallerMemberName] string? key = null) => WriteValue(FormatValue(value), key);
    }

    public static partial class Execution
    {
        private static T? ReadValue<T>([CallerMemberName] string? key = null) where T : struct, IParsable<T> => ParseValue<T>(ReadValue(key));
        private static void WriteValue<T>(T value, [CallerMemberName] string? key = null) => WriteValue(FormatValue(value), key);
    }

    public static partial class InfrastructureSync
    {
        private static T? ReadValue<T>([CallerMemberName] string? key = null) where T : struct, IParsable<T> => ParseValue<T>(ReadValue(key));
        private static void WriteValue<T>(T value, [CallerMemberName] string? key = null) => WriteValue(FormatValue(value), key);
    }

    public static partial class Licensing
    {
        private static T? ReadValue<T>([CallerMemberName] string? key = null) where T : struct, IParsable<T> => ParseValue<T>(ReadValue(key));
        private static void WriteValue<T>(T value, [CallerMemberName] string? key = null) => WriteValue(FormatValue(value), key);
    }

    public static partial class Onboarding
    {
        private static T? ReadValue<T>([CallerMemberName] string? key = null) where T : struct, IParsable<T> => ParseValue<T>(ReadValue(key));
        private static void WriteValue<T>(T value, [CallerMemberName] string? key = null) => WriteValue(FormatValue(value), key);
    }

    public static partial class Proxy
    {
        private static T? ReadValue<T>([CallerMemberName] string? key = null) where T : struct, IParsable<T> => ParseValue<T>(ReadValue(key));
        private static void WriteValue<T>(T value, [CallerMemberName] string? key = null) => WriteValue(FormatValue(value), key);
    }

    public static partial class Saml
    {
        private static T? ReadValue<T>([CallerMemberName] string? key = null) where T : struct, IParsable<T> => ParseValue<T>(ReadValue(key));
        private static void WriteValue<T>(T value, [CallerMemberName] string? key = null) => WriteValue(FormatValue(value), key);
    }

    public static partial class Service
    {
        private static T? ReadValue<T>([CallerMemberName] string? key = null) where T : struct, IParsable<T> => ParseValue<T>(ReadValue(key));
        private static void WriteValue<T>(T value, [CallerMemberName] string? key = null) => WriteValue(FormatValue(value), key);
    }

    public static partial class Smtp
    {
        private static T? ReadValue<T>([CallerMemberName] string? key = null) where T : struct, IParsable<T> => ParseValue<T>(ReadValue(key));
        private static void WriteValue<T>(T value, [CallerMemberName] string? key = null) => WriteValue(FormatValue(value), key);
    }

    public static partial class Web
    {
        private static T? ReadValue<T>([CallerMemberName] string? key = null) where T : struct, IParsable<T> => ParseValue<T>(ReadValue(key));
        private static void WriteValue<T>(T value, [CallerMemberName] string? key = null) => WriteValue(FormatValue(value), key);
    }
}
