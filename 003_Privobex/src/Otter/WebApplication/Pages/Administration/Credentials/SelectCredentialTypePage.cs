/*
 * Builds a pick list of the credential types a user can create, each linking to the page that
 * creates it. Every ResourceCredentials component except PrivateKeyCredentials links to
 * EditCredentialPage with its type and the ReturnUrl; private keys are added by hand, linking to
 * CreatePrivateKeyPage and taking title, description and alias from the type's attributes. An
 * optional alias filter then keeps only matching entries, and the list is sorted by title.
 */
using Privobex.Otter.WebApplication.Pages.Credentials;
using System;
using System.Linq;
using Privobex.Extensibility;
using Privobex.Extensibility.Credentials;
using Privobex.Extensions.Credentials;
using Privobex.Otter.WebApplication.Security;
using Privobex.Security;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;

namespace Privobex.Otter.WebApplication.Pages.Administration.Credentials
{
    [ModalPage]
    [SecuredTaskRequired(OtterSecuredTask.Credentials_Manage)]
    [CanonicalUrl("/administration/credentials/select-type")]
    [PageTitle("Select Credential Type")]
    internal sealed class SelectCredentialTypePage : OtterSimplePageBase
    {
        [QueryStringArgument(IsOptional = true)]
        public string ReturnUrl { get; set; }
        [QueryStringArgument(IsOptional = true)]
        public string[] CredentialAliasFilter { get; set; }

        public static string BuildUrl(string returnUrl = null, string[] credentialAliasFilter = null)
        {
            return HttpArgumentProvider.BuildUrl<SelectCredentialTypePage>(Arg(nameof(ReturnUrl), returnUrl), Arg(nameof(CredentialAliasFilter), credentialAliasFilter));
        }

        protected override void CreateChildControls()
        {
            // Private keys are left out here so they appear once, through the hand-built entry
            // below.
            var items = from c in ExtensionsManager.GetComponentsByBaseClass<ResourceCredentials>()
                        where c.ComponentType != typeof(PrivateKeyCredentials)
                        select new
                        {
                            // The return URL is passed on to the edit page; the private-key link
                            // does not receive it.
                            Url = EditCredentialPage.BuildUrl(type: c.ComponentType, returnUrl: this.ReturnUrl),
                            Title = c.Name,
                            Description = c.Description,
                            Alias = c.ComponentType.GetCustomAttribute<ScriptAliasAttribute>().Alias
                        };
            // Concat compiles because anonymous types with the same property names, types and
            // order are one type.
            items = from i in items.Concat(new[] {
                new
                {
                    Url = CreatePrivateKeyPage.BuildUrl(null),
                    Title = typeof(PrivateKeyCredentials).GetCustomAttribute<System.ComponentModel.DisplayNameAttribute>().DisplayName,
                    Description = typeof(PrivateKeyCredentials).GetCustomAttribute<System.ComponentModel.DescriptionAttribute>().Description,
                    Alias = typeof(PrivateKeyCredentials).GetCustomAttribute<ScriptAliasAttribute>().Alias
                }
            })
                    where this.CredentialAliasFilter == null || this.CredentialAliasFilter.Contains(i.Alias)
                    orderby i.Title
                    select i;


            // The query is deferred and only runs when the pick list enumerates its items.
            this.MainContent.Add(
                new PickList(
                    items.Select(i => new PickListItem(i.Url, i.Title, i.Description))
                ),
                new ActionButtonContainer(
                    new CloseModalButtonLink()
                )
            );
        }
    }
}
