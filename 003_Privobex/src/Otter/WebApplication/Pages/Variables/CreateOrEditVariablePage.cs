/*
 * Modal page for creating or editing a variable, optionally scoped to an environment, server role
 * and server. The existing variable is loaded lazily from its ID. That variable, or the
 * query-string scope arguments when there is none, becomes a JSON model. The model is handed to a
 * Knockout client script together with name/ID lists of environments, roles and servers. The Save
 * postback reads the edited model back from a hidden form field whose name is also given to the
 * script. It then checks privileges against the posted environment, parses name and value, and
 * creates or updates the row. On success it closes the modal; on failure it passes an error
 * message to the script.
 */
using Privobex.Data;
using Privobex.Otter.Data;
using Privobex.Otter.Variables;
using Privobex.Otter.Web.Security;
using Privobex.Otter.WebApplication.Controls;
using Privobex.Otter.WebApplication.Security;
using Privobex.Security;
using Privobex.Web.ClientResources;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;
using Newtonsoft.Json;

namespace Privobex.Otter.WebApplication.Pages.Variables;

[CanonicalUrl("/variables/edit")]
[ModalPage(MinimumWidth = 640, MinimumHeight = 550)]
[PageTitle("Variable")]
internal sealed class CreateOrEditVariablePage : OtterSimplePage, IPrivilegesValidator
{
    private const string HiddenFieldName = "ctlJsonResult";

    /// <summary>
    /// Lazy so that the privilege check and control creation share one database read and see the
    /// same row.
    /// </summary>
    private readonly Lazy<Data.Tables.Variables> variable;

    public CreateOrEditVariablePage()
    {
        this.variable = new Lazy<Data.Tables.Variables>(() => DB.Variables_GetVariable(this.VariableId));
    }

    public static string BuildUrl(int variableId, bool forceScopesVisible = false)
    {
        return HttpArgumentProvider.BuildUrl<CreateOrEditVariablePage>(
            Arg(nameof(VariableId), variableId),
            Arg(nameof(ForceScopesVisible), forceScopesVisible)
        );
    }

    /// <summary>
    /// Prefills the scopes from the current context and leaves ForceScopesVisible false.
    /// </summary>
    public static string BuildUrl(IOtterContext context)
    {
        return BuildUrl(context.ServerId, context.EnvironmentId, context.ServerRoleId);
    }

    /// <summary>
    /// Without a VariableId the page opens in create mode, and these arguments seed the model's
    /// scopes. Any null argument leaves that scope unset.
    /// </summary>
    public static string BuildUrl(int? serverId = null, int? environmentId = null, int? serverRoleId = null, bool forceScopesVisible = false)
    {
        return HttpArgumentProvider.BuildUrl<CreateOrEditVariablePage>(
            Arg(nameof(EnvironmentId), environmentId),
            Arg(nameof(ServerRoleId), serverRoleId),
            Arg(nameof(ServerId), serverId),
            Arg(nameof(ForceScopesVisible), forceScopesVisible)
        );
    }

    [QueryStringArgument(IsOptional = true)]
    public int? VariableId { get; set; }
    [QueryStringArgument(IsOptional = true)]
    public int? EnvironmentId { get; set; }
    [QueryStringArgument(IsOptional = true)]
    public int? ServerRoleId { get; set; }
    [QueryStringArgument(IsOptional = true)]
    public int? ServerId { get; set; }
    [QueryStringArgument(IsOptional = true)]
    public bool ForceScopesVisible { get; set; }

