/*
 * Identifies a server by its Id only and can be built from either of two server row shapes.
 * Equality, hash code and ordering all use the Id, so two instances with the same Id act as the
 * same key in the pools.
 */
using static Privobex.Otter.Data.Tables;

namespace Privobex.Otter.Execution.ResourcePools;

public sealed class ServerInfo : IEquatable<ServerInfo>, IComparable<ServerInfo>
{
    public ServerInfo(Servers_Extended server)
    {
        if (server == null)
            throw new ArgumentNullException(nameof(server));

        this.Id = server.Server_Id;
        this.Name = server.Server_Name;
    }
    public ServerInfo(Servers_Slim server)
    {
        if (server == null)
            throw new ArgumentNullException(nameof(server));

        this.Id = server.Server_Id;
        this.Name = server.Server_Name;
    }

    public int Id { get; }
    public string Name { get; }

    public bool Equals(ServerInfo? other) => this.Id == other?.Id;
    public override bool Equals(object? obj) => this.Equals(obj as ServerInfo);
    public override int GetHashCode() => this.Id;
    /// <summary>
    /// A null other is compared as Id 0.
    /// </summary>
    public int CompareTo(ServerInfo? other) => this.Id.CompareTo(other?.Id ?? 0);
}
