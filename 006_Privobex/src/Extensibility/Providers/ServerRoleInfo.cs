namespace Privobex.Extensibility.Providers;

/// <summary>
/// A server role; its Id is what GetServersInRole takes.
/// </summary>
public sealed class ServerRoleInfo(int id, string name)
{
    public int Id { get; } = id;
    public string Name { get; } = name;
}
