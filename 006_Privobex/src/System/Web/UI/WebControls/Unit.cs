using System.Globalization;

namespace System.Web.UI.WebControls;

/// <summary>
/// A CSS length in pixels or percent.
/// </summary>
public readonly struct Unit
{
    private Unit(double value, bool isPercentage)
    {
        this.Value = value;
        this.IsPercentage = isPercentage;
        this.hasValue = true;
    }

    private readonly bool hasValue;

    public double Value { get; }
    public bool IsPercentage { get; }
    public bool IsEmpty => !this.hasValue;

    public static Unit Percentage(double value) => new(value, true);
    public static Unit Pixel(int value) => new(value, false);

    public static implicit operator Unit(int pixels) => Pixel(pixels);

    public override string ToString() => this.IsEmpty ? string.Empty : this.Value.ToString(CultureInfo.InvariantCulture) + (this.IsPercentage ? "%" : "px");
}
