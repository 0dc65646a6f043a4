#nullable enable
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security;
using System.Security.Cryptography;

namespace Privobex;

/// <summary>
/// General helpers, also usable as extension methods.
/// </summary>
public static class AH
{
    /// <summary>
    /// Returns the first of value and values that is neither null nor empty, or null if none is.
    /// For example, ("", null, "a") gives "a".
    /// </summary>
    public static string? CoalesceString(this string? value, params string?[] values)
    {
        if (!string.IsNullOrEmpty(value))
            return value;

        foreach (var v in values)
        {
            if (!string.IsNullOrEmpty(v))
                return v;
        }

        return null;
    }
    /// <summary>
    /// Only value1 is tested, so value2 is returned even when it is null or empty.
    /// </summary>
    public static string? CoalesceStr(string? value1, string? value2) => string.IsNullOrEmpty(value1) ? value2 : value1;

    /// <summary>
    /// Concatenates the values unless one of them is null or empty, in which case the result is null.
    /// </summary>
    public static string? ConcatNE(params string?[] values)
    {
        foreach (var v in values)
        {
            if (string.IsNullOrEmpty(v))
                return null;
        }

        // An empty argument list gives an empty string, not null. For example, ("a", "b") gives
        // "ab".
        return string.Concat(values);
    }

    public static string? NullIf(this string? value, string? nullValue) => value == nullValue ? null : value;
    /// <summary>
    /// For example, 0.NullIf(0) is null and 5.NullIf(0) is 5.
    /// </summary>
    public static T? NullIf<T>(this T value, T nullValue) where T : struct, IEquatable<T> => value.Equals(nullValue) ? null : value;
    public static T? NullIf<T>(this T? value, T nullValue) where T : struct, IEquatable<T> => value == null || value.Value.Equals(nullValue) ? null : value;

