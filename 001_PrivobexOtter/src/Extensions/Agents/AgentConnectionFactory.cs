/*
 * Keeps a process-wide registry that maps each agent type to the delegate that opens an
 * AgentConnection for it. Agents call CreateConnectionAsync with themselves, and the lookup uses
 * the compile-time type argument. A factory must therefore be registered under exactly that type
 * before the first connection is requested.
 */
using System;
using System.Collections.Immutable;
using System.Threading;
using System.Threading.Tasks;
using Privobex.Otter.Extensibility.Agents;

namespace Privobex.Otter.Extensions.Agents;
public static class AgentConnectionFactory
{
    private static ImmutableDictionary<Type, Delegate> connectionFactories = ImmutableDictionary<Type, Delegate>.Empty;
    public static void Register<TAgent>(Func<TAgent, bool, CancellationToken, ValueTask<AgentConnection>> factory)
        where TAgent : OtterAgent
    {
        ArgumentNullException.ThrowIfNull(factory);

        // ImmutableDictionary.Add returns a new dictionary, and the field is reassigned; adding a
        // different factory for a type that is already registered throws ArgumentException.
        connectionFactories = connectionFactories.Add(typeof(TAgent), factory);
    }
    public static ValueTask<AgentConnection> CreateConnectionAsync<TAgent>(TAgent agent, bool connect, CancellationToken cancellationToken)
        where TAgent : OtterAgent
    {
        // The cast back succeeds because Register stores only delegates of this signature, keyed
        // by the same TAgent.
        if (connectionFactories.TryGetValue(typeof(TAgent), out var factory))
            return ((Func<TAgent, bool, CancellationToken, ValueTask<AgentConnection>>)factory)(agent, connect, cancellationToken);

        throw new NotImplementedException($"There is no agent connection factory registered for {typeof(TAgent).FullName}.");
    }
}
