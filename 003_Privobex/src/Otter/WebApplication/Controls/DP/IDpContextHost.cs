/*
 * Contract for a host that turns posted input into output through ProcessData. It also supplies
 * the post and redirect URLs, an optional refresh interval, modal options, the HTTP context and
 * the main content control. Both type parameters must be classes with parameterless constructors.
 */
using Privobex.Web.PageFree;

namespace Privobex.Otter.WebApplication.Controls.DP
{
    internal interface IDpContextHost<TDataIn, TDataOut>
        where TDataIn : class, new()
        where TDataOut : class, new()
    {
        string PostUrl { get; }
        string RedirectUrl { get; }
        int? RefreshInterval { get; }
        CloseModalOptions CloseModalOptions { get; }
        TDataOut ProcessData(TDataIn data);

        System.Web.HttpContext Context { get; }

        DpContextInvocation GetDpContextInvocation();

        Privobex.Web.Controls.ISimpleControl CreateMainContentControl();
    }
}
