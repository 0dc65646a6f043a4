/*
 * Read-only context for the project, plan, raft and plan type in use, where every value is
 * nullable and may be absent.
 */
using Privobex.Extensibility.RaftRepositories;

namespace Privobex.Otter.WebApplication.Controls.DP
{
    public interface IOperationEditorContext
    {
        int? ProjectId { get; }
        int? PlanId { get; }
        int? RaftId { get; }
        string PlanName { get; }
        RaftItemType? PlanType { get; }
    }
}
