/*
 * Base for agents that support isolation and impersonation by handing out nested agents.
 * Non-isolated nested agents are cached per user name, so repeated requests for the same user
 * reuse one agent and its cached connection.
 */
using System;
using System.Collections.Immutable;
using System.Linq;
using System.Security;
using Privobex.Otter.Extensibility.Agents;

namespace Privobex.Otter.Extensions.Agents.Tcp;

/// <summary>
/// A base class for connection-oriented Privobex agents.
/// </summary>
public abstract class PrivobexAgentBase : ConnectingAgent
{
    /// <summary>
    /// Every nested agent created is appended here, including isolated ones, which the lookup never
    /// reuses.
    /// </summary>
    private ImmutableArray<PrivobexAgentBase> nestedAgents = [];
    public bool Isolated { get; set; }
    public string? UserName { get; set; }
    public SecureString? Password { get; set; }
    public override bool SupportsIsolation => true;
    public override bool SupportsImpersonation => true;
    protected PrivobexAgentBase()
    {
    }
    protected PrivobexAgentBase(bool simulated) : base(simulated)
    {
    }
    public override OtterAgent GetNestedAgent(bool isolated, string? userName, SecureString? password)
    {
        if (!isolated)
        {
            // Compares user names case-insensitively and treats null as empty, so "Admin" and
            // "admin" share an agent, as do null and "". Passwords are not compared.
            var existing = this.nestedAgents.FirstOrDefault(a => !a.Isolated && string.Equals(a.UserName ?? string.Empty, userName ?? string.Empty, StringComparison.OrdinalIgnoreCase));
            if (existing != null)
                return existing;
        }

        // Reached for every isolated request and for any new user name; each call adds one entry
        // to the list.
        var newInstance = this.CreateNestedInstance(isolated, userName, password);
        this.nestedAgents = this.nestedAgents.Add(newInstance);
        return newInstance;
    }
    protected abstract PrivobexAgentBase CreateNestedInstance(bool isolated, string? userName, SecureString? password);
}
