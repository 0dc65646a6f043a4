/*
 * Immutable node of an environment tree: the environment it holds (null for the root), its depth
 * below the root and a read-only view of its child nodes.
 */
using Privobex.Otter.Data;

namespace Privobex.Otter.Environments;

public sealed class EnvironmentTreeNode
{
    public EnvironmentTreeNode(Tables.Environments_Extended environment, IList<EnvironmentTreeNode> children, int depth)
    {
        this.Environment = environment;
        this.Children = new System.Collections.ObjectModel.ReadOnlyCollection<EnvironmentTreeNode>(children);
        this.Depth = depth;
    }


    public Tables.Environments_Extended Environment { get; }
    
    public int Depth { get; }

    public IList<EnvironmentTreeNode> Children { get; }
}
