/*
 * Lists the credential types a user can create as legacy resource credentials, as a pick list of
 * links to EditCredentialPage. Types come from extension components registered under
 * SecureCredentials and are kept only if they derive from ResourceCredentials. An optional alias
 * filter can narrow the list further, and the results are sorted by title. Each link carries the
 * chosen type and this page's ReturnUrl.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using Privobex.Extensibility;
using Privobex.Extensibility.Credentials;
using Privobex.Otter.Data;
using Privobex.Otter.Web.Security;
using Privobex.Otter.Web;
using Privobex.Otter.WebApplication;
using Privobex.Otter.WebApplication.Controls;
using Privobex.Security;
using Privobex.Serialization;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;
using Privobex.Otter.WebApplication.Security;

namespace Privobex.Otter.WebApplication.Pages.Credentials.LegacyResourceCredentials
{
    [ModalPage]
    [CanonicalUrl("/administration/credentials/select-type")]
    [PageTitle("Create Legacy Resource Credential Type")]
    [SecuredTaskRequired(OtterSecuredTask.Credentials_Manage)]
    internal sealed class SelectCredentialTypePage : OtterSimplePageBase, IScopedByEnvironments
    {
        [QueryStringArgument(IsOptional = true)]
        public int? EnvironmentId { get; set; }
        [QueryStringArgument(IsOptional = true)]
        public string ReturnUrl { get; set; }
        [QueryStringArgument(IsOptional = true)]
        public string[] CredentialAliasFilter { get; set; }

        /// <summary>
        /// Yields no environment ids when EnvironmentId is absent, otherwise just that one id.
        /// </summary>
        IEnumerable<int> IScopedByEnvironments.EnvironmentIds
        {
            get
            {
                if (EnvironmentId == null)
                    return new int[0];
                else
                    return new [] { this.EnvironmentId.Value };
            }
        }

        /// <summary>
        /// Argument names match property names so the query string binds back to them; a null
        /// filter means no filtering.
        /// </summary>
        public static string BuildUrl(int? environmentId = null, string returnUrl = null, string[] credentialAliasFilter = null)
        {
            return HttpArgumentProvider.BuildUrl<SelectCredentialTypePage>(
                Arg(nameof(EnvironmentId), environmentId),
                Arg(nameof(ReturnUrl), returnUrl),
                Arg(nameof(CredentialAliasFilter), credentialAliasFilter)
            );
        }


        protected override void CreateChildControls()
        {
            // Extension components are fetched by the SecureCredentials base class, then narrowed
            // to ResourceCredentials subclasses below.
            var inventoryTypes = ExtensionsManager.GetComponentsByBaseClass<SecureCredentials>();
            var credTypes = from c in inventoryTypes
                            where typeof(ResourceCredentials).IsAssignableFrom(c.ComponentType)
                            let url = EditCredentialPage.BuildUrl(null, c.ComponentType, null, this.ReturnUrl)
                            select new { Url = url, Title = c.Name, c.Description, Alias = c.ComponentType.GetCustomAttribute<ScriptAliasAttribute>().Alias };

            // A null filter keeps every type. For example, a filter of ["A","B"] keeps only types
            // whose script alias is A or B; the rest are then ordered by display title.
            credTypes = from i in credTypes
                        where this.CredentialAliasFilter == null || this.CredentialAliasFilter.Contains(i.Alias)
                        orderby i.Title
                        select i;

            // Each pick item links to the edit page for its type, with the component's name and
            // description as text.
            this.MainContent.Add(
                new PickList(from i in credTypes select new PickListItem(i.Url, i.Title, i.Description)),
                new ActionButtonContainer(new CloseModalButtonLink())
            );
        }
    }
}
