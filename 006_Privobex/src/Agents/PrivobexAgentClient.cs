#nullable enable
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Reflection;
using System.Security;
using System.Threading;
using System.Threading.Tasks;
using Privobex.Diagnostics;

namespace Privobex.Agents;

/// <summary>
/// A client of an agent: over its own TCP connection to a push agent, or over the connection a pull agent (or a hosted
/// agent process) opened.
/// </summary>
public sealed class PrivobexAgentClient : IRemoteMethodExecuter, IRemoteJobExecuter, IRemoteProcessExecuter, IDisposable
{
    private readonly AgentType agentType;
    private readonly string? instanceId;
    private readonly bool ownsConnection;
    private AgentProtocolConnection? connection;
    private AgentEnvironmentInfo? environmentInfo;

    public PrivobexAgentClient(AgentType agentType, AgentEndpoint endpoint, string? instanceId = null)
    {
        this.agentType = agentType;
        this.Endpoint = endpoint ?? throw new ArgumentNullException(nameof(endpoint));
        this.instanceId = instanceId;
        // Only this constructor owns the connection; Dispose closes it and ConnectAsync may reopen
        // it.
        this.ownsConnection = true;
    }
    /// <summary>
    /// Uses a connection someone else owns, such as a pull server. It is never reopened here and
    /// Dispose leaves it open.
    /// </summary>
    internal PrivobexAgentClient(AgentType agentType, AgentProtocolConnection connection, AgentEndpoint endpoint, string? instanceId)
    {
        this.agentType = agentType;
        this.connection = connection;
        this.Endpoint = endpoint;
        this.instanceId = instanceId;
    }

    public AgentEndpoint Endpoint { get; }
    public AgentEnvironmentInfo EnvironmentInfo => this.environmentInfo ?? throw new InvalidOperationException("The client is not connected.");
    public Version? MetaServerVersion { get; private set; }
    public int? ProtocolVersion { get; private set; }

    public Task ConnectAsync() => this.ConnectAsync(false, null, null, default);
    /// <summary>
    /// Opens the connection (for a push agent) and introduces this client; the agent refuses a client with another instance id.
    /// </summary>
    public async Task ConnectAsync(bool isolated, string? userName, SecureString? password, CancellationToken cancellationToken)
    {
        // A borrowed connection that has closed is not replaced, so the hello below fails on it.
        if (this.connection == null || (this.ownsConnection && this.connection.IsClosed))
        {
            this.connection?.Dispose();
            this.connection = await OpenAsync(this.Endpoint, cancellationToken).ConfigureAwait(false);
        }

        // The reply is read in this order: protocol version (int32), meta server version string,
        // environment info. Version.Parse throws if the version string is malformed.
        var response = await this.RequestAsync("hello", w =>
        {
            w.Write((byte)this.agentType);
            w.WriteNullable(this.instanceId);
            w.Write(isolated);
            w.WriteNullable(userName);
            w.WriteNullable(AH.Unprotect(password));
        }, cancellationToken).ConfigureAwait(false);

        this.ProtocolVersion = response.ReadInt32();
        this.MetaServerVersion = Version.Parse(response.ReadString());
        this.environmentInfo = AgentEnvironmentInfo.Read(response);
    }

    public async Task<HostedAgentStatus> GetAgentStatusAsync()
    {
        var r = await this.RequestAsync("status", null).ConfigureAwait(false);
        // The status reply holds a nullable digest, the assembly names, then a count followed by a
        // name, an int64 and UTC ticks for each extension.
        var digest = r.ReadNullable();
        var assemblies = r.ReadStrings();
        var extensions = new List<AgentExtensionInfo>();
        // A zero or negative count gives an empty list.
        for (int i = r.ReadInt32(); i > 0; i--)
            extensions.Add(new AgentExtensionInfo(r.ReadString(), r.ReadInt64(), new DateTime(r.ReadInt64(), DateTimeKind.Utc)));

        return new HostedAgentStatus(assemblies, digest, extensions);
    }

