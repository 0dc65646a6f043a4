/*
 * Shows a modal pick list, requiring Admin_ConfigureOtter, with one entry for each RaftRepository2
 * component that ExtensionsManager reports, sorted by name. Each entry links to EditRaftPage for
 * that component type and shows its name and description. A close button is the only other
 * control.
 */
using Privobex.Web.Controls.ButtonLinks;
using System;
using System.Linq;
using Privobex.ExecutionEngine;
using Privobex.ExecutionEngine.Parser;
using Privobex.Extensibility.RaftRepositories;
using Privobex.Otter.Data;
using static Privobex.Otter.Data.Tables;
using Privobex.Otter.Web;
using Privobex.Otter.Web.Security;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.PageFree;
using Privobex.Web.HttpArgs;

namespace Privobex.Otter.WebApplication.Pages.Rafts;

[CanonicalUrl("/administration/rafts/new")]
[ModalPage]
[PageTitle("Select Raft Type to Create")]
[SecuredTaskRequired(OtterSecuredTask.Admin_ConfigureOtter)]
internal sealed class SelectRaftTypePage : OtterSimplePage
{
    public static string BuildUrl() => HttpArgumentProvider.BuildUrl<SelectRaftTypePage>();

    protected override void CreateChildControls()
    {
        // The list is built from the registered components each time the page renders, so it has
        // no fixed set of raft types.
        this.MainContent.AhControls().Add(
            new PickList(
                from t in ExtensionsManager.GetComponentsByBaseClass<RaftRepository2>().OrderBy(r => r.Name)
                select new PickListItem(EditRaftPage.BuildUrl(t.ComponentType), t.Name, t.Description)
            ),
            new ActionButtonContainer(new CloseModalButtonLink())
        );
    }
}
