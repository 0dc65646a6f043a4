/*
 * One modal page both adds and edits environments. Without an EnvironmentId it keeps its "Add
 * Environment" title and empty fields. With an id it loads the environment, retitles itself and
 * pre-fills the name and parent picker. On save, the name passes server validation first, then is
 * trimmed and sent with the chosen parent and the possibly null EnvironmentId to
 * DB.Environments_CreateOrUpdateEnvironment, after which the modal closes.
 */
using System;
using System.Linq;
using Privobex.Otter.Data;
using Privobex.Otter.WebApplication.Controls;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.Otter.WebApplication.Pages.Environments
{
    [PageTitle("Add Environment")]
    [ModalPage(MinimumWidth = 600, MinimumHeight = 400)]
    [CanonicalUrl("/environments/edit")]
    [SecuredTaskRequired(OtterSecuredTask.Environments_Manage)]
    internal sealed class EditEnvironmentPage : OtterSimplePage
    {
        [QueryStringArgument(IsOptional = true)]
        public int? EnvironmentId { get; set; }

        /// <summary>
        /// Calling with the default null gives the add form; passing an id gives the edit form for
        /// that environment.
        /// </summary>
        public static string BuildUrl(int? environmentId = null)
        {
            return HttpArgumentProvider.BuildUrl<EditEnvironmentPage>(Arg("EnvironmentId", environmentId));
        }

        protected override void CreateChildControls()
        {
            // Looks up by id only. When this returns null, the title from the PageTitle attribute
            // stays in place and the fields start empty.
            var env = DB.Environments_GetEnvironment(this.EnvironmentId, null);
            if (env != null)
                this.Title = "Edit " + env.Environment_Name + " Environment";

            var txtName = new AhTextInput
            {
                Required = true,
                Value = env?.Environment_Name,
                ServerValidate = value =>
                {
                    // Names are compared trimmed and case-insensitively, skipping the environment
                    // being edited. Renaming "Prod" to " prod " passes, since the only match is
                    // itself. Adding "PROD" while "Prod" exists fails, because in add mode
                    // env?.Environment_Id is null and excludes nothing.
                    if (DB.Environments_GetEnvironments().Any(e => string.Equals(e.Environment_Name.Trim(), value.Trim(), StringComparison.OrdinalIgnoreCase) && e.Environment_Id != env?.Environment_Id))
                        return new ValidationResults(false, "Environments must have a unique name");

                    // Only names that pass the uniqueness check reach the general environment-name
                    // rules.
                    return CommonNameValidator.Environment(value);
                }

            };

            var ddlParentEnvironment = new EnvironmentPicker
            {
                SelectedEnvironmentId = env?.Parent_Environment_Id
            };

            var savebutton = new PostBackButtonLink(
                "Save Environment",
                () =>
                {
                    // The name is trimmed here as in validation, so the stored value is the one
                    // that was checked for uniqueness.
                    DB.Environments_CreateOrUpdateEnvironment(
                        txtName.Value.Trim(),
                        null,
                        ddlParentEnvironment.SelectedEnvironmentId,
                        this.EnvironmentId
                    );
                    this.CloseModalWindow();
                }
            );

            this.MainContent.Add(
                new SlimFormField("Name:", txtName),
                new SlimFormField("Parent environment:", ddlParentEnvironment),
                new ActionButtonContainer(savebutton, new CloseModalButtonLink())
            );
        }
    }
}
