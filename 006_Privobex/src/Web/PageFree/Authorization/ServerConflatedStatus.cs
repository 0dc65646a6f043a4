namespace Privobex.Web.PageFree.Authorization;

/// <summary>
/// A server's status and configuration status taken together.
/// </summary>
public enum ServerConflatedStatus
{
    Unknown,
    Current,
    Drifted,
    Disabled,
    Error
}
