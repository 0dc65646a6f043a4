using System;
using System.Globalization;

#nullable enable

namespace Privobex.UPack;

/// <summary>
/// A semantic version (major.minor.patch[-prerelease][+build]); build metadata does not take part in
/// comparisons.
/// </summary>
public sealed class UniversalPackageVersion : IEquatable<UniversalPackageVersion>, IComparable<UniversalPackageVersion>
{
    public UniversalPackageVersion(int major, int minor, int patch, string? prerelease = null, string? build = null)
    {
        this.Major = major;
        this.Minor = minor;
        this.Patch = patch;
        // Empty strings are stored as null, so "" and null compare, hash and print alike.
        this.Prerelease = string.IsNullOrEmpty(prerelease) ? null : prerelease;
        this.Build = string.IsNullOrEmpty(build) ? null : build;
    }

    public int Major { get; }
    public int Minor { get; }
    public int Patch { get; }
    public string? Prerelease { get; }
    public string? Build { get; }

    /// <exception cref="FormatException"><paramref name="s"/> is not a semantic version.</exception>
    public static UniversalPackageVersion Parse(string s)
    {
        var text = s.AsSpan().Trim();
        string? build = null;
        // '+' is split off first, so a dash in build metadata stays there: "1.0.0+b-1" has build
        // "b-1" and no prerelease.
        var plus = text.IndexOf('+');
        if (plus >= 0)
        {
            build = text[(plus + 1)..].ToString();
            text = text[..plus];
        }
        string? prerelease = null;
        // The first '-' starts the prerelease, so it can hold dashes: "1.0.0-rc-1" has prerelease
        // "rc-1".
        var dash = text.IndexOf('-');
        if (dash >= 0)
        {
            prerelease = text[(dash + 1)..].ToString();
            text = text[..dash];
        }

        Span<Range> parts = stackalloc Range[4];
        // NumberStyles.None accepts digits only, so signs, spaces and values over int.MaxValue
        // fail.
        if (text.Split(parts, '.') != 3
            || !int.TryParse(text[parts[0]], NumberStyles.None, CultureInfo.InvariantCulture, out var major)
            || !int.TryParse(text[parts[1]], NumberStyles.None, CultureInfo.InvariantCulture, out var minor)
            || !int.TryParse(text[parts[2]], NumberStyles.None, CultureInfo.InvariantCulture, out var patch))
        {
            throw new FormatException($"\"{s}\" is not a valid package version.");
        }

        return new UniversalPackageVersion(major, minor, patch, prerelease, build);
    }

    /// <summary>
    /// Null sorts before every version.
    /// </summary>
    public int CompareTo(UniversalPackageVersion? other)
    {
        if (other is null)
            return 1;

        var diff = this.Major.CompareTo(other.Major);
        if (diff == 0)
            diff = this.Minor.CompareTo(other.Minor);
        if (diff == 0)
            diff = this.Patch.CompareTo(other.Patch);
        return diff != 0 ? diff : ComparePrerelease(this.Prerelease, other.Prerelease);
    }

    /// <summary>
    /// Equality ignores Build: 1.0.0+a equals 1.0.0+b.
    /// </summary>
    public bool Equals(UniversalPackageVersion? other) => this.CompareTo(other) == 0;
    public override bool Equals(object? obj) => this.Equals(obj as UniversalPackageVersion);
    /// <summary>
    /// Build is left out of the hash to keep it consistent with Equals.
    /// </summary>
    public override int GetHashCode() => HashCode.Combine(this.Major, this.Minor, this.Patch, this.Prerelease);
    public override string ToString()
    {
        var s = $"{this.Major}.{this.Minor}.{this.Patch}";
        if (this.Prerelease is not null)
            s += "-" + this.Prerelease;
        if (this.Build is not null)
            s += "+" + this.Build;
        return s;
    }

    public static bool operator ==(UniversalPackageVersion? a, UniversalPackageVersion? b) => a is null ? b is null : a.Equals(b);
    public static bool operator !=(UniversalPackageVersion? a, UniversalPackageVersion? b) => !(a == b);
    public static bool operator <(UniversalPackageVersion? a, UniversalPackageVersion? b) => Compare(a, b) < 0;
    public static bool operator >(UniversalPackageVersion? a, UniversalPackageVersion? b) => Compare(a, b) > 0;
    public static bool operator <=(UniversalPackageVersion? a, UniversalPackageVersion? b) => Compare(a, b) <= 0;
    public static bool operator >=(UniversalPackageVersion? a, UniversalPackageVersion? b) => Compare(a, b) >= 0;

    /// <summary>
    /// Null sorts below any version, and two nulls are equal.
    /// </summary>
    private static int Compare(UniversalPackageVersion? a, UniversalPackageVersion? b) => a is null ? (b is null ? 0 : -1) : a.CompareTo(b);

    /// <summary>
    /// A release sorts after its prereleases; prerelease identifiers compare numerically when both
    /// are numbers, otherwise ordinally, and numbers sort first.
    /// </summary>
    private static int ComparePrerelease(string? a, string? b)
    {
        // A null prerelease means a release, which sorts after any prerelease: 1.0.0 > 1.0.0-rc.
        if (a is null || b is null)
            return a is null ? (b is null ? 0 : 1) : -1;

        var x = a.Split('.');
        var y = b.Split('.');
        for (int i = 0; i < Math.Min(x.Length, y.Length); i++)
        {
            // Signed text such as "-1" is not numeric here and compares ordinally. Digits past the
            // long range also compare as text.
            var xNumeric = long.TryParse(x[i], NumberStyles.None, CultureInfo.InvariantCulture, out var xn);
            var yNumeric = long.TryParse(y[i], NumberStyles.None, CultureInfo.InvariantCulture, out var yn);
            // For example, "rc.2" < "rc.10", "1" < "alpha" and "alpha" < "beta".
            var diff = (xNumeric, yNumeric) switch
            {
                (true, true) => xn.CompareTo(yn),
                (true, false) => -1,
                (false, true) => 1,
                _ => string.CompareOrdinal(x[i], y[i])
            };
            if (diff != 0)
                return diff;
        }
        // When all shared identifiers tie, more identifiers sort later: "rc" < "rc.1".
        return x.Length.CompareTo(y.Length);
    }
}
