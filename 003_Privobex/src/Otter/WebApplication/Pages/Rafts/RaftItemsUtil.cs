using Privobex.Extensibility.RaftRepositories;
using Privobex.Otter.Rafts;
using Privobex.Otter.Web.Security;
using Privobex.Security;
using Privobex.Web.Controls;
using Privobex.Web.Controls.SimpleHtml;

namespace Privobex.Otter.WebApplication.Pages.Rafts;

/// <summary>
/// Helpers shared by the raft item list pages: privilege checks per item type and folder-style
/// tables built from a flat list of item paths.
/// </summary>
internal static class RaftItemsUtil
{
    /// <summary>
    /// The item types listed with scripts besides Script itself: legacy OtterScript and the "other" (binary file and text template) items.
    /// </summary>
    public static readonly RaftItemType[] AdditionalScriptTypes = [RaftItemType.LegacyOrchestration, RaftItemType.LegacyModule, RaftItemType.File, RaftItemType.TextTemplate];

    /// <summary>
    /// Throws for any item type not listed, so adding a new type without a case here makes folder
    /// pages fail rather than skip the check.
    /// </summary>
    public static void ValidateFolderPrivileges(RaftItemType itemType)
    {
        switch (itemType)
        {
            case RaftItemType.ModuleSequence:
            case RaftItemType.ModulesScript:
            case RaftItemType.AppDeploymentPlan:
            case RaftItemType.OrchestrationPlan:
            case RaftItemType.AppDeploymentArtifact:
                WebUserContext.ValidatePrivileges(OtterSecuredTask.OrchestrationPlans_Manage);
                break;
            case RaftItemType.AppWorkflow:
                WebUserContext.ValidatePrivileges(OtterSecuredTask.OrchestrationPlans_Manage);
                break;
            case RaftItemType.Script:
                WebUserContext.ValidatePrivileges(OtterSecuredTask.Assets_Manage);
                break;
            case RaftItemType.JobTemplate:
                WebUserContext.ValidatePrivileges(OtterSecuredTask.Jobs_Manage);
                break;
            default:
                throw new ArgumentException();
        }
    }

    private static Span CreateFolderIcon() => new("📂\uFE0E ") { Style = "font-family: \"Segoe UI Symbol\";color:#48729d;" };

    /// <summary>
    /// Splits items into direct children of basePath and immediate subfolders, keyed by
    /// "raft::folder" (no prefix for the default raft), ignoring case.
    /// </summary>
    private static (Dictionary<string, (string iconControl, string name, string description, RaftId raftId)> childFolders, List<RaftItemLoadResults> childItems) ExtractFolderItems(
        IEnumerable<RaftItemLoadResults> raftItems,
        string basePath
    )
    {
        var childItems = new List<RaftItemLoadResults>();
        var childFolders = new Dictionary<string, (string icon, string name, string description, RaftId raftId)>(StringComparer.OrdinalIgnoreCase);

        foreach (var item in raftItems)
        {
            // This prefix test is case-sensitive even though folder keys and the "#" match below
            // ignore case, so basePath must already have the stored casing.
            if (item.ItemName.StartsWith(basePath))
            {
                // Searching from basePath.Length finds the first slash after the current folder.
                // For basePath "a/" and "a/b/c.txt", sep is 3 and folder is "b".
                var sep = item.ItemName.IndexOf('/', basePath.Length);
                var folder = sep == -1 ? null : item.ItemName[basePath.Length..sep];
                var raftPrefix = item.RaftItemId.RaftId.IsDefault ? "" : item.RaftItemId.RaftId.Name + "::";
                var raftFolder = raftPrefix + folder;

                if (folder != null)
                {
                    // part of subfolder
                    if (!childFolders.ContainsKey(raftFolder))
                    {
                        // The description stays null until a "#" item for the folder is seen;
                        // items may arrive in any order.
                        childFolders[raftFolder] = (raftPrefix, folder, null, item.RaftItemId.RaftId);

                    }
                    // A "#" item directly inside a subfolder supplies that folder's description
                    // text.
                    if (item.ItemName.Equals(basePath + folder + "/#", StringComparison.OrdinalIgnoreCase))
                    {
                        var ft = childFolders[raftFolder];
                        ft.description = item.Item.ReadAllText();
                        childFolders[raftFolder] = ft;
                    }
                }
                else
                {
                    // directly inside of this folder, or is the folder description
                    var childName = item.ItemName[basePath.Length..];
                    // A "#" item in the current folder holds folder properties and is never listed
                    // as an item.
                    if (childName == "#")
                    {
                        // ignore folder properties;
                    }
                    else
                    {
                        childItems.Add(item);
                    }
                }
            }
        }

        return (childFolders, childItems);
    }


