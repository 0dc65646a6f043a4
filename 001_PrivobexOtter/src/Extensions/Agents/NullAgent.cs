/*
 * Placeholder agent for servers that have no agent configured. Service lookups through
 * GetAgentServiceInternal throw ExecutionFailureException with a configuration message.
 */
using System;
using Privobex.Documentation;
using Privobex.ExecutionEngine.Executer;
using Privobex.Otter.Extensibility.Agents;

namespace Privobex.Otter.Extensions.Agents;

public sealed class NullAgent : OtterAgent
{
    public override RichDescription GetDescription() => new("no agent");
    protected override object GetAgentServiceInternal(Type service) => throw new ExecutionFailureException("An agent for this server has not been configured.");
}
