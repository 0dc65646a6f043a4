using System.IO.Compression;
using System.Text;
using Privobex.Data;
using Privobex.DbUpdater;
using Privobex.Otter;
using Privobex.Otter.Data;
using Privobex.Otter.Security.UserDirectories;
using Xunit;

namespace Otter.Tests.Data;

/// <summary>
/// Brings the database that SharedConfig names (from OTTER_POSTGRES_CONNECTION_STRING) up to date
/// with the schema tool (scripts zipped as the service build does), then works through DB.Context;
/// every name written carries a random suffix and is removed again.
/// </summary>
public class DatabaseSchemaTests
{
    /// <summary>
    /// Lazy, so the schema update runs once for the class and every test awaits the same task.
    /// </summary>
    private static readonly Lazy<Task<int>> schemaUpdate = new(UpdateSchemaAsync);

    private static async Task<int> UpdateSchemaAsync()
    {
        SharedConfig.Initialize(force: true);
        var zipPath = Path.Combine(Path.GetTempPath(), $"otter-schema-{Guid.NewGuid():N}.zip");
        // The scripts are zipped because the update tool takes the zip path. The zip is deleted
        // afterwards, even if the update fails.
        ZipFile.CreateFromDirectory(Path.Combine(AppContext.BaseDirectory, "SqlScriptsPostgres"), zipPath);
        try
        {
            // The tool's exit code is returned, and the tests expect 0.
            return await ConsoleHost.RunAsync(["update", zipPath, "--platform=pgsql", "--connection-string=" + SharedConfig.PostgresConnectionString]);
        }
        finally
        {
            File.Delete(zipPath);
        }
    }

    /// <summary>
    /// Skips the test when the variable is unset, rather than failing it.
    /// </summary>
    private sealed class PostgresFactAttribute : FactAttribute
    {
        public PostgresFactAttribute()
        {
            if (string.IsNullOrEmpty(Environment.GetEnvironmentVariable("OTTER_POSTGRES_CONNECTION_STRING")))
                this.Skip = "OTTER_POSTGRES_CONNECTION_STRING is not set.";
        }
    }

    [PostgresFact]
    public async Task SeedRowsMatchTheCode()
    {
        Assert.Equal(0, await schemaUpdate.Value);
        using var db = new DB.Context();
        var admin = db.Users_GetUsers("Admin").Single();
        Assert.True(BuiltInDirectory.CheckPassword("Admin", admin.Password_Bytes, admin.Salt_Bytes));
        Assert.Contains(db.Users_GetUsersInGroup("Administrators"), u => u.User_Name == "Admin");
        Assert.Contains(db.UserDirectories_GetDirectories(), d => d.UserDirectory_Id == 1 && (bool)d.Enabled_Indicator);
        // The seed scripts are expected to create exactly 20 security tasks.
        Assert.Equal(20, db.Security_GetTasks().Count());
        Assert.Contains(db.Security_GetPrivileges("G"), p => p.Principal_Name == "Administrators" && p.Role_Name == "Administer" && p.Environment_Id == null);
    }

