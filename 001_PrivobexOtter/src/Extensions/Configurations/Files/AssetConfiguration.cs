/*
 * Describes a file asset drawn from a raft, keyed by raft, asset type and asset name, and compares
 * a desired asset against the collected one. Comparison checks existence first, then resolves the
 * raft and the item. It reports a mismatch when the item's last write time differs from the
 * collected time by more than two seconds. Only the first difference found is returned.
 */
using System.ComponentModel;
using Privobex.Documentation;
using Privobex.Extensibility;
using Privobex.Extensibility.Configurations;
using Privobex.Extensibility.Operations;
using Privobex.Extensibility.RaftRepositories;
using Privobex.Otter.Data;
using Privobex.Serialization;
using Privobex.Web;

namespace Privobex.Otter.Extensions.Configurations.Files;

[DisplayName("Asset")]
public sealed class AssetConfiguration : PersistedConfiguration, IExistential
{
    /// <summary>
    /// Null parts interpolate as empty text, so an unset raft and type give a key like "::name".
    /// </summary>
    public override string ConfigurationKey => $"{this.RaftName}:{this.AssetType}:{this.AssetName}";

    [Required]
    [Persistent]
    [ScriptAlias("Name")]
    [DisplayName("Asset name")]
    public string AssetName { get; set; }
    [Persistent]
    [ScriptAlias("Raft")]
    [DisplayName("Raft name")]
    [SuggestableValue(typeof(RaftNameSuggestionProvider))]
    public string RaftName { get; set; }
    [Persistent]
    [ScriptAlias("Type")]
    [DisplayName("Asset type")]
    public RaftItemType? AssetType { get; set; }
    [Required]
    [Persistent]
    [ScriptAlias("Directory")]
    [DisplayName("Target directory")]
    public string TargetDirectory { get; set; }
    [Persistent]
    [ScriptAlias("FileName")]
    [DisplayName("Rename asset to")]
    [Description("The name of the file on disk located in the path specified by the Directory argument. If no file name is specified, the operation will use the asset file name.")]
    public string CustomFileName { get; set; }
    [Persistent]
    public DateTime LastWriteTimeUtc { get; set; }
    [Persistent]
    [DefaultValue(true)]
    [ScriptAlias("Exists")]
    public bool Exists { get; set; } = true;

    public override async Task<ComparisonResult> CompareAsync(PersistedConfiguration other, IOperationCollectionContext context)
    {
        // The other configuration is cast to AssetConfiguration, and the cast throws for any other
        // type.
        return new ComparisonResult(await AssetConfiguration.GetAssetConfigurationDifferencesAsync(this, (AssetConfiguration)other, context));
    }

    /// <summary>
    /// Returns at most one difference. A missing raft or item is reported as a difference rather
    /// than thrown.
    /// </summary>
    private async static Task<IEnumerable<Difference>> GetAssetConfigurationDifferencesAsync(AssetConfiguration template, AssetConfiguration actual, IOperationCollectionContext context)
    {
        if (!template.Exists && !actual.Exists)
            return Enumerable.Empty<Difference>();

        if (template.Exists != actual.Exists)
            return [
                new Difference("Exists", template.Exists, actual.Exists)
            ];

        // An unset raft name falls back to the default raft name, and an unset type falls back to
        // RaftItemType.Asset.
        string raftName = template.RaftName ?? RaftRepository2.DefaultName;
        using (RaftRepository2 raft = Factory.CreateRaft(raftName))
        {
            if (raft == null)
            {
                return [
                    new Difference("RaftName", raftName, null)
                ];
            }

            var assetType = template.AssetType ?? RaftItemType.Asset;
            RaftItem2 raftItem = await raft.GetRaftItemAsync(assetType, template.AssetName);
            if (raftItem == null)
            {
                return [
                    new Difference("AssetType", assetType, null)
                ];
            }

            // The tolerance is two seconds. An item written at 12:00:00 against a collected
            // 12:00:01.5 gives 1.5 and matches, while 12:00:03 gives 3 and is reported.
            if (Math.Abs((raftItem.LastWriteTime.UtcDateTime - actual.LastWriteTimeUtc).TotalSeconds) > 2.0)
            {
                return [
                    new Difference("LastWriteTimeUtc", raftItem.LastWriteTime.UtcDateTime, actual.LastWriteTimeUtc)
                ];
            }
        }

        return Enumerable.Empty<Difference>();
    }
}
