/*
 * Builds a drop-down of the environments the current user may manage, headed by a "(none)" option
 * with an empty value. Items are added by walking the environment tree from its root, and each
 * item is grouped under its parent's name.
 */
using Privobex.Otter.Environments;
using Privobex.Otter.Web.Security;
using Privobex.Web.Controls;

namespace Privobex.Otter.WebApplication.Controls;

internal sealed class EnvironmentPicker : SelectList
{
    public EnvironmentPicker()
    {
        var tree = EnvironmentTree.Create();

        this.Items.Add(new SelectListItem("(none)", ""));
        this.AddItemsRecursive(tree.Root);
    }

    private void AddItemsRecursive(EnvironmentTreeNode root, int depth = 0)
    {
        if (!root.Children.Any())
            return;

        // Children that have children of their own are listed before leaf children. A child the
        // user cannot manage is skipped along with its whole subtree.
        foreach (var child in root.Children.OrderBy(c => c.Children.Any() ? 0 : 1))
        {
            if (WebUserContext.CanPerformTask(Privobex.Security.OtterSecuredTask.Environments_Manage, child.Environment.Environment_Id))
            {
                this.Items.Add(new SelectListItem(
                    child.Environment.Environment_Name,
                    child.Environment.Environment_Id.ToString(),
                    false,
                    root.Environment?.Environment_Name
                ));

                this.AddItemsRecursive(child, depth + 1);
            }
               
        }
    }

    public int? SelectedEnvironmentId
    {
        get => AH.ParseInt(this.SelectedValue);
        // Null becomes an empty string, which selects the "(none)" item.
        set => this.SelectedValue = value.ToString();
    }
}
