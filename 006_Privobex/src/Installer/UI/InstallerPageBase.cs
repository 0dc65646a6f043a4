#nullable enable
using System.Windows.Controls;

namespace Privobex.Installer.UI;

public class InstallerPageBase : Page
{
    /// <summary>
    /// Reads the application-wide options on every access; a page holds no copy of its own.
    /// </summary>
    public InstallerOptions InstallationOptions => InstallerApplication.Options;
}
