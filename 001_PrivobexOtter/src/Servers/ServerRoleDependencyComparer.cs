/*
 * Treats two dependency rows as equal when they depend on the same role ID, ignoring every other
 * field; a null row hashes to zero.
 */
using static Privobex.Otter.Data.Tables;

namespace Privobex.Otter.Servers;

public sealed class ServerRoleDependencyComparer : IEqualityComparer<ServerRoleDependencies_Extended>
{
    public bool Equals(ServerRoleDependencies_Extended? x, ServerRoleDependencies_Extended? y)
    {
        return x?.DependsOn_ServerRole_Id == y?.DependsOn_ServerRole_Id;
    }

    public int GetHashCode(ServerRoleDependencies_Extended? obj)
    {
        if (obj == null)
            return 0;

        return obj.DependsOn_ServerRole_Id.GetHashCode();
    }
}
