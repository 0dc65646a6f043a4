using System;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;

#nullable enable

namespace Privobex.WindowsServices;

/// <summary>
/// A service registered with the Windows service control manager.
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class WindowsService : IDisposable
{
    /// <summary>
    /// Full access to the manager and to the service; opening with these rights requires
    /// administrative rights.
    /// </summary>
    private const uint ScManagerAllAccess = 0xF003F;
    private const uint ServiceAllAccess = 0xF01FF;
    private const uint ServiceWin32OwnProcess = 0x10;
    private const uint ServiceAutoStart = 2;
    private const uint ServiceErrorNormal = 1;
    private const uint ServiceConfigDescription = 1;
    private const int ErrorServiceDoesNotExist = 1060;

    /// <summary>
    /// Zeroed by Dispose; after that, Handle throws ObjectDisposedException.
    /// </summary>
    private IntPtr handle;

    private WindowsService(IntPtr handle) => this.handle = handle;

    /// <summary>
    /// Returns null when no service has this name.
    /// </summary>
    public static WindowsService? GetService(string name)
    {
        // The manager handle is needed only while opening. It is closed even on failure, and the
        // service handle stays valid without it.
        var manager = OpenManager();
        try
        {
            var service = NativeMethods.OpenService(manager, name, ServiceAllAccess);
            if (service == IntPtr.Zero)
            {
                var error = Marshal.GetLastWin32Error();
                // Only a missing service maps to null; any other failure, such as access denied,
                // throws.
                return error == ErrorServiceDoesNotExist ? null : throw new Win32Exception(error);
            }
            return new WindowsService(service);
        }
        finally
        {
            NativeMethods.CloseServiceHandle(manager);
        }
    }

    /// <summary>
    /// Creates an automatically started service that runs <paramref name="commandLine"/> as
    /// <paramref name="userName"/> (LocalSystem when null).
    /// </summary>
    public static WindowsService CreateService(string name, string displayName, string commandLine, string? userName, string? password)
    {
        var manager = OpenManager();
        try
        {
            // The service has no load-order group, no tag and no dependencies. With a null user
            // name it runs as LocalSystem, and commandLine is passed unchanged as the binary path.
            var service = NativeMethods.CreateService(
                manager, name, displayName, ServiceAllAccess, ServiceWin32OwnProcess, ServiceAutoStart, ServiceErrorNormal,
                commandLine, null, IntPtr.Zero, null, userName, password);
            if (service == IntPtr.Zero)
                throw new Win32Exception(Marshal.GetLastWin32Error());
            return new WindowsService(service);
        }
        finally
        {
            NativeMethods.CloseServiceHandle(manager);
        }
    }

    public string Description
    {
        // Write-only. A null value leaves the current description unchanged, while an empty string
        // removes it.
        set
        {
            var info = new NativeMethods.ServiceDescription { Description = value };
            if (!NativeMethods.ChangeServiceConfig2(this.Handle, ServiceConfigDescription, ref info))
                throw new Win32Exception(Marshal.GetLastWin32Error());
        }
    }

    /// <summary>
    /// Marks the service for deletion; the manager removes it once it has stopped and all handles
    /// to it are closed.
    /// </summary>
    public void Delete()
    {
        // Does not close the handle; Dispose is still needed before the manager can remove the
        // service.
        if (!NativeMethods.DeleteService(this.Handle))
            throw new Win32Exception(Marshal.GetLastWin32Error());
    }

    public void Dispose()
    {
        // Safe to call twice, since the handle is zeroed after it is closed.
        if (this.handle != IntPtr.Zero)
        {
            NativeMethods.CloseServiceHandle(this.handle);
            this.handle = IntPtr.Zero;
        }
    }

    private IntPtr Handle => this.handle != IntPtr.Zero ? this.handle : throw new ObjectDisposedException(nameof(WindowsService));

    private static IntPtr OpenManager()
    {
        var manager = NativeMethods.OpenSCManager(null, null, ScManagerAllAccess);
        return manager != IntPtr.Zero ? manager : throw new Win32Exception(Marshal.GetLastWin32Error());
    }

    private static class NativeMethods
    {
        /// <summary>
        /// Unicode marshalling passes the string as a wide-character pointer, as the W entry point
        /// expects.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public struct ServiceDescription
        {
            public string? Description;
        }

        /// <summary>
        /// SetLastError lets Marshal.GetLastWin32Error report this call's own error.
        /// </summary>
        [DllImport("advapi32.dll", EntryPoint = "OpenSCManagerW", CharSet = CharSet.Unicode, SetLastError = true)]
        public static extern IntPtr OpenSCManager(string? machineName, string? databaseName, uint desiredAccess);

        [DllImport("advapi32.dll", EntryPoint = "OpenServiceW", CharSet = CharSet.Unicode, SetLastError = true)]
        public static extern IntPtr OpenService(IntPtr manager, string serviceName, uint desiredAccess);

        [DllImport("advapi32.dll", EntryPoint = "CreateServiceW", CharSet = CharSet.Unicode, SetLastError = true)]
        public static extern IntPtr CreateService(IntPtr manager, string serviceName, string displayName, uint desiredAccess, uint serviceType, uint startType, uint errorControl, string binaryPathName, string? loadOrderGroup, IntPtr tagId, string? dependencies, string? serviceStartName, string? password);

        [DllImport("advapi32.dll", EntryPoint = "ChangeServiceConfig2W", CharSet = CharSet.Unicode, SetLastError = true)]
        [return: MarshalAs(UnmanagedType.Bool)]
        public static extern bool ChangeServiceConfig2(IntPtr service, uint infoLevel, ref ServiceDescription info);

        [DllImport("advapi32.dll", SetLastError = true)]
        [return: MarshalAs(UnmanagedType.Bool)]
        public static extern bool DeleteService(IntPtr service);

        [DllImport("advapi32.dll", SetLastError = true)]
        [return: MarshalAs(UnmanagedType.Bool)]
        public static extern bool CloseServiceHandle(IntPtr handle);
    }
}
