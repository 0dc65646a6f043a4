/*
 * Installer page whose only logic is a static asynchronous check of whether ASP.NET is installed.
 */
using Privobex.Installer;
using Privobex.Installer.Configuration;
using Privobex.Installer.UI;

namespace Privobex.Otter.Setup.UI
{
    /// <summary>
    /// Interaction logic for HostingPage.xaml
    /// </summary>
    public partial class HostingPage : InstallerPageBase
    {
        /// <summary>
        /// Static, so all instances of the page share one check.
        /// </summary>
        public static readonly AsyncInit<bool> IsASPNETInstalled = new AsyncInit<bool>(WindowsSystem.GetIsASPNETInstalledAsync);

        public HostingPage()
        {
            this.InitializeComponent();
        }
    }
}
