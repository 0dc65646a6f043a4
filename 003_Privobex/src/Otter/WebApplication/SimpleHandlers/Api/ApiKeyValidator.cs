using System.Linq;
using System.Net;
using Privobex.Otter.ApiKeys;
using Privobex.Otter.Data;
using Privobex.Serialization;

namespace Privobex.Otter.WebApplication.SimpleHandlers.Api
{
    internal static class ApiKeyValidator
    {
        /// <summary>
        /// Ensures that the specified API key is valid, that there is at least one API key configured,
        /// and that the selected API key allows access to the native API.
        /// </summary>
        /// <param name="requestApiKey">The API key from the request.</param>
        /// <exception cref="HandlerException">Thrown when one of the above conditions is not met.</exception>
        public static void ValidateKey(string requestApiKey)
        {
            // The "no keys configured" check comes first, so with an empty key table every request
            // gets 409 regardless of what it sent.
            var db = new DB.Context(false);
            var apiKeys = db.ApiKeys_GetApiKeys();
            if (!apiKeys.Any())
                throw new HandlerException(HttpStatusCode.Conflict, "The native API is not enabled because there are no API keys configured.");

            if (string.IsNullOrEmpty(requestApiKey))
                throw new HandlerException(HttpStatusCode.BadRequest, "Missing \"API_Key\" argument.");

            var dbKey = DB.ApiKeys_GetApiKeyByName(requestApiKey);
            if (dbKey == null)
                throw new HandlerException(HttpStatusCode.Forbidden, "The specified API key was not found.");

            ValidateKey((ApiKey)Persistence.DeserializeFromPersistedObjectXml(dbKey.ApiKey_Configuration));
        }
        /// <summary>
        /// A null key, such as one whose name was not found, is rejected with 403 just like a key
        /// without native API access.
        /// </summary>
        public static void ValidateKey(ApiKey key)
        {
            if (key?.AllowNativeApi != true)
                throw new HandlerException(HttpStatusCode.Forbidden, "Use of the native API is forbidden with the specified API key.");
        }
    }
}
