/*
 * Pools open PowerShell runspaces for one connection in two idle queues, basic and hosted, and
 * hands them out wrapped in sessions. Opening a session takes a runspace from the preferred queue
 * and falls back to the other one. It opens a new runspace only when both queues are empty.
 * Disposing the session puts the runspace back in the queue named by its IsHosted flag. All queue
 * access happens under one lock, and once the pool is disposed no session can be opened and
 * released runspaces are disposed instead of queued.
 */
using System;
using System.Collections.Generic;
using System.Management.Automation;
using System.Management.Automation.Runspaces;

namespace Privobex.Agents.PowerShell
{
    internal sealed class AgentPowerShellSession : IDisposable
    {
        private System.Management.Automation.PowerShell powerShell;
        private AgentRunspacePool pool;
        /// <summary>
        /// Makes Dispose idempotent, so a runspace is released to the pool only once.
        /// </summary>
        private bool disposed;

        internal AgentPowerShellSession(System.Management.Automation.PowerShell powerShell, AgentRunspacePool pool)
        {
            this.powerShell = powerShell;
            this.pool = pool;
        }

        /// <summary>
        /// Chooses the queue the runspace returns to; the pool sets it from the queue the runspace
        /// came from, not from which open method was called.
        /// </summary>
        public bool IsHosted { get; set; }

        public System.Management.Automation.PowerShell PowerShell => this.powerShell;

        public void Dispose()
        {
            if (!this.disposed)
            {
                if (this.IsHosted)
                    this.pool.ReleaseHostedRunspace(this.powerShell.Runspace);
                else
                    this.pool.ReleaseBasicRunspace(this.powerShell.Runspace);

                this.powerShell.Dispose();
                this.disposed = true;
            }
        }
    }
    internal sealed class AgentRunspacePool : IDisposable
    {
        private PowerShellConnectionInfo connectionInfo;
        private bool disposed;
        private readonly object syncLock = new object();
        private Queue<Runspace> basicRunspaces = new Queue<Runspace>();
        private Queue<Runspace> hostedRunspaces = new Queue<Runspace>();

        public AgentRunspacePool(Runspace initialRunspace, PowerShellConnectionInfo connectionInfo)
        {
            // The runspace opened by Connect starts as idle basic, so the first session reuses it
            // instead of opening a second connection.
            this.basicRunspaces.Enqueue(initialRunspace);
            this.connectionInfo = connectionInfo;
        }

        public AgentPowerShellSession OpenBasicSession()
        {
            lock (syncLock)
            {
                if (this.disposed)
                    throw new ObjectDisposedException(nameof(AgentRunspacePool));

                var powershell = System.Management.Automation.PowerShell.Create();

                bool isHosted = false;
                if (this.basicRunspaces.Count > 0)
                {
                    powershell.Runspace = this.basicRunspaces.Dequeue();
                }
                else if (this.hostedRunspaces.Count > 0)
                {
                    // A hosted runspace lent to a basic request keeps isHosted = true, so it
                    // returns to the hosted queue when released.
                    powershell.Runspace = this.hostedRunspaces.Dequeue();
                    isHosted = true;
                }
                else
                {
                    // A runspace opened here counts as basic and joins the basic queue once
                    // released.
                    powershell.Runspace = this.CreateRunspace();
                }

                return new AgentPowerShellSession(powershell, this) { IsHosted = isHosted };
            }
        }

        public AgentPowerShellSession OpenHostedSession()
        {
            lock (syncLock)
            {
                if (this.disposed)
                    throw new ObjectDisposedException(nameof(AgentRunspacePool));

                var powershell = System.Management.Automation.PowerShell.Create();

                bool isHosted = false;
                if (this.hostedRunspaces.Count > 0)
                {
                    powershell.Runspace = this.hostedRunspaces.Dequeue();
                    isHosted = true;
                }
                else if (this.basicRunspaces.Count > 0)
                {
                    // A basic runspace lent to a hosted request stays marked basic and goes back
                    // to the basic queue.
                    powershell.Runspace = this.basicRunspaces.Dequeue();
                }
                else
                {
                    // As in OpenBasicSession, a newly opened runspace is marked basic, so it joins
                    // the basic queue when released even though a hosted session asked for it.
                    powershell.Runspace = this.CreateRunspace();
                }

                return new AgentPowerShellSession(powershell, this) { IsHosted = isHosted };
            }
        }

        public void ReleaseBasicRunspace(Runspace runspace)
        {
            lock (syncLock)
            {
                // A session that outlives the pool reaches this point after disposal, when the
                // queues are already null, so its runspace is disposed instead.
                if (this.disposed)
                {
                    runspace.Dispose();
                    return;
                }

                this.basicRunspaces.Enqueue(runspace);
            }
        }

        public void ReleaseHostedRunspace(Runspace runspace)
        {
            lock (syncLock)
            {
                if (this.disposed)
                {
                    runspace.Dispose();
                    return;
                }

                this.hostedRunspaces.Enqueue(runspace);
            }
        }

        /// <summary>
        /// Opens a runspace with the same WSMan settings as the first one (with none: on this machine); open errors go
        /// to the caller while the lock is held.
        /// </summary>
        private Runspace CreateRunspace()
        {
            var runspace = this.connectionInfo == null ? RunspaceFactory.CreateRunspace() : RunspaceFactory.CreateRunspace(this.connectionInfo.WSManConnectionInfo);
            runspace.Open();
            return runspace;
        }

        public void Dispose()
        {
            lock (this.syncLock)
            {
                if (!this.disposed)
                {
                    // An error disposing one runspace is swallowed so the rest are still disposed;
                    // runspaces held by open sessions are not in the queues and are disposed when
                    // those sessions release them.
                    foreach (var runspace in this.hostedRunspaces)
                    {
                        try
                        {
                            runspace.Dispose();
                        }
                        catch
                        {
                        }
                    }

                    foreach (var runspace in this.basicRunspaces)
                    {
                        try
                        {
                            runspace.Dispose();
                        }
                        catch
                        {
                        }
                    }

                    // With the queues dropped, later use must first pass the disposed check, which
                    // every public method makes under the lock.
                    this.basicRunspaces = null;
                    this.hostedRunspaces = null;
                    this.connectionInfo = null;

                    this.disposed = true;
                }
            }
        }
    }
}
