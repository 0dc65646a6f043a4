/*
 * Lets a user pick which collect operations run for one server, as a modal page. It finds every
 * qualifying operation among the extension components and shows each one as a checkbox. Each
 * checkbox starts checked when the operation's script alias appears in the server's
 * comma-separated CollectOperations_Csv. Save rebuilds that CSV from the checked boxes and writes
 * it inside a transaction. After the commit it triggers the routine configuration runner for the
 * server and closes the modal.
 */
using Privobex.Extensibility;
using ButtonLinks = Privobex.Web.Controls.ButtonLinks;
using Privobex.Extensibility.Operations;
using Privobex.ExecutionEngine;
using Privobex.Otter.Data;
using static Privobex.Otter.Data.DB;
using Privobex.Otter.WebApplication.Security;
using Privobex.Security;
using Privobex.UPack;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.Layout;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.Otter.WebApplication.Pages.Servers;

[PageTitle("Package & Container Collection")]
[CanonicalUrl("/servers/packages/collect")]
[ModalPage(MinimumWidth = 640, MinimumHeight = 300)]
[SecuredTaskRequired(Privobex.Security.OtterSecuredTask.Servers_Manage)]
internal sealed class ServerPackageCollectionPage : ServerPageBase
{
    public static string BuildUrl(string serverName)
    {
        return HttpArgumentProvider.BuildUrl<ServerPackageCollectionPage>(Arg("ServerName", serverName));
    }

    protected override void CreateChildControls()
    {
        // Each entry keeps the display name, the preferred script alias and a checkbox labelled
        // with the component description. Entries are sorted by name, so the form and the saved
        // CSV both follow that order.
        var collectOperations = ExtensionsManager.GetComponentsByBaseClass<Operation>()
            .Where(c => IsValidCollectOperation(c.ComponentType))
            .OrderBy(c => c.Name)
            .Select(
                c => (
                    ExtensionComponentName: c.Name,
                    ScriptAlias: ScriptAliasAttribute.GetPreferredScriptAlias(c.ComponentType)?.Alias,
                    CheckBox: new AhCheckboxInput { LabelText = c.Description }
                )
            )
            .ToList();


        // A null CSV becomes an empty string, which splits into a single empty entry and so
        // matches no alias. Matching ignores case, so a stored "a,B" checks the operations whose
        // aliases are "A" and "b".
        var collectOperations_Selected = (Server.CollectOperations_Csv ?? string.Empty)
            .Split(',')
            .ToHashSet(StringComparer.OrdinalIgnoreCase);

        foreach (var op in collectOperations)
        {
            op.CheckBox.Checked = collectOperations_Selected.Contains(op.ScriptAlias);

            MainContent.Add(
                new SlimFormField(op.ExtensionComponentName, op.CheckBox)
            );
        }

        MainContent.Add(
            new ActionButtonContainer(
                new ButtonLinks.PostBackButtonLink
                {
                    InnerText = "Save",
                    ClickAsync = async () =>
                    {
                        // Only the aliases of checked boxes are gathered, in the list's name
                        // order. If nothing is checked, the list stays empty and the CSV is saved
                        // as an empty string.
                        var selected = new List<string>();
                        foreach (var op in collectOperations)
                        {
                            if (op.CheckBox.Checked)
                            {
                                selected.Add(op.ScriptAlias);
                            }
                        }


                        // The server row is read again inside the transaction so that its current
                        // name and RoutineConfigurationUsage_Code are written back along with the
                        // new CSV.
                        using (var db = new Context())
                        {
                            db.BeginTransaction();

                            var info = await db.Servers_GetServerAsync(Server.Server_Id);
                            var server = info.Servers_Extended.First();

                            // The seventh argument carries the joined aliases; two checked
                            // operations with aliases "A" and "B" give "A,B".
                            await db.Servers_CreateOrUpdateServerAsync(
                                server.Server_Name,
                                server.RoutineConfigurationUsage_Code,
                                null,
                                null,
                                null,
                                null,
                                string.Join(",", selected),
                                Server.Server_Id
                            );

                            db.CommitTransaction();
                        }
                        // The runner is only triggered after the transaction has committed and the
                        // context has been disposed.
                        await OtterServiceMessenger.TriggerRoutineConfigurationRunnerAsync(Server.Server_Id);

                        CloseModalWindow();
                    }
                },
                new ButtonLinks.CloseModalButtonLink()
            )
        );
    }

    /// <summary>
    /// Any non-abstract subclass of CollectPackagesOperation is accepted at once, before any of the
    /// later checks run. Other types must be non-abstract CollectOperation subclasses that pass
    /// every filter below.
    /// </summary>
    private static bool IsValidCollectOperation(Type t)
    {
        if (t.IsSubclassOf(typeof(CollectPackagesOperation)) && !t.IsAbstract)
            return true;

        if (!t.IsSubclassOf(typeof(CollectOperation)) || t.IsAbstract)
            return false;

        // skip undisclosed operations
        if (Attribute.IsDefined(t, typeof(UndisclosedAttribute)))
            return false;

        // skip operations without ScriptAlias
        if (string.IsNullOrWhiteSpace(ScriptAliasAttribute.GetPreferredScriptAlias(t)?.Alias))
            return false;

        // no state
        if (t.GetProperties().Any(p => Attribute.IsDefined(p, typeof(ScriptAliasAttribute))))
            return false;

        return true;
    }
}
