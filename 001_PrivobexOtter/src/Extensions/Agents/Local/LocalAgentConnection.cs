/*
 * Serves agent services inside the current process. File operations and jobs come from new local
 * executers on each request, while method invocation and process creation are implemented by the
 * connection itself. Restart calls throw NotSupportedException, so ConnectingAgent.RestartAsync
 * fails for a local agent.
 */
using System;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using Privobex.Agents;

namespace Privobex.Otter.Extensions.Agents.Local;

internal sealed class LocalAgentConnection : AgentConnection, IRemoteMethodExecuter, IRemoteProcessExecuter
{
    public LocalAgentConnection(bool simulated) : base(simulated) { }
    public override string Endpoint => "local";

    /// <summary>
    /// Resolves synchronously; service types it does not know yield null.
    /// </summary>
    protected override ValueTask<object?> TryGetServiceInternalAsync(Type serviceType) => new(this.GetService(serviceType));
    protected internal override Task InitiateRestartAsync(TimeSpan gracePeriod, CancellationToken cancellationToken) => throw new NotSupportedException("Local agents cannot be restarted.");
    protected internal override Task<bool> IsFinishedRestartingAsync(CancellationToken cancellationToken) => throw new NotSupportedException("Local agents cannot be restarted.");

    private object? GetService(Type t)
    {
        // Matches exact types only, so a base or derived interface returns null.
        if (t == typeof(IFileOperationsExecuter))
            return new LocalOtterFileOperationsExecuter();
        else if (t == typeof(IRemoteJobExecuter))
            return new LocalJobExecuter();
        else if (t == typeof(IRemoteMethodExecuter))
            return this;
        else if (t == typeof(IRemoteProcessExecuter))
            return this;
        else
            return null;
    }

    /// <summary>
    /// Runs the method in this process through reflection.
    /// </summary>
    Task<object?> IRemoteMethodExecuter.InvokeMethodAsync(MethodBase method, object? instance, object?[] parameters)
    {
        try
        {
            return Task.FromResult(method.Invoke(instance, parameters));
        }
        catch (TargetInvocationException ex)
        {
            // Reflection wraps the method's exception in TargetInvocationException. Rethrowing the
            // inner exception gives callers the method's own exception, thrown from this call
            // rather than stored in the returned task.
            throw ex.InnerException;
        }
    }
    IRemoteProcess IRemoteProcessExecuter.CreateProcess(RemoteProcessStartInfo startInfo)
    {
        return new LocalProcess(startInfo);
    }

    Task<string?> IRemoteProcessExecuter.GetEnvironmentVariableValueAsync(string name)
    {
        // Empty names are rejected as well, also with ArgumentNullException.
        if (string.IsNullOrEmpty(name))
            throw new ArgumentNullException(nameof(name));

        return Task.FromResult(Environment.GetEnvironmentVariable(name));
    }
}
