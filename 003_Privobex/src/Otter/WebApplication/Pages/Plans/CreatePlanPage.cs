/*
 * Renders a modal form that creates a new plan or module in a raft and stores it through
 * RaftItems. The raft id (optional) and the plan type come from the query string, and
 * ValidatePrivileges runs on that type before anything is written. CreateChildControls builds the
 * name and path inputs, a hidden error box and a create button. On click it writes the item, and
 * for module scripts it then starts the "Raft Analyzer" executer. It closes the modal on success;
 * on any exception it shows the error box instead.
 */
using Privobex.ExecutionEngine;
using System.Runtime.InteropServices;
using Privobex.ExecutionEngine.Parser;
using Privobex.Extensibility;
using Privobex.Extensibility.RaftRepositories;
using Privobex.Otter.Data;
using Privobex.Otter.Rafts;
using Privobex.Otter.Web;
using Privobex.Otter.Web.Security;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;
using Privobex.Web.Security;
using Privobex.Otter.WebApplication.Security;

namespace Privobex.Otter.WebApplication.Pages.Plans;

[CanonicalUrl("/plans/create")]
[ModalPage(MinimumWidth = 640)]
[PageTitle("Create Plan")]
internal sealed class CreatePlanPage : OtterSimplePage, IPrivilegesValidator
{
    /// <summary>
    /// Optional, so when it is absent it keeps the int default of 0, and that 0 is what gets passed
    /// to DB.Rafts_GetRaft.
    /// </summary>
    [QueryStringArgument(IsOptional = true)]
    public int RaftId { get; set; }

    [QueryStringArgument]
    public RaftItemType PlanType { get; set; }

    public static string BuildUrl(int raftId, RaftItemType planType) => HttpArgumentProvider.BuildUrl<CreatePlanPage>(Arg(nameof(RaftId), raftId), Arg(nameof(PlanType), planType));

    public void ValidatePrivileges()
    {
        // The three supported types all need OrchestrationPlans_Manage; any other type, for
        // example AppDeploymentPlan, throws instead of being let through.
        if (PlanType == RaftItemType.ModulesScript)
            WebUserContext.ValidatePrivileges(OtterSecuredTask.OrchestrationPlans_Manage);
        else if (PlanType == RaftItemType.ModuleSequence)
            WebUserContext.ValidatePrivileges(OtterSecuredTask.OrchestrationPlans_Manage);
        else if (PlanType == RaftItemType.AppWorkflow)
            WebUserContext.ValidatePrivileges(OtterSecuredTask.OrchestrationPlans_Manage);
        else
            throw new InvalidOperationException("Cannot validate privileges; unknown plan type: " + PlanType);
    }

    protected override void CreateChildControls()
    {
        // The word is used in both the name label and the button text: "Plan" by default, "Module"
        // for ModulesScript, which also retitles the page.
        var itemPluralName = "Plan";
        if (this.PlanType == RaftItemType.ModulesScript)
        {
            itemPluralName = "Module";
            this.Title = "Create Module";
        }

        var raft = DB.Rafts_GetRaft(RaftId);
        // Only module names get a pattern: letters, digits, hyphen, underscore and period, so
        // "web-setup.v2" passes and "web setup" fails; other plan types accept any non-empty name.
        var txtPlanName = new AhTextInput()
        {
            Required = true,
            Pattern = this.PlanType == RaftItemType.ModulesScript ? @"^[a-zA-Z0-9\-_\.]+$" : null
        };
        var txtPath = new AhTextInput();
        var ctlError = new InfoBox(new P("There was an error creating the plan: "))
        {
            BoxType = InfoBoxType.Error,
            Visible = false
        };
        this.MainContent.AhControls().Add(
            ctlError,
            new SlimFormField("In raft:", raft?.Raft_Name)
            {
                Visible = !raft.IsDefaultRaft()
            },
            new SlimFormField(itemPluralName + " name:", txtPlanName),
            new SlimFormField("Path:", txtPath),
            new ActionButtonContainer(
                new PostBackButtonLink
                {
                    InnerText = "Create " + itemPluralName,
                    ClickAsync = async () =>
                    {
                        try
                        {
                            // planName starts as the raw input, but for module scripts it is
                            // replaced by the serialized template text, while the item path below
                            // still uses the raw input.
                            var planName = txtPlanName.Value;

                            if (this.PlanType == RaftItemType.ModulesScript)
                            {
                                // make sure the script compiles
                                using var resultTw = new StringWriter();
                                var resultSb = new ScriptWriter(resultTw);
                                // The template has no parameters and an empty statement block, so
                                // the stored module is an empty definition carrying only the
                                // entered name.
                                new NamedTemplate(
                                    planName,
                                    [],
                                    new ScopedStatementBlock([])
                                ).Write(resultSb);
                                planName = resultTw.ToString();
                            }

                            // The stored content is the plan name, or the module definition for
                            // module scripts; the path and the name are
                            // combined into one canonical item path.
                            await RaftItems.WriteItemAsync(this.PlanType, RaftPathUtil.MakeCanonical(txtPath.Value, txtPlanName.Value), planName);
                            // The analyzer is started only after a module script has been written,
                            // never for other plan types.
                            if (this.PlanType == RaftItemType.ModulesScript)
                                OtterServiceMessenger.RunExecuter("Raft Analyzer", null);
                            this.CloseModalWindow(true);
                        }
                        catch (Exception ex)
                        {
                            // Each failed click appends another paragraph under the same heading,
                            // so repeated failures list every message in order.
                            ctlError.Controls.Add(new P(ex.Message));
                            ctlError.Visible = true;
                        }
                    }
                },
                new CloseModalButtonLink()
            )
        );
    }
}
