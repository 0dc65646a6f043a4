using Privobex.Web.Controls.SimpleHtml;

namespace Privobex.Web.Controls.Layout
{
    /// <summary>
    /// A titled list of links on the administration page.
    /// </summary>
    public class AdminBlock : Div
    {
        public AdminBlock(string title, params object[] items)
            : base(new H3(title), new Ul(items))
        {
            this.Classes.Add("admin-block");
        }
    }
}
