/*
 * Exposes nullable execution, environment, server, role and job ids, plus a Raft repository and
 * environment name.
 */
namespace Privobex.Otter;

public interface IOtterContext
{
    int? ExecutionId { get; }
    int? EnvironmentId { get; }
    int? ServerId { get; }
    int? ServerRoleId { get; }
    int? JobId { get; }

    Privobex.Extensibility.RaftRepositories.RaftRepository2 Raft { get; }

    string EnvironmentName { get; }
}
