/*
 * Scans every raft for modules and scripts every four hours and writes a summary of each item to
 * the database. Modules are compiled to extract an error or a description header. Scripts are
 * summarized through the scripting layer. A failure on one item only changes that item's
 * description. A failure opening or listing a raft skips the rest of that raft, logs it, and keeps
 * any items already gathered. Items are deduplicated before being recorded in one call.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Privobex.Diagnostics;
using Privobex.ExecutionEngine.Parser.Processor;
using Privobex.Extensibility.RaftRepositories;
using Privobex.Extensibility.ScriptLanguages;
using Privobex.Otter.Data;
using Privobex.Otter.Data.TableTypes;
using Privobex.Otter.Rafts;

namespace Privobex.Otter.Service.TaskRunners
{
    [DisplayName("Raft Analyzer")]
    [Description("Performs routine maintenance on rafts and updates cached metadata about raft items.")]
    internal sealed class RaftAnalysisRunner : TaskRunnerWithLoupe
    {
        public override TimeSpan? TimedInterval => TimeSpan.FromHours(4);

        protected override async Task RunAsync(CancellationToken cancellationToken, object arguments)
        {
            this.LogDebug("Discovering raft items...");
            var items = await this.DiscoverAllItemsAsync();
            this.LogDebug($"Discovered {items.Count} items.");

            this.LogDebug("Recording discovered items in database...");
            // Every discovered item is mapped to a table-type row and passed to the database
            // together.
            await DB.Rafts_RecordDiscoveredItemsAsync(items.Select(i => i.GetRecord()));
            this.LogDebug("Items recorded.");
        }

        private async Task<HashSet<DiscoveredRaftItem>> DiscoverAllItemsAsync()
        {
            // The HashSet drops items with the same raft, type and case-insensitive name. The
            // first one added is kept, because Add does not replace an existing entry.
            var items = new HashSet<DiscoveredRaftItem>();

            var rafts = await DB.Rafts_GetRaftsAsync();
            foreach (var raftData in rafts)
            {
                this.LogDebug("Analyzing " + raftData.Raft_Name + " raft...");

                try
                {
                    this.LogDebug("Opening " + raftData.Raft_Name + " raft...");
                    using (var raft = Factory.CreateRaft(raftData.Raft_Id))
                    {
                        // Both listings are fetched before any item is read, so a listing failure
                        // for either type skips the whole raft.
                        var modules = await raft.GetRaftItemsAsync(RaftItemType.Module);
                        var scripts = await raft.GetRaftItemsAsync(RaftItemType.Script);

                        foreach (var template in modules)
                        {
                            string summary = null;
                            System.IO.Stream stream = null;
                            try
                            {
                                var item = await raft.GetRaftItemAsync(RaftItemType.Module, template.ItemName);
                                stream = item.OpenRead();

                                // A compile with errors records only the first error message as
                                // the description.
                                var output = Privobex.ExecutionEngine.Parser.Compiler.Compile(stream);
                                if (output.Errors.Any())
                                {
                                    summary = "Error: " + output.Errors.First().Message;
                                }
                                else
                                {
                                    // Substring(12) strips the 12-character "Description " prefix.
                                    // A header "Description Deploys site" yields "Deploys site",
                                    // and no such header yields null.
                                    summary = output.AdditionalHeaders.FirstOrDefault(s => s.StartsWith("Description "))?.Substring(12);
                                }
                            }
                            catch (Exception ex)
                            {
                                // Read or compile exceptions become the description text instead
                                // of aborting the raft, and the finally block still disposes any
                                // opened stream.
                                summary = "Error reading: " + ex.Message;
                            }
                            finally
                            {
                                stream?.Dispose();
                            }

                            // No display name is discovered for modules or scripts, so it is
                            // always null here.
                            items.Add(new DiscoveredRaftItem(raft.RaftId, template.ItemType, template.ItemName, displayName: null, description: summary));
                        }

                        foreach (var script in scripts)
                        {
                            var scriptId = new RaftItemId(raftData.RaftId(), RaftItemType.Script, script.ItemName);

                            ScriptInfo summ = null;
                            try
                            {
                                summ = Scripting.GetScriptInfo(script);

                                // A script with a load error is still recorded with whatever
                                // summary GetScriptInfo produced. The error is only logged as a
                                // warning.
                                if (summ.LoadError != null)
                                    this.LogWarning($"Error while parsing script {scriptId}: {summ.LoadError.Message}.");

                            }
                            catch (Exception ex)
                            {
                                this.LogWarning($"Error parsing script {scriptId}: {ex.Message}.");
                            }

                            // If GetScriptInfo threw, the script is recorded with a null
                            // description.
                            items.Add(new DiscoveredRaftItem(raft.RaftId, script.ItemType, script.ItemName, displayName: null, description: summ?.Summary));
                        }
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
        /// Identity is raft id, item type and case-insensitive name. Display name and description
        /// do not affect equality.
        /// </summary>
        private sealed class DiscoveredRaftItem : IEquatable<DiscoveredRaftItem>
        {
            public DiscoveredRaftItem(int raftId, RaftItemType itemType, string name, string displayName, string description)
            {
                this.RaftId = raftId;
                this.ItemType = itemType;
                this.Name = name;
                // Trimming and then mapping an empty result to null means a whitespace-only value
                // is stored as null.
                this.DisplayName = AH.NullIf(displayName?.Trim(), string.Empty);
                this.Description = AH.NullIf(description?.Trim(), string.Empty);
            }

            public int RaftId { get; }
            public RaftItemType ItemType { get; }
            public string Name { get; }
            public string DisplayName { get; }
            public string Description { get; }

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
            /// The raft id is shifted into the upper bits and the type into the top bits, then
            /// XORed with a case-insensitive name hash. Names differing only in case therefore hash
            /// alike, which Equals requires.
            /// </summary>
            public override int GetHashCode() => ((int)this.RaftId << 20 | (int)this.ItemType << 28) ^ StringComparer.OrdinalIgnoreCase.GetHashCode(this.Name ?? string.Empty);

            /// <summary>
            /// Copies the item into the row shape that the database recording call accepts.
            /// </summary>
            public DiscoveredRaftItemEntry GetRecord()
            {
                return new DiscoveredRaftItemEntry
                {
                    Raft_Id = this.RaftId,
                    RaftItemType_Code = (int)this.ItemType,
                    RaftItem_Name = this.Name,
                    DisplayName_Text = this.DisplayName,
                    Description_Text = this.Description
                };
            }
        }
    }
}
