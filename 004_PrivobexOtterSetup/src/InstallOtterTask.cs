/*
 * Carries out a first install or an upgrade of the product on Windows, through the Install and
 * Upgrade overrides of the installation base class. Each override runs a fixed sequence of
 * subtasks, SQL commands, and file, registry and ACL changes. A fresh install can install SQL
 * Server Express, fetches a license key over HTTP, copies files, creates and migrates the
 * database, and grants database roles. It then stores settings in the database and in config
 * files, and registers and starts Windows services. An upgrade stops the running parts, can back
 * up the database, replaces files and schema, rewrites config and registry data, and restarts.
 */
using System;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Security.AccessControl;
using System.Text.RegularExpressions;
using System.Threading;
using System.Xml.Linq;
using Privobex.Installer;
using Privobex.Installer.Configuration;
using Privobex.Installer.Subtasks;
using Privobex.UPack;

namespace Privobex.Otter.Setup
{
    public sealed class InstallOtterTask : InstallationTask<OtterInstallerOptions>
    {
        protected override void Install()
        {
            // This runs before any database work, and all of that work goes through
            // Options.ConnectionString.
            if (this.Options.InstallSqlExpress)
            {
                this.RunSubtask(
                    new DownloadAndInstallSqlExpressSubtask
                    {
                        InstanceName = "Privobex"
                    }
                );
            }

            // The install starts from the key given in the options. The LicenseKey edition keeps
            // it unchanged; any other edition replaces it with the key the server returns.
            var key = this.Options.LicenseKey;

            if (this.Options.Edition != OtterEdition.LicenseKey)
            {
                // The exception filter below catches failures only for the Beta edition, which
                // logs a warning and keeps the key from the options. For any other edition, a
                // failed request propagates and stops the install before any files are copied.
                try
                {
                    this.LogInformation($"Requesting {this.Options.Edition} license key...");
                    var req = (HttpWebRequest)WebRequest.Create("https://vendor.example/ot/request-key");
                    req.Method = "POST";
                    req.AllowAutoRedirect = true;
                    req.ContentType = "application/x-www-form-urlencoded";
                    req.Timeout = 30000;
                    using (var stream = new StreamWriter(req.GetRequestStream()))
                    {
                        // The body is form-encoded, with user text percent-escaped and a null
                        // email or name sent as empty. The trial field is "y" only for the Trial
                        // edition, so a Beta request, for example, sends trial=n.
                        stream.Write("email={0}&fullName={1}&trial={2}&version={3}",
                            Uri.EscapeDataString(this.Options.EmailAddress ?? string.Empty),
                            Uri.EscapeDataString(this.Options.FullName ?? string.Empty),
                            this.Options.Edition == OtterEdition.Trial ? "y" : "n",
                            Uri.EscapeDataString(InstallerApplication.InstallerVersion.ToString())
                        );
                        stream.Flush();
                    }

                    using (var resp = (HttpWebResponse)req.GetResponse())
                    using (var stream = new StreamReader(resp.GetResponseStream()))
                    {
                        // The whole response body, trimmed of surrounding whitespace and line
                        // breaks, is taken as the key.
                        key = stream.ReadToEnd().Trim();
                    }
                    this.LogDebug("Received license key.");
                }
                catch (Exception ex) when (this.Options.Edition == OtterEdition.Beta)
                {
                    this.LogWarning("Could not get license key: " + ex.ToString());
                }
            }

            this.LogDebug("Installing Otter...");
            // Files are copied before the later steps that edit Web.config and run the service
            // executable from the target folders.
            this.InstallFiles();

            this.LogInformation("Checking for database and creating if necessary...");
            // The database must exist before the schema updater runs against it.
            this.CheckCreateDB();

            this.LogInformation("Updating database schema...");
            // The updater sits beside the installer, not in the target folders, and runs with its
            // own folder as the working directory so the relative Scripts.gz argument resolves
            // there. The connection string is escaped so embedded quotes or trailing backslashes
            // cannot break the quoted argument.
            this.RunSubtask(
                new RunProcessSubtask
                {
                    FileName = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "SqlScripts", "dbupdater.exe"),
                    Arguments = "update Scripts.gz \"" + EscapeArgument(this.Options.ConnectionString) + "\"",
                    WorkingDirectory = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "SqlScripts")
                }
            );

