/*
 * Shows a modal confirmation for removing one stored credential, chosen by the CredentialId
 * query-string argument. The credential row is loaded lazily, so the environment scope check and
 * the rendering share one lookup. If no row is found the page renders nothing; otherwise a red
 * post-back link deletes the row by id and then closes the modal with true.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Privobex.Otter.Data;
using static Privobex.Otter.Data.Tables;
using Privobex.Otter.WebApplication.Security;
using Privobex.Security;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.Otter.WebApplication.Pages.Administration.Credentials
{
    [ModalPage(MinimumWidth = 500)]
    [CanonicalUrl("/administration/credentials/delete")]
    [SecuredTaskRequired(OtterSecuredTask.Credentials_Manage)]
    internal sealed class DeleteCredentialPage : OtterSimplePageBase, IScopedByEnvironments
    {
        /// <summary>
        /// The lambda reads CredentialId when Value is first read, not when the constructor runs,
        /// so the bound query-string value is the one looked up.
        /// </summary>
        private Lazy<Credentials_Extended> credential;

        public DeleteCredentialPage()
        {
            this.credential = new Lazy<Credentials_Extended>(() => DB.Credentials_GetCredential(this.CredentialId));
        }

        [QueryStringArgument]
        public int CredentialId { get; set; }

        public static string BuildUrl(int credentialId)
        {
            return HttpArgumentProvider.BuildUrl<DeleteCredentialPage>(Arg(nameof(CredentialId), credentialId));
        }

        /// <summary>
        /// Scopes the page to the credential's environment; a missing credential or one with no
        /// environment gives an empty sequence.
        /// </summary>
        IEnumerable<int> IScopedByEnvironments.EnvironmentIds => this.credential.Value?.Environment_Id != null
            ? new[] { this.credential.Value.Environment_Id.Value }
            : Enumerable.Empty<int>();

        protected override void CreateChildControls()
        {
            var c = this.credential.Value;
            // Unknown id: no title, warning or buttons are added.
            if (c == null)
                return;

            this.Title = "Delete " + c.Credential_Name + " Credential";

            var lnkDelete = new PostBackButtonLink()
            {
                InnerText = "Delete Credential"
            };

            lnkDelete.Classes.Add("red");

            lnkDelete.Click += () =>
            {
                // Deletes by the query-string id rather than through the loaded row.
                DB.Credentials_DeleteCredential(this.CredentialId);
                this.CloseModalWindow(true);
            };

            this.MainContent.Add(
                InfoBox.Warning("Deleting credentials is permanent and will affect plans that reference them."),
                new ActionButtonContainer(
                    lnkDelete,
                    new CloseModalButtonLink()
                )
            );
        }
    }
}
