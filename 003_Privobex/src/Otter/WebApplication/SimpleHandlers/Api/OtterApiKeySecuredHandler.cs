/*
 * Registers Otter's database with the shared API-key handler: the output and table types, a
 * factory that lists stored procedures, the API key lookups and a request logger. These are passed
 * as delegates, so the shared handler calls back into the Otter database when it needs them.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Privobex.Data;
using Privobex.Otter.Data;
using Privobex.Web.Handlers;
using Privobex.Web.Handlers.Api;
using DB = Privobex.Otter.Data.DB;
using Tables = Privobex.Otter.Data.Tables;

namespace Privobex.Otter.WebApplication.SimpleHandlers.Api
{
    internal static class OtterApiKeySecuredHandler
    {
        public static void Initialize()
        {
            // Each call of the stored-procedure factory opens a new DbContext.
            ApiKeySecuredHandler.Initialize(
                typeof(Privobex.Otter.Data.DB.Outputs),
                typeof(Tables),
                () => new DbContext().GetStoredProcInfo(),
                DB.ApiKeys_GetApiKeys,
                DB.ApiKeys_GetApiKeyByName,
                LogRequestAsync
            ); 
        }

        private static Task LogRequestAsync(LogRequestInput data)
        {
            // The request date is converted to a UTC DateTime before it is stored.
            return DB.ApiKeys_LogRequestAsync(data.ApiKey, data.RequestDate.UtcDateTime, data.RequestUrl, data.RequestMethod, data.RequestIpAddress, data.ResponseStatusCode, data.RequestBody, data.ResponseBody);
        }

        private sealed class DbContext : OtterDatabaseContext
        {
            public DbContext() : base(false)
            {

            }

            public IEnumerable<StoredProcInfo> GetStoredProcInfo()
            {
                return this.Execute("__GetStoredProcInfo").Read<StoredProcInfo>();
            }
        }
    }
}
