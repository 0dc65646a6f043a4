/*
 * Secured modal link shown as a delete icon with a 300-pixel modal. The href is optional.
 */
namespace Privobex.Otter.WebApplication.Controls
{
    internal class SmallDeleteButton : SecuredModalHyperLink
    {
        public SmallDeleteButton(string href = null)
        {
            this.Class = "icon delete";
            this.ModalHeight = 300;
            // A null href keeps whatever Href the base already has.
            if (href != null) this.Href = href;
        }
    }
}
