/*
 * Applies the configured HTTP proxy settings to the whole process once an hour, on every instance
 * rather than only the primary. It does this by overwriting the static default proxies of both
 * HttpClient and the older WebRequest stack.
 */
using System.ComponentModel;
using System.Net;

namespace Privobex.Otter.Service.TaskRunners;

[DisplayName("Proxy Configuration")]
[Description("Verifies that HTTP proxy settings are correct.")]
internal sealed class ProxyConfigurationRunner : TaskRunner
{
    public override TimeSpan TimedInterval => TimeSpan.FromHours(1);
    public override bool ExecuteOnlyWhenPrimary => false;

    protected override Task RunAsync(object? arguments, CancellationToken cancellationToken)
    {
        if (OtterConfig.Proxy.Enabled)
        {
            // UseDefault takes the operating system's proxy settings and ignores the configured
            // host, port and credentials.
            if (OtterConfig.Proxy.UseDefault)
            {
#pragma warning disable SYSLIB0014
                HttpClient.DefaultProxy = WebRequest.GetSystemWebProxy();
                WebRequest.DefaultWebProxy = WebRequest.GetSystemWebProxy();
#pragma warning restore SYSLIB0014
            }
            else
            {
#pragma warning disable SYSLIB0014
                var proxy = new WebProxy
                {
                    BypassProxyOnLocal = OtterConfig.Proxy.BypassOnLocal,
                    BypassList = OtterConfig.Proxy.BypassUrls ?? [],
                    Address = new UriBuilder("http", OtterConfig.Proxy.Host, OtterConfig.Proxy.Port).Uri,
                    Credentials = new NetworkCredential(OtterConfig.Proxy.UserName, OtterConfig.Proxy.Password)
                };

                HttpClient.DefaultProxy = proxy;
                WebRequest.DefaultWebProxy = proxy;
#pragma warning restore SYSLIB0014
            }
        }
        else
        {
            // An empty WebProxy has no address, so HttpClient connects directly, and a null
            // DefaultWebProxy likewise means no proxy for WebRequest.
            HttpClient.DefaultProxy = new WebProxy();
#pragma warning disable SYSLIB0014
            WebRequest.DefaultWebProxy = null;
#pragma warning restore SYSLIB0014
        }

        return Task.CompletedTask;
    }
}
