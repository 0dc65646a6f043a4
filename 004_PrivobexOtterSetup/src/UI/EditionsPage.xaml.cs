/*
 * Lets the user pick an edition: each radio button's Checked handler writes its edition into the
 * shared installer options, which must be OtterInstallerOptions for the cast to succeed.
 * Connectivity is passed through from the installer application.
 */
using System.Windows;
using Privobex.Installer;
using Privobex.Installer.UI;

namespace Privobex.Otter.Setup.UI
{
    public partial class EditionsPage : InstallerPageBase
    {
        public EditionsPage()
        {
            this.InitializeComponent();
        }

        public static AsyncInit<bool> HasConnectivity => InstallerApplication.HasConnectivity;

        /// <summary>
        /// Express maps to Free; no handler here selects Beta.
        /// </summary>
        private void ExpressRadioButton_Checked(object sender, RoutedEventArgs e)
        {
            ((OtterInstallerOptions)this.InstallationOptions).Edition = OtterEdition.Free;
        }
        private void TrialRadioButton_Checked(object sender, RoutedEventArgs e)
        {
            ((OtterInstallerOptions)this.InstallationOptions).Edition = OtterEdition.Trial;
        }
        private void LicenseKeyRadioButton_Checked(object sender, RoutedEventArgs e)
        {
            ((OtterInstallerOptions)this.InstallationOptions).Edition = OtterEdition.LicenseKey;
        }
    }
}
