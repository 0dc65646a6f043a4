/*
 * Shows an information box telling Express license users that the edition gives every user
 * unrestricted access, with links to request a trial key and to the licensing overview page to
 * replace the key. The box shows only when the current license key is Express. When hiding is
 * allowed, it also shows only while the Express notice setting is still on. Its "Don't Show Again"
 * button runs an AJAX method that turns that setting off, and the page refreshes when the action
 * closes.
 */
using Privobex.Licensing;
using Privobex.Otter.Data;
using Privobex.Otter.Licensing;
using Privobex.Otter.WebApplication.Pages.Administration.Licensing;
using Privobex.Security;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.Handlers;

namespace Privobex.Otter.WebApplication.Controls;

internal sealed class ExpressEditionSingleUserInfoBox : Div
{
    public ExpressEditionSingleUserInfoBox(bool allowHideNotice = true)
    {
        this.Controls.Add(
            InfoBox.Info(
                [
                    new Div(
                        new P(
                            "You are currently using ",
                            new B("Otter Express"),
                            " - this edition has no server limit, includes all of the features of ",
                            new B("Otter Enterprise"),
                            ", and gives all users unrestricted access."
                        ),
                        new P(
                            "If you'd like to restrict access to some or all of this installation, either using ",
                            "Otter's built in Users & Groups, or LDAP/Active Directory, simply ",
                            new A("http://my.vendor.example/?utm_source=otter&utm_medium=product&utm_content=expressbox&utm_campaign=otter1", "request a 45-day free trial key") { Target = "_blank" },
                            " and ",
                            new A(LicensingOverviewPage.BuildUrl(), "replace your current key"),
                            "."
                        )
                    ) { 
                        // The text floats left at most of the width so that the button container
                        // sits beside it; the empty div with clear: both after the button ends the
                        // float.
                        Style = "max-width: 85%; float: left;"
                    },
                    new ActionButtonContainer(
                        new ActionButtonLink(ActionHandlerDirective.Create(HideExpressEditionNotices), "Don't Show Again") { 
                            Class = "hollow",
                            RefreshOnClose = true
                        }
                    )
                    {
                        // With allowHideNotice false, the button is hidden and the check below
                        // ignores the notice setting, so the box always shows under an Express
                        // key.
                        Visible = allowHideNotice
                    },
                    new Div
                    {
                        Style = "clear: both;"
                    }
                ]
            )
        );

        // A missing license key yields null through ?. rather than Express, so the box stays
        // hidden.
        this.Visible = LicensingInformation.Current.LicenseKey?.LicenseType == OtterLicenseType.Express && (!allowHideNotice || OtterConfig.Licensing.ShowExpressEditionNotices);
    }

    [AjaxMethod]
    [ForceManualTaskValidation]
    private static void HideExpressEditionNotices() 
    {
        OtterConfig.Licensing.ShowExpressEditionNotices = false;
    }
}
