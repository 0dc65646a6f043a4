/*
 * Builds an in-memory tree of environments from a flat list by grouping them on parent id and
 * recursing from a synthetic root whose Environment is null. Each real node is indexed by
 * environment id during the build, so TryGetNode finds any node reachable from the root in one
 * lookup.
 */
using Privobex.Otter.Data;

namespace Privobex.Otter.Environments;

public sealed class EnvironmentTree
{
    private readonly Dictionary<int, EnvironmentTreeNode> nodesByEnvironmentId = [];

    private readonly ILookup<int, Tables.Environments_Extended> environmentsByParent;

    public EnvironmentTree(IList<Tables.Environments_Extended> environments)
    {
        // A null parent id is grouped under 0, the key the root uses for its children. The lookup
        // must exist before the root is built on the next line.
        this.environmentsByParent = environments.ToLookup(e => e.Parent_Environment_Id ?? 0);
        this.Root = this.BuildTreeNodeRecursive();
    }

    public static EnvironmentTree Create()
    {
        return new EnvironmentTree(DB.Environments_GetEnvironments());
    }

    public EnvironmentTreeNode Root { get; }

    public EnvironmentTreeNode TryGetNode(Tables.Environments_Extended environment)
    {
        if (environment == null)
            return null;

        return this.TryGetNode(environment.Environment_Id);
    }

    public EnvironmentTreeNode TryGetNode(int environmentId)
    {
        return this.nodesByEnvironmentId.GetValueOrDefault(environmentId);
    }

    /// <summary>
    /// Children are built at depth + 1 before their parent is indexed, so top-level environments
    /// get depth 1. Entries whose parent id matches no listed environment, including members of
    /// parent cycles, are never reached and get no node. A duplicate environment id makes Add
    /// throw.
    /// </summary>
    private EnvironmentTreeNode BuildTreeNodeRecursive(Tables.Environments_Extended environment = null, int depth = 0)
    {
        var children = this.environmentsByParent[environment?.Environment_Id ?? 0]
            .Select(e => this.BuildTreeNodeRecursive(e, depth + 1))
            .ToArray();

        var node = new EnvironmentTreeNode(environment, children, depth);

        if (environment != null)
            this.nodesByEnvironmentId.Add(environment.Environment_Id, node);

        return node;
    }
}
