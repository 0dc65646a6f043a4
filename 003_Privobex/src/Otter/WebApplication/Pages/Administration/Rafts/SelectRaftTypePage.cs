/*
 * Shows a modal pick list of the raft repository types known to the extensions manager, ordered by
 * name. Each item links to the raft editor for its component type. The pipeline repository type is
 * left out, since the overview page offers a separate button for it.
 */
using System.Linq;
using Privobex.Agents;
using Privobex.Extensibility.RaftRepositories;
using Privobex.Otter.Extensibility;
using Privobex.Otter.Extensions.RaftRepositories;
using Privobex.Otter.WebApplication.Controls;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.Handlers;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.Otter.WebApplication.Pages.Administration.Rafts
{
    [ModalPage]
    [CanonicalUrl("/administration/rafts/new")]
    [PageTitle("Select Raft Type to Create")]
    [SecuredTaskRequired(OtterSecuredTask.Admin_ConfigureOtter)]
    internal sealed class SelectRaftTypePage : OtterSimplePageBase
    {
        internal static string BuildUrl() => HttpArgumentProvider.BuildUrl<SelectRaftTypePage>();

        protected override void CreateChildControls()
        {
            // Each item's link carries the component type, so the editor opens for that type. The
            // close button dismisses the modal without a choice.
            this.MainContent.Add(
                new PickList(
                    from r in ExtensionsManager.GetComponentsByBaseClass<RaftRepository>().Where(r => r.ComponentType != typeof(PipelineRaftRepository)).OrderBy(r => r.Name)
                    select new PickListItem(
                        href: EditRaftPage.BuildUrl(r.ComponentType),
                        title: r.Name,
                        description: r.Description
                    )
                ),
                new ActionButtonContainer(new CloseModalButtonLink())
            );
        }
    }
}
