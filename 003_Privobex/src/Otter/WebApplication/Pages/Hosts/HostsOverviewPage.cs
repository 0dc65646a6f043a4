/*
 * Supplies the hosts page model: the URL for creating a host, and each host paired with its
 * update, delete and details URLs. Hosts is typed as object because its elements are anonymous
 * objects.
 */
using System.Linq;
using System.Web.UI;
using Privobex.Otter.Data;
using Privobex.Web.PageFree;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.Controls.Layout;
using Privobex.Otter.WebApplication.Controls;

namespace Privobex.Otter.WebApplication.Pages.Hosts
{
    [CanonicalUrl("/hosts")]
    internal sealed class HostsOverviewPage : OtterDpPageBase<HostsOverviewPage.Model>
    {
        public override Model CreateInitialData()
        {
            return new Model
            {
                CreateUrl = CreateOrUpdateHostPage.BuildUrl(),
                Hosts = DB.Hosts_GetHosts()
                    .Select(h => new { h, UpdateUrl = CreateOrUpdateHostPage.BuildUrl(h.Host_Id), DeleteUrl = DeleteHostPage.BuildUrl(h.Host_Id), DetailsUrl=HostDetailsPage.BuildUrl(h.Host_Id) })
            };
        }

        internal sealed class Model
        {
            public string CreateUrl { get; set; }
            public object Hosts { get; set; }
        }
    }
}
