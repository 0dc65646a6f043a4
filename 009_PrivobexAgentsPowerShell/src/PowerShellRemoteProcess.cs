using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Privobex.Agents.PowerShell
{
    /// <summary>
    /// A process run on the remote host through PowerShell. Its output lines are raised when the process has exited.
    /// </summary>
    internal sealed class PowerShellRemoteProcess : IRemoteProcess
    {
        private const string Script = @"param($f, $a, $wd, $env)
$psi = New-Object System.Diagnostics.ProcessStartInfo($f, $a)
$psi.UseShellExecute = $false
$psi.RedirectStandardOutput = $true
$psi.RedirectStandardError = $true
if ($wd) { $psi.WorkingDirectory = $wd }
foreach ($k in $env.Keys) { $psi.EnvironmentVariables[$k] = $env[$k] }
$p = [System.Diagnostics.Process]::Start($psi)
$err = $p.StandardError.ReadToEndAsync()
$out = $p.StandardOutput.ReadToEnd()
$p.WaitForExit()
@($p.ExitCode, $out, $err.Result)";

        private readonly PowerShellAgentClient client;
        private readonly RemoteProcessStartInfo startInfo;
        private AgentPowerShellSession session;
        private Task completion;

        public PowerShellRemoteProcess(PowerShellAgentClient client, RemoteProcessStartInfo startInfo)
        {
            this.client = client;
            this.startInfo = startInfo;
        }

        public event EventHandler<ProcessDataReceivedEventArgs> OutputDataReceived;
        public event EventHandler<ProcessDataReceivedEventArgs> ErrorDataReceived;

        public int? ExitCode { get; private set; }

        public void Start()
        {
            this.session = this.client.CreateBasicSession();
            var ps = this.session.PowerShell;
            ps.AddScript(Script)
                .AddArgument(this.startInfo.FileName)
                .AddArgument(this.startInfo.Arguments ?? string.Empty)
                .AddArgument(this.startInfo.WorkingDirectory)
                .AddArgument(new System.Collections.Hashtable(this.startInfo.EnvironmentVariables));

            this.completion = this.RunAsync(ps);
        }
        public Task WaitAsync(CancellationToken cancellationToken)
        {
            if (this.completion == null)
                throw new InvalidOperationException("The process has not been started.");

            using (cancellationToken.Register(this.Terminate))
                return this.completion.WaitAsync(cancellationToken);
        }
        public Task SendInputAsync(string line) => throw new NotSupportedException("Standard input is not forwarded to processes run through PowerShell.");
        public void Terminate() => this.session?.PowerShell.Stop();
        public void Dispose() => this.session?.Dispose();

        private async Task RunAsync(System.Management.Automation.PowerShell ps)
        {
            var output = await PowerShellExtensions.InvokeAsync(ps).ConfigureAwait(false);
            output.ThrowIfAnyErrors();

            var values = output.Output.Select(o => o?.BaseObject).ToList();
            this.ExitCode = Convert.ToInt32(values[0]);
            Raise(this.OutputDataReceived, values.ElementAtOrDefault(1) as string);
            Raise(this.ErrorDataReceived, values.ElementAtOrDefault(2) as string);
        }
        private void Raise(EventHandler<ProcessDataReceivedEventArgs> handler, string text)
        {
            if (handler == null || string.IsNullOrEmpty(text))
                return;

            using var reader = new StringReader(text);
            while (reader.ReadLine() is string line)
                handler(this, new ProcessDataReceivedEventArgs(line));
        }
    }
}
