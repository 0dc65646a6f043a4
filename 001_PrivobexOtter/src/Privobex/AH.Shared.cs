/*
 * Holds a process wait that drains standard output and error alongside process exit, and a typed
 * configuration base whose static readers and writers turn the calling member name into a dotted
 * key. The key prefix is built once per TConfig from its nesting chain, so a property Port on
 * nested type Outer.Inner reads "Outer.Inner.Port". Reads come from a cached, case-insensitive
 * dictionary loaded by InternalConfig. Every write stores the value through DB, then invalidates
 * that cache and the OtterConfig cache so later reads reload. Integer, date and version readers
 * return null for blank or unparsable text rather than throwing.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using Privobex.Otter.Data;

#nullable enable
namespace Privobex
{
    public static class ProcessExtensions
    {
        /// <summary>
        /// Asynchronously waits for the specified <see cref="Process"/> to exit, as well as for all data to be read from standard output and standard error.
        /// </summary>
        /// <param name="process">Process for which to wait.</param>
        /// <param name="outputReceived">Action taken when a line is read from standard output.</param>
        /// <param name="errorReceived">Action taken when a line is read from standard error.</param>
        /// <param name="cancellationToken"><see cref="CancellationToken"/> used to cancel the asynchronous operation.</param>
        /// <remarks>
        /// The regular Process.WaitForExitAsync() method does not work properly when there are orphaned child processes. This method guarantees that the process
        /// has exited AND that there was no data written in the last 250 ms to standard output or standard error.
        /// </remarks>
        public static async Task SafeWaitForExitAsync( this Process process, Action<string> outputReceived, Action<string> errorReceived, CancellationToken cancellationToken = default )
        {
            ArgumentNullException.ThrowIfNull( process, nameof( process ) );
            ArgumentNullException.ThrowIfNull( outputReceived, nameof( outputReceived ) );
            ArgumentNullException.ThrowIfNull( errorReceived, nameof( errorReceived ) );

            // cts is kept apart from the caller's token so the read loops can be cut off after
            // exit without cancelling the caller; linked fires on either.
            using var cts = new CancellationTokenSource();
            using var linked = CancellationTokenSource.CreateLinkedTokenSource( cts.Token, cancellationToken );

            // Readers start before the exit wait, so output is consumed while the process runs.
            var readOutput = ReadStreamAsync( process.StandardOutput, outputReceived, linked.Token );
            var readError = ReadStreamAsync( process.StandardError, errorReceived, linked.Token );

            // Only the caller's token cancels this wait; cts plays no part until after exit.
            await process.WaitForExitAsync( cancellationToken ).ConfigureAwait( false );

            // If both streams already reached end of file, no timer is set and WhenAll below
            // returns at once.
            if ( !readOutput.IsCompleted || !readError.IsCompleted )
            {
                // give stdout and stderr 250 ms to keep doing their thing, otherwise cancel them
                cts.CancelAfter( 250 );
            }

            // ReadStreamAsync swallows every exception, cancellation included, so this completes
            // normally once both readers finish or are cut off.
            await Task.WhenAll( readOutput, readError ).ConfigureAwait( false );
        }
        /// <summary>
        /// Calls handler once per line until ReadLineAsync returns null at end of stream; any
        /// exception, including one thrown by handler, ends the loop silently and later lines are
        /// not read.
        /// </summary>
        internal static async Task ReadStreamAsync( TextReader input, Action<string> handler, CancellationToken cancellationToken )
        {
            try
            {
                while ( await input.ReadLineAsync( cancellationToken ).ConfigureAwait( false ) is string line )
                {
                    handler( line );
                }
            }
            catch
            {
            }
        }
    }
}
#nullable enable annotations
namespace Privobex.Otter
{
    /// <summary>
    /// TConfig is the derived class itself, so each derived class gets its own static rootScope.
    /// </summary>
    [Undisclosed]
    public abstract class OtterConfig<TConfig>
        where TConfig : OtterConfig<TConfig>
    {
        /// <summary>
        /// CallerMemberName fills key with the calling member's name, so a property getter calling
        /// ReadValue() reads its own name under the scope.
        /// </summary>
        protected static string? ReadValue([CallerMemberName] string? key = null) => ReadFullyQualifiedValue(GetFullyQualifiedKey(key));
        protected static string? ReadPath([CallerMemberName] string? key = null) => ReadValue(key);
        protected static string[]? ReadArray([CallerMemberName] string? key = null)
        {
            var value = ReadFullyQualifiedValue( GetFullyQualifiedKey(key) );
            if ( string.IsNullOrWhiteSpace(value) )
            {
                return null;
            }
            // Example: " a, ,b " gives ["a","b"]; text of only commas leaves an empty array, which
            // returns null.
            var values = value.Trim().Split(',').Select(s => s.Trim()).Where(s => !string.IsNullOrEmpty(s)).ToArray();
            return values.Length > 0 ? values : null;
        }
        protected static void WriteArray(string[]? value, [CallerMemberName] string? key = null)
        {
            var qky = GetFullyQualifiedKey( key );
            // A null or empty array is written as a null value rather than an empty string.
            if( value == null || value.Length == 0)
            {
                WriteValue((string?)null, key);
                return;
            }
            // Elements are trimmed and blanks dropped before joining with ", ".
            WriteValue(AH.NullIf(string.Join(", ", value.Select(s => s.Trim()).Where(s => !string.IsNullOrEmpty(s))), string.Empty), key);
        }
        protected static void WriteValue(string? value, [CallerMemberName] string? key = null) => WriteFullyQualifiedValue(GetFullyQualifiedKey(key), value);

        protected static bool? ReadBoolean([CallerMemberName] string? key = null) 
        {
            var value = ReadFullyQualifiedValue(GetFullyQualifiedKey(key));
            if( string.IsNullOrWhiteSpace(value) )
            {
                return null;
            }

            // bool.TryParse accepts "true" or "false" in any case; other text goes to
            // YNIndicator.TryParse, and a null result there returns null.
            if ( bool.TryParse(value.Trim(), out var boolValue ) )
            {
                return boolValue;
            }
            var ynValue = Privobex.Data.YNIndicator.TryParse(value.Trim());
            return ynValue != null ? (bool)ynValue : null;
        }
        /// <summary>
        /// A value is stored as "True" or "False" via ToString, which ReadBoolean parses back; null
        /// is stored as an empty string.
        /// </summary>
        protected static void WriteValue(bool? value, [CallerMemberName] string? key = null) => DefaultWriteValue(GetFullyQualifiedKey(key), value);

        protected static DateTime? ReadDateTime([CallerMemberName] string? key = null)
        {
            var value = ReadFullyQualifiedValue(GetFullyQualifiedKey(key));
            if ( string.IsNullOrWhiteSpace( value ) )
            {
                return null;
            }
            // Text without an offset is taken as UTC and any offset is converted, so the returned
            // value is always UTC.
            if ( DateTime.TryParse( value.Trim(), null, System.Globalization.DateTimeStyles.AssumeUniversal | System.Globalization.DateTimeStyles.AdjustToUniversal, out var dateValue ) )
            {
                return dateValue;
            }
            return null;
        }
        /// <summary>
        /// Uses the round-trip "o" format; null writes an empty string, which ReadDateTime maps
        /// back to null.
        /// </summary>
        protected static void WriteValue(DateTime? value, [CallerMemberName] string? key = null) => WriteFullyQualifiedValue(GetFullyQualifiedKey(key), !value.HasValue ? string.Empty : value.Value.ToString("o"));

        protected static int? ReadInt32([CallerMemberName] string? key = null)
        {
            var value = ReadFullyQualifiedValue(GetFullyQualifiedKey(key));
            if ( string.IsNullOrWhiteSpace(value) )
            {
                return null;
            }

            if ( int.TryParse(value.Trim(), out var intValue ) )
            {
                return intValue;
            }
            return null;
        }
        protected static void WriteValue(int? value, [CallerMemberName] string? key = null) => DefaultWriteValue(GetFullyQualifiedKey(key), value);
        protected static Version? ReadVersion([CallerMemberName] string? key = null)
        {
            var value = ReadFullyQualifiedValue(GetFullyQualifiedKey(key));
            if (string.IsNullOrWhiteSpace(value))
            {
                return null;
            }
            // On unparsable text result is left null, and that null is returned.
            Version.TryParse(value, out var result);
            return result;
        }
        protected static void WriteValue(Version? value, [CallerMemberName] string? key = null) => DefaultWriteValue(GetFullyQualifiedKey(key), value);

        /// <summary>
        /// null becomes an empty string, which each typed reader treats as missing.
        /// </summary>
        private static void DefaultWriteValue<TValue>(string scopedKey, TValue value) => WriteFullyQualifiedValue(scopedKey, (value == null) ? string.Empty : value.ToString());

        private static string GetFullyQualifiedKey(string key) => rootScope.Value + "." + key;
        /// <summary>
        /// Missing keys give null; lookups ignore case because the cached dictionary uses
        /// OrdinalIgnoreCase.
        /// </summary>
        private static string? ReadFullyQualifiedValue(string scopedKey) => InternalConfig.Cache.Value.GetValueOrDefault(scopedKey);
        
        private static void WriteFullyQualifiedValue(string scopedKey, string? value)
        {
            // The store happens first, then both caches are invalidated so the next read reloads
            // the new value instead of a stale snapshot.
            DB.Configuration_SetValue(scopedKey, value);
            InternalConfig.Cache.Invalidate();
            OtterConfig.InvalidateCache();
        }

        private static string BuildScope()
        {
            // A top-level TConfig uses just its simple name.
            if( !typeof(TConfig).IsNested )
            {
                return typeof(TConfig).Name;
            }

            var types = new List<string>();
            var type = typeof(TConfig);
            // Walks outward through declaring types and stops before OtterConfig, so OtterConfig
            // contributes no segment: OtterConfig.Web.Proxy collects Proxy, Web and yields
            // "Web.Proxy".
            while( type != null && type != typeof(OtterConfig) )
            {
                types.Add(type.Name);
                type = type.IsNested ? type.DeclaringType : null;
            }
            types.Reverse();
            return string.Join(".", types);
        }

        /// <summary>
        /// PublicationOnly may run BuildScope on several threads at once but keeps a single result.
        /// </summary>
        private static readonly Lazy<string> rootScope = new(BuildScope, LazyThreadSafetyMode.PublicationOnly);
    }
}
namespace Privobex.Otter
{
    internal static class InternalConfig
    {
        /// <summary>
        /// Holds every configuration row keyed by Key_Name; each write in OtterConfig calls
        /// Invalidate on it.
        /// </summary>
        public static readonly LazyCached<Dictionary<string, string?>> Cache = new(ReadConfigValues);
        /// <summary>
        /// Two Key_Name values differing only in case make ToDictionary throw, because the comparer
        /// treats them as duplicates.
        /// </summary>
        private static Dictionary<string, string?> ReadConfigValues() => DB.Configuration_GetConfiguration().ToDictionary(v => v.Key_Name , v => v.Value_Text, StringComparer.OrdinalIgnoreCase);
    }
}
#nullable disable annotations
#nullable restore
