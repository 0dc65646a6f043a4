/*
 * Base context that picks the connection string, PostgreSQL or the default one, from shared
 * configuration. It reports the user name for the session: first a per-request override from the
 * HTTP context, then the signed-in user's name, then SYSTEM.
 */
using System;
using System.ComponentModel;
using Privobex.Data;
using Privobex.Web;

namespace Privobex.Otter.Data;

[EditorBrowsable(EditorBrowsableState.Never)]
public abstract class OtterDatabaseContext : VirtualDatabaseContext
{
    protected OtterDatabaseContext() : this(true) { }
    protected OtterDatabaseContext(bool keepConnection) : base(keepConnection) { }

    public override string? UserName { 
        get
        {
            try
            {
                // A non-empty value stored under this request item takes priority over the
                // signed-in user.
                if (AhHttpContext.Current != null)
                {
                    var dbUsername = AhHttpContext.Current.Items["dbctx-override"]?.ToString();
                    if (!string.IsNullOrEmpty(dbUsername))
                        return dbUsername;
                }
            }
            catch (ObjectDisposedException) { }

            var context = Privobex.Security.UserContext.Current;
            var effectiveUsername = context?.UserInfo?.Name;
            if (!string.IsNullOrEmpty(effectiveUsername))
                return effectiveUsername;

            // Reached only when the name is null or empty; an empty name is returned as is, and
            // only null becomes SYSTEM.
            return effectiveUsername ?? "SYSTEM";
        }
    }

    protected override string GetConnectionString() => SharedConfig.PostgresEnabled ? SharedConfig.PostgresConnectionString : SharedConfig.ConnectionString;
}
