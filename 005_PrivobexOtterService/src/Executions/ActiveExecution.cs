/*
 * Turns a stored execution record into a runnable object and runs it. CreateAsync checks the
 * record: a canceled record, an unknown type or a record that fails to load becomes a
 * CompletedExecution, which only writes error messages to the log and closes the execution.
 * Otherwise it returns a general, job or routine-configuration execution. ExecuteAsync runs the
 * subclass's ExecuteInternalAsync and then writes the optional Loupe event metric. Callers are
 * expected to call CreateAsync, then ExecuteAsync, then Dispose.
 */
using System.Diagnostics;
using Gibraltar.Agent.Metrics;
using Privobex.Data;
using Privobex.Diagnostics;
using Privobex.Otter.Data;
using static Privobex.Otter.Data.Tables;
using Privobex.Otter.Execution;
using Privobex.Otter.Jobs;
using Privobex.Serialization;

namespace Privobex.Otter.Service.Executions;

internal abstract class ActiveExecution : IDisposable
{
    /// <summary>
    /// Set only by CreateAsync, on a returned general, job or routine-configuration execution. It
    /// stays null on every CompletedExecution and whenever Loupe is disabled, so no metric is
    /// written for those.
    /// </summary>
    private ExecutionEventMetric? eventMetric;

    public abstract string Description { get; }

    public static async Task<ActiveExecution?> CreateAsync(Executions_Extended exec)
    {
        ArgumentNullException.ThrowIfNull(exec);

        // The job configuration is read here only to get the Simulation flag for the metric; if
        // there is no configuration, Simulation is false.
        JobConfiguration? jobConfiguration = null;
        if (exec.Job_Configuration != null)
            jobConfiguration = Persistence.DeserializeFromPersistedObjectXml<JobConfiguration>(exec.Job_Configuration, false);

        ExecutionEventMetric? eventMetric = null;
        if (Loupe.Enabled)
        {
            // The metric's stopwatch starts here, so its Duration covers loading as well as
            // running.
            eventMetric = new ExecutionEventMetric(exec, jobConfiguration?.Simulation ?? false);
        }

        // Cancellation is checked before any type dispatch, so a canceled execution of any type is
        // closed with status "E" without being loaded.
        if (exec.CanceledOn_Date != null)
            return CreateFailedExecution("Execution was canceled before it could be started.");

        if (exec.ExecutionType_Code == "G")
        {
            var generalExecution = await DB.Executions_GetExecutionAsync(exec.Execution_Id);
            if (generalExecution == null)
                return CreateFailedExecution($"Execution is type {exec.ExecutionType_Code} but does not have a corresponding manual execution.");

            return new ActiveGeneralExecution(generalExecution) { eventMetric = eventMetric };
        }

        // When both Job_Id and Server_Id are set, Job_Id wins.
        if (exec.Job_Id != null)
        {
            // Collects the messages produced while the job execution is created; if creation
            // returns null, they become the log of a CompletedExecution with status "E".
            var logger = new ProvisionalLogger();
            var execution = await ActiveJobExecution.CreateJobExecutionAsync(exec.Execution_Id, logger, exec.Job_Id.Value);
            if (execution == null)
                return new CompletedExecution(exec.Execution_Id, "E", logger.GetMessages());

            execution.eventMetric = eventMetric;
            return execution;
        }
        else if (exec.Server_Id != null)
        {
            var logger = new ProvisionalLogger();
            var execution = await ActiveRoutineConfigurationExecution.CreateRoutineConfigurationExecutionAsync(exec.Execution_Id, exec.Server_Id.Value, logger);
            if (execution == null)
            {
                // The server is taken off the active list, and the execution is closed with a null
                // status code rather than "E".
                ActiveRoutineConfigurationExecution.RemoveFromActiveList(exec.Server_Id.Value);
                return new CompletedExecution(exec.Execution_Id, null, logger.GetMessages());
            }

            // The creation messages are replayed only into script executions; other
            // routine-configuration executions do not receive them.
            if (execution is ActiveOtterScriptExecution scriptExecution)
            {
                foreach (var message in logger.GetMessages())
                    scriptExecution.Log(message);
            }

            execution.eventMetric = eventMetric;
            return execution;
        }
        else
        {
            return CreateFailedExecution($"Execution type {exec.ExecutionType_Code} is invalid.");
        }

        ActiveExecution CreateFailedExecution(string message)
        {
            return new CompletedExecution(exec.Execution_Id, "E", [new LogMessageEventArgs(MessageLevel.Error, message)]);
        }
    }
    public async Task ExecuteAsync()
    {
        try
        {
            await this.ExecuteInternalAsync();
        }
        finally
        {
            // This sits in finally, so the metric is written even when ExecuteInternalAsync
            // throws; Loupe.Enabled is checked again at write time.
            if (this.eventMetric != null && Loupe.Enabled)
                EventMetric.Write(this.eventMetric);
        }
    }
    public abstract ActiveExecutionStatus GetStatus();
    public abstract void Cancel();

