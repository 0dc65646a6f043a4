/*
 * A validating text box fixed to password mode and acting as a naming container.
 */
using System.Web.UI;
using System.Web.UI.WebControls;

namespace Privobex.Web.Controls
{
    public sealed class PasswordTextBox : ValidatingTextBox, INamingContainer
    {
        public PasswordTextBox()
        {
            this.TextMode = TextBoxMode.Password;
        }
    }
}
