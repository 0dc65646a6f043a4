using Privobex.Web;

namespace System.Web.Hosting;

public static class HostingEnvironment
{
    public static void InitiateShutdown() => AhHostingEnvironment.InitiateShutdown();
}
