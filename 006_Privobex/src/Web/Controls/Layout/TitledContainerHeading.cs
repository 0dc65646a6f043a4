using Privobex.Web.Controls.SimpleHtml;

namespace Privobex.Web.Controls.Layout
{
    /// <summary>
    /// The heading of a TitledContainer: the title and, beside it, links or other content.
    /// </summary>
    public class TitledContainerHeading : Div
    {
        public TitledContainerHeading(string title, params object[] content)
            : base(new H2(title), content)
        {
            this.Classes.Add("titled-container-heading");
        }
    }
}
