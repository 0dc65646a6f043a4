using System;
using System.Collections.Generic;
using System.Management.Automation;
using System.Threading;
using System.Threading.Tasks;

namespace Privobex.Agents.PowerShell
{
    /// <summary>
    /// A process run on the remote host through PowerShell: its output lines arrive as the script reads them, and each
    /// line of input is left as a numbered file in the process's input directory, which the script passes on in order.
    /// </summary>
    internal sealed class PowerShellRemoteProcess : IRemoteProcess
    {
        /// <summary>
        /// Each line is written to a .tmp file and then moved to its final name, so a file the
        /// script sees is always complete.
        /// </summary>
        private const string SendInputScript = @"param($tempPath, $inputId, $name, $text)
$dir = [System.IO.Path]::Combine($tempPath, 'Input', $inputId)
[void][System.IO.Directory]::CreateDirectory($dir)
$tmp = [System.IO.Path]::Combine($dir, $name + '.tmp')
[System.IO.File]::WriteAllText($tmp, $text)
[System.IO.File]::Move($tmp, [System.IO.Path]::Combine($dir, $name))";

        private readonly PowerShellAgentClient client;
        private readonly RemoteProcessStartInfo startInfo;
        /// <summary>
        /// 32 hex digits without hyphens; each process gets its own input directory under TempPath.
        /// </summary>
        private readonly string inputId = Guid.NewGuid().ToString("N");
        private int inputCount;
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
            // Every process gets a session of its own, released by Dispose.
            this.session = this.client.CreateBasicSession();
            var ps = this.session.PowerShell;
            ps.AddScript(Scripts.ExecuteProcess)
                .AddParameter("fileName", this.startInfo.FileName)
                .AddParameter("arguments", this.startInfo.Arguments ?? string.Empty)
                .AddParameter("workingDirectory", this.startInfo.WorkingDirectory)
                .AddParameter("environment", new System.Collections.Hashtable(this.startInfo.EnvironmentVariables))
                .AddParameter("tempPath", this.client.TempPath)
                .AddParameter("inputId", this.inputId);

            var output = new PSDataCollection<PSObject>();
            // Each addition drains all the items waiting, so every item reaches OnOutput once and
            // in the order it was written.
            output.DataAdded += (s, e) =>
            {
                foreach (var item in output.ReadAll())
                    this.OnOutput(item?.BaseObject as string);
            };

            // Set only here, which is why WaitAsync before Start throws.
            this.completion = this.RunAsync(ps, output);
        }
        public async Task WaitAsync(CancellationToken cancellationToken)
        {
            if (this.completion == null)
                throw new InvalidOperationException("The process has not been started.");

            // Cancelling stops the pipeline through Terminate; the wait then ends with
            // OperationCanceledException.
            using (cancellationToken.Register(this.Terminate))
                await this.completion.WaitAsync(cancellationToken).ConfigureAwait(false);
        }
        public Task SendInputAsync(string line)
        {
            // File names count from 0: the first line is "0", the second "1"; Interlocked keeps
            // names unique when sends overlap.
            var name = (Interlocked.Increment(ref this.inputCount) - 1).ToString();
            return this.client.ExecuteScriptAsync(
                SendInputScript,
                new KeyValuePair<string, object>("tempPath", this.client.TempPath),
                new KeyValuePair<string, object>("inputId", this.inputId),
                new KeyValuePair<string, object>("name", name),
                new KeyValuePair<string, object>("text", line ?? string.Empty)
            );
        }
        public void Terminate() => this.session?.PowerShell.Stop();
        public void Dispose() => this.session?.Dispose();

        private async Task RunAsync(System.Management.Automation.PowerShell ps, PSDataCollection<PSObject> output)
        {
            // Output objects arrive in the collection while the script runs, not only when it
            // ends.
            await Task.Factory.FromAsync(ps.BeginInvoke<PSObject, PSObject>(null, output), ps.EndInvoke).ConfigureAwait(false);
            // Only the error stream is checked, once the script has ended.
            new PowerShellOutput([], ps.Streams).ThrowIfAnyErrors();
        }
        private void OnOutput(string text)
        {
            // Empty items and items that are not strings are skipped.
            if (string.IsNullOrEmpty(text))
                return;

            // The first character tags the item: O is an output line, E an error line, X the exit
            // code ("X0" gives 0). Other tags are ignored.
            var data = text.Substring(1);
            switch (text[0])
            {
                case 'O':
                    this.OutputDataReceived?.Invoke(this, new ProcessDataReceivedEventArgs(data));
                    break;
                case 'E':
                    this.ErrorDataReceived?.Invoke(this, new ProcessDataReceivedEventArgs(data));
                    break;
                case 'X':
                    // Text that is not a whole number throws here.
                    this.ExitCode = int.Parse(data);
                    break;
            }
        }
    }
}
