using System.Web.UI;
using Privobex.Web.Controls.SimpleHtml;

namespace Privobex.Otter.WebApplication.Controls
{
    /// <summary>Displays an informational message in a box on the page.</summary>
    public class InfoBox : Div
    {
        public static InfoBox Warning(params object[] content) { return new InfoBox(content) { BoxType = InfoBoxType.Warning }; }
        public static InfoBox Error(params object[] content) { return new InfoBox(content) { BoxType = InfoBoxType.Error }; }
        public static InfoBox Success(params object[] content) { return new InfoBox(content) { BoxType = InfoBoxType.Success }; }
        public static InfoBox Info(params object[] content) { return new InfoBox(content) { BoxType = InfoBoxType.Info }; }
        public static InfoBox None(params object[] content) { return new InfoBox(content) { BoxType = InfoBoxType.None }; }

        public InfoBox()
        {
        }
        public InfoBox(params object[] content)
            : base(content)
        {
        }
        public InfoBox(object content)
            : base(content)
        {
        }

        /// <summary>Gets or sets the type of box to display.</summary>
        /// <remarks>Provided for convenience. BoxType reflects adding a css class to the control.</remarks>
        public InfoBoxType BoxType { get; set; }

        protected override void Write(HtmlTextWriter writer, System.Action<HtmlTextWriter> innerStrategy)
        {
            // The box type's lower-cased name is added as a class, so Error renders as "info-box
            // error".
            this.AddClass("info-box " + this.BoxType.ToString().ToLower());
            base.Write(writer, innerStrategy);
        }
    }
}
