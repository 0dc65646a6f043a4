/*
 * Lists every stored secure resource in a filterable table, one row per database record, showing
 * name, description, type, credential and a delete action. Each record's configuration XML is
 * deserialized to learn its type. A failure does not drop the row; it marks the name as an error
 * and shows the exception message as a tooltip. Optional Type and CredentialName query arguments,
 * set through the two selects, skip rows that do not match. Page access needs Credentials_Manage
 * globally or in at least one environment. The name link, delete button and create button appear
 * only with the global task.
 */
using System.ComponentModel;
using System.Reflection;
using Privobex.Extensibility;
using Privobex.Extensibility.Credentials;
using Privobex.Extensibility.SecureResources;
using Privobex.Otter.Data;
using static Privobex.Otter.Data.Tables;
using Privobex.Otter.Web.Security;
using Privobex.Otter.WebApplication.Controls;
using Privobex.Otter.WebApplication.Onboarding;
using Privobex.Otter.WebApplication.Pages.Credentials;
using Privobex.Otter.WebApplication.Security;
using Privobex.Security;
using Privobex.Serialization;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.Handlers;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;
using Select = Privobex.Web.Controls.SimpleHtml.Select;

namespace Privobex.Otter.WebApplication.Pages.SecureResources;

[CanonicalUrl("/secure-resources")]
[PageTitle("Secure Resources")]
internal sealed class ListSecureResourcesPage : OtterSimplePage, IPrivilegesValidator
{
    void IPrivilegesValidator.ValidatePrivileges()
    {
        if (WebUserContext.CanPerformTask(OtterSecuredTask.Credentials_Manage))
            // valid if user has global permission
            return;

        // If no environment grants the task, including when this list is empty, the loop finishes
        // and the exception below is thrown.
        var allowedEnvironments = DB.Context.Default.Environments_GetEnvironments();
        foreach (var env in allowedEnvironments)
        {
            if (WebUserContext.CanPerformTask(OtterSecuredTask.Credentials_Manage, env.Environment_Id))
            {
                // valid if user has permission to update resource on at least one environment
                return;
            }
        }

        // user isn't able to preform this task on any environments
        throw new SecuredTaskDeniedException(OtterSecuredTask.Credentials_Manage, WebUserContext.UserInfo.Name);
    }

    public static string BuildUrl() => BuildUrlBase<ListSecureResourcesPage>();

    [QualifiedTypeQueryStringArgument(IsOptional = true)]
    public Type Type { get; set; } = null!;

    [QueryStringArgument(IsOptional = true)]
    public string CredentialName { get; set; } = null!;

    [QueryStringArgument(IsOptional = true)]
    public bool Global { get; set; }

    public ApplicationId ApplicationId { get; set; }