            this.LogInformation($"Adding Otter User Role to {this.Options.WebAppUserAccount}...");
            this.AddUserRole(this.Options.ConnectionString, this.Options.WebAppUserAccount);
            // A second, identical grant is skipped when both processes run under the same account,
            // compared ignoring case.
            if (!string.Equals(this.Options.WebAppUserAccount, this.Options.ServiceUserAccount, StringComparison.OrdinalIgnoreCase))
            {
                this.LogInformation($"Adding Otter User Role to {this.Options.ServiceUserAccount}...");
                this.AddUserRole(this.Options.ConnectionString, this.Options.ServiceUserAccount);
            }

            this.LogDebug("Writing Config values...");
            // Settings are written through a stored procedure in the database, so this block must
            // come after the schema update.
            using (var conn = new SqlConnection(this.Options.ConnectionString))
            {
                conn.Open();
                this.SetConfigValue(conn, "OtterConfig.IntegrationUrl", "https://vendor.example/ot");

                this.SetConfigValue(conn, "Execution.DefaultWorkingDirectory", this.Options.ExecutionTempPath);
                this.SetConfigValue(conn, "Extensions.ExtensionsPath", this.Options.ExtensionsPath);
                this.SetConfigValue(conn, "Extensions.ServiceTempPath", Path.Combine(this.Options.ExtensionsTempPath, "Service"));
                this.SetConfigValue(conn, "Extensions.WebTempPath", Path.Combine(this.Options.ExtensionsTempPath, "Web"));

                // If the Beta request failed and no key was supplied, a null key is stored as an
                // empty string by SetConfigValue.
                this.SetConfigValue(conn, "Licensing.Key", key);
            }

            this.WriteConfigFiles();
            this.WriteSharedConfigFile();

            // The service and web processes get separate temp subfolders under ExtensionsTempPath,
            // and each subfolder grants access only to its own account.
            this.EnsureDirectory(this.Options.ExecutionTempPath, this.Options.ServiceUserAccount);
            // The extensions folder is shared, so both accounts get access; EnsureDirectory drops
            // the second account if it is the same as the first.
            this.EnsureDirectory(this.Options.ExtensionsPath, this.Options.ServiceUserAccount, this.Options.WebAppUserAccount);
            this.EnsureDirectory(Path.Combine(this.Options.ExtensionsTempPath, "Service"), this.Options.ServiceUserAccount);
            this.EnsureDirectory(Path.Combine(this.Options.ExtensionsTempPath, "Web"), this.Options.WebAppUserAccount);

            if (this.Options.ConfigureIIS)
            {
                this.LogInformation("Configuring IIS...");
                // IIS failures only log a warning, so the install goes on to the Windows services.
                try
                {
                    this.RunSubtask(
                        new ConfigureIISSubtask
                        {
                            AppPool = "OtterAppPool",
                            UserName = this.Options.WebAppUserAccount,
                            Password = this.Options.WebAppUserAccountPassword,
                            SiteName = "Otter",
                            SitePath = this.Options.WebAppPath,
                            Port = this.Options.Port
                        }
                    );
                }
                catch (Exception ex)
                {
                    this.LogWarning("Unable to configure IIS: " + ex.Message);
                    this.LogDebug(ex.ToString());
                }
            }

