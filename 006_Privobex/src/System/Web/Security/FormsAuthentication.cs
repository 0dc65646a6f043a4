using Privobex.Web.Security;

namespace System.Web.Security;

public static class FormsAuthentication
{
    public static string FormsCookieName => AhAuthentication.FormsCookieName;

    public static void SignOut() => AhAuthentication.SignOut();
}
