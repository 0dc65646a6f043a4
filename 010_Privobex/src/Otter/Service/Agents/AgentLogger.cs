/*
 * Writes agent log entries to the execution log tables in the background. QueueLogEntry puts each
 * entry on a concurrent queue and starts a writer task. The writer takes the semaphore without
 * waiting, so at most one writer drains the queue at a time and any others return at once. For
 * each entry it gets a log ID and creates or updates the log header from the owning AgentManager's
 * agent, group, server and job. It then writes one row holding the truncated message and optional
 * HTML details.
 */
using System;
using System.Collections.Concurrent;
using System.Data.SqlTypes;
using System.Threading;
using System.Threading.Tasks;
using Privobex.ExecutionEngine;
using Privobex.ExecutionEngine.Executer;
using Privobex.Otter.Data;
using Privobex.Otter.Data.Domains;
using Privobex.Serialization;

namespace Privobex.Otter.Service.Agents
{
    internal sealed class AgentLogger
    {

        private readonly AgentManager manager;
        private readonly ConcurrentQueue<QueuedEntry> queue = new ConcurrentQueue<QueuedEntry>();
        /// <summary>
        /// An initial count of 1 makes this a gate rather than a counter: whoever takes it drains
        /// the queue, and it is released only after the drain loop ends.
        /// </summary>
        private readonly SemaphoreSlim signal = new SemaphoreSlim(1);

        public AgentLogger(AgentManager manager)
        {
            this.manager = manager;
        }

        public void QueueLogEntry(int executionId, LogEntry logEntry)
        {
            var queued = new QueuedEntry();
            queued.ExecutionId = executionId;
            queued.LogEntry = logEntry;
            
            // The entry is enqueued before the writer starts, so either the writer started here or
            // one already draining will find it.
            this.queue.Enqueue(queued);

            // No seed log ID is passed, so every entry gets a fresh ID from the database.
            Task.Run(() => this.WriteEntries(null));
        }

        private async Task WriteEntries(long? seed)
        {
            // A zero timeout returns false at once when another writer holds the gate; that call
            // then ends, and its entry is left to the drain loop already running.
            if (await signal.WaitAsync(0))
            {
                try
                {
                    QueuedEntry entry;
                    while (this.queue.TryDequeue(out entry))
                    {
                        try
                        {
                            AgentManager manager = this.manager;
                            // A seed applies only to the first entry dequeued; clearing it makes
                            // every later entry in the same drain request a new ID.
                            long? id = seed;
                            seed = null;

                            if (id == null)
                                id = DB.ExecutionLogs_CreateExecutionLogID();

                            // A header is written for each entry, with zero record count and zero
                            // duration, tying the row to this agent's server and job and to the
                            // entry's execution ID.
                            DB.ExecutionLogs_CreateOrUpdateHeader(
                                ExecutionLog_Id: id,
                                Agent_Id: manager.AgentId,
                                AgentGroup_Id: manager.AgentGroupId,
                                Server_Id: manager.ServerId,
                                ServerLabel: manager.ConfiguredName,
                                Job_Id: manager.JobId,
                                Execution_Id: entry.ExecutionId,
                                ExpectedRecordCount: 0,
                                ExecutionArguments: null,
                                ExecutionArguments_RuntimeIndex: null,
                                DurationMilliseconds: 0
                            );

                            string message = entry.LogEntry.Message;
                            // Messages are cut to their first 8000 characters, so a 9500-character
                            // message is stored as characters 0 to 7999.
                            if (message.Length > 8000)
                                message = message.Substring(0, 8000);

                            var data = new SqlExecutionLogEntryCollection();
                            var row = data.AddNewRow();
                            row.ExecutionLog_Id = id;
                            row.ExecutionLog_Level = entry.LogEntry.Level.ToShortCode().ToString();
                            row.ExecutionLog_Serial = entry.LogEntry.Serial;
                            row.Message_Text = message;

                            // HTML details are optional; when present they are cut to 800000
                            // characters, and when null or empty Message_HTML is left unset.
                            if (!string.IsNullOrEmpty(entry.LogEntry.DetailsHtml))
                            {
                                var details = entry.LogEntry.DetailsHtml;

                                if (details.Length > 800000)
                                    details = details.Substring(0, 800000);

                                row.Message_HTML = details;
                            }

                            DB.ExecutionLogs_WriteEntries(
                                ExecutionLogEntries: data
                            );
                        }
                        catch (Exception ex)
                        {
                            // A failure on one entry is logged and the loop moves on to the next,
                            // so that entry is dropped rather than retried.
                            Logger.ErrorAsync("Error writing agent log: " + ex.ToString());
                        }
                    }
                }
                catch (Exception ex)
                {
                    Logger.ErrorAsync("Error writing agent logs: " + ex.ToString());
                }
                // The release comes after both catch blocks, so the gate is freed even when
                // writing fails.
                this.signal.Release();

                // An entry queued after the loop ended but before the release would otherwise wait.
                if (!this.queue.IsEmpty)
                    await Task.Run(() => this.WriteEntries(null));
            }
        }

        private sealed class QueuedEntry
        {
            public int ExecutionId { get; set; }
            
            public LogEntry LogEntry { get; set; }
        }

    }
}