    /// <summary>
    /// Uses the invariant culture, so the result does not depend on the machine's locale. Null,
    /// non-numeric or out-of-range text gives null.
    /// </summary>
    public static int? ParseInt(this string? value) => int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var result) ? result : null;
    public static int? ParseInt(ReadOnlySpan<char> value) => int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var result) ? result : null;
    public static DateTime? ParseDate(string? value) => DateTime.TryParse(value, CultureInfo.InvariantCulture, DateTimeStyles.None, out var result) ? result : null;
    /// <summary>
    /// Unlike the Parse helpers above, this throws on odd-length or non-hex input instead of
    /// returning null.
    /// </summary>
    public static byte[] ParseHex(string value) => Convert.FromHexString(value);

    /// <summary>
    /// Compares two byte arrays in time that does not depend on where they differ.
    /// </summary>
    public static bool Equals(byte[]? a, byte[]? b)
    {
        // Null equals only null.
        if (a == null || b == null)
            return a == b;

        // Arrays of different lengths compare unequal.
        return CryptographicOperations.FixedTimeEquals(a, b);
    }

    public static SecureString? CreateSecureString(string? value)
    {
        if (value == null)
            return null;

        var s = new SecureString();
        foreach (var c in value)
            s.AppendChar(c);
        // Made read-only so that later holders cannot append to it.
        s.MakeReadOnly();
        return s;
    }
    public static string? Unprotect(this SecureString? value)
    {
        if (value == null)
            return null;

        var ptr = Marshal.SecureStringToGlobalAllocUnicode(value);
        try
        {
            return Marshal.PtrToStringUni(ptr, value.Length);
        }
        finally
        {
            // The unmanaged copy is zeroed and freed even if building the string throws.
            Marshal.ZeroFreeGlobalAllocUnicode(ptr);
        }
    }
    /// <summary>
    /// A value stored as plain text, as the installer writes the shared configuration file's encryption key, is returned as it is.
    /// </summary>
    public static string? Unprotect(string? value) => value;

    /// <summary>
    /// Describes <paramref name="date"/> relative to <paramref name="now"/>, e.g. "5 minutes ago" or "in 2 hours".
    /// </summary>
    public static string RelativeDate(DateTime date, DateTime now)
    {
        // For example, a date 90 minutes before now gives "1 hour ago", and the same span in the
        // future gives "in 1 hour".
        var span = now - date;
        var future = span < TimeSpan.Zero;
        if (future)
            span = span.Negate();

        if (span.TotalSeconds < 60)
            return future ? "in a moment" : "just now";

        // Counts are truncated. A month is 30 days and a year 365, so 59 days gives "1 month", 364
        // days gives "12 months" and 400 days gives "1 year".
        var (n, unit) = span.TotalMinutes < 60 ? ((int)span.TotalMinutes, "minute")
            : span.TotalHours < 24 ? ((int)span.TotalHours, "hour")
            : span.TotalDays < 30 ? ((int)span.TotalDays, "day")
            : span.TotalDays < 365 ? ((int)(span.TotalDays / 30), "month")
            : ((int)(span.TotalDays / 365), "year");

        var amount = n == 1 ? "1 " + unit : $"{n} {unit}s";
        return future ? "in " + amount : amount + " ago";
    }

    public static SortedList<TKey, TSource> ToSortedList<TSource, TKey>(this IEnumerable<TSource> source, Func<TSource, TKey> keySelector) where TKey : notnull => source.ToSortedList(keySelector, s => s);
    public static SortedList<TKey, TValue> ToSortedList<TSource, TKey, TValue>(this IEnumerable<TSource> source, Func<TSource, TKey> keySelector, Func<TSource, TValue> valueSelector) where TKey : notnull
    {
        var list = new SortedList<TKey, TValue>();
        foreach (var item in source)
            list.Add(keySelector(item), valueSelector(item));
        return list;
    }
    public static SortedSet<T> ToSortedSet<T>(this IEnumerable<T> source) => new(source);

    public static DateTime SetKind(this DateTime value, DateTimeKind kind) => DateTime.SpecifyKind(value, kind);

    public static bool ContainsKey(this NameValueCollection collection, string key) => collection.AllKeys.Contains(key, StringComparer.OrdinalIgnoreCase);

    public static void CopyTo(this TextReader reader, TextWriter writer)
    {
        // Copies until Read returns 0. Neither reader nor writer is flushed or disposed here.
        var buffer = new char[8192];
        int count;
        while ((count = reader.Read(buffer, 0, buffer.Length)) > 0)
            writer.Write(buffer, 0, count);
    }

    /// <summary>
    /// The attribute of type <typeparamref name="T"/> applied to the member or assembly, or null.
    /// </summary>
    public static T? GetCustomAttribute<T>(this MemberInfo element) where T : Attribute => CustomAttributeExtensions.GetCustomAttribute<T>(element);
    public static T? GetCustomAttribute<T>(this Assembly assembly) where T : Attribute => CustomAttributeExtensions.GetCustomAttribute<T>(assembly);

    public static void WriteJson(this TextWriter writer, object? value) => PrivobexLib.Util.JavaScript.WriteJson(writer, value);

    public static bool ImplementsInterface(this Type type, Type interfaceType) => interfaceType.IsAssignableFrom(type);
    /// <summary>
    /// Returns the type arguments with which <paramref name="type"/> (or one of its base types or interfaces) closes the generic type definition <paramref name="ancestor"/>, or an empty array.
    /// </summary>
    public static Type[] GetGenericArgumentsFromAncestor(this Type type, Type ancestor)
    {
        if (ancestor.IsInterface)
        {
            // The type itself is checked as well as its interfaces, so an interface type that is
            // itself the generic instance matches. When there are several matches, only the first
            // is used.
            var match = type.GetInterfaces().Append(type).FirstOrDefault(i => i.IsGenericType && i.GetGenericTypeDefinition() == ancestor);
            return match?.GetGenericArguments() ?? [];
        }

        // For classes, walks from the type itself up through its base types, so the nearest match
        // wins.
        for (var t = type; t != null; t = t.BaseType)
        {
            if (t.IsGenericType && t.GetGenericTypeDefinition() == ancestor)
                return t.GetGenericArguments();
        }

        return [];
    }

    /// <summary>
    /// A null comparer means the default equality for TSwitch.
    /// </summary>
    public static SwitchBuilder<TSwitch, TResult> Switch<TSwitch, TResult>(TSwitch value, IEqualityComparer<TSwitch>? comparer = null) => new(value, comparer ?? EqualityComparer<TSwitch>.Default);

    /// <summary>
    /// A switch expression: the first matching case wins; with no match, the default (or default(TResult)) is returned.
    /// </summary>
    public sealed class SwitchBuilder<TSwitch, TResult>
    {
        private readonly TSwitch value;
        private readonly IEqualityComparer<TSwitch> comparer;
        private bool matched;
        private TResult result = default!;

        internal SwitchBuilder(TSwitch value, IEqualityComparer<TSwitch> comparer)
        {
            this.value = value;
            this.comparer = comparer;
        }

        /// <summary>
        /// After a match, later Case and Default calls leave the result as it is. For example,
        /// Switch(2).Case(1, "a").Case(2, "b").Default("c").End() gives "b".
        /// </summary>
        public SwitchBuilder<TSwitch, TResult> Case(TSwitch caseValue, TResult caseResult)
        {
            if (!this.matched && this.comparer.Equals(this.value, caseValue))
            {
                this.matched = true;
                this.result = caseResult;
            }

            return this;
        }
        /// <summary>
        /// Default also marks the switch as matched, so placed before a matching Case it wins.
        /// </summary>
        public SwitchBuilder<TSwitch, TResult> Default(TResult defaultResult)
        {
            if (!this.matched)
            {
                this.matched = true;
                this.result = defaultResult;
            }

            return this;
        }
        public TResult End() => this.result;
    }
}
