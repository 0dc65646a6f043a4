using Privobex.Installer.UI;

namespace Privobex.Otter.Setup.UI
{
    /// <summary>
    /// Interaction logic for DatabasePage.xaml
    /// </summary>
    public partial class DatabasePage : InstallerPageBase
    {
        /// <summary>
        /// The page has no logic of its own beyond loading its markup.
        /// </summary>
        public DatabasePage()
        {
            this.InitializeComponent();
        }
    }
}
