/*
 * Every four hours, opens each raft listed in the database and collects its modules and scripts,
 * each with a short description, then records the whole set in one database call. Modules are
 * compiled to obtain either their first compile error or a "Description" header. Scripts take
 * their parsed summary. A failure on one item becomes its description or a warning. A failure
 * opening or listing a raft is logged and skips the rest of that raft, and the other rafts are
 * still processed.
 */
using Privobex.Diagnostics;
using Privobex.ExecutionEngine.Parser;
using Privobex.Extensibility.RaftRepositories;
using Privobex.Otter.Data;
using static Privobex.Otter.Data.TableTypes;
using Privobex.Otter.Rafts;

namespace Privobex.Otter.Service.TaskRunners;

[DisplayName("Raft Analyzer")]
[Description("Performs routine maintenance on rafts and updates cached metadata about raft items.")]
internal sealed class RaftAnalysisRunner : TaskRunner
{
    public override TimeSpan TimedInterval => new(4, 0, 0);

    protected override async Task RunAsync(object? arguments, CancellationToken cancellationToken)
    {
        this.LogDebug("Discovering raft items...");
        var discovered = await this.DiscoverAllItemsAsync();

        this.LogDebug($"Discovered {discovered.Count} items.");
        this.LogDebug("Recording discovered items in database...");

        // Every item is built with a null display name, so records get a null DisplayName_Text.
        await DB.Rafts_RecordDiscoveredItemsAsync(discovered.Select(i => i.GetRecord()));

        this.LogDebug("Items recorded.");
    }

    private async Task<HashSet<DiscoveredRaftItem>> DiscoverAllItemsAsync()
    {
        // The set removes duplicates by raft, type and case-insensitive name. Add ignores later
        // duplicates, so the first item added wins.
        var items = new HashSet<DiscoveredRaftItem>();

        var rafts = await DB.Rafts_GetRaftsAsync();
        foreach (var raftData in rafts)
        {
            this.LogDebug("Analyzing " + raftData.Raft_Name + " raft...");
            try
            {
                this.LogDebug("Opening " + raftData.Raft_Name + " raft...");
                // The raft is disposed when the try block ends, before the next raft is opened.
                using var raft = Factory.CreateRaft(raftData.Raft_Id);
                var modules = await raft.GetRaftItemsAsync(RaftItemType.Module).ToListAsync();
                var scripts = await raft.GetRaftItemsAsync(RaftItemType.Script).ToListAsync();

                foreach (var template in modules)
                {
                    string? description = null;
                    Stream? templateStream = null;
                    try
                    {
                        // Names ending in '#' are skipped and never recorded. The finally block
                        // still runs on continue, but templateStream is null at that point.
                        if (template.ItemName.EndsWith('#'))
                        {
                            continue;
                        }

                        var templateRaftItem = await raft.GetRaftItemAsync(RaftItemType.Module, template.ItemName);
                        templateStream = templateRaftItem.OpenRead();
                        var compiled = Compiler.Compile(templateStream);
                        // Only the first compile error is kept, prefixed with "Error: ". Otherwise
                        // the description is the text after "Description " in the first header
                        // starting with that prefix, or null if there is none. For example,
                        // "Description Deploys site" gives "Deploys site".
                        if (compiled.Errors.Any())
                            description = "Error: " + compiled.Errors.First().Message;
                        else
                            description = compiled.AdditionalHeaders.FirstOrDefault(s => s.StartsWith("Description "))?.Substring("Description ".Length);
                    }
                    catch (Exception ex)
                    {
                        // Read or compile failures become the item's description, so the module is
                        // still recorded.
                        description = "Error reading: " + ex.Message;
                    }
                    finally
                    {
                        // The stream is opened outside a using, so it is disposed here on every
                        // path.
                        templateStream?.Dispose();
                    }

                    items.Add(new(raft.RaftId, template.ItemType, template.ItemName, null, description));
                }

                foreach (var script in scripts)
                {
                    if (script.ItemName.EndsWith('#'))
                    {
                        continue;
                    }

                    var raftId = new RaftItemId(raftData.RaftId(), RaftItemType.Script, script.ItemName);
                    Privobex.Extensibility.ScriptLanguages.ScriptInfo? info = null;
                    try
                    {
                        // A load error is only logged, and the item is still recorded with
                        // whatever Summary is returned. If GetScriptInfo throws, info stays null
                        // and the description is null.
                        info = Scripting.GetScriptInfo(script);
                        if (info.LoadError is not null)
                        {
                            this.LogWarning($"Error while parsing script {raftId}: {info.LoadError.Message}.");
                        }
                    }
                    catch (Exception ex)
                    {
                        this.LogWarning($"Error parsing script {raftId}: {ex.Message}.");
                    }

                    items.Add(new(raft.RaftId, script.ItemType, script.ItemName, null, info?.Summary));
                }
            }
            catch (Exception ex)
            {
                this.LogError("Error reading raft " + raftData.Raft_Name + ".", ex);
            }
        }

        return items;
    }

    /// <summary>
    /// Identity uses only raft, type and case-insensitive name; DisplayName and Description play no
    /// part in equality or hashing.
    /// </summary>
    private sealed class DiscoveredRaftItem(int raftId, RaftItemType itemType, string name, string? displayName, string? description) : IEquatable<DiscoveredRaftItem>
    {
        public int RaftId => raftId;
        public RaftItemType ItemType => itemType;
        public string Name => name;
        public string? DisplayName => AH.NullIf(displayName?.Trim(), "");
        public string? Description => AH.NullIf(description?.Trim(), "");

        public bool Equals(DiscoveredRaftItem? other)
        {
            if (other == null)
            {
                return false;
            }

            return this.RaftId == other.RaftId
                && this.ItemType == other.ItemType
                && StringComparer.OrdinalIgnoreCase.Equals(this.Name, other.Name);
        }

        public override bool Equals(object? obj) => this.Equals(obj as DiscoveredRaftItem);
        /// <summary>
        /// The raft id is shifted left 20 bits and the type value 28 bits, then XORed with a
        /// case-insensitive name hash, which matches the comparison in Equals. For example, raft 3
        /// with type value 2 gives 3145728 | 536870912 = 540016640 before the XOR.
        /// </summary>
        public override int GetHashCode() => (this.RaftId << 20 | (int)this.ItemType << 28) ^ StringComparer.OrdinalIgnoreCase.GetHashCode(this.Name ?? "");

        public DiscoveredRaftItemEntry GetRecord() => new()
        {
            Raft_Id = this.RaftId,
            RaftItemType_Code = (int)this.ItemType,
            RaftItem_Name = this.Name,
            DisplayName_Text = this.DisplayName,
            Description_Text = this.Description
        };
    }
}
