using System.Reflection;
using Privobex.Web.ClientResources;
using Privobex.Web.PageFree;

namespace Privobex.Web.DP;

public abstract partial class DpPageBase<TDataIn, TDataOut>
{
    /// <summary>
    /// Includes the DP scripts, the modal initialization for modal pages, and the page's own
    /// script and stylesheet.
    /// </summary>
    protected virtual void IncludePageClientResources()
    {
        this.IncludeClientResource(PrivobexLibCR.DP);

        if (this.GetType().IsDefined(typeof(ModalPageAttribute), true))
            this.IncludeClientResource(PrivobexLibCR.inedojq_initmodal);

        var js = this.GetJavascriptResource();
        if (js != null)
            this.IncludeClientResource(js);

        var css = this.GetStylesheetResource();
        if (css != null)
            this.IncludeClientResource(css);
    }
}