            this.LogInformation("Installing the Otter service...");
            // The service executable must already be in ServicePath, put there by InstallFiles.
            // The credentials are escaped for the quoted --user and --password arguments.
            this.RunSubtask(
                new RunProcessSubtask
                {
                    FileName = Path.Combine(this.Options.ServicePath, "Otter.Service.exe"),
                    Arguments = "install --user=\"" + EscapeArgument(this.Options.ServiceUserAccount) + "\" --password=\"" + EscapeArgument(this.Options.ServiceUserAccountPassword) + "\""
                }
            );
            if (this.Options.UseIntegratedWebServer)
            {
                this.LogInformation("Installing the Otter web server service...");
                this.RunSubtask(
                    new RunProcessSubtask
                    {
                        FileName = Path.Combine(this.Options.ServicePath, "Otter.Service.exe"),
                        Arguments = "installweb --user=\"" + EscapeArgument(this.Options.WebAppUserAccount) + "\" --password=\"" + EscapeArgument(this.Options.WebAppUserAccountPassword) + "\""
                    }
                );
            }

            this.LogInformation("Starting the Otter service...");
            // The services start only after files, database settings, config files and folders are
            // all in place.
            this.RunSubtask(
                new StartServiceSubtask
                {
                    ServiceName = "INEDOOTTERSVC"
                }
            );
            if (this.Options.UseIntegratedWebServer)
            {
                this.LogInformation("Starting the Otter web server service...");
                this.RunSubtask(
                    new StartServiceSubtask
                    {
                        ServiceName = "INEDOOTTERWEBSVC"
                    }
                );
            }