    /// <summary>
    /// Create the table of raft items with folder display
    /// </summary>
    /// <param name="itemName">Description of the item type (ex. "scripts")</param>
    /// <param name="currentPath">Proper (not case-sensitive) path to current folder</param>
    public static StyledTable CreateRaftItemsTable(
        string itemName,
        string currentPath,
        RaftId currentRaftId,
        IEnumerable<RaftItemLoadResults> raftItems,
        StyledTableHeaderRow ctlHeaderRow,
        Func<string, RaftId, string> folderUrlFactory,
        Func<RaftItemLoadResults, string, StyledTable, StyledTableRow> itemRowFactory
    )
    {
        var ctlTable = new StyledTable(ctlHeaderRow);
        var colSpan = ctlHeaderRow.Cells.Count;
        var folderRows = new List<Tr>();
        var fileRows = new List<Tr>();

        // Normalises to a trailing slash so prefix tests match whole segments: "x/y/" gives
        // "x/y/", and an empty or null path gives "".
        var basePath = string.IsNullOrEmpty(currentPath) ? "" : $"{currentPath.Trim('/')}/";

        // load results are a flat list of files relative to the raft root (example: @misc/templates/home/readme.md)
        // go through them: if item starts with our base path, and has another slash in it then it belongs to a subfolder
        // and should only show up as that subfolder. if its in the folder, then display as an item
        var (childFolders, childItems) = ExtractFolderItems(raftItems, basePath);

        // up folder is only if we're nested
        if (!string.IsNullOrEmpty(currentPath))
        {
            // Parent of "a/b" is "a"; a single-segment path yields null, which the URL factory
            // receives for the root.
            var upFolder = currentPath.LastIndexOf('/') == -1 ? null : currentPath[..currentPath.LastIndexOf('/')];
            folderRows.Add(new Tr(new StyledTableCell(new A(CreateFolderIcon(), "..") { Href = folderUrlFactory(upFolder, currentRaftId) }) { ColumnSpan = colSpan }));
        }

        foreach (var folder in childFolders.OrderBy(kvp => kvp.Key))
        {
            folderRows.Add(new Tr(new Td(
                new A(CreateFolderIcon(), folder.Key)
                {
                    Href = folderUrlFactory(basePath + folder.Value.name, folder.Value.raftId)
                },
                new Div(folder.Value.description) { Class = "description" }
            )
            {
                ColumnSpan = colSpan
            }));
        }

        foreach (var item in childItems)
        {
            // A null row from the factory drops the item, so fileRows may end up shorter than
            // childItems.
            var row = itemRowFactory(item, basePath, ctlTable);
            if (row != null)
            {
                fileRows.Add(row);
            }
        }

        ctlTable.Rows.AddRange(folderRows);
        ctlTable.Rows.AddRange(fileRows);

        // Only the absence of item rows triggers the message; a folder with subfolders but no
        // items still shows it.
        if (fileRows.Count == 0)
        {
            ctlTable.Rows.Add(new Tr(
                new Td(string.IsNullOrEmpty(currentPath) && folderRows.Count == 0
                        ? "No " + itemName + " have been created yet"
                        : "There are no " + itemName + " in this folder"
                )
                {
                    ColumnSpan = colSpan
                }
            ));
        }

        return ctlTable;
    }


