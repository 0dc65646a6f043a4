/*
 * Renders the admin page that lists user directories, and takes the AJAX call that deletes one.
 * Each directory gets a table row with three cells: a modal link to edit it, a link to its
 * privileges showing user-level and group-level counts, and a delete button. CanDeleteDirectory
 * decides both whether that button shows and whether DeleteDirectory acts, so the same ids stay
 * protected on both paths. Adding a directory opens a modal that updates the table when it closes.
 * Only users allowed the Admin_ConfigureOtter task reach the page.
 */
using System.Collections.Generic;
using SimpleHtml = Privobex.Web.Controls.SimpleHtml;
using System.Linq;
using System.Web.UI;
using Privobex.Otter.Data;
using Privobex.Otter.Extensibility.UserDirectories;
using Privobex.Otter.Web;
using Privobex.Otter.Web.WebApplication.Pages.Administration.Security.UserDirectories;
using Privobex.Otter.WebApplication.Pages.Administration.Security.UserDirectories;
using Privobex.Otter.WebApplication.Security;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.Handlers;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;
using Privobex.Otter.WebApplication.Controls;
using Privobex.Security;

namespace Privobex.Otter.WebApplication.Pages.Administration.Security
{
    [SecuredTaskRequired(OtterSecuredTask.Admin_ConfigureOtter)]
    [PageTitle("Manage User Directories")]
    [CanonicalUrl("/administration/security/manage-directories")]
    internal sealed class ManageUserDirectoriesPage : OtterSimplePageBase
    {
        public static string BuildUrl() => HttpArgumentProvider.BuildUrl<ManageUserDirectoriesPage>();

        /// <summary>
        /// Ids 1, 2 and 3 and the directory configured for web login can't be deleted. For example,
        /// id 5 is deletable unless OtterConfig.Web.UserDirectoryId is 5.
        /// </summary>
        private static bool CanDeleteDirectory(int id)
        {
            return !new[] {
                1,
                2,
                3,
                OtterConfig.Web.UserDirectoryId
            }.Contains(id);
        }

        [AjaxMethod]
        private static void DeleteDirectory(int id)
        {
            // The button's Visible flag only hides it in the rendered page, so the check runs
            // again here. A protected id is ignored without any error.
            if (CanDeleteDirectory(id))
                DB.UserDirectories_DeleteDirectory(id);
        }

        protected override void CreateChildControls()
        {
            var tableCtl = new StyledTable(new StyledTableHeaderRow("Directory", "Privileges Defined", ""))
            {
                ID = "tblUserDirectories"
            };

            var dirs = DB.UserDirectories_GetDirectories();
            foreach (var dir in dirs)
            {
                // The created object is discarded and any exception is swallowed, so a directory
                // whose type fails to load still gets its row.
                try
                {
                    UserDirectory.Create(dir);
                }
                catch { }

                // Counts privileges per principal type code. For example, codes U, U, G give {"U":
                // 2, "G": 1}.
                var privileges = DB.Security_GetPrivileges(dir.UserDirectory_Id, null)
                    .GroupBy(p => p.PrincipalType_Code)
                    .ToDictionary(g => g.Key, g => g.Count());

                // A type with no privileges is missing from the dictionary and reads as 0, so a
                // directory with none shows "0 user-level / 0 group-level".
                var usersLocalCount = privileges.GetValueOrDefault("U");
                var groupsLocalCount = privileges.GetValueOrDefault("G");

                tableCtl.Rows.Add(
                    new StyledTableRow(
                        new ModalHyperLink(CreateOrEditUserDirectoryPage.BuildUrl(dir.UserDirectory_Id), dir.UserDirectory_Name),
                        new SimpleHtml.A(
                            TasksPage.BuildUrl(dir.UserDirectory_Id),
                            $"{usersLocalCount} user-level / {groupsLocalCount} group-level"
                        ),
                        new SmallDeleteActionButton(
                            ActionHandlerDirective.Create(DeleteDirectory, dir.UserDirectory_Id)
                        )
                        {
                            Visible = CanDeleteDirectory(dir.UserDirectory_Id),
                            ConfirmationMessage = "Are you sure you want to delete this directory? It cannot be undone.",
                            RefreshOnClose = true,
                        }
                    )
                );
            }

            this.MainContent.Add(
                new SimpleAdministrationBanner(
                    "Manage User Directories"
                ),
                new ContentContainer(
                    InfoBox.Warning(
                            new SimpleHtml.B("This page is intended for advanced users only. "),
                            "Configuring a user directory incorrectly may result in users (including you) being unable to log-in or use the software."
                    ),
                    tableCtl,
                    new ActionButtonContainer(
                        new OpenModalButtonLink(SelectNewUserDirectoryTypePage.BuildUrl(), "Add User Directory" )
                        {
                            UpdateOnClose = tableCtl
                        }
                    )
                )
            );
        }
    }
}