            this.WriteStartMenuItems();
            this.WriteUninstallInfo();
        }
        /// <summary>
        /// Runs the upgrade sequence: it stops what is running so files can be replaced, can back
        /// up the database, and removes the old files and registry keys. It then migrates the
        /// schema, reinstalls files and metadata, and restarts. It does not recreate the database,
        /// grant roles or rewrite database settings, so those stay as the earlier install left
        /// them.
        /// </summary>
        protected override void Upgrade(UniversalPackageVersion oldVersion)
        {
            this.LogInformation("Stopping the Otter service...");
            this.RunSubtask(
                new StopServiceSubtask
                {
                    ServiceName = "INEDOOTTERSVC"
                }
            );
            if (this.Options.UseIntegratedWebServer)
            {
                this.LogInformation("Stopping the Otter web server service...");
                this.RunSubtask(
                    new StopServiceSubtask()
                    {
                        ServiceName = "INEDOOTTERWEBSVC"
                    }
                );
            }

            // Stopping the app pool comes before the web folder is deleted. A failure here only
            // logs a warning.
            if (this.Options.ConfigureIIS)
            {
                try
                {
                    this.RunSubtask(
                        new StopIISAppPoolSubtask
                        {
                            AppPool = "OtterAppPool"
                        }
                    );
                }
                catch (Exception ex)
                {
                    this.LogWarning("Unable to stop IIS app pool: " + ex.Message);
                    this.LogDebug(ex.ToString());
                }
            }

            // The backup is taken before the schema update changes the database.
            if (this.Options.BackupDatabase)
                this.BackupDatabase();

            this.LogInformation("Removing previous version...");
            // Whole folders are deleted rather than overwritten, so files that the new version no
            // longer ships do not remain.
            this.RunSubtask(new DeleteDirectorySubtask { Path = this.Options.ServicePath });
            this.RunSubtask(new DeleteDirectorySubtask { Path = this.Options.WebAppPath });

            // Passing false makes a missing key a no-op instead of an exception.
            // WriteUninstallInfo rewrites both keys later.
            Microsoft.Win32.Registry.LocalMachine.DeleteSubKeyTree(@"SOFTWARE\Privobex\Otter", false);
            Microsoft.Win32.Registry.LocalMachine.DeleteSubKeyTree(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\PrivobexOtter", false);

            this.LogInformation("Updating database schema...");
            this.RunSubtask(
                new RunProcessSubtask
                {
                    FileName = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "SqlScripts", "dbupdater.exe"),
                    Arguments = "update Scripts.gz \"" + EscapeArgument(this.Options.ConnectionString) + "\"",
                    WorkingDirectory = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "SqlScripts")
                }
            );

            this.InstallFiles();
            // Web.config was just replaced by the fresh copy, so its temp-directory setting must
            // be applied again.
            this.WriteConfigFiles();

            // The shared config file is rewritten only when upgrading from a version below 2.0.9.
            // For example, 2.0.8 rewrites it, while 2.0.9 or later keeps the existing file.
            if (oldVersion < new UniversalPackageVersion(2, 0, 9))
            {
                this.WriteSharedConfigFile();
            }

            this.WriteStartMenuItems();
            this.WriteUninstallInfo();

            if (this.Options.ConfigureIIS)
            {
                this.LogDebug("Updating IIS configuration...");
                try
                {
                    // If updating the site configuration fails, only a warning is logged and the
                    // app pool is still started.
                    IIS.Current.UpdateWebSiteConfiguration("Otter");
                }
                catch (Exception ex)
                {
                    this.LogWarning("Unable to update IIS configuration: " + ex.Message);
                    this.LogDebug(ex.ToString());
                }

                try
                {
                    this.RunSubtask(
                        new StartIISAppPoolSubtask
                        {
                            AppPool = "OtterAppPool"
                        }
                    );
                }
                catch (Exception ex)
                {
                    this.LogWarning("Unable to start IIS app pool: " + ex.Message);
                    this.LogDebug(ex.ToString());
                }
            }    
                
            this.LogInformation("Starting the Otter service...");
            this.RunSubtask(
                new StartServiceSubtask
                {
                    ServiceName = "INEDOOTTERSVC"
                }
            );
            if (this.Options.UseIntegratedWebServer)
            {
                this.LogInformation("Starting the Otter web server service...");
                this.RunSubtask(
                    new StartServiceSubtask
                    {
                        ServiceName = "INEDOOTTERWEBSVC"
                    }
                );
            }
        }

        /// <summary>
        /// Any error is logged as a warning, and the install or upgrade continues.
        /// </summary>
        private void WriteStartMenuItems()
        {
            this.LogInformation("Creating start menu items...");
            try
            {
                var startMenuItems = new CreateStartMenuItemsSubtask
                {
                    RootPath = @"Privobex\Otter"
                };

                // The main shortcut opens the local site, with its address built from the
                // configured port.
                startMenuItems.Items.Add("Otter", string.Format("http://localhost:{0}/", this.Options.Port), Path.Combine(this.Options.ServicePath, "otter.ico"));
                startMenuItems.Items.Add("Otter Documentation", "http://vendor.example/support/documentation");

                this.RunSubtask(startMenuItems);
            }
            catch (Exception ex)
            {
                this.LogWarning("Error creating start menu items: " + ex.Message);
                this.LogDebug(ex.ToString());
            }
        }
        /// <summary>
        /// Copies the web, service and extensions payloads to the paths from the options. Both
        /// Install and Upgrade call this.
        /// </summary>
        private void InstallFiles()
        {
            this.RunSubtask(
                new CopyFilesSubtask
                {
                    SourceDirectory = "Web",
                    TargetDirectory = this.Options.WebAppPath
                }
            );
            this.RunSubtask(
                new CopyFilesSubtask
                {
                    SourceDirectory = "Service",
                    TargetDirectory = this.Options.ServicePath
                }
            );
            this.RunSubtask(
                new CopyFilesSubtask
                {
                    SourceDirectory = "Extensions",
                    TargetDirectory = this.Options.ExtensionsPath
                }
            );
        }
        /// <summary>
        /// Creates the folder if needed, which does nothing when it already exists. It then grants
        /// each distinct account allow rules for Read, Write and ReadData. Accounts are
        /// deduplicated ignoring case, so the same account passed for both service and web gets its
        /// rules once. An ACL error is logged per account and stops neither the other accounts nor
        /// the install.
        /// </summary>
        private void EnsureDirectory(string path, params string[] userAccounts)
        {
            this.LogInformation("Creating " + path + "...");
            Directory.CreateDirectory(path);

            foreach (var account in userAccounts.Distinct(StringComparer.OrdinalIgnoreCase))
            {
                try
                {
                    this.LogInformation("Setting ACL on " + path + " for " + account + "...");

                    // The current ACL is read, extended and written back, so the folder keeps its
                    // existing rules.
                    var rules = new DirectoryInfo(path).GetAccessControl();

                    rules.AddAccessRule(new FileSystemAccessRule(account, FileSystemRights.Read, AccessControlType.Allow));
                    rules.AddAccessRule(new FileSystemAccessRule(account, FileSystemRights.Write, AccessControlType.Allow));
                    rules.AddAccessRule(new FileSystemAccessRule(account, FileSystemRights.ReadData, AccessControlType.Allow));

                    new DirectoryInfo(path).SetAccessControl(rules);
                }
                catch (Exception ex)
                {
                    this.LogWarning("Unable to set ACL: " + ex.ToString());
                }
            }
        }
        /// <summary>
        /// Tries to open the connection up to retryCount + 1 times, waiting one second after each
        /// SqlException. For example, retryCount 2 gives three attempts with about two seconds of
        /// waiting, and the third failure is rethrown. Other exception types are not retried.
        /// </summary>
        private void OpenConnectionWithRetry(SqlConnection conn, int retryCount)
        {
            while (retryCount >= 0)
            {
                try
                {
                    conn.Open();
                    return;
                }
                catch (SqlException ex)
                {
                    if (retryCount == 0)
                        throw;

                    retryCount--;
                    this.LogWarning("Connection failed, attempting retry in 1000ms. Error was: " + ex);
                    Thread.Sleep(1000);

                    this.LogDebug("Retrying previous action...");
                }
            }
        }
        /// <summary>
        /// Makes sure the target database exists with the collation required below. An empty
        /// Initial Catalog means the database name defaults to Otter.
        /// </summary>
        private void CheckCreateDB()
        {
            var builder = new SqlConnectionStringBuilder(this.Options.ConnectionString);
            string databaseName = builder.InitialCatalog;
            if (string.IsNullOrEmpty(databaseName))
            {
                databaseName = "Otter";
            }
            else
            {
                // The catalog is cleared so the connection opens the login's default database,
                // because the target may not exist yet.
                builder.InitialCatalog = string.Empty;
            }

            using (var conn = new SqlConnection(builder.ToString()))
            {
                // Two retries allow up to three attempts, one second apart.
                this.OpenConnectionWithRetry(conn, 2);
                this.LogDebug("Checking database...");
                // The name is bracket-quoted with ']' doubled, so ab]c becomes [ab]]c]. The
                // existence check passes the name as a parameter, and the database is created only
                // when DB_ID returns null.
                using (var create = new SqlCommand("IF DB_ID(@databaseName) IS NULL CREATE DATABASE [" + databaseName.Replace("]", "]]") + "] COLLATE SQL_Latin1_General_CP1_CI_AS", conn))
                {
                    create.Parameters.AddWithValue("@databaseName", databaseName);
                    create.ExecuteNonQuery();
                }

                this.LogDebug("Determining database collation...");
                using (var collationCommand = new SqlCommand("SELECT DATABASEPROPERTYEX(@databaseName, 'Collation')", conn))
                {
                    collationCommand.Parameters.AddWithValue("@databaseName", databaseName);
                    string oldCollation = collationCommand.ExecuteScalar().ToString();
                    this.LogDebug("Collation is " + oldCollation);
                    // This is an exact, case-sensitive string comparison with the required
                    // collation name.
                    if (oldCollation != "SQL_Latin1_General_CP1_CI_AS")
                    {
                        this.LogDebug("Determining if database is empty...");
                        using (var tableCom = new SqlCommand("SELECT COUNT(*) FROM [" + databaseName.Replace("]", "]]") + "].INFORMATION_SCHEMA.TABLES", conn))
                        {
                            int tables = Convert.ToInt32(tableCom.ExecuteScalar());
                            // The collation is changed only when INFORMATION_SCHEMA.TABLES has no
                            // entries. Otherwise the method returns with a warning and leaves the
                            // existing collation.
                            if (tables > 0)
                            {
                                this.LogWarning("Database already has tables defined; will not attempt to change collation");
                                return;
                            }
                        }
                        this.LogDebug("Attempting to update collation...");
                        using (var collation = new SqlCommand("ALTER DATABASE [" + databaseName.Replace("]", "]]") + "] COLLATE SQL_Latin1_General_CP1_CI_AS", conn))
                        {
                            collation.ExecuteNonQuery();
                        }
                        this.LogDebug("Collation set");
                    }
                }
            }
        }
        /// <summary>
        /// Maps a Windows account to a database user and adds it to OtterUser_Role. Every step's
        /// failure is logged, not thrown, so a user that already exists or is already a member does
        /// not stop the install.
        /// </summary>
        private void AddUserRole(string connString, string userAccount)
        {
            string userName, domain;

            SplitUserAccount(userAccount, out userName, out domain);
            // An empty or "." domain means the local machine, so .\svc becomes the machine name
            // followed by \svc.
            if (string.IsNullOrEmpty(domain) || domain == ".")
                domain = Environment.MachineName;

            // Service account aliases map to their built-in names; for example, LocalSystem
            // becomes NT AUTHORITY\SYSTEM.
            if (userName == "LocalSystem")
            {
                userName = "SYSTEM";
                domain = "NT AUTHORITY";
            }
            else if (userName == "NetworkService")
            {
                userName = "NETWORK SERVICE";
                domain = "NT AUTHORITY";
            }

            using (var conn = new SqlConnection(connString))
            {
                conn.Open();

                try
                {
                    string createScript = string.Format("CREATE USER [{0}\\{1}] FOR LOGIN [{0}\\{1}]", domain.Replace("]", "]]"), userName.Replace("]", "]]"));

                    // A default schema is set only for accounts outside NT AUTHORITY.
                    if (domain != "NT AUTHORITY")
                        createScript += " WITH DEFAULT_SCHEMA=[dbo]";

                    using (var cmd = new SqlCommand(createScript, conn))
                    {
                        this.LogDebug("Executing script: " + createScript);
                        cmd.ExecuteNonQuery();
                    }
                }
                catch (Exception ex)
                {
                    this.LogWarning(ex.ToString());
                }

                try
                {
                    using (var roleCommand = new SqlCommand
                    {
                        CommandType = System.Data.CommandType.StoredProcedure,
                        CommandText = "sp_addrolemember",
                        Connection = conn
                    })
                    {
                        roleCommand.Parameters.AddWithValue("@rolename", "OtterUser_Role");
                        roleCommand.Parameters.AddWithValue("@membername", domain + "\\" + userName);

                        this.LogDebug("Executing sp_addrolemember stored procedure....");
                        roleCommand.ExecuteNonQuery();
                    }
                }
                catch (Exception ex)
                {
                    this.LogDebug("sp_addrolemember execution failed - attempting to use new SQL 2012 syntax (ALTER ROLE ... ADD MEMBER ...)");
                    this.LogDebug(ex.ToString());

                    // If the stored procedure failed, the same membership is tried with ALTER ROLE
                    // ... ADD MEMBER. A second failure is only logged.
                    try
                    {                        
                        string alterScript = "ALTER ROLE [OtterUser_Role] ADD MEMBER [" + domain.Replace("]", "]]") + "\\" + userName.Replace("]", "]]") + "]";

                        using (var cmd = new SqlCommand(alterScript, conn))
                        {
                            this.LogDebug("Executing script: " + alterScript);
                            cmd.ExecuteNonQuery();
                        }
                    }
                    catch (Exception ex2)
                    {
                        this.LogWarning(ex2.ToString());
                    }
                }
            }
        }
        /// <summary>
        /// Splits on backslashes. One part is a user on this machine, and two parts are domain then
        /// user. Any other count keeps the whole string as the user name with the machine as the
        /// domain, so a\b\c stays a\b\c.
        /// </summary>
        private static void SplitUserAccount(string userAccount, out string userName, out string domainName)
        {
            var parts = userAccount.Split('\\');
            if (parts.Length == 1)
            {
                userName = parts[0];
                domainName = Environment.MachineName;
                return;
            }
            else if (parts.Length == 2)
            {
                userName = parts[1];
                domainName = parts[0];
                return;
            }
            else
            {
                userName = userAccount;
                domainName = Environment.MachineName;
                return;
            }
        }
        /// <summary>
        /// Sets the compilation tempDirectory attribute in the web app's Web.config. The file and
        /// its configuration, system.web and compilation elements must exist, or loading or the
        /// element chain throws.
        /// </summary>
        private void WriteConfigFiles()
        {
            this.LogDebug("Writing Web Config values...");

            var webConfig = Path.Combine(this.Options.WebAppPath, "Web.config");
            var xml = XDocument.Load(webConfig);

            xml.Element("configuration")
                .Element("system.web")
                .Element("compilation")
                .SetAttributeValue("tempDirectory", this.Options.ASPNETTempPath);

            xml.Save(webConfig);
        }
        private void WriteSharedConfigFile()
        {
            // The file goes under the machine-wide common application data folder. It carries the
            // connection string, encryption key and web server settings.
            this.RunSubtask(
                new WriteSharedConfigFileSubtask
                {
                    FileName = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Privobex", "SharedConfig", "Otter.config"),
                    ConnectionString = this.Options.ConnectionString,
                    WebServerEnabled = this.Options.UseIntegratedWebServer,
                    EncryptionKey = this.Options.EncryptionKey,
                    WebServerUrls = this.Options.WebServerPrefixes
                }
            );
        }
        /// <summary>
        /// Registers the product in the Windows uninstall list and records the install paths.
        /// NoModify and NoRepair set to 1 hide the Modify and Repair options. The uninstaller path
        /// is quoted so that paths containing spaces still work.
        /// </summary>
        private void WriteUninstallInfo()
        {
            this.RunSubtask(
                new WriteRegistryKeySubtask
                {
                    RegistryHive = Microsoft.Win32.RegistryHive.LocalMachine,
                    Subkey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\PrivobexOtter",
                    Values =
                    {
                        { "NoModify", 1 },
                        { "NoRepair", 1 },
                        { "DisplayName", "Otter" },
                        { "DisplayIcon", Path.Combine(this.Options.ServicePath, "otter.ico") },
                        { "HelpLink", "https://vendor.example/support" },
                        { "Publisher", "Contoso, LLC" },
                        { "DisplayVersion", typeof(InstallOtterTask).Assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>().InformationalVersion },
                        { "UninstallString", string.Format("\"{0}\"", Path.Combine(this.Options.ServicePath, "otteruninstall.exe")) }
                    }
                }
            );

            // This key records the service and web paths. Upgrade deletes it before writing it
            // again.
            this.RunSubtask(
                new WriteRegistryKeySubtask
                {
                    RegistryHive = Microsoft.Win32.RegistryHive.LocalMachine,
                    Subkey = @"SOFTWARE\Privobex\Otter",
                    Values =
                    {
                        { "ServicePath", this.Options.ServicePath },
                        { "WebPath", this.Options.WebAppPath }
                    }
                }
            );
        }
        /// <summary>
        /// Makes a copy-only backup, which leaves the regular backup sequence of the database
        /// unaffected.
        /// </summary>
        private void BackupDatabase()
        {
            this.LogInformation("Backing up database to " + this.Options.DatabaseBackupPath + "...");

            var version = InstallerApplication.InstallerVersion.ToString();

            Directory.CreateDirectory(this.Options.DatabaseBackupPath);
            var backupFilePath = Path.Combine(this.Options.DatabaseBackupPath, "Otter-Pre" + version + ".bak");
            // Earlier backups are never overwritten. If Otter-Pre{version}.bak exists, the name
            // tries " (2)", then " (3)", and so on until one is free.
            int i = 2;
            while (File.Exists(backupFilePath))
            {
                backupFilePath = Path.Combine(this.Options.DatabaseBackupPath, $"Otter-Pre{version} ({i}).bak");
                i++;
            }

            this.LogDebug("Backup file: " + backupFilePath);

            string initialCatalog = new SqlConnectionStringBuilder(this.Options.ConnectionString).InitialCatalog;
            // Uses the same default name as CheckCreateDB, though here a whitespace-only catalog
            // also counts as empty.
            if (string.IsNullOrWhiteSpace(initialCatalog)) initialCatalog = "Otter";

            using (var conn = new SqlConnection(this.Options.ConnectionString))
            {
                conn.Open();

                // Identifiers double ']' and string literals double single quotes, so names
                // containing those characters stay valid T-SQL. NOINIT appends to an existing
                // media file, and SKIP ignores expiration checks.
                using (var cmd = new SqlCommand($"BACKUP DATABASE [{initialCatalog.Replace("]", "]]")}] TO DISK = N'{backupFilePath.Replace("'", "''")}' WITH NOFORMAT, NOINIT, COPY_ONLY, NAME = N'Otter-Pre{version.Replace("'", "''")}', SKIP", conn))
                {
                    // Allows up to 900 seconds, which is 15 minutes, instead of the 30-second
                    // command default.
                    cmd.CommandTimeout = 900;
                    cmd.ExecuteNonQuery();
                }
            }

            this.LogDebug("Backup completed.");
        }
        /// <summary>
        /// Calls the stored procedure on the caller's already-open connection. A null value is
        /// stored as an empty string.
        /// </summary>
        private void SetConfigValue(SqlConnection connection, string key, string value)
        {
            using (var cmd = new SqlCommand("Configuration_SetValue", connection))
            {
                cmd.CommandType = System.Data.CommandType.StoredProcedure;
                cmd.Parameters.AddWithValue("@Key_Name", key);
                cmd.Parameters.AddWithValue("@Value_Text", value ?? string.Empty);

                cmd.ExecuteNonQuery();
            }
        }
        /// <summary>
        /// Updates the add element whose key matches ignoring case, or appends a new one. It then
        /// sets the value, storing null as empty.
        /// </summary>
        private static void WriteConfigValue(XElement appSettings, string key, string value)
        {
            var cur = appSettings.Elements("add").FirstOrDefault(e => string.Equals((string)e.Attribute("key"), key, StringComparison.OrdinalIgnoreCase));
            if (cur == null)
            {
                cur = new XElement("add", new XAttribute("key", key));
                appSettings.Add(cur);
            }

            cur.SetAttributeValue("value", value ?? string.Empty);
        }
        /// <summary>
        /// Escapes a value for use inside double quotes on a Windows command line. Backslashes
        /// before a quote are doubled and the quote is escaped, so a\"b becomes a\\\"b. Trailing
        /// backslashes are doubled, so C:\dir\ becomes C:\dir\\ and the caller's closing quote is
        /// not escaped. Null or empty values are returned unchanged.
        /// </summary>
        private static string EscapeArgument(string value)
        {
            if (string.IsNullOrEmpty(value))
                return value;

            var escaped = Regex.Replace(value, @"(\\*)""", @"$1$1\""");
            return Regex.Replace(escaped, @"(\\+)$", @"$1$1");
        }
    }
}
