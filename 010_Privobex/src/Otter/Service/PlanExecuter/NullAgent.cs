/*
 * Provides one shared OtterAgent with an empty description that throws AgentRequiredException
 * whenever any agent service is requested.
 */
using System;
using Privobex.Documentation;
using Privobex.Otter.Extensibility.Agents;

namespace Privobex.Otter.Service.PlanExecuter
{
    internal sealed class NullAgent : OtterAgent
    {
        public static readonly NullAgent Instance = new NullAgent();

        public override RichDescription GetDescription() => new RichDescription();

        protected override object GetAgentServiceInternal(Type service) => throw new AgentRequiredException();
    }
}
