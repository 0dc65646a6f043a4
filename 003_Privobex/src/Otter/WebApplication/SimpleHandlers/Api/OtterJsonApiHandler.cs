/*
 * Connects Otter's database to the shared JSON API handler. It supplies the output and table types
 * plus stored procedure metadata, records each API request through the database, and looks up API
 * keys by name. A new handler is created for each matching URL, and nothing is taken from the
 * match.
 */
#nullable disable
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Privobex.Data;
using Privobex.Licensing;
using Privobex.Otter.Data;
using Privobex.Web;
using Privobex.Web.Handlers;
using Privobex.Web.Handlers.Api;
using Privobex.Web.PageFree;

namespace Privobex.Otter.WebApplication.SimpleHandlers.Api
{
    [CanonicalRegexUrl]
    [LicenseNotRequired]
    internal sealed partial class OtterJsonApiHandler : JsonApiHandlerBase, IPageFreeRegexHandler
    {
        /// <summary>
        /// The pattern is anchored only at the start, so any path beginning with /api/json matches,
        /// such as /api/json/SomeProc.
        /// </summary>
        [GeneratedRegex("^/api/json")]
        public static partial Regex UrlRegex();

        protected override NativeApiData GetNativeApiData()
        {
            return new NativeApiData(
                typeof(Data.DB.Outputs),
                typeof(Data.Tables),
                new DbContext().GetStoredProcInfo()
            );
        }

        static IHttpAsyncHandler IPageFreeRegexHandler.Create(Match match) => new OtterJsonApiHandler();

        protected override Task LogRequestAsync(LogRequestInput request)
        {
            return DB.ApiKeys_LogRequestAsync(
                request.ApiKey,
                request.RequestDate.UtcDateTime,
                request.RequestUrl,
                request.RequestMethod,
                request.RequestIpAddress,
                request.ResponseStatusCode,
                request.RequestBody,
                request.ResponseBody
            );
        }

        protected override bool TryGetApiKey(string name, out IApiKeyData key)
        {
            key = DB.ApiKeys_GetApiKeyByName(name);
            // A null lookup result means no key has that name; this returns false and leaves key
            // null.
            return key != null;
        }

        private sealed class DbContext : OtterDatabaseContext
        {
            public DbContext() : base(false) { }

            public IEnumerable<StoredProcInfo> GetStoredProcInfo()
            {
                // Runs the __GetStoredProcInfo procedure and maps each result row to a
                // StoredProcInfo.
                return StrongDataReader.Read<StoredProcInfo>(this.Execute("__GetStoredProcInfo"));
            }
        }
    }
}
