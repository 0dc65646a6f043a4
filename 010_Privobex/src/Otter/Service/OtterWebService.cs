/*
 * Hosts the integrated web server as a singleton service. On start it looks for the web
 * application folder relative to the executable's base directory. It then builds a server
 * configuration from the prefixes in IntegratedWebServerConfig and starts the server. On stop it
 * stops and disposes the server. Startup throws InvalidOperationException when no folder is found
 * or no prefixes remain.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Privobex.Web.Server;
using Privobex.WindowsServices;

namespace Privobex.Otter.Service
{
    internal sealed class OtterWebService : PrivobexService
    {
        public static OtterWebService Instance { get; } = new OtterWebService();
        public override string Name => DefaultServiceName;
        public override string FriendlyName => "Otter Web Server";
        public override string Description => "The Otter web server service.";

        private IntegratedServer webServer;

        private OtterWebService()
        {
        }

        private const string DefaultServiceName = "INEDOOTTERWEBSVC";

        private static string GetCanonicalWebAppPath()
        {
            string testPath(string pathToTest)
            {
                var fullPath = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, pathToTest));
                Console.WriteLine("Looking for web app at: " + fullPath);
                // A folder counts only if it contains Web.config, and each candidate path is
                // printed to the console.
                if (Directory.Exists(fullPath) && File.Exists(Path.Combine(fullPath, "Web.config")))
                {
                    return fullPath;
                }

                return null;
            }

            string path;
            // On Windows, a base directory of C:\Svc\bin tries C:\Svc\Web and then C:\Svc\WebApp;
            // other systems try only the lowercase ../web.
            if (PrivobexLib.IsWindows)
            {
                path = testPath("..\\Web")
                    ?? testPath("..\\WebApp");
            }
            else
            {
                path = testPath("../web");
            }

            return path ?? throw new InvalidOperationException("Cannot find web application path.");
        }

        protected override void OnStart()
        {
            this.webServer = IntegratedServer.Create(GetWebServerConfig(IntegratedWebServerConfig.Prefixes));
            this.webServer.Start();
        }

        protected override void OnStop()
        {
            this.webServer.Stop();
            ((IDisposable)this.webServer).Dispose();
            this.webServer = null;
        }
        private static WebServerConfiguration GetWebServerConfig(IEnumerable<string> urls)
        {
            var config = new WebServerConfiguration
            {
                VirtualPath = "/",
                PhysicalPath = GetCanonicalWebAppPath(),
                UseDefaultPages = false,
                AllowSetHeaderWwwAuthenticate = true
            };

            foreach (var url in urls)
            {
                // Each URL is parsed into a prefix, and parse errors propagate and stop startup.
                config.Prefixes.Add(WebServerConfiguration.WebServerPrefix.Parse(url));
            }

            // An empty list, for example from an appSettings value of ";", is rejected here.
            if (config.Prefixes.Count == 0)
            {
                throw new InvalidOperationException("No server URLs specified; web server cannot start.");
            }

            return config;
        }
    }
}
