/*
 * Builds the shared add/edit form for a server that uses one agent type: name, environments and
 * the active flag, with agent-specific fields supplied by each subclass. CreateChildControls lays
 * out the common controls and calls CreateEditAgentControls in the middle of the form. That hook
 * hands back a factory delegate, which the Save postback calls later so that it reads the agent
 * fields as they stand at submit time. Save serializes that agent to XML, writes the server row,
 * starts the "Server Checker" executer and closes the modal on the server details page.
 */
using Privobex.Data;
using Privobex.Otter.Data;
using static Privobex.Otter.Data.Tables;
using Privobex.Otter.Extensibility.Agents;
using Privobex.Serialization;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.PageFree;
using ValidationResults = Privobex.Web.Controls.ValidationResults;

namespace Privobex.Otter.WebApplication.Pages.Servers.Editing;

internal abstract class EditAgentPageBase<TAgent> : EditServerPageBase
    where TAgent : OtterAgent
{
    protected AhTextInput txtServerName;

    protected sealed override void CreateChildControls()
    {
        this.Title = this.Server == null ? "Add Server" : "Edit Server " + this.Server.Server_Name;

        this.txtServerName = new AhTextInput
        {
            Required = true,
            Value = this.Server?.Server_Name,
            ServerValidate = value =>
            {
                // A name is taken when another server has the same name after trimming, ignoring
                // case, so " Web01" and "web01 " collide. The server being edited is excluded by
                // Id; when adding, Server is null and no existing row is excluded.
                if (DB.Servers_GetServersSlim().Any(s => string.Equals(s.Server_Name.Trim(), value.Trim(), StringComparison.OrdinalIgnoreCase) && s.Server_Id != this.Server?.Server_Id))
                    return new ValidationResults(false, "Servers must have a unique name.");

                // The general name rules are checked only after the name is known to be unique.
                return CommonNameValidator.Server(value);
            }
        };

        var environments = DB.Environments_GetEnvironments();

        // The single box lists a blank option first, then each environment by Id, then the "..."
        // entry that reveals the multi-select box.
        var ddlSingleEnvironment = new Select2();
        ddlSingleEnvironment.Controls.Add(
            new Option(),
            environments.Select(e => new Option(e.Environment_Name, e.Environment_Id.ToString())),
            new Option("(multiple environments)", "...")
        );

        var ddlMultipleEnvironments = new Select2(environments.Select(e => new Option(e.Environment_Name, e.Environment_Id.ToString())))
        {
            AllowMultiple = true
        };

        // Preselection: one stored environment selects it directly, two or more select "..." and
        // fill the multi box, and none or a null list leaves the blank option.
        if (this.ServerEnvironments?.Count == 1)
        {
            ddlSingleEnvironment.SelectedValue = this.ServerEnvironments[0].Environment_Id.ToString();
        }
        else if (this.ServerEnvironments?.Count > 1)
        {
            ddlSingleEnvironment.SelectedValue = "...";
            ddlMultipleEnvironments.SelectedValues = this.ServerEnvironments.Select(e => e.Environment_Id.ToString()).ToArray();
        }

        // A new server defaults to active.
        var chkActive = new AhCheckboxInput("Server is active")
        {
            Checked = this.Server?.Active_Indicator ?? true
        };

        // Any failure gives null, including the null server when adding, so subclasses must accept
        // a null agent.
        var agent = TryGetAgent(this.Server);

        this.MainContent.Add(
            new SlimFormField("Server name:", this.txtServerName),
            new SlimFormField("Environment:", ddlSingleEnvironment, new Hideable(new Div(ddlMultipleEnvironments)).Add(Hideable.ShowIf(ddlSingleEnvironment, "...")))
        );

        this.CreateEditAgentControls(agent, this.Server, out var createAgent);

        this.MainContent.Add(
            new SlimFormField("Active:", chkActive)
            {
                HelpText = "A server that is marked as inactive will not be initialized during an execution and will not be automatically updated by Otter."
            },
            new ActionButtonContainer(
                new PostBackButtonLink("Save", () =>
                {
                    // An empty selection is an empty list, so the server is saved with no
                    // environment (null would keep the stored ones). The same applies when "..."
                    // is chosen with nothing picked in the multi-select box.
                    string environmentValue = ddlSingleEnvironment.SelectedValue ?? "";
                    // With "..." chosen, the Ids are joined with commas, so picks 3 and 7 give
                    // "3,7".
                    if (ddlSingleEnvironment.SelectedValue == "...")
                        environmentValue = string.Join(",", ddlMultipleEnvironments.SelectedValues);

                    // A new server gets "N" for the drift code, and an edited one keeps its stored
                    // code, which only the drift page changes.
                    DB.Servers_CreateOrUpdateServer(
                        Server_Name: this.txtServerName.Value.Trim(),
                        RoutineConfigurationUsage_Code: this.Server?.RoutineConfigurationUsage_Code ?? "N",
                        EnvironmentIds_Csv: environmentValue,
                        Agent_Configuration: Persistence.SerializeToPersistedObjectXml(createAgent()),
                        Active_Indicator: chkActive.Checked,
                        Server_Id: this.ServerId
                    );

                    OtterServiceMessenger.RunExecuter("Server Checker");
                    // Blocks the request for two seconds after starting the checker and before
                    // redirecting.
                    System.Threading.Thread.Sleep(2000);
                    this.CloseModalWindow(ServerDetailsPage.BuildUrl(this.txtServerName.Value.Trim()));
                }),
                new CloseModalButtonLink()
            )
        );
    }

    /// <summary>
    /// Implementations must assign createAgent, because Save invokes it without a null check. The
    /// agent argument is null for a new server or for stored XML that does not deserialize.
    /// </summary>
    protected abstract void CreateEditAgentControls(TAgent agent, Servers_Extended server, out Func<TAgent> createAgent);

    private static TAgent TryGetAgent(Servers_Extended server)
    {
        try
        {
            return Persistence.DeserializeFromPersistedObjectXml<TAgent>(server.Agent_Configuration, true);
        }
        catch
        {
            return null;
        }
    }
}
