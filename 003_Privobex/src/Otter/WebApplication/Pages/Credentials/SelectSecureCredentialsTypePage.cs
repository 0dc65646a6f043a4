/*
 * Lists the installed secure-credential extension types that a user can pick from in a modal
 * dialog. When a resource type is given, only the types that resource accepts are listed. Each
 * remaining type is paired with a target URL: the private-key creation page for private-key
 * credentials, and otherwise the edit page, which also receives the return URL. If exactly one
 * type qualifies, the browser is redirected straight to its URL instead of being shown a pick
 * list.
 */
using System;
using System.Linq;
using Privobex.Extensibility;
using Privobex.Extensibility.Credentials;
using Privobex.Extensibility.SecureResources;
using Privobex.Extensions.Credentials;
using Privobex.Security;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.Otter.WebApplication.Pages.Credentials;

[ModalPage]
[CanonicalUrl("/secure-credentials/select-type")]
[PageTitle("Select Secure Credentials Type")]
[SecuredTaskRequired(OtterSecuredTask.Credentials_Manage)]
internal sealed class SelectSecureCredentialsTypePage : OtterSimplePage
{
    [QualifiedTypeQueryStringArgument(IsOptional = true)]
    public Type? ResourceType { get; set; }

    [QueryStringArgument(IsOptional = true)]
    public string? ReturnUrl { get; set; }

    public static string BuildUrl(Type? resourceType = null, string? returnUrl = null)
    {
        return HttpArgumentProvider.BuildUrl<SelectSecureCredentialsTypePage>(
            Arg(nameof(ResourceType), resourceType),
            Arg(nameof(ReturnUrl), returnUrl)
        );
    }

    protected override void CreateChildControls()
    {
        // With no ResourceType every credential component is kept. Otherwise the resource type is
        // instantiated through its parameterless constructor, and a component is kept if its type
        // is assignable to any entry in CompatibleCredentials, so listing a base credential type
        // also admits its subclasses.
        var options = ExtensionsManager.GetComponentsByBaseClass<SecureCredentials>()
            .Select(component => (
                component,
                resource: this.ResourceType == null ? (SecureResource?)null : (SecureResource?)Activator.CreateInstance(this.ResourceType)
            ))
            .Where(a => a.resource == null || a.resource.CompatibleCredentials.Any(t => t.IsAssignableFrom(a.component.ComponentType)))
            .Select(a => (
                a.component,
                url: a.component.ComponentType == typeof(PrivateKeyCredentials) ? CreatePrivateKeyPage.BuildUrl() : EditSecureCredentialsPage.BuildUrl(a.component.ComponentType, this.ReturnUrl)
            ))
            .ToList();

        // A single option skips the picker. Zero options fall through and render an empty pick
        // list with only the close button.
        if (options.Count == 1)
        {
            this.Context.Response.Redirect(options[0].url);
            return;
        }

        AhControls.Add(
            this.MainContent,
            new PickList(options.Select(c => new PickListItem(c.url, c.component.Name, c.component.Description))),
            new ActionButtonContainer(new CloseModalButtonLink())
        );
    }
}
