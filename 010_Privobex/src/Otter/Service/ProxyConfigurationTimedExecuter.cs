/*
 * Reapplies the proxy from OtterConfig to WebRequest.DefaultWebProxy, which later requests without
 * their own proxy use: disabled clears it, UseDefault takes the system proxy, otherwise an
 * explicit proxy is built.
 */
using System;
using System.Net;
using Privobex.Diagnostics;
using Privobex.Otter.Configuration;

namespace Privobex.Otter.Service
{
    // every hour, make sure proxy setting is correct
    internal sealed class ProxyConfigurationTimedExecuter : TimedExecuterBase
    {
        protected override int Throttle
        {
            get { return 3600; }
        }

        protected override void Execute()
        {
            if (OtterConfig.Proxy.Enabled)
            {
                if (OtterConfig.Proxy.UseDefault)
                {
                    // This uses the operating system's proxy settings, so Host, Port and
                    // credentials are ignored here.
                    WebRequest.DefaultWebProxy = WebRequest.GetSystemWebProxy();
                }
                else
                {
                    WebRequest.DefaultWebProxy = new WebProxy
                    {
                        BypassProxyOnLocal = OtterConfig.Proxy.BypassOnLocal,
                        BypassList = OtterConfig.Proxy.BypassUrls ?? new string[] { },
                        Address = new UriBuilder("http", OtterConfig.Proxy.Host, OtterConfig.Proxy.Port).Uri,
                        Credentials = new NetworkCredential(OtterConfig.Proxy.UserName, OtterConfig.Proxy.Password)
                    };
                }
            }
            else
            {
                // Null makes requests go direct.
                WebRequest.DefaultWebProxy = null;
            }

        }
    }
}
