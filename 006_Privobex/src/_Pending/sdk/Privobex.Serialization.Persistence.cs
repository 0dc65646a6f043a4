// Placeholder until the owner's type lands on main.
#nullable enable
namespace Privobex.Serialization;

public static class Persistence
{
    public static string? SerializeToPersistedObjectXml(this object? instance) => throw new System.NotImplementedException();
    public static object DeserializeFromPersistedObjectXml(string xml) => throw new System.NotImplementedException();
}
