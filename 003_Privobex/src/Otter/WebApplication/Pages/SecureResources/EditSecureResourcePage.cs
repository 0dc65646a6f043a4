/*
 * Builds a modal form that either edits a stored secure resource, looked up by id, or creates a
 * new one of a type given in the query string. The concrete type comes from the deserialized
 * stored configuration when there is one, and otherwise from the Type argument. That type drives
 * the display name, which credentials are offered and which property editor is used. The save
 * callback writes the editor's values into the existing or a fresh instance, serializes it, stores
 * it with the name, description and chosen credential, and closes the modal.
 */
using System.ComponentModel;
using System.Reflection;
using Privobex.Extensibility.Credentials;
using Privobex.Extensibility.SecureResources;
using Privobex.IO;
using Privobex.Otter.Data;
using Privobex.Otter.Web.Controls;
using Privobex.Security;
using Privobex.Serialization;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.Editors;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.Otter.WebApplication.Pages.SecureResources;

[CanonicalUrl("/secure-resources/edit")]
[ModalPage(MinimumHeight = 400, MinimumWidth = 600)]
[PageTitle("Create Secure Resource")]
[SecuredTaskRequired(OtterSecuredTask.Credentials_Manage)]
internal sealed class EditSecureResourcePage : OtterSimplePage
{
    /// <summary>
    /// When set, the page is in edit mode, and an id with no matching row closes the modal.
    /// </summary>
    [QueryStringArgument(IsOptional = true)]
    public int? SecureResourceId { get; set; }

    /// <summary>
    /// Consulted only when no stored resource was loaded, because the stored instance's own type
    /// takes precedence.
    /// </summary>
    [QualifiedTypeQueryStringArgument(IsOptional = true)]
    public Type? Type { get; set; }

    public static string BuildUrl(int secureResourceId) => BuildUrlBase<EditSecureResourcePage>(Arg("SecureResourceId", secureResourceId));
    public static string BuildUrl(Type type) => BuildUrlBase<EditSecureResourcePage>(Arg("Type", type));

    protected override void CreateChildControls()
    {
        Tables.SecureResources? existingResource = null;

        if (this.SecureResourceId is int secureResourceId)
        {
            existingResource = DB.SecureResources_GetSecureResource(secureResourceId);
            if (existingResource == null)
            {
                this.CloseModalWindow();
                return;
            }

            this.Title = "Edit " + existingResource.SecureResource_Name + " Secure Resource";
        }

        var instance = existingResource == null 
            ? null 
            : Serialization.Persistence.DeserializeFromPersistedObjectXml<SecureResource>(existingResource.Configuration_Xml, true);

        var type = instance?.GetType() ?? this.Type;
        if (type == null)
        {
            this.CloseModalWindow();
            return;
        }

        // For a type with DisplayName "Foo Bar" the label is "Foo Bar" and the name placeholder
        // becomes "e.g. MyFooBar". Without the attribute the bare class name is used.
        var typeName = type.GetCustomAttribute<DisplayNameAttribute>()?.DisplayName ?? type.Name;

        var txtName = new AhTextInput()
        {
            Placeholder = "e.g. My" + typeName.Replace(" ", ""),
            Required = true,
            Value = existingResource?.SecureResource_Name,
            ServerValidate = CommonNameValidator.ValidateSecureResource
        };
        
        var txtDescription = new AhTextArea()
        {
            Placeholder = "how to use the resource, how it might differ from others of same type, etc.",
            Value = existingResource?.SecureResource_Description,
            Rows = 4
        };

        var credentialResolutionContext = new CredentialResolutionContext(null, null);

        // Credentials that have a legacy resource type name are dropped. For a new resource, a
        // throwaway instance of the type is created for each credential just to read
        // CompatibleCredentials. A credential is kept if its instance type is assignable to any of
        // those types. The query is deferred and runs when the dropdown enumerates it.
        var credentialInfos = SDK.GetCredentials(credentialResolutionContext)
            .Where(info => info.LegacyResourceCredentialTypeName == null)
            .Select(info => new
            {
                info,
                types = (instance ?? (global::Privobex.Extensibility.SecureResources.SecureResource)Activator.CreateInstance(type)!)
                    .CompatibleCredentials
            })
            .Where(a => a.types.Any(
                t => t.IsAssignableFrom(a.info.InstanceType)
            ));

        var ddlCredentials = new Select(
            credentialInfos.Select(a => new Option(a.info.QualifiedName, a.info.QualifiedName))
        );
        // The empty-valued "(anonymous)" entry goes first, and on save its empty value is stored
        // as a null credential name.
        ddlCredentials.Items.Insert(0, new Option("(anonymous)", ""));
        ddlCredentials.SelectedValue = existingResource?.Credential_Name;
        // The editor gets a delegate rather than a value, so it reads whichever credential is
        // selected at the moment it asks.
        var propertyEditor = SecureResourceEditor.GetEditor(type, () => ddlCredentials.SelectedValue);
        if (instance != null)
            propertyEditor.BindToInstance(instance);

        propertyEditor.EditorContext = new CredentialResolutionContext(null, null);

        var btnSave = new PostBackButtonLink(
            "Save Resource",
            () => {
                // An edit mutates the deserialized instance in place, while a create builds a new
                // instance of the type.
                var sr = instance ?? (SecureResource)Activator.CreateInstance(type)!;
                propertyEditor.WriteToInstance(sr);
                // An empty description becomes null. A new resource gets type code "G" and an
                // existing one keeps its code. A null SecureResourceId makes this a create rather
                // than an update.
                DB.SecureResources_CreateOrUpdateSecureResource(txtName.Value, txtDescription.Value.NullIf(""), existingResource?.ResourceType_Code ?? "G", Serialization.Persistence.SerializeToPersistedObjectXml(sr), ddlCredentials.SelectedValue.NullIf(""), this.SecureResourceId);

                this.CloseModalWindow(false);
            }
        );
        this.MainContent.Add(
            new SlimFormField("Type:", typeName),
            new SlimFormField("Name:", txtName),
            new SlimFormField("Description:", txtDescription),
            propertyEditor.EditorControl,
            new SlimFormField(
                "Credentials:",
                new Div(ddlCredentials)
                {
                    Style = "width: 80%; display: inline-block;"
                },
                " ",
                new A(
                    Credentials.SelectSecureCredentialsTypePage.BuildUrl(type, this.SecureResourceId == null ? EditSecureResourcePage.BuildUrl(type) : EditSecureResourcePage.BuildUrl(this.SecureResourceId.Value)),
                    "create..."
                )
            ),
            new ActionButtonContainer(
                btnSave,
                new CloseModalButtonLink()
            )
        );
    }
}
