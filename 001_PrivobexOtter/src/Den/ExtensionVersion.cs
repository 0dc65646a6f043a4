namespace Privobex.Otter.Den;

/// <summary>
/// The version of an extension package: major.minor.patch with an optional prerelease label,
/// which sorts before the release of the same number.
/// </summary>
public sealed record ExtensionVersion(int Major, int Minor, int Patch, string? Prerelease = null) : IComparable<ExtensionVersion>
{
    public static ExtensionVersion? TryParse(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
            return null;

        // Only the first dash splits, so later dashes stay in the label: "1.2.3-beta-2" gives
        // prerelease "beta-2".
        var dash = value.IndexOf('-');
        var numbers = (dash < 0 ? value : value[..dash]).Split('.');
        if (numbers.Length != 3 || !int.TryParse(numbers[0], out var major) || !int.TryParse(numbers[1], out var minor) || !int.TryParse(numbers[2], out var patch))
            return null;

        return new ExtensionVersion(major, minor, patch, dash < 0 ? null : AH.NullIf(value[(dash + 1)..], string.Empty));
    }

    public int CompareTo(ExtensionVersion? other)
    {
        // Any version sorts after null.
        if (other is null)
            return 1;

        var diff = this.Major.CompareTo(other.Major);
        if (diff == 0)
            diff = this.Minor.CompareTo(other.Minor);
        if (diff == 0)
            diff = this.Patch.CompareTo(other.Patch);
        if (diff != 0)
            return diff;

        // When only one side has a label, the side without one sorts higher: true.CompareTo(false)
        // is 1, so 1.0.0 is greater than 1.0.0-beta.
        if (this.Prerelease == null || other.Prerelease == null)
            return (this.Prerelease == null).CompareTo(other.Prerelease == null);

        // Labels compare ordinally as whole strings, so "beta10" sorts before "beta2".
        return string.CompareOrdinal(this.Prerelease, other.Prerelease);
    }

    /// <summary>
    /// Version.Build is -1 when only two parts were given, so it is clamped to 0: 2.1 becomes
    /// 2.1.0. Revision is dropped.
    /// </summary>
    public static implicit operator ExtensionVersion?(Version? v) => v is null ? null : new(v.Major, v.Minor, Math.Max(v.Build, 0));

    public static bool operator <(ExtensionVersion? a, ExtensionVersion? b) => Compare(a, b) < 0;
    public static bool operator >(ExtensionVersion? a, ExtensionVersion? b) => Compare(a, b) > 0;

    /// <summary>
    /// Compares with an installed assembly's version by its first three parts.
    /// </summary>
    public static bool operator <(ExtensionVersion? a, Version? b) => Compare(a, FromVersion(b)) < 0;
    public static bool operator >(ExtensionVersion? a, Version? b) => Compare(a, FromVersion(b)) > 0;

    public override string ToString() => $"{this.Major}.{this.Minor}.{this.Patch}" + (this.Prerelease == null ? string.Empty : "-" + this.Prerelease);

    private static ExtensionVersion? FromVersion(Version? v) => v is null ? null : new ExtensionVersion(v.Major, v.Minor, Math.Max(v.Build, 0));

    /// <summary>
    /// A null left side sorts before any version and equals another null.
    /// </summary>
    private static int Compare(ExtensionVersion? a, ExtensionVersion? b) => a is null ? (b is null ? 0 : -1) : a.CompareTo(b);
}
