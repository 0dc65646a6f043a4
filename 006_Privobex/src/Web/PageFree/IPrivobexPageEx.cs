using Privobex.Web.ClientResources;
using Privobex.Web.Controls;
using System.Web.UI;

namespace Privobex.Web.PageFree
{
    /// <summary>
    /// Extends IPrivobexPage with a title and the head and main content collections.
    /// </summary>
    internal interface IPrivobexPageEx : IPrivobexPage
    {
        string Title { get; set; }
        ControlCollection HeadContent { get; }
        ControlCollection MainContent { get; }
    }
}
