/*
 * Copies an asset from the context's raft to a file through the agent. When To is set it is used
 * for the target path, and otherwise the asset name is used. If the file exists and Overwrite is
 * false, an error is logged and nothing is written. Otherwise the asset is looked up by type, with
 * OtterAsset as the default. The parent directory is created, the contents are streamed over, and
 * the file's last write time is set to the asset's. Each failure case is logged as an error and
 * returns instead of throwing.
 */
using System.ComponentModel;
using System.IO;
using System.Threading.Tasks;
using Privobex.Agents;
using Privobex.Diagnostics;
using Privobex.Documentation;
using Privobex.Extensibility;
using Privobex.Extensibility.Operations;
using Privobex.Extensibility.RaftRepositories;
using Privobex.IO;

namespace Privobex.Otter.Extensions.Operations.Files;

[DisplayName("Get Asset")]
[Description("Gets the specified asset file and saves it to the current working directory or target path.")]
[ScriptAlias("Get-Asset")]
[ScriptNamespace("Files", PreferUnqualified = true)]
[DefaultProperty(nameof(AssetName))]
[Tag("files")]
[Example(@"
# gets the readme file from the current raft
Get-Asset readme.md;
")]
public sealed class GetAssetOperation : ExecuteOperation
{
    [Required]
    [ScriptAlias("Name")]
    [DisplayName("Asset name")]
    public string? AssetName { get; set; }

    [ScriptAlias("Raft")]
    [DisplayName("Raft")]
    public string? RaftName { get; set; }

    [ScriptAlias("Type")]
    [DisplayName("Asset type")]
    public RaftItemType? AssetType { get; set; }

    [ScriptAlias("Overwrite")]
    public bool Overwrite { get; set; }

    [ScriptAlias("To")]
    [DisplayName("Save to path")]
    [PlaceholderText("working directory")]
    public string? To { get; set; }

    public override async Task ExecuteAsync(IOperationExecutionContext context)
    {
        string targetPath = context.ResolvePath(AH.CoalesceString(this.To, this.AssetName));

        var fileOps = context.Agent.GetService<IFileOperationsExecuter>();

        // When Overwrite is true, an existing file falls through and is replaced, because
        // FileMode.Create truncates it.
        if (await fileOps.FileExistsAsync(targetPath))
        {
            this.LogDebug("Asset file " + targetPath + " already exists.");
            if (!Overwrite)
            {
                this.LogError(this.AssetName + " already exists and overwrite is set to false.");
                return;
            }
        }

        // The raft comes from the execution context; RaftName is not read in this method.
        var raft = ((IOtterContext)context).Raft;

        if (raft == null)
        {
            this.LogError("The raft could not be found.");
            return;
        }

        var type = AssetType ?? RaftItemType.OtterAsset;
        // The lookup uses AssetName, not the To path, so To only changes where the file is
        // written.
        var assetInfo = await raft.GetRaftItemAsync(type, AssetName);
        if (assetInfo == null)
        {
            this.LogError($"The raft {raft.RaftName} does not contain an asset of type {type} with the name {AssetName}.");
            return;
        }

        // The parent directory is created first so that opening the file does not fail on a
        // missing folder.
        await fileOps.CreateDirectoryAsync(PathEx.GetDirectoryName(targetPath));

        using (var assetStream = assetInfo.OpenRead())
        using (var targetStream = await fileOps.OpenFileAsync(targetPath, FileMode.Create, FileAccess.Write))
        {
            this.LogDebug("Asset " + this.AssetName + " found, copying to target directory...");
            await assetStream.CopyToAsync(targetStream);
        }

        this.LogDebug($"Setting last modified time to {assetInfo.LastWriteTime}...");
        // The asset's DateTimeOffset is converted to UTC before it is passed to the agent.
        await fileOps.SetLastWriteTimeAsync(targetPath, assetInfo.LastWriteTime.UtcDateTime);

        this.LogInformation("Asset " + this.AssetName + " written.");
    }

    protected override ExtendedRichDescription GetDescription(IOperationConfiguration config)
    {
        // The summary reads raw values from config by property name rather than from this
        // instance's properties.
        return new(
            new RichDescription("Get ", new Hilite(config[nameof(AssetName)])),
            new RichDescription(
                " asset from ",
                new Hilite(AH.CoalesceString(config[nameof(RaftName)], "the default raft"))
            )
        );
    }
}
