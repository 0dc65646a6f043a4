/*
 * Declares an assets page that requires the Assets_View task and takes an optional RaftId
 * query-string argument. BuildUrl fills that argument from its parameter. The page adds no data or
 * controls here.
 */
using Privobex.Otter.WebApplication.Security;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;
using Privobex.Security;

namespace Privobex.Otter.WebApplication.Pages.Assets
{
    [PageTitle("Assets")]
    [CanonicalUrl("/assets/buildmaster")]
    [SecuredTaskRequired(OtterSecuredTask.Assets_View)]
    internal sealed class BuildMasterConnectionPage : OtterDpPageBase<object>
    {
        public static string BuildUrl(int? raftId = null)
        {
            return HttpArgumentProvider.BuildUrl<BuildMasterConnectionPage>(Arg(nameof(RaftId), raftId));
        }

        [QueryStringArgument(IsOptional = true)]
        public int? RaftId { get; set; }
    }
}
