using System.Globalization;

namespace Privobex.Web.Controls
{
    /// <summary>
    /// A CSS length: pixels or a percentage.
    /// </summary>
    public readonly struct CssUnit
    {
        private readonly string value;

        private CssUnit(string value) => this.value = value;

        /// <summary>
        /// Invariant culture keeps the number format fixed, so Percentage(12.5) always writes
        /// "12.5%", never "12,5%".
        /// </summary>
        public static CssUnit Pixels(int value) => new(value.ToString(CultureInfo.InvariantCulture) + "px");
        public static CssUnit Percentage(double value) => new(value.ToString(CultureInfo.InvariantCulture) + "%");

        /// <summary>
        /// A bare int converts as pixels, so Width = 300 writes "300px".
        /// </summary>
        public static implicit operator CssUnit(int pixels) => Pixels(pixels);
        public static implicit operator CssUnit(System.Web.UI.WebControls.Unit unit) => new(unit.ToString());

        public override string ToString() => this.value;
    }
}
