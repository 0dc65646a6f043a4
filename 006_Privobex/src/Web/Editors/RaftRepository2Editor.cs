using System;

namespace Privobex.Web.Editors;

public static class RaftRepository2Editor
{
    /// <summary>
    /// The editor of a raft repository type, for a raft of the given environment (or none).
    /// </summary>
    public static ExtensionEditor GetEditor(Type type, int? environmentId) => new(type) { EnvironmentId = environmentId };
}
