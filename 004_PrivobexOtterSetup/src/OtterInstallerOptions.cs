using System;
using System.IO;
using Privobex.Installer;

namespace Privobex.Otter.Setup
{
    public sealed class OtterInstallerOptions : InstallerOptions
    {
        /// <summary>
        /// Binaries default under Program Files. Backups, extensions and temporary folders default
        /// under the common application data folder.
        /// </summary>
        private static readonly string RootPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "Privobex", "Otter");
        private static readonly string DataPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Otter");

        public OtterEdition Edition { get; set; }
        public string LicenseKey { get; set; }
        public string EmailAddress { get; set; }
        public string FullName { get; set; }

        /// <summary>
        /// The default is a named SQL instance on this machine, reached with Windows
        /// authentication.
        /// </summary>
        public string ConnectionString { get; set; } = @"Data Source=localhost\Privobex; Initial Catalog=Otter; Integrated Security=True;";
        public bool InstallSqlExpress { get; set; }
        public bool BackupDatabase { get; set; }
        public string DatabaseBackupPath { get; set; } = Path.Combine(DataPath, "Backups");
        public string EncryptionKey { get; set; }

        public string ServicePath { get; set; } = Path.Combine(RootPath, "Service");
        public string WebAppPath { get; set; } = Path.Combine(RootPath, "Web");
        public string ExtensionsPath { get; set; } = Path.Combine(DataPath, "Extensions");
        public string ExtensionsTempPath { get; set; } = Path.Combine(DataPath, "ExtensionsTemp");
        public string ExecutionTempPath { get; set; } = Path.Combine(DataPath, "Executions");
        public string ASPNETTempPath { get; set; } = Path.Combine(DataPath, "ASPNETTemp");

        public string ServiceUserAccount { get; set; } = @"NT AUTHORITY\NETWORK SERVICE";
        public string ServiceUserAccountPassword { get; set; }
        public string WebAppUserAccount { get; set; } = @"NT AUTHORITY\NETWORK SERVICE";
        public string WebAppUserAccountPassword { get; set; }

        public bool UseIntegratedWebServer { get; set; } = true;
        public bool ConfigureIIS { get; set; }
        public int Port { get; set; } = 8626;
        public string WebServerPrefixes => $"http://*:{this.Port}/";
    }
}
