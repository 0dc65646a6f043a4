/*
 * Looks up one host by the HostId query argument and shows its name and raw configuration XML in a
 * two-column table under the page title.
 */
using System.Web.UI;
using Privobex.Otter.Data;
using Privobex.Web.PageFree;
using Privobex.Web.Controls;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;

namespace Privobex.Otter.WebApplication.Pages.Hosts
{
    [PageTitle("Host Details")]
    [CanonicalUrl("/hosts/details")]
    internal sealed class HostDetailsPage : OtterPageBase
    {
        [QueryStringArgument]
        public int HostId { get; set; }

        public static string BuildUrl(int hostId)
        {
            // The literal "HostId" must match the property name for binding to work.
            return HttpArgumentProvider.BuildUrl<HostDetailsPage>(Arg("HostId", hostId));
        }

        protected override void CreateChildControls()
        {
            var data = DB.Hosts_GetHost(HostId);
            base.MainContent.Add(new Control[]
               {
                   new H1(this.Title),
                   new StyledTable(
                       new StyledTableHeaderRow("Overview",""),
                       new StyledTableRow("Name", data.Host_Name),
                       new StyledTableRow("Configuration XML", data.Host_Configuration)
                   )
               }
           );
        }
    }
}
