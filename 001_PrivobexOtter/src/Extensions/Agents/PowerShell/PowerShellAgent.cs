/*
 * Holds the settings for a PowerShell remoting target. Connections are opened by whatever factory
 * is registered for PowerShellAgent in AgentConnectionFactory. Nested agents are copies that can
 * carry a user name and password override, and GetCredentials prefers that pair over the stored
 * named credential.
 */
using System.Security;
using System.Threading;
using System.Threading.Tasks;
using Privobex.Documentation;
using Privobex.Extensibility.Credentials;
using Privobex.Extensions.Credentials;
using Privobex.Otter.Extensibility.Agents;
using Privobex.Serialization;

namespace Privobex.Otter.Extensions.Agents.PowerShell;

public sealed class PowerShellAgent : ConnectingAgent
{
    /// <summary>
    /// Set only through GetNestedAgent's initializer and not marked Persistent, unlike the settings
    /// below.
    /// </summary>
    private string? userNameOverride;
    private SecureString? passwordOverride;
    public PowerShellAgent() : base() { }
    public PowerShellAgent(bool simulated) : base(simulated) { }
    [Persistent]
    public string? ServerName { get; set; }
    [Persistent]
    public string? WSManUrl { get; set; }
    [Persistent]
    public string? TempPath { get; set; }
    [Persistent]
    public int TimeoutMinutes { get; set; } = 30;
    [Persistent]
    public string? CredentialName { get; set; }

    public override bool SupportsImpersonation => true;

    public override RichDescription GetDescription() => new("PowerShell");
    public UsernamePasswordCredentials? GetCredentials()
    {
        // Both parts of the override are required; a user name without a password falls through to
        // CredentialName.
        if (!string.IsNullOrEmpty(this.userNameOverride) && this.passwordOverride != null)
        {
            return new UsernamePasswordCredentials { UserName = this.userNameOverride, Password = this.passwordOverride };
        }

        // Resolved with a context built from two nulls; a credential of another type becomes null
        // through the as cast.
        var credentials = SecureCredentials.TryCreate(this.CredentialName, new CredentialResolutionContext(null, null)) as UsernamePasswordCredentials;
        if (credentials != null)
            return credentials;

        return null;
    }
    /// <summary>
    /// Returns a new instance every time, with no caching, so each call gets its own connection.
    /// The isolated argument is ignored; the instance is simulated when this agent is.
    /// </summary>
    public override OtterAgent GetNestedAgent(bool isolated, string? userName, SecureString? password)
    {
        // Copies every persisted setting so the nested agent targets the same server. Null
        // overrides make its GetCredentials fall back to CredentialName.
        return new PowerShellAgent(this.Simulated)
        {
            ServerName = this.ServerName,
            WSManUrl = this.WSManUrl,
            TempPath = this.TempPath,
            TimeoutMinutes = this.TimeoutMinutes,
            CredentialName = this.CredentialName,
            userNameOverride = userName,
            passwordOverride = password
        };
    }

    /// <summary>
    /// TAgent is inferred as PowerShellAgent, so the factory must be registered under that exact
    /// type.
    /// </summary>
    protected override ValueTask<AgentConnection> CreateConnectionAsync(bool connect, CancellationToken cancellationToken)
        => AgentConnectionFactory.CreateConnectionAsync(this, connect, cancellationToken);
}
