#nullable enable

namespace Privobex.Web.Security;

public static class AntiCsrfContext
{
    /// <summary>
    /// Static and shared by all requests; it is false until set.
    /// </summary>
    public static bool EnableAntiCsrfTokenValidation { get; set; }
}
