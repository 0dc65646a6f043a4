using System;
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using Privobex.Installer;
using Privobex.Installer.UI;

namespace Privobex.Otter.Setup.UI
{
    public partial class MainWindow : Window
    {
        private readonly InstallerPageBase[] pages;
        private int pageIndex;

        public MainWindow()
        {
            this.InitializeComponent();
            // An upgrade (UpgradeFromVersion set) shows only the backup page. A new install goes
            // through the edition, database and hosting pages.
            this.pages = string.IsNullOrEmpty(InstallerApplication.Options.UpgradeFromVersion)
                ? new InstallerPageBase[] { new EditionsPage(), new DatabasePage(), new HostingPage() }
                : new InstallerPageBase[] { new BackupDatabasePage() };
            this.ShowPage();
        }

        private void ShowPage()
        {
            this.pageFrame.Navigate(this.pages[this.pageIndex]);
            this.backButton.IsEnabled = this.pageIndex > 0;
            // On the last page the next button starts the install. With a single page, as on
            // upgrade, it reads Install from the start.
            this.nextButton.Content = this.pageIndex == this.pages.Length - 1 ? "Install" : "Next";
        }

        private void Back_Click(object sender, RoutedEventArgs e)
        {
            this.pageIndex--;
            this.ShowPage();
        }

        private async void Next_Click(object sender, RoutedEventArgs e)
        {
            if (this.pageIndex < this.pages.Length - 1)
            {
                this.pageIndex++;
                this.ShowPage();
                return;
            }

            // Both buttons stay disabled afterwards, so the install can run only once from this
            // window.
            this.backButton.IsEnabled = this.nextButton.IsEnabled = false;
            this.pageFrame.Visibility = Visibility.Collapsed;
            this.logTextBox.Visibility = Visibility.Visible;

            var log = new StringWriter();
            var task = InstallerApplication.CreateTask();
            task.Log = log;
            try
            {
                // Runs on a worker thread so the window stays responsive. The log is shown only
                // when the task ends, whether it succeeds or fails.
                await Task.Run(() => task.Execute(InstallerApplication.Options));
                log.WriteLine("Installation complete.");
            }
            catch (Exception ex)
            {
                log.WriteLine("Installation failed: " + ex);
            }

            this.logTextBox.Text = log.ToString();
        }
    }
}
