namespace Privobex.Extensibility.Providers;

public sealed class EnvironmentInfo(int id, string name, int parentEnvironmentId)
{
    public int Id { get; } = id;
    public string Name { get; } = name;
    /// <summary>
    /// 0 when the environment has no parent.
    /// </summary>
    public int ParentEnvironmentId { get; } = parentEnvironmentId;
}
