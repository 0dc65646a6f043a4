/*
 * Scans each raft in the database on a timer, lists its script and deployable items, pulls a
 * description (and, for PowerShell deployables, a display name) from each, and writes the
 * collected set back in one database call. RunAsync calls DiscoverAllItemsAsync, which opens each
 * raft through Factory and fills a set of DiscoveredRaftItem objects. The nested class
 * deduplicates items through its equality and turns each one into a SqlDataRecord for the batch
 * write. An error in one raft is logged and the loop moves on, so that raft's items are left out
 * of the recorded set.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Privobex.Diagnostics;
using Privobex.ExecutionEngine.Parser;
using Privobex.Extensibility.RaftRepositories;
using Privobex.Otter.Data;
using Privobex.Otter.Extensions.RaftRepositories;
using Privobex.Otter.PowerShell;
using Microsoft.SqlServer.Server;

namespace Privobex.Otter.Service
{
    [DisplayName("Raft Analyzer")]
    [Description("Performs routine maintenance on rafts and updates cached metadata about raft items.")]
    internal sealed class RaftAnalysisRunner : TaskRunnerWithLoupe
    {
        /// <summary>
        /// Four-hour interval handed to the base task runner.
        /// </summary>
        public override TimeSpan? TimedInterval => TimeSpan.FromHours(4);

        protected override async Task RunAsync(CancellationToken cancellationToken, object arguments)
        {
            LogSink.LogDebug(this, "Discovering raft items...");

            var discovered = await this.DiscoverAllItemsAsync();
            LogSink.LogDebug(this, $"Discovered {discovered.Count} items.");

            LogSink.LogDebug(this, "Recording discovered items in database...");

            // Select is deferred, so GetRecord runs for each item only when the database call
            // enumerates the sequence.
            await new DB.Context(false).Rafts_RecordDiscoveredItemsAsync(
                discovered.Select(i => i.GetRecord())
            );
            LogSink.LogDebug(this, "Items recorded.");
        }

        private async Task<HashSet<DiscoveredRaftItem>> DiscoverAllItemsAsync()
        {
            // The set uses DiscoveredRaftItem equality, so a second item with the same raft, type
            // and case-insensitive name is dropped and the first one added is kept.
            var discoveredItems = new HashSet<DiscoveredRaftItem>();

            foreach (var raft in await new DB.Context(false).Rafts_GetRaftsAsync())
            {
                LogSink.LogDebug(this, $"Analyzing {raft.Raft_Name} raft...");

                if (raft.RestrictToPipelineRafts_Indicator)
                {
                    LogSink.LogDebug(this, $"Raft {raft.Raft_Name} is pipeline-restricted; skipping discovery.");
                    continue;
                }

                try
                {
                    LogSink.LogDebug(this, $"Opening {raft.Raft_Name} raft...");

                    // Both skip options leave out release and credential setup, because the raft
                    // is opened here only to list and read items.
                    using (var openRaft = Factory.CreateRaft(raft.Raft_Id, OpenRaftOptions.SkipReleaseInitialization | OpenRaftOptions.SkipCredentialInitialization))
                    {
                        IEnumerable<RaftItem> scripts;
                        IEnumerable<RaftItem> dependencies;

                        if (openRaft is PipelineRaftRepository pipelineRepo)
                        {
                            // First throws when the map is empty, and the outer catch then logs
                            // that raft as an error.
                            var mappedEnvironment = pipelineRepo.GetEnvironmentRaftMap(null);
                            pipelineRepo.SetEnvironment(mappedEnvironment.Keys.First());
                            scripts = await openRaft.GetRaftItemsAsync(RaftItemType.Scripts);
                            dependencies = await openRaft.GetRaftItemsAsync(RaftItemType.Deployables);

                            foreach (var r in mappedEnvironment.Values)
                            {
                                using (var otherRepo = Factory.CreateRaft(r, OpenRaftOptions.SkipReleaseInitialization | OpenRaftOptions.SkipCredentialInitialization))
                                {
                                    // Only items found in every mapped raft survive, by RaftItem
                                    // equality; for example, {a,b,c} against {b,c,d} leaves {b,c}.
                                    // ToArray forces the intersection while otherRepo is still
                                    // open.
                                    scripts = scripts.Intersect(await otherRepo.GetRaftItemsAsync(RaftItemType.Scripts)).ToArray();
                                    dependencies = dependencies.Intersect(await otherRepo.GetRaftItemsAsync(RaftItemType.Deployables)).ToArray();
                                }
                            }
                        }
                        else
                        {
                            scripts = await openRaft.GetRaftItemsAsync(RaftItemType.Scripts);
                            dependencies = await openRaft.GetRaftItemsAsync(RaftItemType.Deployables);
                        }

                        foreach (var script in scripts)
                        {
                            string description = null;

                            try
                            {
                                using (var source = await openRaft.OpenRaftItemAsync(RaftItemType.Scripts, script.ItemName, FileMode.Open, FileAccess.Read))
                                {
                                    // A script with compile errors is still recorded, with "Error:
                                    // " and the first error message as its description.
                                    var output = Compiler.Compile(source);
                                    if (output.Errors.Any())
                                        description = "Error: " + output.Errors.First().Message;
                                    else
                                        description = output.AdditionalHeaders.FirstOrDefault(s => s.StartsWith("Description "))?.Substring("Description ".Length);
                                }
                            }
                            catch (Exception ex)
                            {
                                // A read or compile failure for one script becomes that script's
                                // description, so the other scripts in the raft are still
                                // processed.
                                description = "Error reading: " + ex.Message;
                            }

                            discoveredItems.Add(new DiscoveredRaftItem(openRaft.RaftId, script.ItemType, script.ItemName, null, description));
                        }

                        foreach (var dep in dependencies)
                        {
                            string name = null, description = null;

                            // Only .ps1 deployables are parsed; other deployables are recorded
                            // with a null name and description. An exception here has no per-item
                            // catch, so it reaches the outer catch and ends discovery for the
                            // whole raft.
                            if (dep.ItemName.EndsWith(".ps1", StringComparison.OrdinalIgnoreCase))
                            {
                                using (var source = await openRaft.OpenRaftItemAsync(RaftItemType.Deployables, dep.ItemName, FileMode.Open, FileAccess.Read))
                                {
                                    // When parsing fails, name and description stay null.
                                    if (PowerShellScriptInfo.TryParse(new StreamReader(source), out var ps1dep))
                                    {
                                        name = ps1dep.Name;
                                        description = ps1dep.Description;
                                    }
                                }
                            }

                            discoveredItems.Add(new DiscoveredRaftItem(openRaft.RaftId, dep.ItemType, dep.ItemName, name, description));
                        }
                    }
                }
                catch (Exception ex)
                {
                    LogSink.LogError(this, $"Error reading raft {raft.Raft_Name}.", ex);
                }
            }

            return discoveredItems;
        }

        private sealed class DiscoveredRaftItem : IEquatable<DiscoveredRaftItem>
        {
            /// <summary>
            /// Column order matches the ordinals 0 to 4 used in GetRecord; a length of -1 makes
            /// Description_Text an NVarChar(max) column.
            /// </summary>
            private static readonly SqlMetaData[] metadata =
            [
                new SqlMetaData("Raft_Id", SqlDbType.Int),
                new SqlMetaData("RaftItemType_Code", SqlDbType.Int),
                new SqlMetaData("RaftItem_Name", SqlDbType.VarChar, 200),
                new SqlMetaData("DisplayName_Text", SqlDbType.NVarChar, 200),
                new SqlMetaData("Description_Text", SqlDbType.NVarChar, -1)
            ];

            public DiscoveredRaftItem(int raftId, RaftItemType itemType, string name, string displayName, string description)
            {
                this.RaftId = raftId;
                this.ItemType = itemType;
                this.Name = name;
                // Trimming and then NullIf turn whitespace-only or empty text into null, so only
                // null needs checking later.
                this.DisplayName = AH.NullIf(displayName?.Trim(), string.Empty);
                this.Description = AH.NullIf(description?.Trim(), string.Empty);
            }

            public int RaftId { get; }
            public RaftItemType ItemType { get; }
            public string Name { get; }
            public string DisplayName { get; }
            public string Description { get; }

            /// <summary>
            /// DisplayName and Description are ignored, so two items with different descriptions
            /// still count as duplicates.
            /// </summary>
            public bool Equals(DiscoveredRaftItem other)
            {
                if (other == null)
                    return false;

                return this.RaftId == other.RaftId
                    && this.ItemType == other.ItemType
                    && string.Equals(this.Name, other.Name, StringComparison.OrdinalIgnoreCase);
            }

            public override bool Equals(object obj) => this.Equals(obj as DiscoveredRaftItem);
            /// <summary>
            /// Names are hashed case-insensitively to match Equals, and a null name hashes as
            /// empty. For RaftId 1 and type code 2, 1&lt;&lt;20 OR 2&lt;&lt;28 gives 537919488
            /// before the XOR with the name hash.
            /// </summary>
            public override int GetHashCode() => (this.RaftId << 20 | (int)this.ItemType << 28) ^ StringComparer.OrdinalIgnoreCase.GetHashCode(this.Name ?? string.Empty);

            public SqlDataRecord GetRecord()
            {
                var record = new SqlDataRecord(metadata);
                record.SetInt32(0, this.RaftId);
                record.SetInt32(1, (int)this.ItemType);
                // Name is written as given, with no null check.
                record.SetString(2, this.Name);

                // The constructor has already turned empty text into null, so this check in
                // practice writes DBNull for a missing display name.
                if (!string.IsNullOrEmpty(this.DisplayName))
                    record.SetString(3, this.DisplayName);
                else
                    record.SetDBNull(3);

                if (!string.IsNullOrEmpty(this.Description))
                    record.SetString(4, this.Description);
                else
                    record.SetDBNull(4);

                return record;
            }
        }
    }
}
