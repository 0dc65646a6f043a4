namespace Privobex.Web.Handlers;

/// <summary>
/// A stored API key: its text and its persisted ApiKey configuration.
/// </summary>
public interface IApiKeyData
{
    int ApiKey_Id { get; }
    string ApiKey_Text { get; }
    string ApiKey_Description { get; }
    string ApiKey_Configuration { get; }
}
