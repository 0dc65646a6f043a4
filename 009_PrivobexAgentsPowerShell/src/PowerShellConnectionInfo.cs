/*
 * Builds the WSMan settings used to reach a PowerShell host, from either a host name or a full
 * endpoint URI, together with the temp path the agent client will use. Host-name overloads expand
 * into the URI overloads. Timeout overloads build the same object and then set its timeouts. The
 * WSMan object stays internal and is read by Connect and the runspace pool.
 */
using System;
using System.Management.Automation;
using System.Management.Automation.Runspaces;
using System.Security;

namespace Privobex.Agents.PowerShell
{
    /// <summary>
    /// Information about a connection to a PowerShell host machine.
    /// </summary>
    public sealed class PowerShellConnectionInfo
    {
        private PowerShellConnectionInfo(WSManConnectionInfo wsman, string tempPath)
        {
            this.WSManConnectionInfo = wsman;
            this.TempPath = tempPath;
        }

        public string EndpointUrl => this.WSManConnectionInfo.ConnectionUri.ToString();
        internal WSManConnectionInfo WSManConnectionInfo { get; }
        internal string TempPath { get; }

        public static PowerShellConnectionInfo Create(string hostName, string tempPath) => Create(hostName, null, null, tempPath);
        public static PowerShellConnectionInfo Create(string hostName, string userName, SecureString password, string tempPath)
        {
            if (string.IsNullOrEmpty(hostName))
                throw new ArgumentNullException(nameof(hostName));

            return Create(new Uri(string.Format("http://{0}:5985/wsman", hostName)), userName, password, tempPath);
        }
        public static PowerShellConnectionInfo Create(Uri uri, string tempPath) => Create(uri, null, null, tempPath);
        public static PowerShellConnectionInfo Create(Uri uri, string userName, SecureString password, string tempPath)
        {
            if (uri == null)
                throw new ArgumentNullException(nameof(uri));

            // Targets the default Microsoft.PowerShell session configuration; with a null or empty
            // user name the connection uses PSCredential.Empty and the password is not used.
            return new PowerShellConnectionInfo(new WSManConnectionInfo(uri, "http://schemas.microsoft.com/powershell/Microsoft.PowerShell", !string.IsNullOrEmpty(userName) ? new PSCredential(userName, password) : PSCredential.Empty), tempPath);
        }
        public static PowerShellConnectionInfo Create(string hostName, string userName, SecureString password, string tempPath, TimeSpan timeout) => Create(hostName, userName, password, tempPath).WithTimeout(timeout);
        public static PowerShellConnectionInfo Create(Uri uri, string userName, SecureString password, string tempPath, TimeSpan timeout) => Create(uri, userName, password, tempPath).WithTimeout(timeout);

        /// <summary>
        /// Limits both opening the connection and each operation on it; a timeout that is not positive keeps the defaults.
        /// </summary>
        private PowerShellConnectionInfo WithTimeout(TimeSpan timeout)
        {
            // Sets the timeouts on the existing instance and returns that same instance.
            if (timeout > TimeSpan.Zero)
            {
                // Example: 90 seconds gives 90000 ms; durations beyond int.MaxValue milliseconds,
                // about 24.8 days, are clamped instead of overflowing the cast.
                var milliseconds = (int)Math.Min(timeout.TotalMilliseconds, int.MaxValue);
                this.WSManConnectionInfo.OpenTimeout = milliseconds;
                this.WSManConnectionInfo.OperationTimeout = milliseconds;
            }

            return this;
        }
    }
}