    protected override void CreateChildControls()
    {
        // A null VariableId means create. The same value is passed unchanged to the save call, so
        // create versus edit is decided consistently in both places.
        this.Title = (this.VariableId == null ? "Create" : "Edit") + " Variable";

        // Captured by both the Save callback and the GetInputArguments lambda. The lambda
        // therefore sends whatever message the callback had set by the time the lambda runs.
        string error = null;

        var button = new PostBackButtonLink(
            "Save Variable",
            () =>
            {
                try
                {
                    var json = this.Context.Request.Form[HiddenFieldName];
                    var data = JsonConvert.DeserializeObject<VariableJsonData>(json);

                    // Checked against the environment in the posted model, which may differ from
                    // the one checked when the page loaded.
                    WebUserContext.ValidatePrivileges(OtterSecuredTask.Variables_Manage, data.environmentId);

                    // Name and value are parsed together to produce the name, type code and value
                    // that the database call stores.
                    var parsed = VariableInputData.Parse(data.name, data.value);

                    DB.Variables_CreateOrUpdateVariable(
                        parsed.Name.Name,
                        parsed.VariableTypeCode,
                        (VarBinaryInput)parsed.Value,
                        data.serverId,
                        data.environmentId,
                        data.roleId,
                        (YNIndicator)data.sensitive,
                        (YNIndicator)data.evaluateVariables,
                        this.VariableId
                    );

                    // Reached only after the save succeeded. Any exception above skips this line
                    // and fills error instead, so the modal stays open.
                    this.CloseModalWindow(true);
                }
                catch (Exception ex)
                {
                    error = "There was an error saving the variable: " + ex.Message;
                }
            }
        );

        // In edit mode the stored variable is used. When none is found, the query-string scopes
        // seed an otherwise empty model.
        var jsonVariable = VariableJsonData.Get(variable.Value) ?? VariableJsonData.FromPageArguments(this);

        // The scope selectors are shown unless the model has exactly one scope. An
        // environment-only variable gives a count of 1 and hides them, while zero or two scopes
        // show them. ForceScopesVisible always shows them.
        this.MainContent.Add(
            new KnockoutContainer(this)
            {
                EntryPoint = "CreateOrEditVariablePage.Init",
                GetInputArguments = _ => new
                {
                    variable = jsonVariable,
                    environments = DB.Environments_GetEnvironments().Select(e => new NameIdPair(e.Environment_Id, e.Environment_Name)),
                    roles = DB.ServerRoles_GetServerRolesSlim().Select(r => new NameIdPair(r.ServerRole_Id, r.ServerRole_Name)),
                    servers = DB.Servers_GetServersSlim().Select(s => new NameIdPair(s.Server_Id, s.Server_Name)),
                    hiddenFieldName = HiddenFieldName,
                    showScopeTypes = this.ForceScopesVisible || GetScopeCount(jsonVariable) != 1,
                    error
                }
            },
            new ActionButtonContainer(
                button,
                new CloseModalButtonLink()
            )
        );
    }

    private static int GetScopeCount(VariableJsonData data)
    {
        // Counts the non-null scope IDs, from 0 to 3. For example, an environment and a server
        // with no role gives 2.
        return new int?[] { data.environmentId, data.roleId, data.serverId }.Where(s => s != null).Select(s => 1).Count();
    }

    void IPrivilegesValidator.ValidatePrivileges()
    {
        var current = this.variable.Value;
        // Edit mode checks against the stored variable's environment, and create mode against the
        // query-string EnvironmentId. A null environment is passed through as it is.
        WebUserContext.ValidatePrivileges(OtterSecuredTask.Variables_Manage, current == null ? this.EnvironmentId : current.Environment_Id);
    }

    protected override void AddSideBySideResources()
    {
        this.IncludeClientResource(new StylesheetResource("~/pages/variables/createoreditvariablepage.cs.css"));
        this.IncludeClientResource(new JavascriptResource("~/pages/variables/createoreditvariablepage.cs.js"));
    }

    /// <summary>
    /// JSON model shared by the data sent to the client script and the data deserialized from the
    /// posted hidden field. Its lowercase property names are the field names on both sides.
    /// </summary>
    private sealed class VariableJsonData
    {
        public static VariableJsonData? Get(Data.Tables.Variables? data)
        {
            if (data == null)
                return null;

            var variable = new OtterVariable(data);

            return new VariableJsonData(variable);
        }
        /// <summary>
        /// Only the scope IDs are filled in. Name, value and both flags keep their defaults.
        /// </summary>
        public static VariableJsonData? FromPageArguments(CreateOrEditVariablePage page)
        {
            return new VariableJsonData()
            {
                environmentId = page.EnvironmentId,
                roleId = page.ServerRoleId,
                serverId = page.ServerId
            };
        }
        
        public VariableJsonData()
        {
        }
        public VariableJsonData(OtterVariable variable)
        {
            this.sensitive = variable.Sensitive;
            this.evaluateVariables = variable.EvaluateVariables;
            this.name = variable.Name.Name;
            this.environmentId = variable.EnvironmentId;
            this.roleId = variable.ServerRoleId;
            this.serverId = variable.ServerId;
            this.value = variable.UnprocessedValue;
        }

        public bool sensitive { get; set; }
        public bool evaluateVariables { get; set; }
        public string type { get; set; }
        public string name { get; set; }
        public int? environmentId { get; set; }
        public int? roleId { get; set; }
        public int? serverId { get; set; }
        public string value { get; set; }
    }

    /// <summary>
    /// Minimal id/name shape used for the environment, role and server lists sent to the client.
    /// </summary>
    private sealed class NameIdPair(int id, string name)
    {
        public int id { get; } = id;
        public string name { get; } = name;
    }
}
