using System;
using System.Reflection;
using Privobex.Web.ClientResources;

namespace Privobex.Web.PageFree;

public static class PrivobexPageExtensions
{
    /// <summary>
    /// Inherited attributes count, so subclasses of modal pages are modal too.
    /// </summary>
    public static bool IsModal(this IPrivobexPage page) => page.GetType().IsDefined(typeof(ModalPageAttribute), true);

    /// <summary>
    /// The stylesheet kept beside the page's source file ("/pages/folder/page.cs.css").
    /// </summary>
    public static StylesheetResource GetSideBySideStyleSheetResource(this IPrivobexPage page) => new(GetSideBySidePath(page.GetType()) + ".css");
    /// <summary>
    /// Same path as the stylesheet, ending in ".js" instead of ".css".
    /// </summary>
    public static JavascriptResource GetSideBySideJavascriptResource(this IPrivobexPage page) => new(GetSideBySidePath(page.GetType()) + ".js");

    internal static string GetSideBySidePath(Type pageType) => pageType.GetResourcePath();
}
