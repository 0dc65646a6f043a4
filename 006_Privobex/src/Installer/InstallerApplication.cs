#nullable enable
using System;
using System.Net.NetworkInformation;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows;
using Privobex.UPack;

namespace Privobex.Installer;

public abstract class InstallerApplication : Application
{
    /// <summary>
    /// Only checks that some network interface is up, not that any host is reachable.
    /// </summary>
    public static AsyncInit<bool> HasConnectivity { get; } = new AsyncInit<bool>(() => Task.FromResult(NetworkInterface.GetIsNetworkAvailable()));

    public static UniversalPackageVersion InstallerVersion
    {
        get
        {
            var v = Assembly.GetEntryAssembly()?.GetName().Version ?? new Version(0, 0, 0);
            // Revision is dropped and a missing build becomes 0; with no entry assembly version,
            // this gives 0.0.0.
            return new UniversalPackageVersion(v.Major, v.Minor, Math.Max(v.Build, 0));
        }
    }

    public static InstallerOptions Options { get; private set; } = null!;
    public static Func<InstallationTask> CreateTask { get; private set; } = null!;

    protected static int Run<TOptions, TApp, TTask>(string[] args)
        where TOptions : InstallerOptions, new()
        where TApp : InstallerApplication, new()
        where TTask : InstallationTask<TOptions>, new()
    {
        var options = new TOptions();
        options.Parse(args);
        Options = options;
        CreateTask = () => new TTask { Options = options };

        // Silent runs skip the UI: exit code 0 on success, or 1 with the exception written to
        // stderr.
        if (options.Silent)
        {
            try
            {
                CreateTask().Execute(options);
                return 0;
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine(ex);
                return 1;
            }
        }

        return new TApp().Run();
    }
}
