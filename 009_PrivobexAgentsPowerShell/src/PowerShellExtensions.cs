/*
 * Runs a PowerShell pipeline synchronously or asynchronously and captures its output and error
 * records in a PowerShellOutput, which can turn those errors into exceptions.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Management.Automation;
using System.Threading.Tasks;

namespace Privobex.Agents.PowerShell
{
    internal static class PowerShellExtensions
    {
        public static PowerShellOutput InvokeSync(this System.Management.Automation.PowerShell ps)
        {
            if (ps == null)
                throw new ArgumentNullException(nameof(ps));

            // Error records are copied into the result before the streams are cleared, so a reused
            // PowerShell instance does not report them again on its next call.
            var result = new PowerShellOutput(ps.Invoke(), ps.Streams);
            ps.Streams.ClearStreams();
            return result;
        }

        public static async Task<PowerShellOutput> InvokeAsync(this System.Management.Automation.PowerShell ps)
        {
            if (ps == null)
                throw new ArgumentNullException(nameof(ps));

            // BeginInvoke and EndInvoke are adapted to a task; an exception that stops the
            // pipeline itself is thrown from here rather than recorded in Error.
            var result = new PowerShellOutput(await Task.Factory.FromAsync(ps.BeginInvoke(), ps.EndInvoke).ConfigureAwait(false), ps.Streams);
            ps.Streams.ClearStreams();
            return result;
        }
    }
    internal sealed class PowerShellOutput
    {
        public PowerShellOutput(IEnumerable<PSObject> output, PSDataStreams streams)
        {
            this.Output = output.ToList();
            this.Error = streams.Error.ToList();
        }

        public IList<PSObject> Output { get; }
        public IList<ErrorRecord> Error { get; }

        public void ThrowIfAnyErrors()
        {
            // A single error is thrown as-is so callers can catch its own type; two or more are
            // wrapped in an AggregateException.
            if (this.Error.Count == 1)
                throw GetException(this.Error[0]);
            else if (this.Error.Count > 1)
                throw new AggregateException(this.Error.Select(GetException));
        }

        private static Exception GetException(ErrorRecord error)
        {
            if (error.Exception != null)
                return error.Exception;
            return new Exception(error.ToString());
        }
    }
}
