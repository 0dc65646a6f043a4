/*
 * Renders a modal confirmation for deleting the environment named by the EnvironmentId query
 * argument, after finding its node in a freshly built EnvironmentTree. A warning is composed
 * first, covering what happens to the node's immediate children. The page then offers a red button
 * whose postback calls DB.Environments_DeleteEnvironment and closes the modal, next to a plain
 * close button.
 */
using System;
using System.Linq;
using Privobex.Otter.Environments;
using Privobex.Web.PageFree;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.HttpArgs;
using Privobex.Security;
using Privobex.Otter.Data;

namespace Privobex.Otter.WebApplication.Pages.Environments
{
    [CanonicalUrl("/environments/delete")]
    [ModalPage(MinimumWidth = 500)]
    [SecuredTaskRequired(OtterSecuredTask.Environments_Manage)]
    internal sealed class DeleteEnvironmentPage : OtterSimplePage
    {
        /// <summary>
        /// Pairs with the EnvironmentId property: the argument name written here is the one read
        /// back when the page loads.
        /// </summary>
        public static string BuildUrl(int environmentId)
        {
            return HttpArgumentProvider.BuildUrl<DeleteEnvironmentPage>(Arg("EnvironmentId", environmentId));
        }

        [QueryStringArgument]
        public int EnvironmentId { get; set; }

        protected override void CreateChildControls()
        {
            var tree = EnvironmentTree.Create();
            // TryGetNode returns null for an id absent from the tree, which aborts the page below
            // instead of rendering a confirmation for nothing.
            var node = tree.TryGetNode(this.EnvironmentId);

            if (node == null)
                throw new InvalidOperationException("Environment not found.");

            this.Title = "Delete " + node.Environment.Environment_Name + " Environment";

            // The lambda runs only on postback, so the delete happens after the user has seen the
            // warning, using the same EnvironmentId from the query string.
            var deletebutton = new PostBackButtonLink(
                "Delete Environment",
                () =>
                {
                    DB.Environments_DeleteEnvironment(this.EnvironmentId);
                    this.CloseModalWindow();
                }
            );
            deletebutton.Classes.Add("red");

            string warning = "Deleting an environment is permanent and will remove all jobs associated with the environment. ";
            if (node.Children.Any())
            {
                // A null parent name means the deleted environment is a root, so its children
                // become roots too.
                bool childrenWillInheritParent = node.Environment.Parent_Environment_Name != null;
                
                // Only node.Children are listed, not deeper descendants. For example, deleting QA
                // (parent Prod) with children QA1 and QA2 yields "...(QA1, QA2) will become
                // children of the Prod environment".
                var names = string.Join(", ", node.Children.Select(c => c.Environment.Environment_Name));
                var verb = childrenWillInheritParent
                    ? "become children of the " + node.Environment.Parent_Environment_Name + " environment"
                    : "no longer have a parent environment";

                warning += $"Additionally, the immediate child environments ({names}) will {verb}. "
                    + $"This may affect user access to Otter if users have privileges assigned directly to {node.Environment.Environment_Name} {(childrenWillInheritParent ? "but not " + node.Environment.Parent_Environment_Name : "without any non-environment-scoped privileges")}.";
            }

            this.MainContent.Add(
                InfoBox.Warning(warning),
                new ActionButtonContainer(deletebutton, new CloseModalButtonLink())
            );
        }
    }
}
