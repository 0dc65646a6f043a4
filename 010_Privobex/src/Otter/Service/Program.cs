/*
 * Console entry point for the Otter service executable: Main sets the application name and
 * version, initializes shared configuration, rewrites legacy slash-style arguments and hands them
 * with this type to ConsoleApplication.Run, whose ConsoleCommand-marked methods are the available
 * commands. The run command attaches log messengers and then either passes a ServiceBase to the
 * Windows service host or starts the services in-process and blocks on their tasks, with Ctrl+C
 * mapped to Stop. The install commands register Windows services whose command line calls back
 * into run with -s, and resetadminpassword rebuilds directory, user, group and role rows through
 * DB calls.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.ServiceProcess;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Privobex.Consolation;
using Privobex.Data;
using Privobex.Diagnostics;
using Privobex.Extensibility.UserDirectories;
using Privobex.Otter.Data;
using Privobex.Otter.Data.Tables;
using Privobex.Otter.Diagnostics;
using Privobex.Otter.Plans;
using Privobex.Otter.Security.UserDirectories;
using Privobex.Serialization;
using Privobex.WindowsServices;

namespace Privobex.Otter.Service
{
    public static class Program
    {
        /// <summary>
        /// Picks what to host from mode and IntegratedWebServerConfig.Enabled, with identical
        /// branch order in the service and interactive paths. Both with the web server disabled
        /// falls back to the service alone, while WebOnly with it disabled logs an error and
        /// returns without starting anything.
        /// </summary>
        [ConsoleCommand("run")]
        [Description("Runs the Otter service and/or the Otter web server interactively.")]
        public static void Run(
            [PositionalArgument]
            [Description("May be \"serviceonly\", \"webonly\", or \"both\".")]
            WebServerMode mode = WebServerMode.Both,
            [ConsoleAlias("s")]
            [Browsable(false)]
            bool runAsService = false,
            [Browsable(false)]
            bool linuxContainer = false,
            [ConsoleAlias("node-name")]
            string nodeName = null
        )
        {
            // Set only for this process and before any logger or service is started; a null or
            // empty nodeName leaves any existing value untouched.
            if (!string.IsNullOrEmpty(nodeName))
            {
                Environment.SetEnvironmentVariable("OTTER_NODE_NAME", nodeName, EnvironmentVariableTarget.Process);
            }

            // Added before validation and startup, so messages from either stage go to the
            // database and pipe messengers.
            Logger.AddMessenger(new DatabaseMessenger());
            Logger.AddMessenger(OtterServiceMessengerServer.PipeMessengerInstance);

            GlobalOtterPlanValidator.Initialize();

            if (runAsService)
            {
                ServiceBase service;
                // Branch order matters: Both is tested with the web server first, so the second
                // condition only sees Both when the web server is disabled.
                if (mode == WebServerMode.Both && IntegratedWebServerConfig.Enabled)
                    service = PrivobexService.GetWindowsService(OtterService.Instance, OtterWebService.Instance);
                else if (mode == WebServerMode.ServiceOnly || mode == WebServerMode.Both)
                    service = OtterService.Instance.GetWindowsService();
                else if (mode == WebServerMode.WebOnly && IntegratedWebServerConfig.Enabled)
                    service = OtterWebService.Instance.GetWindowsService();
                else
                {
                    Logger.Error("Nothing to do; integrated web server is disabled.");
                    return;
                }

                // Blocks until the service host stops the service.
                ServiceBase.Run(service);
            }
            else
            {
                // Console output is added only in the interactive path; a hosted service has no
                // console.
                Logger.AddMessenger(new ConsoleMessenger());

                Task toWait;
                ConsoleCancelEventHandler cancelHandler;

                if (mode == WebServerMode.Both && IntegratedWebServerConfig.Enabled)
                {
                    OtterService.Instance.Start();
                    OtterWebService.Instance.Start();
                    // WhenAll completes only after both service tasks end, so the wait lasts until
                    // both have stopped.
                    toWait = Task.WhenAll(OtterService.Instance.Task, OtterWebService.Instance.Task);
                    cancelHandler = (s, e) =>
                    {
                        // Cancelling the event keeps Ctrl+C from ending the process at once; Stop
                        // is asked for instead, and the wait below then returns once the tasks
                        // finish.
                        e.Cancel = true;
                        OtterService.Instance.Stop();
                        OtterWebService.Instance.Stop();
                    };
                }
                else if (mode == WebServerMode.ServiceOnly || mode == WebServerMode.Both)
                {
                    OtterService.Instance.Start();
                    toWait = OtterService.Instance.Task;
                    cancelHandler = (s, e) =>
                    {
                        e.Cancel = true;
                        OtterService.Instance.Stop();
                    };
                }
                else if (mode == WebServerMode.WebOnly && IntegratedWebServerConfig.Enabled)
                {
                    OtterWebService.Instance.Start();
                    toWait = OtterWebService.Instance.Task;
                    cancelHandler = (s, e) =>
                    {
                        e.Cancel = true;
                        OtterWebService.Instance.Stop();
                    };
                }
                else
                {
                    Logger.Error("Nothing to do; integrated web server is disabled.");
                    return;
                }

                // The handler is attached only after Start, so Ctrl+C before this point ends the
                // process by default.
                Console.CancelKeyPress += cancelHandler;
                try
                {
                    // GetAwaiter().GetResult() blocks this thread and rethrows a task's exception
                    // itself rather than wrapping it in an AggregateException.
                    toWait.GetAwaiter().GetResult();
                }
                finally
                {
                    // Removed even when the wait throws, so no handler outlives the services it
                    // stops.
                    Console.CancelKeyPress -= cancelHandler;
                }
            }
        }

        /// <summary>
        /// The registered command line reruns this assembly with run and -s, so the service host
        /// enters Run with runAsService true; web chooses whether that run hosts both services or
        /// the service alone.
        /// </summary>
        [ConsoleCommand("install")]
        [Description("Installs the Otter service as a Windows service.")]
        public static void Install([Description("When set, the Otter service will also host the integrated web server.")] bool web = false, [Description("The user name of the service account.")] string user = null, [Description("The password of the service account.")] string password = null)
        {
            // Any existing service with the same name is deleted first, so CreateService does not
            // meet a name already in use.
            using (var service = WindowsService.GetService(OtterService.Instance.Name))
            {
                if (service != null)
                {
                    Console.WriteLine("Service " + OtterService.Instance.Name + " already exists; attempting to uninstall...");
                    service.Delete();
                    Console.WriteLine("Service removed.");
                }
            }

            string modeArg = web ? "both" : "serviceonly";
            // The path is quoted so that spaces in it survive; with web set the result reads
            // "<assembly path>" run both -s, where -s is the alias of runAsService.
            string args = "\"" + typeof(Program).Assembly.Location + "\" run " + modeArg + " -s";
            Console.WriteLine("Attempting to create service " + OtterService.Instance.Name + "...");
            using (var service = WindowsService.CreateService(
                OtterService.Instance.Name,
                OtterService.Instance.FriendlyName,
                args,
                user,
                password
            ))
            {
                // The description is applied to the created service after creation, since
                // CreateService is given only name, display name, arguments and account.
                service.Description = OtterService.Instance.Description;
                Console.WriteLine("Service installed.");
            }
        }

        /// <summary>
        /// Same steps as Install but under the web service's own name and with the webonly mode, so
        /// the two services can be registered side by side.
        /// </summary>
        [ConsoleCommand("installweb")]
        [Description("Installs the Otter integrated web server as a Windows service.")]
        public static void InstallWeb([Description("The user name of the service account.")] string user = null, [Description("The password of the service account.")] string password = null)
        {
            using (var service = WindowsService.GetService(OtterWebService.Instance.Name))
            {
                if (service != null)
                {
                    Console.WriteLine("Service " + OtterWebService.Instance.Name + " already exists; attempting to uninstall...");
                    service.Delete();
                    Console.WriteLine("Service removed.");
                }
            }

            string args = "\"" + typeof(Program).Assembly.Location + "\" run webonly -s";
            Console.WriteLine("Attempting to create service " + OtterWebService.Instance.Name + "...");
            using (var service = WindowsService.CreateService(
                OtterWebService.Instance.Name,
                OtterWebService.Instance.FriendlyName,
                args,
                user,
                password
            ))
            {
                service.Description = OtterWebService.Instance.Description;
                Console.WriteLine("Service installed.");
            }
        }

        [ConsoleCommand("uninstall")]
        [Description("Uninstalls the Otter Windows service.")]
        public static void Uninstall()
        {
            // A missing service is reported, not treated as an error; the command completes either
            // way.
            using (var service = WindowsService.GetService(OtterService.Instance.Name))
            {
                if (service != null)
                {
                    Console.WriteLine("Uninstalling service " + OtterService.Instance.Name + "...");
                    service.Delete();
                    Console.WriteLine("Service removed.");
                }
                else
                {
                    Console.WriteLine("Service " + OtterService.Instance.Name + " is not installed.");
                }
            }
        }

        [ConsoleCommand("uninstallweb")]
        [Description("Uninstalls the Otter integrated web server Windows service.")]
        public static void UninstallWeb()
        {
            // Mirrors Uninstall for the web service name.
            using (var service = WindowsService.GetService(OtterWebService.Instance.Name))
            {
                if (service != null)
                {
                    Console.WriteLine("Uninstalling service " + OtterWebService.Instance.Name + "...");
                    service.Delete();
                    Console.WriteLine("Service removed.");
                }
                else
                {
                    Console.WriteLine("Service " + OtterWebService.Instance.Name + " is not installed.");
                }
            }
        }

        /// <summary>
        /// Returns 0 once every step has run; a failing DB call throws out of the method instead.
        /// </summary>
        [ConsoleCommand("resetadminpassword")]
        [Description("Switches to the built-in user directory and changes the Admin account password to \"Admin\".")]
        public static int ResetAdminPassword()
        {
            Console.WriteLine("Ensuring user directories exist...");
            // Keys are the fixed directory ids 1 to 3; each value is a default instance used both
            // for its type and as the configuration written when a row must be replaced.
            var directoryTypes = new Dictionary<int, UserDirectory>()
            {
                { 1, new BuiltInDirectory() },
                { 2, new LdapDirectory() },
                { 3, new MultiDomainActiveDirectory() }
            };

            // Existing directory rows indexed by id so each fixed id can be looked up directly.
            var directories = DB.UserDirectories_GetDirectories().ToDictionary(i => i.UserDirectory_Id);
            foreach (var directoryType in directoryTypes)
            {
                // A missing id yields null from GetValueOrDefault, and the null-conditional turns
                // a null factory result into a null type; any of these, or a row of another type,
                // rewrites that id with the default configuration. For example, if id 2 held a
                // built-in directory it is replaced by an empty LdapDirectory.
                if (Factory.TryCreateUserDirectory(directories.GetValueOrDefault(directoryType.Key))?.GetType() != directoryType.Value.GetType())
                {
                    DB.UserDirectories_CreateOrUpdateDirectory(
                        displayName: directoryType.Value.GetType().GetCustomAttribute<DisplayNameAttribute>()?.DisplayName,
                        configuration: Persistence.SerializeToPersistedObjectXml(directoryType.Value),
                        directoryId: directoryType.Key
                    );
                }
            }

            //Invariant. Must be created regardless of current active directory
            DB.UserDirectories_CreateOrUpdateDirectory(
                displayName: "Active Directory (New)",
                configuration: "<Privobex.Extensions.UserDirectories.ADUserDirectory Assembly=\"PrivobexCore\"><Properties /></Privobex.Extensions.UserDirectories.ADUserDirectory>",
                directoryId: 4
                );

            // Id 1 is the built-in directory ensured above, so Admin signs in with the password
            // set below.
            Console.WriteLine("Setting UserDirectoryId to BuiltInDirectory...");
            OtterConfig.Web.UserDirectoryId = 1;
            Console.WriteLine("Setting IntegratedAuthenticationEnabled to false...");
            OtterConfig.Web.IntegratedAuthenticationEnabled = false;

            Console.WriteLine("Ensuring \"Administrators\" group...");
            // Makes sure the group exists before Admin is checked or created with membership in
            // it.
            DB.Users_CreateOrUpdateGroup("Administrators", null);

            Console.WriteLine("Ensuring \"Admin\" user ...");
            var userInfo = DB.Users_GetUser("Admin");
            var admin = userInfo.Users.FirstOrDefault();
            // Only an existing Admin who lacks the group gets added; the name comparison ignores
            // case.
            if (admin != null && !userInfo.UserGroups.Select(g => g.Group_Name).Contains("Administrators", StringComparer.OrdinalIgnoreCase))
            {
                Console.WriteLine("Adding Admin to Administrators group...");
                DB.Users_CreateOrUpdateGroup("Administrators", "<users><username>Admin</username></users>");
            }
            // A new Admin is created with the group already listed, so the membership step above
            // is not needed for it.
            if (admin == null)
            {
                Console.WriteLine("No existing Admin account was found. Creating...");
                DB.Users_CreateOrUpdateUser("Admin", "Admin", null, "<groups><group>Administrators</group></groups>");
            }

            Console.WriteLine("Setting \"Admin\" password to \"Admin\"...");
            // Runs on both paths, so an existing Admin's password is reset as well.
            BuiltInDirectory.SetPassword("Admin", "Admin", false);

            Console.WriteLine("Ensuring \"Administer\" task ...");
            // An existing Administer role is matched by name ignoring case and updated in place,
            // otherwise roleId is null; its tasks become every task id joined by commas, for
            // example "1,2,3".
            int? administerTaskId = DB.Security_CreateOrUpdateRole(
                roleId: DB.Security_GetRoles(null).Roles.FirstOrDefault(r => string.Equals(r.Role_Name, "Administer", StringComparison.OrdinalIgnoreCase))?.Role_Id,
                roleName: "Administer",
                roleDescription: "Allows unrestricted access to all functionality within Otter.",
                taskNamesOrIds: string.Join(",", DB.Security_GetTasks().Select(t => t.Task_Id.ToString()))
            );
            Console.WriteLine("Assigning \"Administer\" task ...");
            // Grants the Administer role to the Administrators group so the reset Admin regains
            // full access.
            DB.Security_AddPrivilege(null, 1, "Administrators", "G", administerTaskId, null, "G");
            Console.WriteLine("Admin account reset.");
            return 0;
        }

        /// <summary>
        /// Name and version are set and shared configuration initialized before any command is
        /// dispatched.
        /// </summary>
        public static int Main(string[] args)
        {
            PrivobexLib.ApplicationName = "Otter";
            PrivobexLib.ApplicationVersion = typeof(Program).Assembly.GetName().Version;
            SharedConfig.Initialize();
            return ConsoleApplication.Run(typeof(Program), FixLegacyArguments(args));
        }

        /// <summary>
        /// Converts legacy arguments: /s becomes -s and /key=value becomes --key=value, for example
        /// /user=x becomes --user=x. The key must be letters only, so /node-name=x passes through
        /// unchanged.
        /// </summary>
        private static string[] FixLegacyArguments(string[] args)
        {
            var legacyArgKeyValuePair = new Regex("^/(?<1>[a-zA-Z]+)=(?<2>.*)$", RegexOptions.ExplicitCapture);

            // One spare slot leaves room for the run command that may be inserted at the front.
            List<string> output = new List<string>(args.Length + 1);

            bool fixArgs = false;
            bool runAsService = false;
            foreach (var arg in args)
            {
                // Checked before the regex; the match ignores case, so /S is converted too.
                if (string.Equals(arg, "/s", StringComparison.OrdinalIgnoreCase))
                {
                    output.Add("-s");
                    fixArgs = true;
                    runAsService = true;
                    continue;
                }

                var m = legacyArgKeyValuePair.Match(arg);
                if (m.Success)
                {
                    output.Add("--" + m.Groups[1].Value + "=" + m.Groups[2].Value);
                    fixArgs = true;
                }
                else
                {
                    output.Add(arg);
                }
            }

            // Legacy service invocations may omit the command, so run is prepended when no
            // argument equals it ignoring case; ["/s"] becomes ["run", "-s"].
            if (runAsService && !output.Contains("run", StringComparer.OrdinalIgnoreCase))
            {
                output.Insert(0, "run");
                fixArgs = true;
            }

            // With no conversion the original array is returned as is.
            if(!fixArgs)
                return args;

            return output.ToArray();
        }

        /// <summary>
        /// Values of Run's positional mode argument; Both is its default.
        /// </summary>
        public enum WebServerMode
        {
            Both,
            ServiceOnly,
            WebOnly
        }
    }
}