    [PostgresFact]
    public async Task EachFamilyReadsBackWhatItWrote()
    {
        Assert.Equal(0, await schemaUpdate.Value);
        // Every row written below carries this random name, so parallel or repeated runs do not
        // collide.
        var n = "t" + Guid.NewGuid().ToString("N")[..8];
        using var db = new DB.Context();

        db.Configuration_SetValue("Tests." + n, "on");
        // The key is read back with a different case, so configuration lookup must ignore case.
        Assert.Equal("on", db.Configuration_GetValue("tests." + n).Value_Text);

        var envId = db.Environments_CreateOrUpdateEnvironment(n, null, null);
        var roleId = db.ServerRoles_CreateOrUpdateServerRole(n, "role");
        var serverId = db.Servers_CreateOrUpdateServer(n, "V", roleId.ToString(), envId.ToString(), "<x />", YNIndicator.Yes);
        // The upper-cased name must still find the server.
        Assert.Equal(n, db.Servers_GetServerSlim(Server_Name: n.ToUpperInvariant()).Server_Name);
        var server = db.Servers_GetServer(serverId);
        Assert.Equal(n, server.Environments_Slim.Single().Environment_Name);
        Assert.Equal(roleId, server.ServerRoleServers_Extended.Single().ServerRole_Id);
        // Both counts are 1 because the server is the only member of its new role and environment.
        Assert.Equal(1, db.ServerRoles_GetServerRole(roleId).Servers_Count);
        Assert.Equal(1, db.Environments_GetEnvironment(envId).Servers_Count);

        var varId = db.Variables_CreateOrUpdateVariable("v" + n, "S", (VarBinaryInput)Encoding.UTF8.GetBytes("value"), Server_Id: serverId);
        Assert.Equal("value", Encoding.UTF8.GetString(db.Variables_GetVariable(varId).Variable_Value));
        Assert.Contains(db.Infrastructure_GetInfrastructure().Variables, v => v.Variable_Id == varId);

        var execId = db.Jobs_CreateNonRecurringJob(n, "<Job />", Start_Date: DateTime.UtcNow);
        var exec = db.Executions_GetExecution(execId);
        // A new job's execution starts in state "P". After it begins and completes, it reads "C".
        Assert.Equal("P", exec.ExecutionRunState_Code);
        db.Executions_BeginExecution(execId);
        var scope = db.Executions_CreateLogScope(execId, (VarBinaryInput)Encoding.UTF8.GetBytes("scope"), null, DateTime.UtcNow);
        db.Executions_AddLogEntry(execId, scope, 10, (VarBinaryInput)Encoding.UTF8.GetBytes("hello"), DateTime.UtcNow);
        db.Executions_CompleteExecution(execId, ExecutionStatus_Code: "S");
        Assert.Equal("hello", Encoding.UTF8.GetString(db.Executions_GetLogEntries(execId, null, null, YNIndicator.No).Single().LogEntry_Text));
        Assert.Equal("C", db.Executions_GetExecution(execId).ExecutionRunState_Code);
        Assert.Equal(n, db.Jobs_GetJob(exec.Job_Id).Job_Name);

        var credId = db.Credentials_CreateOrUpdateCredential(n, envId, null, "<Credentials />", YNIndicator.No);
        Assert.Equal(n, db.Credentials_GetCredential(credId).Environment_Name);
        var resId = db.SecureResources_CreateOrUpdateSecureResource(n, "desc", "G", "<Resource />", n);
        Assert.Equal(n, db.SecureResources_GetSecureResource(resId).Credential_Name);

        db.Users_CreateGroup(n);
        db.Users_CreateOrUpdateUser(n, "User", null, $"<groups><group>{n}</group></groups>");
        // Group lookup with the upper-cased name must still find the user.
        Assert.Equal(n, db.Users_GetUsersInGroup(n.ToUpperInvariant()).Single().User_Name);
        var secRoleId = db.Security_CreateOrUpdateRole(null, n, null, "1,2");
        var privId = db.Security_AddPrivilege(null, n, "U", secRoleId, envId, "G");
        Assert.Contains(db.Security_GetPrivileges("U"), p => p.Privilege_Id == privId && p.Role_Name == n && p.Environment_Name == n);

        var keyId = db.ApiKeys_CreateOrUpdateApiKey(n, "key", "<ApiKey />");
        Assert.Equal(n, db.ApiKeys_GetApiKey(keyId).ApiKey_Text);

        var raftId = db.Rafts_CreateOrUpdateRaft(n, null, "<Raft />", YNIndicator.No);
        // The same item and version written twice leaves one item holding the second content.
        db.Rafts_CreateOrUpdateRaftItem(raftId, 2, "a.otter", DateTime.UtcNow, "tests", (VarBinaryInput)Encoding.UTF8.GetBytes("one"));
        db.Rafts_CreateOrUpdateRaftItem(raftId, 2, "a.otter", DateTime.UtcNow, "tests", (VarBinaryInput)Encoding.UTF8.GetBytes("two"));
        var item = db.Rafts_GetRaftItems(raftId, IncludeContents_Indicator: YNIndicator.Yes).Single();
        Assert.Equal((2, "two"), (item.RaftItemVersion_Number, Encoding.UTF8.GetString(item.Content_Bytes)));

        // Rows are deleted before the rows they point at: privilege before role, credential before
        // environment, server before role and environment.
        db.Rafts_DeleteRaft(raftId);
        db.ApiKeys_DeleteApiKey(keyId);
        db.Security_RemovePrivilege(privId);
        db.Security_DeleteRole(secRoleId);
        db.Users_DeleteUser(n);
        db.Users_DeleteGroup(n);
        db.SecureResources_DeleteSecureResource(resId);
        db.Credentials_DeleteCredential(credId);
        db.Jobs_DeleteJob(exec.Job_Id);
        db.Servers_DeleteServer(serverId);
        db.ServerRoles_DeleteServerRole(roleId);
        db.Environments_DeleteEnvironment(envId);
        // Setting null removes the configuration value.
        db.Configuration_SetValue("Tests." + n, null);
        // Deleted rows read back as null.
        Assert.Null(db.Servers_GetServerSlim(serverId));
        Assert.Null(db.Jobs_GetJob(exec.Job_Id));
    }
}
