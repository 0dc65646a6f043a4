/*
 * Lists the editions an installation can be set up as; the editions page writes Free, Trial or
 * LicenseKey.
 */
using System.Security.AccessControl;
using System.Security.Principal;
using Privobex.Installer;
using Privobex.Installer.Configuration;
using Privobex.Installer.UI;
using Privobex.Otter.Setup.UI;
using System.Windows;

namespace Privobex.Otter.Setup
{
    public enum OtterEdition
    {
        Free,
        Trial,
        LicenseKey,
        Beta
    }
}
