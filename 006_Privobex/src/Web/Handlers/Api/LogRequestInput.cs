using System;

namespace Privobex.Web.Handlers.Api;

/// <summary>
/// One API request to record in the key's access log.
/// </summary>
public sealed class LogRequestInput
{
    public string ApiKey { get; set; }
    public DateTimeOffset RequestDate { get; set; }
    public string RequestUrl { get; set; }
    public string RequestMethod { get; set; }
    public string RequestIpAddress { get; set; }
    public string RequestBody { get; set; }
    public int ResponseStatusCode { get; set; }
    public string ResponseBody { get; set; }
}
