namespace Privobex.Extensibility.Providers;

/// <summary>
/// One server as GetServers and the environment and role queries list it.
/// </summary>
public sealed class ServerInfo(int id, string name, bool active)
{
    public int Id { get; } = id;
    public string Name { get; } = name;
    public bool Active { get; } = active;
}
