/*
 * Secured modal link shown as an edit icon.
 */
namespace Privobex.Otter.WebApplication.Controls
{
    internal sealed class SmallEditButton : SecuredModalHyperLink
    {
        public SmallEditButton()
        {
            this.Class = "icon edit";
        }
    }
}
