using Privobex.Serialization;

namespace Privobex.Web.Handlers;

/// <summary>
/// What an API key permits; products derive their own flags from it.
/// </summary>
[SlimSerializable]
public class ApiKey
{
    [Persistent]
    public bool AllowNativeApi { get; set; }
    [Persistent]
    public string ImpersonateUser { get; set; }
    [Persistent]
    public bool DoNotLogRequest { get; set; }
    [Persistent]
    public bool DoNotLogResponse { get; set; }
}
