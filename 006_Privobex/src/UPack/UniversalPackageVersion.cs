#nullable enable
using System;
using System.Numerics;

namespace Privobex.UPack;

public sealed class UniversalPackageVersion : IComparable<UniversalPackageVersion>
{
    public UniversalPackageVersion(BigInteger major, BigInteger minor, BigInteger patch)
    {
        this.Major = major;
        this.Minor = minor;
        this.Patch = patch;
    }

    public BigInteger Major { get; }
    public BigInteger Minor { get; }
    public BigInteger Patch { get; }

    public int CompareTo(UniversalPackageVersion? other)
    {
        if (other is null)
            return 1;

        var c = this.Major.CompareTo(other.Major);
        if (c == 0)
            c = this.Minor.CompareTo(other.Minor);
        return c != 0 ? c : this.Patch.CompareTo(other.Patch);
    }

    public override string ToString() => $"{this.Major}.{this.Minor}.{this.Patch}";

    public static bool operator <(UniversalPackageVersion a, UniversalPackageVersion b) => a.CompareTo(b) < 0;
    public static bool operator >(UniversalPackageVersion a, UniversalPackageVersion b) => a.CompareTo(b) > 0;
}
