using System;

namespace Privobex.Web.Handlers;

public static class Ajax
{
    /// <summary>
    /// The URL that invokes an [AjaxMethod] method: its parameters are read from the posted form or
    /// the query string by name, and a result is answered as JSON.
    /// </summary>
    public static string GetUrl(Delegate method) => DynamicHttpHandling.GetDelegateUrl(method);
}
