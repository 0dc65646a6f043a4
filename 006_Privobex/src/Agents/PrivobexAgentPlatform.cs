namespace Privobex.Agents;

/// <summary>
/// Values are fixed explicitly, so reordering members keeps each byte value unchanged.
/// </summary>
public enum PrivobexAgentPlatform : byte
{
    Windows = 0,
    Linux = 1
}
