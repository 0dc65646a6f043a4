/*
 * Renders a table of the environments below a chosen root in the environment tree, one row each
 * with name, status, role and server counts, and a delete button. The constructor builds the tree
 * and finds the root, falling back to the tree root when the given environment is null or not
 * found. It then walks the tree depth-first, so each child row follows its parent. If only the
 * header row remains, it adds one placeholder row spanning all five columns.
 */
using static Privobex.Otter.Data.Tables;
using Privobex.Otter.Environments;
using Privobex.Otter.Web.Security;
using Privobex.Otter.WebApplication.Pages.Environments;
using Privobex.Otter.WebApplication.Pages.ServerRoles;
using Privobex.Otter.WebApplication.Pages.Servers;
using Privobex.Web.Controls;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;

namespace Privobex.Otter.WebApplication.Controls;

internal sealed class DescendantEnvironmentsTable : StyledTable
{
    private readonly EnvironmentTreeNode rootNode;

    public DescendantEnvironmentsTable(Environments_Extended rootEnvironment = null)
    {
        this.Rows.Add(
            new StyledTableHeaderRow(
                "Name",
                "Status",
                "Roles",
                "Servers",
                ""
            )
        );

        var tree = EnvironmentTree.Create();
        this.rootNode = tree.TryGetNode(rootEnvironment) ?? tree.Root;
        this.AddRowsRecursive(this.rootNode);

        // A count of 1 means only the header was added, that is, the root has no descendants.
        if (this.Rows.Count == 1)
        {
            this.Rows.Add(new StyledTableRow(
                new StyledTableCell("There are no environments in this context.")
                {
                    ColumnSpan = 5
                }
            ));
        }

        this.Classes.Add("descendant-environments");
    }

    private void AddRowsRecursive(EnvironmentTreeNode node)
    {
        // Skips the root itself (its id matches rootNode) and any node without an environment;
        // their children are still walked below.
        if (node.Environment != null && node.Environment.Environment_Id != rootNode.Environment?.Environment_Id)
        {
            // Depth is relative to the root, so a direct child gets 0. Example: with the root at
            // depth 2, a node at depth 4 gives 4 - 2 - 1 = 1, so its row gets class depth-1 and
            // shows the └ marker.
            var depth = node.Depth - this.rootNode.Depth - 1;

            this.Rows.Add(new StyledTableRow(
            [
                new Span(
                [
                    new Span("└ ") { Visible = depth > 0 },
                    new A(node.Environment.Environment_Name) {
                        Href = EnvironmentDetailsPage.BuildUrl(node.Environment.Environment_Name)
                    }
                ]),

                new ConflatedStatus(node.Environment).CreateInfoBlock(),

                new A(node.Environment.Roles_Count) { Href = ListServerRolesPage.BuildUrl(node.Environment.Environment_Id) },
                new A(node.Environment.Servers_Count) { Href = ListServersPage.BuildUrl(node.Environment.Environment_Id) },
                new ActionButtonContainer([
                    new SmallDeleteButton {
                        Href = DeleteEnvironmentPage.BuildUrl(node.Environment.Environment_Id)
                    }
                ])
                {
                    // Delete is offered only to users allowed to manage environments, and only
                    // while infrastructure sync is off.
                    Visible = WebUserContext.CanPerformTask(Privobex.Security.OtterSecuredTask.Environments_Manage) && !OtterConfig.InfrastructureSync.Enabled
                }
            ])
            {
                Class = $"depth-{depth}"
            });
        }

        // Recursing even for skipped nodes is what lets the walk start at the root and still list
        // everything beneath it.
        foreach (var child in node.Children)
            this.AddRowsRecursive(child);
    }
}
