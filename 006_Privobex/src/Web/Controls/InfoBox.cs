using Privobex.Web.Controls.SimpleHtml;

namespace Privobex.Web.Controls
{
    /// <summary>
    /// A message in a box; the box type is written as a class after "info-box".
    /// </summary>
    public class InfoBox : Div
    {
        public InfoBox()
        {
        }
        public InfoBox(params object[] content)
            : base(content)
        {
        }
        public InfoBox(InfoBoxType boxType, params object[] content)
            : base(content)
        {
            this.BoxType = boxType;
        }

        /// <summary>
        /// Defaults to Default, so a box with no type set writes the class "default".
        /// </summary>
        public InfoBoxType BoxType { get; set; }

        public static InfoBox Info(params object[] content) => new(InfoBoxType.Info, content);
        public static InfoBox Success(params object[] content) => new(InfoBoxType.Success, content);
        public static InfoBox Warning(params object[] content) => new(InfoBoxType.Warning, content);
        public static InfoBox Error(params object[] content) => new(InfoBoxType.Error, content);

        protected override void WriteHtml(SlimHtmlTextWriter writer)
        {
            var classes = this.Classes;
            // This check keeps repeated writes from doubling the classes. A caller-added
            // "info-box" suppresses the type class.
            if (!classes.Contains("info-box"))
            {
                // An Error box with class "wide" writes "info-box error wide".
                classes.Insert(0, "info-box");
                classes.Insert(1, this.BoxType.ToString().ToLowerInvariant());
            }

            base.WriteHtml(writer);
        }
    }
}
