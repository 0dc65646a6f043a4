namespace Privobex.Extensibility.Providers;

/// <summary>
/// One application as PrivobexSdkConfig.GetApplications lists it; immutable after construction.
/// </summary>
public sealed class ApplicationInfo(int id, string name)
{
    public int Id { get; } = id;
    public string Name { get; } = name;
}
