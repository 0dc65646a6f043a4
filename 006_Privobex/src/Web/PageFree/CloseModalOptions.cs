namespace Privobex.Web.PageFree;

/// <summary>
/// How a modal page closes: whether the page behind it refreshes or goes to another URL, and the
/// arguments passed to the dialog's close handler.
/// </summary>
public sealed class CloseModalOptions
{
    public bool TriggerRefresh { get; set; }
    public string RedirectParentUrl { get; set; }
    public object CloseModalArgs { get; set; }
}
