namespace Privobex.Agents;

public enum AgentConnectionError
{
    None = 0,
    ConnectionRefused,
    AccessDenied,
    NotAdvertised,
    AgentMissing,
    /// <summary>
    /// An alias with the same value as AgentMissing, so both names compare equal.
    /// </summary>
    MissingAgent = AgentMissing,
    IncorrectInstance,
    IncompatibleServerVersion,
    ProtocolVersionTooOld,
    UpgradeRequired,
    ResponseTypeMismatch
}
