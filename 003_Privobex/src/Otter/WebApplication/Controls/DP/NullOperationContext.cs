/*
 * Supplies an operation-editor context with no plan, raft or project, every value null, as one
 * shared Instance; CallScriptOperationEditor passes it to its base.
 */
using Privobex.Extensibility.RaftRepositories;

namespace Privobex.Otter.WebApplication.Controls.DP
{
    internal sealed class NullOperationContext : IOperationEditorContext
    {
        public static readonly IOperationEditorContext Instance = new NullOperationContext();

        public int? PlanId => null;
        public string PlanName => null;
        public RaftItemType? PlanType => null;
        public int? RaftId => null;
        public int? ProjectId => null;
    }
}
