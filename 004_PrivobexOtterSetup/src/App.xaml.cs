/*
 * Entry point of the graphical installer: it adjusts a networking default and then passes the
 * command-line arguments to the base Run method, typed with the options, application and task
 * classes.
 */
using System;
using System.Net;
using Privobex.Installer;

namespace Privobex.Otter.Setup
{
    public partial class App : InstallerApplication
    {
        public App()
        {
            this.InitializeComponent();
        }

        public static bool IsWindows8OrLater => Environment.OSVersion.Version >= new Version(6, 2);
        public static bool IsOlderThanWindows7 => Environment.OSVersion.Version < new Version(6, 1);

        [STAThread]
        public static int Main(string[] args)
        {
            // HTTP request bodies are sent right away, without first waiting for a 100-continue
            // reply.
            ServicePointManager.Expect100Continue = false;

            return Run<OtterInstallerOptions, App, InstallOtterTask>(args);
        }
    }
}
