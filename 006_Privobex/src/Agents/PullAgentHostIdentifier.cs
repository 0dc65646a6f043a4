using System;

namespace Privobex.Agents;

/// <summary>
/// The unique id a pull agent announces when it connects to the server.
/// </summary>
public sealed class PullAgentHostIdentifier : IEquatable<PullAgentHostIdentifier>
{
    public PullAgentHostIdentifier(string uniqueId)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(uniqueId);
        this.UniqueId = uniqueId.Trim();
    }

    /// <summary>
    /// A pull agent's secret key, as the agent presents it: base64 text.
    /// </summary>
    public PullAgentHostIdentifier(byte[] uniqueId)
        : this(Convert.ToBase64String(uniqueId ?? throw new ArgumentNullException(nameof(uniqueId))))
    {
    }

    public string UniqueId { get; }

    public bool Equals(PullAgentHostIdentifier other) => other is not null && string.Equals(this.UniqueId, other.UniqueId, StringComparison.Ordinal);
    public override bool Equals(object obj) => this.Equals(obj as PullAgentHostIdentifier);
    public override int GetHashCode() => StringComparer.Ordinal.GetHashCode(this.UniqueId);
    public override string ToString() => this.UniqueId;
}
