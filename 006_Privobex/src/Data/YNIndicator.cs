using System;

#nullable enable

namespace Privobex.Data;

/// <summary>
/// A yes/no flag: CHAR(1) "Y"/"N" on SQL Server, boolean on PostgreSQL.
/// </summary>
public readonly struct YNIndicator : IEquatable<YNIndicator>
{
    /// <summary>
    /// default(YNIndicator) is No.
    /// </summary>
    private readonly bool value;

    public YNIndicator(bool value) => this.value = value;

    public static YNIndicator Yes => new(true);
    public static YNIndicator No => new(false);

    /// <summary>
    /// Accepts only "Y" or "N" (either case); anything else gives null.
    /// </summary>
    public static YNIndicator? TryParse(string? s) => s switch
    {
        "Y" or "y" => Yes,
        "N" or "n" => No,
        _ => null
    };

    public static implicit operator bool(YNIndicator yn) => yn.value;
    public static implicit operator YNIndicator(bool value) => new(value);
    public static explicit operator string(YNIndicator yn) => yn.ToString();
    /// <summary>
    /// Throws FormatException for null, empty, or padded text such as " Y". The message shows a
    /// null input as "".
    /// </summary>
    public static explicit operator YNIndicator(string s) => TryParse(s) ?? throw new FormatException($"\"{s}\" is not Y or N.");

    public static bool operator ==(YNIndicator a, YNIndicator b) => a.value == b.value;
    public static bool operator !=(YNIndicator a, YNIndicator b) => a.value != b.value;

    public bool Equals(YNIndicator other) => this.value == other.value;
    public override bool Equals(object? obj) => obj is YNIndicator other && this.Equals(other);
    public override int GetHashCode() => this.value.GetHashCode();
    /// <summary>
    /// Always upper case, so the result parses back through TryParse.
    /// </summary>
    public override string ToString() => this.value ? "Y" : "N";
}
