using System;
using System.Threading;

namespace Privobex.Web.PageFree;

/// <summary>
/// The page templates of the framework.
/// </summary>
public static class FauxMasterPages
{
    /// <summary>
    /// Each template loads on first use. PublicationOnly lets racing threads each load but keeps
    /// one result, and a failed load is retried on the next access.
    /// </summary>
    private static readonly Lazy<FauxMasterPage> nonModalPage = Load("NonModalPage.html");
    private static readonly Lazy<FauxMasterPage> modalPage = Load("ModalPage.html");
    private static readonly Lazy<FauxMasterPage> popupWindowPage = Load("PopupWindowPage.html");
    private static readonly Lazy<FauxMasterPage> closeModalPage = Load("CloseModalPage.html");

    public static FauxMasterPage NonModalPage => nonModalPage.Value;
    public static FauxMasterPage ModalPage => modalPage.Value;
    public static FauxMasterPage PopupWindowPage => popupWindowPage.Value;
    public static FauxMasterPage CloseModalPage => closeModalPage.Value;

    /// <summary>
    /// Each template must be embedded in this assembly under a name ending in its file name.
    /// </summary>
    private static Lazy<FauxMasterPage> Load(string name) => new(() => FauxMasterPage.LoadResource(typeof(FauxMasterPages).Assembly, name), LazyThreadSafetyMode.PublicationOnly);
}
