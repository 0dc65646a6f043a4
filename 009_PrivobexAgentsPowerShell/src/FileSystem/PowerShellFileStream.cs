using System;
using System.IO;
using System.Linq;
using Privobex.Agents.PowerShell;

namespace Privobex.Agents.FileSystem
{
    /// <summary>
    /// A file opened on the remote host as the <c>$s</c> variable of a PowerShell session; every call runs a short script in
    /// that session, with data passed as base64. Disposing closes the file and releases the session.
    /// </summary>
    internal sealed class PowerShellFileStream : Stream
    {
        private readonly AgentPowerShellSession session;
        private readonly FileAccess access;
        private bool disposed;

        public PowerShellFileStream(AgentPowerShellSession session, FileAccess access)
        {
            this.session = session ?? throw new ArgumentNullException(nameof(session));
            this.access = access;
        }

        /// <summary>
        /// ReadWrite carries both flags, so it makes the stream both readable and writable.
        /// </summary>
        public override bool CanRead => this.access.HasFlag(FileAccess.Read);
        public override bool CanWrite => this.access.HasFlag(FileAccess.Write);
        /// <summary>
        /// Always true, but each Length, Position or Seek call is a script run in the remote
        /// session.
        /// </summary>
        public override bool CanSeek => true;
        public override long Length => Convert.ToInt64(this.Run("$s.Length"));
        public override long Position
        {
            get => Convert.ToInt64(this.Run("$s.Position"));
            set => this.Run("param($p) $s.Position = $p", value);
        }

        public override int Read(byte[] buffer, int offset, int count)
        {
            // The remote Read may return fewer than count bytes, and 0 at end of file; no output
            // is read as 0 bytes.
            var data = Convert.FromBase64String((string)this.Run("param($c) $b = New-Object byte[] $c; $n = $s.Read($b, 0, $c); [Convert]::ToBase64String($b, 0, $n)", count) ?? string.Empty);
            Array.Copy(data, 0, buffer, offset, data.Length);
            return data.Length;
        }
        public override void Write(byte[] buffer, int offset, int count)
        {
            // Writing zero bytes skips the remote call.
            if (count > 0)
                this.Run("param($d) $b = [Convert]::FromBase64String($d); $s.Write($b, 0, $b.Length)", Convert.ToBase64String(buffer, offset, count));
        }
        /// <summary>
        /// The origin crosses as its number and is cast back in the script: Begin 0, Current 1, End
        /// 2.
        /// </summary>
        public override long Seek(long offset, SeekOrigin origin) => Convert.ToInt64(this.Run("param($o, $w) $s.Seek($o, [System.IO.SeekOrigin]$w)", offset, (int)origin));
        public override void SetLength(long value) => this.Run("param($l) $s.SetLength($l)", value);
        public override void Flush() => this.Run("$s.Flush()");

        protected override void Dispose(bool disposing)
        {
            if (disposing && !this.disposed)
            {
                // Set before closing so a second Dispose does nothing, even when closing the
                // remote file throws.
                this.disposed = true;
                try
                {
                    this.Run("$s.Dispose()");
                }
                finally
                {
                    // The session is released even when closing the file fails.
                    this.session.Dispose();
                }
            }

            base.Dispose(disposing);
        }

        private object Run(string script, params object[] args)
        {
            var ps = this.session.PowerShell;
            // Clearing keeps each call to its own script; $s survives between calls because they
            // share the session.
            ps.Commands.Clear();
            ps.AddScript(script);
            foreach (var a in args)
                ps.AddArgument(a);

            var output = ps.InvokeSync();
            output.ThrowIfAnyErrors();
            // Only the first output object counts; a script that writes nothing gives null.
            return output.Output.FirstOrDefault()?.BaseObject;
        }
    }
}
