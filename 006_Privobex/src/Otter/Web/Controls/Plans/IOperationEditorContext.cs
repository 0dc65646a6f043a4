/*
 * Exposes read-only application, plan and raft identifiers plus plan name and type; the nullable
 * members may have no value.
 */
using Privobex.Extensibility.RaftRepositories;

namespace Privobex.Otter.Web.Controls.Plans
{
    public interface IOperationEditorContext
    {
        int? ApplicationId { get; }
        int? PlanId { get; }
        int? RaftId { get; }
        string PlanName { get; }
        RaftItemType? PlanType { get; }
    }
}
