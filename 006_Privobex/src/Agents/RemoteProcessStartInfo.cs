#nullable enable
using System;
using System.Collections.Generic;

namespace Privobex.Agents;

[Serializable]
public sealed class RemoteProcessStartInfo
{
    public string FileName { get; set; } = string.Empty;
    public string? Arguments { get; set; }
    public string? WorkingDirectory { get; set; }
    /// <summary>
    /// Keys compare case-insensitively, so names that differ only in case overwrite each other.
    /// </summary>
    public Dictionary<string, string> EnvironmentVariables { get; set; } = new(StringComparer.OrdinalIgnoreCase);
}