    protected abstract Task ExecuteInternalAsync();

    public void Dispose()
    {
        this.Dispose(true);
        GC.SuppressFinalize(this);
    }

    /// <summary>
    /// The base version does nothing; subclasses that hold resources override it.
    /// </summary>
    protected virtual void Dispose(bool disposing)
    {
    }

    private sealed class CompletedExecution : ActiveExecution
    {
        private readonly int executionId;
        private readonly List<IMessage> messages;
        private readonly string? statusCode;

        public CompletedExecution(int executionId, string? statusCode, IEnumerable<IMessage> messages)
        {
            this.executionId = executionId;
            this.statusCode = statusCode;
            // The messages are copied into a list so the sequence is enumerated once, at
            // construction.
            this.messages = [.. messages];
        }

        public override string Description => $"Execution ({this.executionId})";

        public override void Cancel()
        {
        }

        protected override async Task ExecuteInternalAsync()
        {
            using var db = new DB.Context();
            try
            {
                // Opens a log scope stamped with the current UTC time, then writes the stored
                // messages under the returned id.
                var id = await db.Executions_CreateLogScopeAsync(this.executionId, Array.Empty<byte>(), null, DateTime.UtcNow, null);
                var logId = id.Value;

                BatchLogger.WriteLogMessages(db, this.executionId, logId, this.messages, null);
            }
            finally
            {
                // This is in finally, so the execution is closed with the chosen status code even
                // if writing the log fails.
                await db.Executions_CompleteExecutionAsync(this.executionId, null, this.statusCode);
            }
        }

        /// <summary>
        /// A finished execution has no progress to report.
        /// </summary>
        public override ActiveExecutionStatus GetStatus() => new(null, null);
    }

    [EventMetric("Privobex", "Tasks", "Execution")]
    private sealed class ExecutionEventMetric
    {
        private readonly Stopwatch stopwatch = Stopwatch.StartNew();

        [EventMetricValue(nameof(StartTime), SummaryFunction.Count, null, Caption = "Start Time")]
        public DateTimeOffset StartTime { get; } = DateTimeOffset.Now;

        public ExecutionEventMetric(Executions_Extended exec, bool simulation)
        {
            // For "G" executions the type name comes from the record itself; other codes are
            // mapped to a name through the ExecutionType domain.
            this.ExecutionType = exec.ExecutionType_Code == "G" ? exec.ExecutionType_Name! : Privobex.Otter.Data.Domains.ExecutionType.GetName(exec.ExecutionType_Code);
            this.Simulation = simulation;
        }

        [EventMetricInstanceName]
        [EventMetricValue(nameof(ExecutionType), SummaryFunction.Count, null, Caption = "Execution Type")]
        public string ExecutionType { get; }

        /// <summary>
        /// Read when the metric is written, at the end of ExecuteAsync, so it measures from
        /// creation to completion.
        /// </summary>
        [EventMetricValue(nameof(Duration), SummaryFunction.Average, "ms")]
        public TimeSpan Duration => this.stopwatch.Elapsed;

        [EventMetricValue(nameof(Simulation), SummaryFunction.Count, null)]
        public bool Simulation { get; }
    }
}