    public async Task<object?> InvokeMethodAsync(MethodBase method, object? instance, object?[] parameters)
    {
        ArgumentNullException.ThrowIfNull(method);
        var r = await this.RequestAsync("invoke", w =>
        {
            w.WriteMethod(method);
            // A null instance (a static method) goes as a null string, not as JSON.
            w.WriteNullable(instance == null ? null : AgentWire.ToJson(instance));
            w.WriteStrings((parameters ?? []).Select(AgentWire.ToJson).ToArray());
        }).ConfigureAwait(false);

        // A constructor has no ReturnType. For it and for void methods the reply string is still
        // read but ignored, and null is returned.
        var returnType = (method as MethodInfo)?.ReturnType;
        var json = r.ReadString();
        return returnType == null || returnType == typeof(void) ? null : AgentWire.FromJson(json, returnType);
    }

    public Task<object?> ExecuteJobAsync(RemoteJob job) => this.ExecuteJobAsync(job, default);
    /// <summary>
    /// Runs <paramref name="job"/> on the agent; its messages are raised on <paramref name="job"/> as they arrive.
    /// </summary>
    public async Task<object?> ExecuteJobAsync(RemoteJob job, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(job);
        // The job is serialized before a channel is opened, so a serialization error sends
        // nothing.
        using var jobData = new MemoryStream();
        job.Serialize(jobData);

        // A channel of its own, so the events that arrive on it are raised on this job only. It is
        // disposed after the reply.
        using var channel = this.Open();
        // Each event carries an int32 message level, then the text.
        channel.EventReceived = e => job.Log(new LogMessageEventArgs((MessageLevel)e.ReadInt32(), e.ReadString()));
        var r = await channel.RequestAsync("job", w =>
        {
            // The job type is sent by assembly-qualified name, so that type must load on the
            // agent.
            w.Write(job.GetType().AssemblyQualifiedName!);
            w.WriteBytes(jobData.ToArray());
        }, cancellationToken).ConfigureAwait(false);

        return job.DeserializeResponse(new MemoryStream(r.ReadBytes()));
    }

    public IRemoteProcess CreateProcess(RemoteProcessStartInfo startInfo) => new AgentRemoteProcess(this, startInfo ?? throw new ArgumentNullException(nameof(startInfo)));
    /// <summary>
    /// Environment.GetEnvironmentVariable runs on the agent, so this returns the agent's value, not
    /// the local one.
    /// </summary>
    public Task<string?> GetEnvironmentVariableValueAsync(string name) => RemoteMethodExecuter.InvokeFuncAsync(this, Environment.GetEnvironmentVariable, name);

    public void Dispose()
    {
        if (this.ownsConnection)
            this.connection?.Dispose();
    }

    Task<object?> IRemoteJobExecuter.ExecuteJobAsync(RemoteJob job, CancellationToken cancellationToken) => this.ExecuteJobAsync(job, cancellationToken);

    /// <summary>
    /// Each request opens a new channel on the shared connection.
    /// </summary>
    internal AgentChannel Open() => (this.connection ?? throw new InvalidOperationException("The client is not connected.")).OpenChannel();
    internal async Task<BinaryReader> RequestAsync(string op, Action<BinaryWriter>? write, CancellationToken cancellationToken = default)
    {
        using var channel = this.Open();
        return await channel.RequestAsync(op, write, cancellationToken).ConfigureAwait(false);
    }

    internal static async Task<AgentProtocolConnection> OpenAsync(AgentEndpoint endpoint, CancellationToken cancellationToken)
    {
        var tcp = new TcpClient();
        try
        {
            await tcp.ConnectAsync(endpoint.HostName, endpoint.Port, cancellationToken).ConfigureAwait(false);
        }
        catch (SocketException ex) when (ex.SocketErrorCode is SocketError.ConnectionRefused or SocketError.HostNotFound or SocketError.TimedOut)
        {
            // Only refused, not-found and timed-out connects become AgentConnectionException.
            // Other socket errors propagate unchanged.
            tcp.Dispose();
            throw new AgentConnectionException($"Could not connect to the agent at {endpoint}: {ex.Message}", AgentConnectionError.ConnectionRefused);
        }

        try
        {
            // If the secure stream cannot be set up, the TCP client is disposed and the exception
            // rethrown.
            var stream = await endpoint.Security.GetSecureStreamAsync(endpoint, tcp.GetStream()).ConfigureAwait(false);
            var connection = new AgentProtocolConnection(new StreamFrameTransport(stream));
            connection.Start();
            return connection;
        }
        catch
        {
            tcp.Dispose();
            throw;
        }
    }
}
