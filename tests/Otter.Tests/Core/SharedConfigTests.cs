using Privobex.Otter;
using Xunit;

namespace Otter.Tests.Core;

/// <summary>
/// Runs with the database tests because DatabaseFixture also sets POSTGRES_CONNECTION_STRING.
/// </summary>
[Collection(DatabaseCollection.Name)]
public class SharedConfigTests
{
    private static readonly string[] Variables = ["OTTER_SQL_CONNECTION_STRING", "OTTER_SQL_CONNECTION_STRING_FILE", "POSTGRES_CONNECTION_STRING"];

    [Fact]
    public void PostgresIsChosenOnlyWhenItIsTheOnlyConnectionString()
    {
        // The process environment is shared, so every variable is saved here and restored in
        // finally.
        var saved = Variables.ToDictionary(v => v, Environment.GetEnvironmentVariable);
        try
        {
            foreach (var v in Variables)
                Environment.SetEnvironmentVariable(v, null);

            Environment.SetEnvironmentVariable("POSTGRES_CONNECTION_STRING", "Host=db.example;Database=otter");
            SharedConfig.Initialize(force: true);
            Assert.True(SharedConfig.PostgresEnabled);
            // When Postgres is chosen, the SQL Server connection string is null.
            Assert.Null(SharedConfig.ConnectionString);

            // Once a SQL Server string is also set, Postgres is no longer chosen.
            Environment.SetEnvironmentVariable("OTTER_SQL_CONNECTION_STRING", "Data Source=sql.example;Initial Catalog=Otter;Max Pool Size=100");
            SharedConfig.Initialize(force: true);
            Assert.False(SharedConfig.PostgresEnabled);
            // A Max Pool Size of 100 is expected to come back raised to 1000.
            Assert.Contains("Max Pool Size=1000", SharedConfig.ConnectionString);
        }
        finally
        {
            foreach (var (name, value) in saved)
                Environment.SetEnvironmentVariable(name, value);
            SharedConfig.Initialize(force: true);
        }
    }
}
