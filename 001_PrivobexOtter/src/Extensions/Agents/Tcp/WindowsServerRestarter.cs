/*
 * Asks Windows, through the advapi32 InitiateShutdown function, to restart the local machine after
 * a grace period. The Win32 result becomes a message: null on success, or text describing the
 * failure.
 */
using System;
using System.Runtime.InteropServices;

namespace Privobex.Otter.Extensions.Agents.Tcp;

public static class WindowsServerRestarter
{
    // ReSharper disable InconsistentNaming
    // ReSharper disable UnusedMember.Local
    private const uint SHUTDOWN_FORCE_OTHERS = 0x00000001;
    private const uint SHUTDOWN_FORCE_SELF = 0x00000002;
    private const uint SHUTDOWN_RESTART = 0x00000004;
    private const uint SHTDN_REASON_MAJOR_OPERATINGSYSTEM = 0x00020000;
    private const uint SHTDN_REASON_MINOR_RECONFIG = 0x00000004;
    private const uint ERROR_ACCESS_DENIED = 5;
    private const uint ERROR_INVALID_FUNCTION = 1;
    private const uint ERROR_SHUTDOWN_IN_PROGRESS = 1115;
    private const uint ERROR_SHUTDOWN_IS_SCHEDULED = 1190;
    private const uint ERROR_SHUTDOWN_USERS_LOGGED_ON = 1191;
    // ReSharper restore InconsistentNaming

    public static string? InitiateShutdown(string message, int gracePeriod)
    {
        // The flags combine to 0x7: force other sessions and the caller's own session closed, then
        // restart rather than power off. The reason code is 0x00020004 (operating system,
        // reconfiguration). gracePeriod is cast to uint and given in seconds.
        var result = NativeMethods.InitiateShutdown(
            Environment.MachineName,
            message,
            (uint)gracePeriod,
            SHUTDOWN_FORCE_OTHERS | SHUTDOWN_RESTART | SHUTDOWN_FORCE_SELF,
            SHTDN_REASON_MAJOR_OPERATINGSYSTEM | SHTDN_REASON_MINOR_RECONFIG
            );

        // A shutdown already in progress also maps to null, the same as success. Any unlisted
        // code, such as 1234, yields "Could not initiate shutdown. Error code: 000004D2".
        return (result == 0)
            ? null
            : AH.Switch<uint, string>(result)
                .Case(ERROR_ACCESS_DENIED, "The current user does not have permission to initiate a restart.")
                .Case(ERROR_INVALID_FUNCTION, "The server does not support a shutdown interface.")
                .Case(ERROR_SHUTDOWN_IN_PROGRESS, null)
                .Case(ERROR_SHUTDOWN_IS_SCHEDULED, "A shutdown is already scheduled on the server.")
                .Case(ERROR_SHUTDOWN_USERS_LOGGED_ON, "Users are logged on and forcing is disabled.")
                .Default("Could not initiate shutdown. Error code: " + result.ToString("X8"))
                .End();
    }

    /// <summary>
    /// Nested and private, so the native declaration is reachable only through InitiateShutdown
    /// above.
    /// </summary>
    private static class NativeMethods
    {
        /// <summary>
        /// Uses the Unicode entry point with LPWStr strings; the uint return is a Win32 error code,
        /// where zero means success.
        /// </summary>
        [DllImport("advapi32.dll", CharSet = CharSet.Unicode, EntryPoint = "InitiateShutdown")]
        public static extern uint InitiateShutdown(
            [MarshalAs(UnmanagedType.LPWStr)] string lpMachineName,
            [MarshalAs(UnmanagedType.LPWStr)] string lpMessage,
            uint dwGracePeriod,
            uint dwShutdownFlags,
            uint dwReason
            );
    }
}
