using System.Net;
using System.Text;
using Privobex.Data;
using Privobex.Otter.Data;
using Xunit;

namespace Otter.Tests.Web;

/// <summary>
/// Pages and handlers of the web application that call the library as they are written: array
/// arguments, statement editor HTML, credential secrets, form-encoded API bodies, variable JSON and the native
/// API's yes/no columns.
/// </summary>
[Collection(WebAppCollection.Name)]
public class LibraryAnswersPagesTests(WebAppFixture app)
{
    /// <summary>
    /// A local agent configuration, reused for every server these tests create.
    /// </summary>
    private const string LocalAgent = """<Privobex.Otter.Extensions.Agents.Local.LocalAgent Assembly="Otter.Core"><Properties /></Privobex.Otter.Extensions.Agents.Local.LocalAgent>""";
    private readonly string name = "t" + Guid.NewGuid().ToString("N")[..8];

    [Fact]
    public async Task BulkDeleteListsTheServersOfTheValuesArgument()
    {
        var id1 = DB.Servers_CreateOrUpdateServer(this.name + "a", "N", null, null, LocalAgent, YNIndicator.Yes);
        var id2 = DB.Servers_CreateOrUpdateServer(this.name + "b", "N", null, null, LocalAgent, YNIndicator.Yes);

        // Values is a comma-separated list of server ids.
        var (status, html) = await app.GetAsync($"/servers/bulk-delete?Values={id1},{id2}");

        Assert.Equal(HttpStatusCode.OK, status);
        Assert.Contains("delete 2 servers?", html);
        Assert.Contains(this.name + "b", html);
        // A member that is not an integer answers 400.
        Assert.Equal(HttpStatusCode.BadRequest, (await app.GetAsync("/servers/bulk-delete?Values=1,x")).Status);
    }

    [Fact]
    public async Task StatementEditorAnswersTheFormHtml()
    {
        var request = """{"ScriptId":"x","Statement":{"StatementType":"AwaitStatement"}}""";

        using var response = await app.Client.PostAsync("/osve/get-statement-editor", new StringContent(request, Encoding.UTF8, "application/json"));

        Assert.Contains("Await token:", await response.Content.ReadAsStringAsync());
    }

    [Fact]
    public async Task StatementEditorListsTheArgumentsOfAnEnsureOperationsConfiguration()
    {
        // Ensure-Asset's editor must list its arguments, including the target directory.
        var request = """{"ScriptId":"x","Statement":{"StatementType":"ActionStatement","ActionName":"Ensure-Asset"}}""";

        using var response = await app.Client.PostAsync("/osve/get-statement-editor", new StringContent(request, Encoding.UTF8, "application/json"));

        Assert.Contains("Target directory:", await response.Content.ReadAsStringAsync());
    }

    [Fact]
    public async Task UsernamePasswordCredentialKeepsItsPasswordAndItsEditDialogLoadsThePlaceholderScript()
    {
        // The Type query holds the type name and its assembly, with the comma escaped as %2C.
        var type = "/secure-credentials/edit?Type=Privobex.Extensions.Credentials.UsernamePasswordCredentials%2CPrivobex";

        // The fields are the name, the user name and the password.
        await app.PostFormAsync(type, new() { ["dp1~dp0"] = this.name, ["dp2~dp0~dp0~dp0"] = "user", ["dp2~dp0~dp1~dp0"] = "secret" }, "Save Credential");

        var id = DB.Credentials_GetCredentials().Single(c => c.Credential_Name == this.name).Credential_Id;
        // The view page shows the saved password, which proves the secret was kept.
        Assert.Contains("secret", (await app.GetAsync("/secure-credentials/view?CredentialId=" + id)).Html);
        Assert.Contains("/resources/jQuery/inedojq/inedojq_defaulter.js\"", (await app.GetAsync("/secure-credentials/edit?CredentialId=" + id)).Html);
    }

    [Fact]
    public async Task FormEncodedVariableBodyIsStored()
    {
        DB.ApiKeys_CreateOrUpdateApiKey(this.name, null, """<Privobex.Otter.ApiKeys.ApiKey Assembly="Otter.Core"><Properties AllowVariablesManagementApi="True" /></Privobex.Otter.ApiKeys.ApiKey>""");

        // The body is sent with the form content type but holds plain text. It must be stored as
        // sent, not parsed as fields.
        using var put = await app.Client.PutAsync($"/api/variables/global/{this.name}?key={this.name}", new StringContent("hello", Encoding.UTF8, "application/x-www-form-urlencoded"));

        Assert.Equal("hello", (await app.GetAsync($"/api/variables/global/{this.name}?key={this.name}")).Html);
    }

