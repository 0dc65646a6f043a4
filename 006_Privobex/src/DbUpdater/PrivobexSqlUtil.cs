using System;
using System.Data.Common;

namespace Privobex.DbUpdater;

public static class PrivobexSqlUtil
{
    /// <summary>
    /// Adds "Encrypt=False" to a SQL Server connection string that does not set Encrypt, since the
    /// client library otherwise requires an encrypted connection.
    /// </summary>
    public static string EnsureRequireEncryptionDefaultsToFalse(string connectionString)
    {
        var builder = new DbConnectionStringBuilder { ConnectionString = connectionString };
        if (builder.ContainsKey("Encrypt"))
            return connectionString;

        builder["Encrypt"] = "False";
        return builder.ConnectionString;
    }
}