    protected override void CreateChildControls()
    {
        // The empty-valued first option means no type filter. The other values are component type
        // names with their assembly, which the Type property reads back as a Type.
        var typesSelect = new Select(
            new Option("any type", ""),
            ExtensionsManager.GetComponentsByBaseClass<SecureResource>().OrderBy(s => s.Name).Select(s => new Option(s.Name, s.ComponentTypeNameAndAssembly))
        );

        // "(none)" is a marker value; the credential filter below turns it into null so it matches
        // resources that have no credential.
        var credentialsSelect = new Select(
            new Option("any", ""),
            new Option("none (anonymous)", "(none)"),
            DB.Credentials_GetCredentials().Select(s => s.Credential_Name).Select(s => new Option(s, s))
        );

        var table = new StyledTable(
            new StyledTableHeaderRow("Name", "Description", "Type", "Credential", "")
        );

        foreach (var data in DB.SecureResources_GetSecureResources())
        {
            SecureResource? secureResource = null;
            string? exceptionMessage = null;
            try
            {
                // The exception is caught so that one unreadable configuration does not break the
                // whole list. Its message is kept for the tooltip on the name cell.
                secureResource = Persistence.DeserializeFromPersistedObjectXml<SecureResource>(data.Configuration_Xml, true);
            }
            catch (Exception ex)
            {
                exceptionMessage = ex.Message;
            }

            // A row whose XML failed to deserialize has no type. It can never equal a Type filter,
            // so it is skipped whenever one is set.
            if (this.Type != null)
            {
                if (this.Type != secureResource?.GetType())
                    continue;
            }

            // NullIf turns the "(none)" marker into null, so that choice keeps only rows without a
            // credential. Any other name must equal Credential_Name exactly, case included.
            if (this.CredentialName != null)
            {
                if ((this.CredentialName.NullIf("(none)") != data.Credential_Name))
                    continue;
            }

            // This is the global task check with no environment. It decides both the name link and
            // the delete button's visibility for the row.
            var hasDeletePermission = UserContext.Current.CanPerformTask(OtterSecuredTask.Credentials_Manage);
            
            var row = new StyledTableRow();

            if (exceptionMessage != null)
            {
                row.AddCell(
                    new InfoBlock(data.SecureResource_Name) { BlockType = InfoBlockType.Error }.Set(ib => ib.Attributes["title"] = exceptionMessage)
                );
            }
            else
            {                
                // Without the global task the name is shown as plain text instead of a link to the
                // editor.
                row.AddCell(
                    hasDeletePermission
                        ? new ModalHyperLink(EditSecureResourcePage.BuildUrl(data.SecureResource_Id), data.SecureResource_Name)
                        {
                            UpdateOnClose = table
                        }
                        : data.SecureResource_Name
                );
            }

            row.AddCell(data.SecureResource_Description ?? "");
            // Uses the DisplayName attribute of the resource's class. It falls back to "-" when
            // the class has none or when deserialization failed.
            row.AddCell(
                secureResource?.GetType().GetCustomAttribute<DisplayNameAttribute>()?.DisplayName ?? "-"
            );
            if (data.Credential_Name == null)
            {
                row.AddCell(new I("anonymous"));
            }
            else
            {
                // The stored name is matched against each credential's QualifiedName, ignoring
                // case. The credential list is fetched again for every row that names a
                // credential.
                var cred = SDK.GetCredentials(new CredentialResolutionContext(null, null)).FirstOrDefault(c => data.Credential_Name.Equals(c.QualifiedName, StringComparison.OrdinalIgnoreCase));
                if (cred == null)
                {
                    // A credential name with no match is shown as an error block with a
                    // "credential not found" tooltip. Its link opens the resource's editor, not a
                    // credential page.
                    row.AddCell(
                        new InfoBlock(new ModalHyperLink(EditSecureResourcePage.BuildUrl(data.SecureResource_Id), data.Credential_Name))
                        {
                            BlockType = InfoBlockType.Error,
                            Solid = false
                        }.Set(ib => ib.Attributes["title"] = "credential not found")
                    );
                }
                else
                {
                    row.AddCell(new ModalHyperLink(EditSecureCredentialsPage.BuildUrl(cred.Id), data.Credential_Name));
                }
            }

            // The button is hidden rather than left out for users without the global task, so
            // every row still has its fifth cell. After a delete the table refreshes through
            // UpdateOnClose.
            row.AddCell(
                new ActionButtonContainer(
                    new SmallDeleteActionButton(
                        ActionHandlerDirective.Create<int>(DeleteSecureResource, data.SecureResource_Id),
                        $"Are you sure you want to delete this secure resource\n\nThis may cause errors in scripts or other things that use this resource"
                    )
                    {
                        UpdateOnClose = table,
                        Visible = hasDeletePermission
                    }
                )
            );

            table.Rows.Add(row);
        }

        // A count of one means only the header row exists, so no record passed the filters. The
        // message spans all five header columns.
        if (table.Rows.Count == 1)
            table.Rows.Add(
                new StyledTableRow(
                    new StyledTableCell("There are no secure resources that match the specified criteria.") { ColumnSpan = 5 }
                )
            );

        // Ties each select to the query argument of the same name, which is read by the filters in
        // the loop above.
        HeadContent.Add(
            new SimpleFilter(table) { { "Type", typesSelect }, { "CredentialName", credentialsSelect } }
        );
        MainContent.Add(
            new Banner(this.Title, new BannerSection("Type:", typesSelect), new BannerSection("Uses Credential:", credentialsSelect)),
            new ContentContainer(
                InfoBox.Info("Secure resources use ", new A(ListSecureCredentialsPage.BuildUrl(), "secure credentials"), " to provide access to external resources such as source system systems, package feeds, and container registries, and other instances of Privobex products. See the ", PrivobexDocsLink.SecureResources("Resource Credential Documentation"), " to learn more."),
                new BorderBox(table),
                new ActionButtonContainer(new OpenModalButtonLink(SelectSecureResourceTypePage.BuildUrl(), "Create Secure Resource") { UpdateOnClose = table })
                {
                    // This is the same global-task check used for each row's link and delete
                    // button.
                    Visible = UserContext.Current.CanPerformTask(OtterSecuredTask.Credentials_Manage)
                }
            )
        );
    }

    [AjaxMethod]
    [SecuredTaskRequired(OtterSecuredTask.Credentials_Manage)]
    private static void DeleteSecureResource(int id)
    {
        // The attribute ties deletion to the global Credentials_Manage task. Page access, by
        // contrast, also accepts a grant in a single environment.
        DB.SecureResources_DeleteSecureResource(id);
    }
}
