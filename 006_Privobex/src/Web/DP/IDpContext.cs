/*
 * Declares what a page context supplies: URLs, refresh and modal-closing options, the HttpContext,
 * a main content control, and ProcessData, which turns a TDataIn into a TDataOut. Both data types
 * must be classes with public parameterless constructors.
 */
using System.Web;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using Privobex.IO;
using Privobex.Serialization;
using Privobex.Web.PageFree;
using Privobex.Web.Controls;

namespace Privobex.Web.DP
{
    internal interface IDpContext<TDataIn, TDataOut>
        where TDataIn : class, new()
        where TDataOut : class, new()
    {
        string PostUrl { get; }
        string RedirectUrl { get; }
        int? RefreshInterval { get; }
        CloseModalOptions CloseModalOptions { get; }

        TDataOut ProcessData(TDataIn data);
        HttpContext Context { get; }

        DpContextInvocation GetDpContextInvocation();
        ISimpleControl CreateMainContentControl();
    }
}
