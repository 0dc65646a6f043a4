// Placeholder until the owner's type lands on main.
using System;

namespace Privobex.Serialization;

public static class Persistence
{
    public static object DeserializeFromPersistedObjectXml(string xml) => throw new NotImplementedException();
}