    [Fact]
    public async Task JsonVariableEditorShowsPlainValuesAndRemovesAVariable()
    {
        var serverId = DB.Servers_CreateOrUpdateServer(this.name, "N", null, null, LocalAgent, YNIndicator.Yes);
        DB.Variables_CreateOrUpdateVariable("a", "S", Encoding.UTF8.GetBytes("1"), serverId);
        DB.Variables_CreateOrUpdateVariable("b", "S", Encoding.UTF8.GetBytes("2"), serverId);
        var path = "/variables/edit-json?ServerId=" + serverId;
        // The editor's JSON is HTML-encoded, and a plain value is shown as a string, not as an
        // object.
        Assert.Contains("&quot;a&quot;: &quot;1&quot;", (await app.GetAsync(path)).Html);

        // The posted JSON leaves out "a" and sets "b" in object form, so saving must remove "a"
        // and update "b".
        await app.PostFormAsync(path, new() { ["dp2~dp0~dp0~dp0"] = """{"b": {"value": "3", "sensitive": true}}""" }, "Save");

        var variable = Assert.Single(DB.Variables_GetVariablesForScope(serverId));
        Assert.Equal(("b", "3", true), (variable.Variable_Name, Encoding.UTF8.GetString(variable.Variable_Value), (bool)variable.Sensitive_Indicator));
    }

    [Fact]
    public async Task NativeApiWritesYesNoColumnsAsBooleans()
    {
        DB.ApiKeys_CreateOrUpdateApiKey(this.name, null, """<Privobex.Otter.ApiKeys.ApiKey Assembly="Otter.Core"><Properties AllowNativeApi="True" /></Privobex.Otter.ApiKeys.ApiKey>""");

        var (_, json) = await app.GetAsync("/api/json/UserDirectories_GetDirectories?key=" + this.name);

        // The yes/no column is written as a JSON boolean, not as a string.
        Assert.Contains("\"Enabled_Indicator\":true", json);
    }

    [Fact]
    public async Task InfrastructureApiAnswersAsTheExportWrites()
    {
        DB.ApiKeys_CreateOrUpdateApiKey(this.name, null, """<Privobex.Otter.ApiKeys.ApiKey Assembly="Otter.Core"><Properties CanViewInfrastructure="True" /></Privobex.Otter.ApiKeys.ApiKey>""");
        var serverId = DB.Servers_CreateOrUpdateServer(this.name, "N", null, null, LocalAgent, YNIndicator.Yes);
        DB.Variables_CreateOrUpdateVariable("a", "S", Encoding.UTF8.GetBytes("1"), serverId);

        var (_, json) = await app.GetAsync($"/api/infrastructure/servers/list?key={this.name}&name={this.name}");

        // The whole answer is compared, so key order and casing matter. The $$$ raw string keeps
        // the braces literal, and {{{ }}} inserts the name.
        Assert.Equal($$$"""[{"active":true,"environments":[],"roles":[],"serverType":"local","drift":"none","name":"{{{this.name}}}","variables":{"a":"1"}}]""", json);
    }

    [Fact]
    public async Task InfrastructureApiUpdateWithoutAParentKeepsTheEnvironmentsParent()
    {
        DB.ApiKeys_CreateOrUpdateApiKey(this.name, null, """<Privobex.Otter.ApiKeys.ApiKey Assembly="Otter.Core"><Properties CanUpdateInfrastructure="True" /></Privobex.Otter.ApiKeys.ApiKey>""");
        var parentId = DB.Environments_CreateOrUpdateEnvironment(this.name + "p", null, null);
        DB.Environments_CreateOrUpdateEnvironment(this.name, null, parentId);

        // The body has no parent field.
        using var update = await app.Client.PostAsync($"/api/infrastructure/environments/update/{this.name}?key={this.name}", new StringContent("""{"variables":{"a":"1"}}""", Encoding.UTF8, "application/json"));

        Assert.Equal(HttpStatusCode.OK, update.StatusCode);
        // An update that leaves out the parent must keep the existing parent.
        Assert.Equal(this.name + "p", DB.Environments_GetEnvironments().Single(e => e.Environment_Name == this.name).Parent_Environment_Name);
    }
}
