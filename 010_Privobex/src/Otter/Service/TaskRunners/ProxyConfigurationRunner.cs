/*
 * Sets the process-wide default web proxy every hour from configuration. It uses the system proxy,
 * an explicitly configured proxy, or none. Other code in the process that relies on WebRequest's
 * default proxy picks up the result.
 */
using System;
using System.ComponentModel;
using System.Net;
using System.Threading;
using System.Threading.Tasks;

namespace Privobex.Otter.Service.TaskRunners
{
    [DisplayName("Proxy Configuration")]
    [Description("Verifies that HTTP proxy settings are correct.")]
    internal sealed class ProxyConfigurationRunner : TaskRunnerWithLoupe
    {
        public override TimeSpan? TimedInterval => TimeSpan.FromHours(1);
        public override bool ExecuteOnlyWhenPrimary => false;

        protected override Task RunAsync(CancellationToken cancellationToken, object arguments)
        {
            if (OtterConfig.Proxy.Enabled)
            {
                // UseDefault takes the operating system's proxy settings instead of the host and
                // port fields.
                if (OtterConfig.Proxy.UseDefault)
                {
                    WebRequest.DefaultWebProxy = WebRequest.GetSystemWebProxy();
                }
                else
                {
                    // An explicit proxy is always addressed over http at the configured host and
                    // port. A null bypass list becomes an empty array, and the configured user
                    // name and password are sent as proxy credentials.
                    WebRequest.DefaultWebProxy = new WebProxy
                    {
                        BypassProxyOnLocal = OtterConfig.Proxy.BypassOnLocal,
                        BypassList = OtterConfig.Proxy.BypassUrls ?? PrivobexLib.EmptyArray<string>(),
                        Address = new UriBuilder("http", OtterConfig.Proxy.Host, OtterConfig.Proxy.Port).Uri,
                        Credentials = new NetworkCredential(OtterConfig.Proxy.UserName, OtterConfig.Proxy.Password)
                    };
                }
            }
            else
            {
                // A null default proxy means requests go out directly.
                WebRequest.DefaultWebProxy = null;
            }

            return PrivobexLib.NullTask;
        }
    }
}
