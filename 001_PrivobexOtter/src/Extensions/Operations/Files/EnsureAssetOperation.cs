/*
 * Makes sure a file copied from a raft item is present, or absent, in a target directory on the
 * agent's server. Collection and configuration build the same target path from the template's
 * directory and its custom file name, falling back to the asset name. Collection only reports
 * whether that file exists and, if it does, its last write time. Configuration either deletes the
 * file, or writes the raft item's content over it and then copies the item's timestamp onto it.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Threading.Tasks;
using Privobex.Agents;
using Privobex.Diagnostics;
using Privobex.Documentation;
using Privobex.Extensibility;
using Privobex.Extensibility.Configurations;
using Privobex.Extensibility.Operations;
using Privobex.Extensibility.RaftRepositories;
using Privobex.IO;
using Privobex.Otter.Extensions.Configurations.Files;

namespace Privobex.Otter.Extensions.Operations.Files
{
    [DisplayName("Ensure Asset")]
    [Description("Ensures the existence of an asset file on a server.")]
    [ScriptAlias("Ensure-Asset")]
    [ScriptNamespace("Files", PreferUnqualified = true)]
    [Tag("files")]
    [Example(@"
# ensures the config.yml file from the current raft is current on the server
Ensure-Asset config.yml (
    Path: F:\configs
);
")]
    public sealed class EnsureAssetOperation : EnsureOperation<AssetConfiguration>
    {
        protected override ExtendedRichDescription GetDescription(IOperationConfiguration config)
        {
            // The second line reads "is not" only when the Exists value is the text false in any
            // letter case; a missing or other value gives "is".
            return new ExtendedRichDescription(
                new RichDescription(
                    "Ensure asset ",
                    new Hilite(config["AssetName"])
                ),
                new RichDescription(
                    string.Equals(config["Exists"], "false", StringComparison.OrdinalIgnoreCase) ? "is not" : "is",
                    " in ",
                    new DirectoryHilite(config["TargetDirectory"])
                )
            );
        }

        public override async Task<PersistedConfiguration?> CollectAsync(IOperationCollectionContext context)
        {
            var fileOps = context.Agent.GetService<IFileOperationsExecuter>();

            // For example, TargetDirectory F:\configs with no CustomFileName and AssetName
            // config.yml gives F:\configs\config.yml, joined by the agent's file service.
            var targetFilePath = fileOps.CombinePath(this.Template!.TargetDirectory, this.Template.CustomFileName ?? this.Template.AssetName);

            this.LogDebug("Looking for asset file at path " + targetFilePath + "...");
            if (!await fileOps.FileExistsAsync(targetFilePath) )
            {
                this.LogDebug("Asset file does not exist.");
                // A missing file sets only the name, the directory and Exists to false; type, raft
                // and timestamp stay unset because there is nothing to read.
                return new AssetConfiguration
                {
                    AssetName = this.Template.AssetName,
                    TargetDirectory = this.Template.TargetDirectory,
                    Exists = false
                };
            }

            this.LogDebug("Asset file exists, loading from disk...");
            var config = new AssetConfiguration
            {
                AssetName = this.Template.AssetName,
                TargetDirectory = this.Template.TargetDirectory,
                AssetType = this.Template.AssetType ?? RaftItemType.Asset,
                RaftName = this.Template.RaftName ?? RaftRepository2.DefaultName,
                LastWriteTimeUtc = (await fileOps.GetFileInfoAsync(targetFilePath)).LastWriteTimeUtc.SetKind(DateTimeKind.Utc)
            };
            
            this.LogDebug("Asset file configuration loaded.");
            return config;
        }

        public override async Task ConfigureAsync(IOperationExecutionContext context)
        {
            var fileOps = context.Agent.GetService<IFileOperationsExecuter>();

            var targetFilePath = fileOps.CombinePath(this.Template!.TargetDirectory, this.Template.CustomFileName ?? this.Template.AssetName);

            this.LogDebug("Looking for asset file at path " + targetFilePath + "...");

            var exists = await fileOps.FileExistsAsync(targetFilePath);
            // With Exists false the template asks for removal: delete the file if it is there and
            // stop without touching the raft.
            if (!this.Template.Exists)
            {
                if (exists)
                {
                    this.LogDebug("Asset file " + targetFilePath + " exists, deleting...");
                    await fileOps.DeleteFileAsync(targetFilePath);
                    this.LogInformation("Asset file deleted.");
                }
                else
                {
                    this.LogDebug("Asset file does not exist.");
                }

                return;
            }

            if (!exists)
            { 
                this.LogDebug("Asset file does not exist, creating...");
                // Only a new file needs its parent directory checked, since an existing file shows
                // the directory is there.
                var dir = PathEx.GetDirectoryName(targetFilePath);
                if (!await fileOps.DirectoryExistsAsync(dir))
                {
                    this.LogDebug("Directory does not exist, creating...");
                    await fileOps.CreateDirectoryAsync(dir);
                }
            }
            else
            {
                this.LogDebug("Asset file already exists, overwriting...");
            }

            // The raft comes from the execution context, not from the template's RaftName, which
            // serves here only in log text.
            var raft = ((IOtterContext)context).Raft;
            if (raft == null)
            {
                this.LogError("The specified raft " + this.Template.RaftName + " (or the default) could not be found.");
                return;
            }

            var raftAsset = await raft.GetRaftItemAsync(this.Template.AssetType ?? RaftItemType.Asset, this.Template.AssetName);
            if (raftAsset == null)
            {
                this.LogError($"The specified asset {this.Template.AssetName} of type {this.Template.AssetType ?? RaftItemType.Asset} could not be found in raft {this.Template.RaftName}.");
                return;
            }

            using (var raftStream = raftAsset.OpenRead())
            using (var file = await fileOps.OpenFileAsync(targetFilePath, FileMode.Create, FileAccess.Write))
            {
                this.LogDebug("Writing asset file...");
                await raftStream.CopyToAsync(file);
                this.LogDebug("Asset file written.");
            }

            this.LogDebug("Setting last write time...");
            // Stamping the raft item's time, as UTC, onto the copy means a later collection
            // reports that time rather than the moment of writing.
            await fileOps.SetLastWriteTimeAsync(targetFilePath, raftAsset.LastWriteTime.UtcDateTime);
            this.LogInformation("Asset file " + this.Template.AssetName + " configured.");
        }
    }
}
