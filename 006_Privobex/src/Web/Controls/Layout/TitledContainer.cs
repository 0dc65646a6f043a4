using Privobex.Web.Controls.SimpleHtml;

namespace Privobex.Web.Controls.Layout
{
    /// <summary>
    /// A box with a heading over its content.
    /// </summary>
    public class TitledContainer : Div
    {
        public TitledContainer(string title, params object[] content)
            : this(new TitledContainerHeading(title), content)
        {
        }
        public TitledContainer(TitledContainerHeading heading, params object[] content)
            : base(heading, new Div(content) { Class = "titled-container-content" })
        {
            this.Classes.Add("titled-container");
        }
    }
}