    /// <summary>
    /// Create the table of raft items with folder display
    /// </summary>
    /// <param name="itemName">Description of the item type (ex. "scripts")</param>
    /// <param name="currentPath">Proper (not case-sensitive) path to current folder</param>
    public static AhTable CreateRaftItemsTable2(
        string itemName,
        string currentPath,
        RaftId currentRaftId,
        Func<IEnumerable<RaftItemLoadResults>> getRaftItems,
        AhTableHeaderRow ctlHeaderRow,
        Func<string, RaftId, string> folderUrlFactory,
        Func<RaftItemLoadResults, string, AhTable, AhTableRow> itemRowFactory
    )
    {
        var colSpan = ctlHeaderRow.Cells.Count;
        var tblRaftItems = new AhTable(ctlHeaderRow)
        {
            AllowOrdering = true,
            EmptyRowMessage = "No " + itemName + " have been created yet",
        };
        // Rows are built on every fetch, so getRaftItems runs again for each ordering request.
        tblRaftItems.GetRowsAsync =
            (input, cancelationToken) =>
            {
                var basePath = string.IsNullOrEmpty(currentPath) ? "" : $"{currentPath.Trim('/')}/";
                var folderRows = new List<AhTableRow>();
                var fileRows = new List<AhTableRow>();

                // load results are a flat list of files relative to the raft root (example: @misc/templates/home/readme.md)
                // go through them: if item starts with our base path, and has another slash in it then it belongs to a subfolder
                // and should only show up as that subfolder. if its in the folder, then display as an item
                var (childFolders, childItems) = ExtractFolderItems(getRaftItems(), basePath);

                // up folder is only if we're nested
                if (!string.IsNullOrEmpty(currentPath))
                {
                    var upFolder = currentPath.LastIndexOf('/') == -1 ? null : currentPath[..currentPath.LastIndexOf('/')];
                    // Going up to the root resets the raft to default; a nested parent keeps the
                    // current raft.
                    folderRows.Add(new AhTableRow(new AhTableCell(new A(CreateFolderIcon(), "..") { Href = folderUrlFactory(upFolder, upFolder == null ? default : currentRaftId) }) { ColumnSpan = colSpan }));
                }

                // Folders are only reversed for a descending "name" sort; any other column keeps
                // them ascending, and they always precede items.
                var orderedFolders = input.OrderBy?.Equals("name") == true && input.Descending
                    ? childFolders.OrderByDescending(kvp => kvp.Key)
                    : childFolders.OrderBy(kvp => kvp.Key);
                foreach (var folder in orderedFolders)
                {
                    folderRows.Add(new AhTableRow(new AhTableCell(
                        new A(CreateFolderIcon(), folder.Key)
                        {
                            Href = folderUrlFactory(basePath + folder.Value.name, folder.Value.raftId)
                        },
                        new Div(folder.Value.description) { Class = "description" }
                    )
                    {
                        ColumnSpan = colSpan
                    }));
                }

                // Picks the sort direction once so both sort keys below share it.
                Func<IEnumerable<RaftItemLoadResults>, Func<RaftItemLoadResults, object>, IOrderedEnumerable<RaftItemLoadResults>> ordBy = input.Descending
                    ? Enumerable.OrderByDescending<RaftItemLoadResults, object>
                    : Enumerable.OrderBy<RaftItemLoadResults, object>;
                // Any OrderBy value other than "modified", including null, sorts by the name
                // relative to the current folder.
                var orderedChildren = input.OrderBy == "modified"
                    ? ordBy.Invoke(childItems, script => script.LastWriteTime.UtcDateTime)
                    : ordBy.Invoke(childItems, script => script.ItemName[basePath.Length..]);
                foreach (var item in orderedChildren)
                {
                    var row = itemRowFactory(item, basePath, tblRaftItems);
                    if (row != null)
                    {
                        fileRows.Add(row);
                    }
                };

                // Set inside the row callback because the folder count is only known after
                // loading.
                tblRaftItems.EmptyRowMessage = string.IsNullOrEmpty(currentPath) && folderRows.Count == 0
                    ? "No " + itemName + " have been created yet"
                    : "There are no " + itemName + " in this folder";

                return folderRows.Concat(fileRows).ToAsyncEnumerable();
            };

        return tblRaftItems;
    }
}
