/*
 * Lists every stored secure credential in a table that can be filtered by credential type, with
 * edit, delete and create actions shown according to per-environment permissions. Each row's XML
 * is deserialized on its own. When that fails, the name is shown as a warning whose tooltip holds
 * the error message, and the rest of the page still renders. Edit and create open modals that
 * refresh the table when they close, and deletion goes through an AJAX method.
 */
using System.ComponentModel;
using System.Reflection;
using Privobex.Documentation;
using Privobex.Extensibility;
using Privobex.Extensibility.Credentials;
using Privobex.Extensibility.UserDirectories;
using Privobex.Otter.Data;
using static Privobex.Otter.Data.Tables;
using Privobex.Otter.Extensibility;
using Privobex.Otter.Web;
using Privobex.Otter.Web.Security;
using Privobex.Otter.WebApplication.Controls;
using Privobex.Otter.WebApplication.Pages.SecureResources;
using Privobex.Security;
using Privobex.Serialization;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.Handlers;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;
using Privobex.Otter.WebApplication.Security;

namespace Privobex.Otter.WebApplication.Pages.Credentials;

[CanonicalUrl("/secure-credentials")]
[PageTitle("Secure Credentials")]
internal sealed class ListSecureCredentialsPage : OtterSimplePage, IPrivilegesValidator
{
    /// <summary>
    /// Access is granted if the user may manage credentials in the null scope or in at least one
    /// environment; otherwise the denial exception is thrown.
    /// </summary>
    void IPrivilegesValidator.ValidatePrivileges()
    {
        if (WebUserContext.CanPerformTask(OtterSecuredTask.Credentials_Manage, null))
            return;

        var environments = DB.Context.Default.Environments_GetEnvironments();
        foreach (var e in environments)
        {
            if (WebUserContext.CanPerformTask(OtterSecuredTask.Credentials_Manage, e.Environment_Id))
                return;
        }

        // The user's name for the exception comes from casting the user info to
        // IUserDirectoryPrincipal.
        throw new SecuredTaskDeniedException(OtterSecuredTask.Credentials_Manage, ((IUserDirectoryPrincipal)WebUserContext.UserInfo).Name!);
    }

    public static string BuildUrl() => BuildUrlBase<ListSecureCredentialsPage>();

    [QualifiedTypeQueryStringArgument(IsOptional = true)]
    public Type? Type { get; set; }

    protected override void CreateChildControls()
    {
        // Options are credential components sorted by name, with their assembly-qualified type
        // names as values; the empty first option means no type filter.
        var selType = new Select(
            new Option("any type", ""),
            ExtensionsManager
                .GetComponentsByBaseClass<SecureCredentials>()
                .OrderBy(s => s.Name)
                .Select(s => new Option(s.Name, s.ComponentTypeNameAndAssembly))
        );

        var table = new StyledTable(
            new StyledTableHeaderRow("Name", "Type", "Description", "Function Usage", "Scope", "")
        );

        var credentials = DB.Credentials_GetCredentials();
        foreach (var connection in credentials)
        {
            SecureCredentials? secCred = null;
            string? error = null;

            try
            {
                // The exception is caught so that one unreadable record does not stop the whole
                // list from rendering.
                secCred = Persistence.DeserializeFromPersistedObjectXml<SecureCredentials>(connection.Configuration_Xml);
            }
            catch (Exception ex)
            {
                error = ex.Message;
            }

            // When a type filter is set, rows that failed to deserialize have a null secCred, so
            // the comparison is unequal and those rows are skipped.
            if (this.Type != null && this.Type != secCred?.GetType())
                continue;

            // This flag is computed per row from the credential's own environment and controls
            // both the edit link and the delete button.
            bool canManage = UserContext.Current.CanPerformTask(new ScopedTask(OtterSecuredTask.Credentials_Manage, connection.Environment_Id));

            var row = new StyledTableRow();
            table.Rows.Add(row);

            if (error != null)
            {
                var errorBlock = new InfoBlock(connection.Credential_Name)
                {
                    BlockType = InfoBlockType.Warning
                };
                errorBlock.Attributes.Add("title", error);
                row.AddCell(errorBlock);
            }
            else if (canManage)
            {
                row.AddCell(new ModalHyperLink(EditSecureCredentialsPage.BuildUrl(connection.Credential_Id), connection.Credential_Name)
                {
                    UpdateOnClose = table
                });
            }
            else
            {
                row.AddCell(connection.Credential_Name);
            }

            // A "-" is shown when deserialization failed or the type has no DisplayName attribute.
            var typeName = secCred?.GetType().GetCustomAttribute<DisplayNameAttribute>()?.DisplayName ?? "-";

            row.AddCell(typeName);

            var desc = secCred?.GetDescription();
            if (desc != null)
            {
                row.AddCell(new LiteralHtml(desc.ToHtml()));
            }
            else
            {
                row.AddCell("");
            }

            row.AddCell(
                (bool)connection.AllowFunctionAccess_Indicator
                    ? new InfoBlock("Allowed") { BlockType = InfoBlockType.Success, Solid = false }
                    : new InfoBlock("Prevented") { BlockType = InfoBlockType.Error, Solid = false }
            );

            // A credential with no environment is shown as usable in all environments.
            row.AddCell(new I(
                connection.Environment_Id != null
                    ? connection.Environment_Name
                    : "all environments"
            ));

            // The delete button is built for every row but shown only when canManage is true; it
            // passes the row's credential id to DeleteSecureCredential.
            row.AddCell(new ActionButtonContainer(
                new SmallDeleteActionButton(
                    ActionHandlerDirective.Create<int>(DeleteSecureCredential, connection.Credential_Id),
                    "Are you sure you want to delete this secure credential\n\nThis may cause errors in scripts or other things that use this credential.")
                {
                    UpdateOnClose = table,
                    Visible = canManage
                }
            ));
        }

        // A count of one means only the header row exists, because no credentials are stored or
        // all were filtered out.
        if (table.Rows.Count == 1)
            table.Rows.Add(new StyledTableRow(new StyledTableCell("There are no secure credentials that match the specified criteria.") { ColumnSpan = 6 }));

        // The filter is tied to the table and placed in the page head, using the same type
        // selector that appears in the banner.
        var filter = new SimpleFilter(table);
        filter.Add("Type", selType);
        this.HeadContent.Add(filter);
        
        // The create button is shown only to users who may manage credentials in the null scope.
        AhControls.Add(
            this.MainContent,
            new Banner(
                this.Title, 
                new BannerSection("Type:", selType)
            ),
            new ContentContainer(
                InfoBox.Info("Secure credentials store information like username/passwords or tokens, and are used by ", new A(ListSecureResourcesPage.BuildUrl(), "Secure Resources"), " to provide access to secure resources. See our ", PrivobexDocsLink.SecureCredentials("Resource Credential Documentation"),  " to learn more."),
                new BorderBox(table),
                new ActionButtonContainer(
                    new OpenModalButtonLink(SelectSecureCredentialsTypePage.BuildUrl(null, null), "Create Secure Credential") { UpdateOnClose = table }
                ) { Visible = UserContext.Current.CanPerformTask(new ScopedTask(OtterSecuredTask.Credentials_Manage, null)) }
            )
        );
    }

    /// <summary>
    /// This method receives the credential id from a row's delete directive and passes it straight
    /// to the database.
    /// </summary>
    [AjaxMethod]
    [SecuredTaskRequired(OtterSecuredTask.Credentials_Manage)]
    private static void DeleteSecureCredential(int id)
    {
        DB.Credentials_DeleteCredential(id);
    }
}
