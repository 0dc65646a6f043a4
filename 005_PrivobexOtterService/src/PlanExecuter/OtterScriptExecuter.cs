/*
 * Runs a compiled script plan in up to two passes and acts as the host that the ExecuterThread
 * calls back into for each action, context switch, template, variable and global lock. In the
 * collect pass, each operation reads the current configuration, compares it with its template and
 * records drift. In the later pass, operations run only where drift or a directive requires it, or
 * all of them in ExecuteOnly mode. The collect pass fills runStates, runStatements, driftedRoles
 * and skippedRoles, and the execution pass reads them; the collectPass flag selects which behavior
 * ExecuteActionAsync and role switching use. Nested executers from CreateNested share the parent's
 * settings, raft and log scope, and only the top-level instance stores server configurations,
 * deletes agent temp directories and disposes shared resources.
 */
#nullable enable

using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using Gibraltar.Agent.Metrics;
using Privobex.Agents;
using Privobex.Diagnostics;
using Privobex.Documentation;
using Privobex.Extensibility;
using Privobex.Extensibility.Configurations;
using Privobex.Extensibility.Credentials;
using Privobex.Extensibility.Operations;
using Privobex.Extensibility.RaftRepositories;
using Privobex.Extensions.Credentials;
using Privobex.ExecutionEngine;
using Privobex.ExecutionEngine.Executer;
using Privobex.ExecutionEngine.Mapping;
using Privobex.ExecutionEngine.Parser.Processor;
using Privobex.ExecutionEngine.Variables;
using Privobex.Otter;
using Privobex.Otter.Execution;
using Privobex.Otter.Extensibility.Agents;
using Privobex.Otter.Extensions.Agents.Local;
using Privobex.Otter.Plans;
using Privobex.Otter.Variables;
using Privobex.Serialization;
using static Privobex.Otter.Data.DB;

namespace Privobex.Otter.Service.PlanExecuter
{
    /// <summary>
    /// One instance serves one execution id. RunAsync must be called once before GetStatus, Log or
    /// the nested-script members return anything meaningful, because the executer thread and root
    /// context are created inside it.
    /// </summary>
    internal sealed class OtterScriptExecuter : IExecutionHostEnvironment, ILogSink, IExtendedContextSetter, IHasNamespacedTemplates, IGlobalLockProvider, INestedOtterScript
    {
        /// <summary>
        /// Cancel cancels this source. Its token is passed to the agent lookup in
        /// InitializeExecuterAsync, and only the top-level instance disposes it, during cleanup.
        /// </summary>
        internal readonly CancellationTokenSource globalCancellation = new();
        internal readonly object logLock = new();
        private readonly ScopedStatementBlock plan;
        /// <summary>
        /// Keyed by action statement plus the hash of an ensure operation's inputs. The same
        /// statement reached with different inputs, for example inside a loop, gets separate
        /// entries. The collect pass raises the expected count and the execution pass raises the
        /// actual count.
        /// </summary>
        private readonly ConcurrentDictionary<OperationRunStateKey, OperationRunState> runStates = [];
        /// <summary>
        /// Statements that drifted or that execute without collecting. IsExecutionRequiredForGroup
        /// treats a block as needing execution when any of its direct action statements is in this
        /// set, so the whole block runs again and not only the drifted action.
        /// </summary>
        private readonly HashSet<ActionStatement> runStatements = [];
        /// <summary>
        /// One collector per server id, created on first use by GetPersistenceContext and written
        /// to the database during top-level cleanup.
        /// </summary>
        private readonly ConcurrentDictionary<int, ServerConfigurationCollector> serverConfigs = [];
        /// <summary>
        /// Working directory per agent, filled by InitializeAgentAsync. Every access takes a lock
        /// on the dictionary itself because agent setup can happen from concurrent context
        /// switches.
        /// </summary>
        private readonly Dictionary<OtterAgent, string> agentTempPaths = [];
        /// <summary>
        /// Cache of loaded templates by namespace and name. Null results are stored too, so a
        /// template that could not be found is not looked up again during this execution.
        /// </summary>
        private readonly Dictionary<TemplateKey, NamedTemplate> templates = [];
        /// <summary>
        /// Null means server context switching is not restricted; when set, names are matched
        /// case-insensitively.
        /// </summary>
        private readonly HashSet<string>? allowedServerContexts;
        /// <summary>
        /// Role ids that showed drift during collection. Role switching reads them to skip roles
        /// whose dependencies drifted.
        /// </summary>
        private readonly SortedSet<int> driftedRoles = [];
        /// <summary>
        /// Role ids whose collection was skipped because a dependency drifted or was itself
        /// skipped. In the execution pass these roles always count as needing execution, since they
        /// were never compared.
        /// </summary>
        private readonly SortedSet<int> skippedRoles = [];
        private readonly string defaultRaftName;
        private readonly Lazy<RaftRepository2?> raft;
        /// <summary>
        /// Loaded once, on first role switch in a collect pass. It maps a role name,
        /// case-insensitively, to the id and name of each role it depends on.
        /// </summary>
        private readonly Lazy<ILookup<string, (int id, string name)>> roleDependenciesLookup = new(GetAllRoleDepenencies);
        private readonly ScopedExecutionLog rootExecutionLog;
        /// <summary>
        /// Maps a held lock name to the sequence number obtained when entering it, which
        /// ReleaseLock needs to release the right queue entry.
        /// </summary>
        private readonly ConcurrentDictionary<string, int> acquiredGlobalLocks = new(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Passed unchanged to every ServerConfigurationCollector; null means no role limit.
        /// </summary>
        private readonly HashSet<int>? limitCollectionToRoleIds;
        /// <summary>
        /// Rebuilt by InitializeExecuterAsync for each pass, and exposed to the engine as
        /// DefaultExternalContext.
        /// </summary>
        private OperationExecutionContext? rootContext;
        /// <summary>
        /// Replaced for each pass, so GetStatus and Log reflect the pass currently running.
        /// </summary>
        private ExecuterThread? executer;
        private bool driftDetected;
        private bool serverLocked;
        /// <summary>
        /// collectPass starts true and is set false only just before the execution pass is
        /// initialized. anyCollects becomes true when any collecting operation is reached, even if
        /// it then returns no configuration.
        /// </summary>
        private bool collectPass = true, anyCollects;
        /// <summary>
        /// Non-null only for nested executers; RunAsync uses it to choose between full cleanup and
        /// disposing just the server manager.
        /// </summary>
        private readonly ScriptProcessorOutput? nestedOutput;
        /// <summary>
        /// Set through INestedOtterScript.SetAdditionalVariables; TryGetGlobalVariableAsync
        /// consults it before any cascaded lookup.
        /// </summary>
        private Dictionary<RuntimeVariableName, IRuntimeVariable>? nestedVariables;
        /// <summary>
        /// Top-level constructor; it validates the plan, copies the optional filters into sets and
        /// opens the root execution log.
        /// </summary>
        public OtterScriptExecuter(
            int executionId,
            ScopedStatementBlock plan,
            PlanExecutionMode mode,
            bool simulation,
            string defaultRaftName,
            IOtterContext rootContext,
            IEnumerable<string>? allowedServerContexts,
            IEnumerable<IMessage> initialMessages,
            IEnumerable<int>? limitCollectionToRoleIds = null
        )
        {
            this.ExecutionId = executionId;
            this.plan = plan ?? throw new ArgumentNullException(nameof(plan));
            this.Mode = mode;
            this.Simulation = simulation;

            if (allowedServerContexts != null)
                this.allowedServerContexts = new HashSet<string>(allowedServerContexts, StringComparer.OrdinalIgnoreCase);

            this.DefaultRootContext = rootContext;
            // A null raft name falls back to the default raft name, and that name is used for
            // template namespaces and for creating the raft.
            this.defaultRaftName = defaultRaftName ?? RaftRepository2.DefaultName;
            // The raft repository is created only when Raft is first read, and cleanup disposes it
            // only if it was created.
            this.raft = new(() => Factory.CreateRaft(this.defaultRaftName));

            this.rootExecutionLog = ScopedExecutionLog.Create(executionId);

            if (limitCollectionToRoleIds != null)
                this.limitCollectionToRoleIds = new HashSet<int>(limitCollectionToRoleIds);

            // Initial messages go into their own "Initialization" child scope, which is disposed
            // right away so it is complete before any pass begins.
            using (var initLog = this.rootExecutionLog.CreateChildScope("Initialization"))
            {
                initLog.Log(initialMessages);
            }
        }

        /// <summary>
        /// Nested constructor. It copies mode, simulation, filters and raft name from the parent
        /// and writes into the scope that is current in the calling context. That scope must be a
        /// ServiceScopedLogger, or the cast throws InvalidCastException.
        /// </summary>
        private OtterScriptExecuter(
            OtterScriptExecuter parent,
            ScriptProcessorOutput output,
            OperationExecutionContext context
        )
        {
            this.ExecutionId = parent.ExecutionId;
            this.nestedOutput = output;
            this.plan = output.Script;
            this.Mode = parent.Mode;
            this.Simulation = parent.Simulation;
            this.allowedServerContexts = parent.allowedServerContexts;
            this.DefaultRootContext = context;
            this.defaultRaftName = parent.defaultRaftName;
            // The Lazy itself is shared, so parent and nested executers use one raft instance,
            // created at most once.
            this.raft = parent.raft;
            this.limitCollectionToRoleIds = parent.limitCollectionToRoleIds;
            this.rootExecutionLog = ((ServiceScopedLogger)context.CurrentLogScope!).Scope;
        }

        public int ExecutionId { get; }
        public bool Simulation { get; }
        public PlanExecutionMode Mode { get; }
        /// <summary>
        /// Each executer, nested ones included, owns its own server manager and disposes it at the
        /// end of RunAsync.
        /// </summary>
        public ExecutionServerManager ServerManager { get; } = new();
        public IOtterContext? DefaultRootContext { get; }
        public RaftRepository2? Raft => this.raft.Value;
        /// <summary>
        /// Null until RunAsync has initialized the first pass.
        /// </summary>
        object? IExecutionHostEnvironment.DefaultExternalContext => this.rootContext;

        ScriptProcessorOutput? INestedOtterScript.CompiledScript => this.nestedOutput;

        /// <summary>
        /// Returns whether drift was detected and a one-letter status code, "S", "W" or "E".
        /// Collection runs unless the mode is ExecuteOnly. Execution runs only when the mode allows
        /// it, collection left no error, and either the mode is ExecuteOnly or some run state
        /// expects a run. The finally block runs on every return path, the early error returns
        /// included.
        /// </summary>
        public async Task<(bool DriftDetected, string ExecutionStatusCode)> RunAsync()
        {
            try
            {
                // The executer built here is also the one whose status the later checks read when
                // collection is skipped in ExecuteOnly mode, so the phase decision below always
                // has an executer to inspect.
                var collectScope = await this.InitializeExecuterAsync("Collect Phase");
                if (this.Mode != PlanExecutionMode.ExecuteOnly)
                {
                    collectScope.Log(LogLevel.Debug, "Beginning collection run...");

                    try
                    {
                        await this.executer!.ExecuteAsync();
                        // A collect pass that reached no collecting operation counts as an error
                        // even if the thread itself finished normally; drift is reported as false
                        // here.
                        if (!this.anyCollects)
                        {
                            collectScope.Log(LogLevel.Error, "No Collect or Ensure operations were executed during the collection phase.");
                            return (false, "E");
                        }
                    }
                    catch (Exception ex)
                    {
                        // ExecutionFailureException gets no extra line here; any other exception
                        // gets a one-line summary before the run ends with "E".
                        if (ex is not ExecutionFailureException)
                            collectScope.Log(LogLevel.Error, "An unhandled error occurred during collection phase: " + ex.Message + ". See the error logs for more details.");

                        return (this.driftDetected, "E");
                    }

                    switch (this.executer!.CurrentStatus)
                    {
                        case ExecutionStatus.Normal:
                            collectScope.Log(LogLevel.Information, "Collection run succeeded.");
                            break;
                        case ExecutionStatus.Warning:
                            collectScope.Log(LogLevel.Warning, "Collection run succeeded with warnings.");
                            break;
                        case ExecutionStatus.Error:
                        case ExecutionStatus.Fault:
                            collectScope.Log(LogLevel.Error, "Collection run failed.");
                            break;
                    }

                }
                // Order matters. CollectOnly never executes, an error or fault status blocks
                // execution, and only then are ExecuteOnly mode or pending run states checked.
                if (this.Mode == PlanExecutionMode.CollectOnly)
                {
                    using var log = this.rootExecutionLog.CreateChildScope("Remediate Drift Phase");
                    log.LogDebug("Execution phase will not run in CollectOnly mode.");
                }
                else if (this.executer!.CurrentStatus >= ExecutionStatus.Error)
                {
                    using var log = this.rootExecutionLog.CreateChildScope("Remediate Drift Phase");
                    log.LogDebug("Execution phase will not run due to error state.");
                }
                else if (this.Mode == PlanExecutionMode.ExecuteOnly || this.runStates.Values.Any(a => a.ExpectedRunCount > 0))
                {
                    // Must be cleared before the new executer starts, because ExecuteActionAsync
                    // and role switching check this flag on every call.
                    this.collectPass = false;
                    var execScope = await this.InitializeExecuterAsync(this.Mode == PlanExecutionMode.ExecuteOnly ? "Execution" : "Remediate Drift");
                    execScope.Log(LogLevel.Debug, "Beginning execution run...");
                    try
                    {
                        await this.executer!.ExecuteAsync();
                    }
                    catch (Exception ex)
                    {
                        if (ex is not ExecutionFailureException)
                            execScope.Log(LogLevel.Error, "An unhandled error occurred during execution phase: " + ex.Message + ". See the error logs for more details.");

                        return (this.driftDetected, "E");
                    }

                    switch (this.executer!.CurrentStatus)
                    {
                        case ExecutionStatus.Normal:
                            execScope.Log(LogLevel.Information, "Execution run succeeded.");
                            break;
                        case ExecutionStatus.Warning:
                            execScope.Log(LogLevel.Warning, "Execution run succeeded with warnings.");
                            break;
                        case ExecutionStatus.Error:
                        case ExecutionStatus.Fault:
                            execScope.Log(LogLevel.Error, "Execution run failed.");
                            break;
                    }
                }
                else
                {
                    using var log = this.rootExecutionLog.CreateChildScope("Remediate Drift Phase");
                    log.LogInformation("No configuration drift detected; skipping execution run.");
                }

                // The status comes from the last executer created. GetDbExecutionStatus throws for
                // any status it does not map, and that exception still passes through the finally
                // block.
                return (this.driftDetected, GetDbExecutionStatus(this.executer!.CurrentStatus));
            }
            finally
            {
                // Only the top-level executer stores configuration, cleans up agents and disposes
                // shared resources; nested executers share the parent's log and only dispose their
                // own server manager.
                if (this.nestedOutput == null)
                {
                    using var cleanupLog = this.rootExecutionLog.CreateChildScope("Cleanup & Finalization");

                    // Configurations are recorded only when a collect pass could have run and the
                    // run is not simulated. Each server is stored separately, so one failure is
                    // logged and the rest are still written.
                    if (this.Mode != PlanExecutionMode.ExecuteOnly && !this.Simulation)
                    {
                        using var db = new Context();
                        foreach (var serverConfig in this.serverConfigs)
                        {
                            try
                            {
                                cleanupLog.LogDebug($"Recording configuration for server (ID=#{serverConfig.Key})...");
                                await serverConfig.Value.StoreAsync(db, serverConfig.Key, this.ExecutionId);
                                cleanupLog.LogDebug($"Configuration for server (ID=#{serverConfig.Key}) recorded.");
                            }
                            catch (Exception ex)
                            {
                                cleanupLog.LogError($"Error recording configuration for server (ID=#{serverConfig.Key}): {ex}");
                            }
                        }
                    }

                    // Errors from agent cleanup are swallowed so that disposal and log completion
                    // below still happen.
                    try
                    {
                        await this.CleanupAgentsAsync(cleanupLog);
                    }
                    catch
                    {
                    }

                    // Server manager first, then the raft only if it was created, then the
                    // cancellation source, and finally the log, so that cleanup messages written
                    // before this point are included.
                    this.ServerManager?.Dispose();
                    if (this.raft.IsValueCreated)
                        this.raft.Value?.Dispose();
                    this.globalCancellation.Dispose();
                    await this.rootExecutionLog.CompleteAllAsync();
                }
                else
                {
                    // A nested executer leaves the shared raft, cancellation and log to its
                    // parent.
                    this.ServerManager?.Dispose();
                }
            }
        }

        /// <summary>
        /// Cancels the shared token and the current thread; before RunAsync there is no thread and
        /// only the token is canceled.
        /// </summary>
        public void Cancel()
        {
            this.globalCancellation.Cancel();
            this.executer?.Cancel();
        }

        public ExecuterThreadStatus? GetStatus()
        {
            return this.executer?.GetDetailedStatus();
        }

        /// <summary>
        /// The output must carry a compiled script, otherwise ArgumentException is thrown. The
        /// nested executer runs that script under the given context.
        /// </summary>
        public OtterScriptExecuter CreateNested(
            ScriptProcessorOutput output,
            OperationExecutionContext context)
        {
            ArgumentNullException.ThrowIfNull(output);
            if (output.Script == null)
                throw new ArgumentException("Script property in output was null.");

            return new OtterScriptExecuter(this, output, context);
        }

        /// <summary>
        /// With no parent the scope writes straight into rootExecutionLog; with a parent it becomes
        /// a child logger nested under that parent.
        /// </summary>
        private ActiveNamedScope CreateLogScope(ScopeIdentifier current, ActiveNamedScope? parent)
        {
            if (parent != null)
                return new ServiceScopedLogger(current, parent);
            else
                return new RootExecutionLogScope(this, current);
        }

        /// <summary>
        /// Messages arriving before a thread exists are dropped, and logging failures are swallowed
        /// so a logging problem never interrupts execution.
        /// </summary>
        public void Log(IMessage message)
        {
            try
            {
                var thread = this.executer;
                if (thread?.RootLogScope != null)
                    thread.RootLogScope.Log(message.Level, message.Message);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Checks the cache under the lock, loads outside it, then checks again before adding. Two
        /// concurrent callers for the same key may both load, but the first result stored is
        /// returned to both. The cache key uses the template's namespace or the default raft name,
        /// while the item itself is read from the context's Raft by template name.
        /// </summary>
        public async Task<NamedTemplate?> TryGetGlobalTemplateAsync(QualifiedName templateName, IExecuterContext context)
        {
            if (templateName == null)
                throw new ArgumentNullException(nameof(templateName));

            // The executer context's external context must implement IOtterContext here, or the
            // cast throws.
            var otterContext = (IOtterContext)context.ExternalContext!;

            var key = new TemplateKey(templateName.Namespace ?? this.defaultRaftName, templateName.Name);
            lock (this.templates)
            {
                if (this.templates.TryGetValue(key, out var template))
                    return template;
            }

            var loadedTemplate = await TryLoadNamedTemplateFromRaftItemAsync();

            lock (this.templates)
            {
                if (this.templates.TryGetValue(key, out var template))
                    return template;

                // Add cannot hit a duplicate key because the second check ran under the same lock.
                this.templates.Add(key, loadedTemplate);
            }

            return loadedTemplate;

            async Task<NamedTemplate?> TryLoadNamedTemplateFromRaftItemAsync()
            {
                try
                {
                    var raft = otterContext.Raft;
                    if (raft == null)
                        return null;

                    var item = await raft.GetRaftItemAsync(RaftItemType.Module, key.TemplateName);
                    if (item == null)
                        return null;

                    using (var stream = item.OpenRead())
                    {
                        var compiled = Privobex.ExecutionEngine.Parser.Compiler.Compile(stream);
                        // A module is accepted only if it compiles to exactly one template whose
                        // name equals the last path segment, case-insensitively. For
                        // "folder/Setup", the module must define a single template named "Setup".
                        if (compiled.Script != null && compiled.Script.Templates.Count == 1)
                        {
                            var name = templateName.Name;
                            var nameIndex = name.LastIndexOfAny(['/', '\\']);
                            if (nameIndex >= 0)
                                name = name[(nameIndex + 1)..];

                            if (string.Equals(compiled.Script.Templates.Values.First().Name, name, StringComparison.OrdinalIgnoreCase))
                                return compiled.Script.Templates.Values.First();
                        }
                    }
                }
                catch (FileNotFoundException)
                {
                }

                return null;
            }
        }
        /// <summary>
        /// Null or empty names throw ArgumentNullException; otherwise the string is parsed into a
        /// qualified name and handled by the overload above.
        /// </summary>
        public Task<NamedTemplate?> TryGetGlobalTemplateAsync(string templateName, IExecuterContext context)
        {
            if (string.IsNullOrEmpty(templateName))
                throw new ArgumentNullException(nameof(templateName));

            return this.TryGetGlobalTemplateAsync(QualifiedName.Parse(templateName), context);
        }

        /// <summary>
        /// Variables supplied to a nested script win. Otherwise the variable is resolved by
        /// cascading through the context's server, environment and role ids. If the variable asks
        /// for evaluation, each value is expanded, with scalars parsed as processed strings and
        /// other values converted directly.
        /// </summary>
        public async Task<IRuntimeVariable?> TryGetGlobalVariableAsync(RuntimeVariableName variableName, IExecuterContext context)
        {
            if (this.nestedVariables != null && this.nestedVariables.GetValueOrDefault(variableName) is IRuntimeVariable v)
                return v;

            var ctx = context.ExternalContext as IOtterContext;

            // When the external context is not an IOtterContext, every scope id passed is null.
            var variable = OtterVariable.GetCascadedVariable(variableName.Name, ctx?.ServerId, ctx?.EnvironmentId, ctx?.ServerRoleId, true, true);
            if (variable?.EvaluateVariables == true)
            {
                // Evaluation needs the external context to be an OperationExecutionContext, which
                // this cast assumes whenever EvaluateVariables is true.
                var execContext = ((OperationExecutionContext)context.ExternalContext!).WithExecuterContext(context);

                await variable.ExpandValueAsync(v => (v.ValueType == RuntimeValueType.Scalar
                    ? ProcessedString.Parse(v.AsString()!)
                    : ProcessedString.FromRuntimeValue(v)).EvaluateValueAsync(new ExecutionVariableEvaluationContext(execContext, context))
                );
            }

            return variable;
        }

        /// <summary>
        /// Parses the expression and evaluates it against the caller's operation context, with
        /// optional extra variables visible during evaluation.
        /// </summary>
        public static ValueTask<RuntimeValue> EvaluateExpressionAsync(string expression, IExecuterContext context, IReadOnlyDictionary<string, RuntimeValue>? additionalVariables = null)
        {
            var processedString = ProcessedString.Parse(expression);
            var execContext = ((OperationExecutionContext)context.ExternalContext!).WithExecuterContext(context);
            return processedString.EvaluateValueAsync(new ExecutionVariableEvaluationContext(execContext, context, additionalVariables));
        }

        /// <summary>
        /// Starts a delete for every recorded agent while holding the lock, empties the map, and
        /// returns a task for all of them. A second call finds nothing left to clean.
        /// </summary>
        private Task CleanupAgentsAsync(ScopedExecutionLog cleanupLog)
        {
            lock (this.agentTempPaths)
            {
                var tasks = new Task[this.agentTempPaths.Count];
                int index = 0;
                foreach (var pair in this.agentTempPaths)
                    tasks[index++] = CleanupAgentAsync(pair.Key, pair.Value, cleanupLog);

                this.agentTempPaths.Clear();
                return Task.WhenAll(tasks);
            }
        }

        /// <summary>
        /// Agents without file operations are skipped. Failures are logged as warnings and never
        /// rethrown, so one agent cannot stop the cleanup of the others.
        /// </summary>
        private static async Task CleanupAgentAsync(OtterAgent agent, string tempPath, ScopedExecutionLog log)
        {
            try
            {
                log.LogDebug($"Cleaning up temporary files on {agent.GetDescription()}...");

                if (agent.TryGetService<IFileOperationsExecuter>() is { } fileOps)
                    await FileOperationsExecuter.DeleteDirectoryAsync(fileOps, tempPath);
            }
            catch (Exception ex)
            {
                log.LogWarning($"Unable to delete temporary directory \"{tempPath}\" on {agent.GetDescription()}: {ex.Message}");
            }
        }
        /// <summary>
        /// An agent and working directory are set up only when the root context names a server. The
        /// plan is wrapped in an anonymous block whose description becomes the phase name shown as
        /// the root log scope, which is returned to the caller.
        /// </summary>
        private async Task<ActiveNamedScope> InitializeExecuterAsync(string logScopeName)
        {
            var agent = (OtterAgent?)null;
            var fileOps = (string?)null;

            if (this.DefaultRootContext.ServerId.HasValue)
            {
                agent = await this.ServerManager.GetAgentAsync(this.DefaultRootContext.ServerId.Value, this.Simulation, cancellationToken: this.globalCancellation.Token);
                fileOps = await this.InitializeAgentAsync(agent);
            }

            this.rootContext = new OperationExecutionContext(agent, fileOps, this, null);
            this.executer = new ExecuterThread(new AnonymousBlockStatement(new ScopedStatementBlock(new[] { new AnonymousBlockStatement(this.plan) { Description = logScopeName } })), this);

            return this.executer.RootLogScope;
        }
        /// <summary>
        /// Returns the cached path for the agent if present. Otherwise it asks the agent for its
        /// base working directory and appends "_E" plus the execution id, so execution 42 uses a
        /// child directory named "_E42".
        /// </summary>
        private async Task<string?> InitializeAgentAsync(OtterAgent? agent)
        {
            lock (this.agentTempPaths)
            {
                if (this.agentTempPaths.GetValueOrDefault(agent) is { } t)
                    return t;
            }

            // The lookup happens outside the lock, so two concurrent calls for one agent can both
            // compute a path; the later write replaces the earlier one.
            var fileOps = agent.TryGetService<IFileOperationsExecuter>();
            // Without file operations nothing is cached, so the lookup is repeated the next time
            // this agent is initialized.
            if (fileOps == null)
                return null;

            string? path = await fileOps.GetBaseWorkingDirectoryAsync();
            // An empty base directory fails the action instead of creating paths relative to
            // nothing.
            if (string.IsNullOrEmpty(path))
                throw new ExecutionFailureException("The agent does not have a valid execution temp path.");

            var tempPath = fileOps.CombinePath(path, "_E" + this.ExecutionId.ToString());

            lock (this.agentTempPaths)
                this.agentTempPaths[agent] = tempPath;

            return tempPath;
        }
        /// <summary>
        /// A block needs execution in a remediate pass if its role was skipped during collection,
        /// if the first execution directive found among the containing scopes with a non-null
        /// policy says AlwaysExecute, or if any direct action statement of the first containing
        /// scope was marked during collection.
        /// </summary>
        private bool IsExecutionRequiredForGroup(OperationExecutionContext context)
        {
            if (context.ServerRoleId != null)
            {
                lock (this.skippedRoles)
                {
                    if (this.skippedRoles.Contains(context.ServerRoleId.Value))
                        return true;
                }
            }

            if (context.ExecuterContext!.GetContainingScopes().Select(s => s.Parent)
                .OfType<ExecutionDirectiveStatement>()
                .Select(b => b.GetExecutionPolicy())
                .FirstOrDefault(p => p != null) == ExecutionPolicy.AlwaysExecute)
            {
                return true;
            }

            // Only action statements placed directly in this scope are checked; statements inside
            // nested blocks are not.
            var scope = context.ExecuterContext.GetContainingScopes().First();
            foreach (var statement in scope.Statements.OfType<ActionStatement>())
            {
                if (this.runStatements.Contains(statement))
                    return true;
            }

            return false;
        }

        /// <summary>
        /// Collects, stores and compares one operation's configuration, then registers it for the
        /// execution pass when it drifted or executes without collecting. Demo-mode agents use
        /// stored fake configurations instead of contacting the server.
        /// </summary>
        private async Task PerformCollection(ActionStatement actionStatement, ILogSink logger, Operation operation, OperationExecutionContext operationContext, OperationInputState? hash)
        {
            var collecting = operation as ICollectingOperation;
            var comparing = operation as IComparingOperation;
            var executing = operation as IExecutingOperation;
            var packages = operation as CollectPackagesOperation;
            bool anyConfiguration = false;
            PersistedConfiguration? collectedConfig = null;

#pragma warning disable VSTHRD108 // Assert thread affinity unconditionally. We don't need a thread here.
            // Demo mode applies only when the agent for this server is a LocalAgent with DemoMode
            // set.
            var isDemoMode = (await this.ServerManager.GetAgentAsync(operationContext.ServerName!, this.Simulation, operationContext.CancellationToken).ConfigureAwait(false) as LocalAgent)?.DemoMode ?? false;
#pragma warning restore VSTHRD108 // Assert thread affinity unconditionally

            bool isDrifted = false;
            using (var db = new Context())
            {
                if (collecting != null)
                {
                    this.anyCollects = true;

                    logger.LogDebug("Collecting current configuration from server...");
                    if (isDemoMode)
                    {
                        logger.LogDebug("Agent is configured in demo mode. Searching for demo (fake) configuration instead...");
                        var demoConfigTemplate = comparing?.GetConfigurationTemplate();
                        // For package collection in demo mode, the server's stored package list
                        // for this type is replaced by the demo packages.
                        if (packages != null)
                        {
                            var demoPackageConfigs = DemoServerConfigurations_GetConfigurations(operationContext.ServerName!, $"Package::{packages.PackageType}");
                            ServerPackages_DeletePackages(operationContext.ServerId, packages.PackageType, null, null);
                            foreach (var pkg in demoPackageConfigs)
                            {
                                var cfg = pkg.ServerConfiguration_Configuration.DeserializeFromPersistedObjectXml<PackageConfiguration>();
                                ServerPackages_CreateOrUpdatePackage(operationContext.ServerId, packages.PackageType, cfg.PackageName, cfg.PackageVersion, this.ExecutionId, cfg.ViewPackageUrl, operationContext.ServerRoleId, cfg.SerializeToPersistedObjectXml());
                            }
                        }
                        else if (demoConfigTemplate == null || demoConfigTemplate is not IExistential)
                        {
                            if (comparing == null)
                                logger.LogWarning("Operation does not support demo configuration; no configuration will be returned instead.");
                            else
                                logger.LogWarning("Operation configuration does not support demo mode; no configuration will be returned instead.");
                        }
                        else
                        {
                            var demoConfig = DemoServerConfigurations_GetConfigurations(operationContext.ServerName!, demoConfigTemplate.ConfigurationTypeName, demoConfigTemplate.ConfigurationKey)
                                ?.FirstOrDefault()?.ServerConfiguration_Configuration;
                            if (demoConfig != null)
                            {
                                logger.LogDebug("Demo configuration exists.");
                                collectedConfig = demoConfig.DeserializeFromPersistedObjectXml<PersistedConfiguration>();
                            }
                            else
                            {
                                // With no demo record, the current value is stored as null. If the
                                // template says the item should exist, drift is recorded directly,
                                // since there is no collected configuration to compare.
                                logger.LogDebug("Demo configuration does not exists.");
                                var persistenceContext = this.GetPersistenceContext(operationContext, logger);
                                await persistenceContext.StoreConfigurationValueAsync(demoConfigTemplate.ConfigurationTypeName, demoConfigTemplate.ConfigurationKey, null);
                                if (((IExistential)demoConfigTemplate).Exists)
                                {
                                    logger.LogInformation("Configuration drift detected.");
                                    isDrifted = true;
                                    await persistenceContext.SetConfigurationStatusAsync(demoConfigTemplate.ConfigurationTypeName, demoConfigTemplate.ConfigurationKey, ConfigurationStatus.Drifted);
                                }
                            }
                        }
                    }
                    else
                    {
                        collectedConfig = await collecting.CollectAsync(operationContext);

                        if (packages != null)
                        {
                            logger.LogDebug("Recording installed packages...");

                            // The package list is replaced, not merged: every row for this package
                            // type is deleted before each collected package is written.
                            ServerPackages_DeletePackages(operationContext.ServerId, packages.PackageType, null, null);
                            foreach (var pkg in packages.EnumerateCollectedPackages())
                            {
                                ServerPackages_CreateOrUpdatePackage(operationContext.ServerId, packages.PackageType, pkg.PackageName, pkg.PackageVersion, this.ExecutionId, pkg.ViewPackageUrl, operationContext.ServerRoleId, pkg.SerializeToPersistedObjectXml());
                            }
                        }
                        else if (collectedConfig == null)
                        {
                            logger.LogWarning("Operation did not return a configuration object, nothing to store.");
                        }
                    }

                    if (collectedConfig != null)
                    {
                        logger.LogDebug("Storing current configuration...");
                        // Only a non-null collected configuration is stored; the persistence
                        // context needs both a server id and a role id.
                        await collecting.StoreAsync(collectedConfig, this.GetPersistenceContext(operationContext, logger));
                    }
                }

                if (comparing != null && collectedConfig != null)
                {
                    logger.LogDebug("Comparing configuration...");
                    var result = await comparing.CompareAsync(collectedConfig, operationContext);
                    if (!result.AreEqual)
                    {
                        foreach (var diff in result.Differences)
                        {
                            logger.LogDebug($"Difference: {diff.Name}");
                            logger.LogDebug($" =Template=> {diff.TemplateValue}");
                            logger.LogDebug($" = Actual => {diff.ActualValue}");
                        }

                        isDrifted = true;
                    }
                    else
                    {
                        logger.LogInformation("Configuration matches template.");
                    }

                    // The compare result is stored whether or not the configurations matched.
                    await comparing.StoreConfigurationStatusAsync(collectedConfig, result, this.GetPersistenceContext(operationContext, logger));
                }

                // Drift sets the executer-wide flag and records the role id, which role switching
                // later uses to skip roles that depend on this one.
                if (isDrifted)
                {
                    logger.LogInformation("Configuration drift detected.");
                    this.driftDetected = true;
                    anyConfiguration = true;
                    lock (this.driftedRoles)
                    {
                        if (operationContext.ServerRoleId != null)
                            this.driftedRoles.Add(operationContext.ServerRoleId.Value);
                    }
                }

                // An operation that can execute but does not collect has nothing to compare, so it
                // is treated as always having configuration to apply.
                if (collecting == null && executing != null)
                {
                    anyConfiguration = true;
                }

                // Run state is registered only for comparing operations. The key includes the
                // input hash, so an ensure reached three times with identical inputs ends with an
                // expected count of three.
                if (anyConfiguration && comparing != null)
                {
                    var isEnsure = executing != null;
                    this.runStates.GetOrAdd(new OperationRunStateKey(actionStatement, hash?.ComputeHash()), _ => new OperationRunState(isEnsure)).IncrementExpectedRunCount();
                    lock (this.runStatements)
                        this.runStatements.Add(actionStatement);
                }
            }
        }
        /// <summary>
        /// Shares one collector per server across all operations. The context must carry both a
        /// server id and a role id, because reading Value on a null nullable throws
        /// InvalidOperationException.
        /// </summary>
        private OtterConfigurationPersistenceContext GetPersistenceContext(OperationExecutionContext context, ILogSink log)
        {
            return new OtterConfigurationPersistenceContext(
                this.serverConfigs.GetOrAdd(context.ServerId!.Value, i => new ServerConfigurationCollector(this.limitCollectionToRoleIds)),
                context.ServerId.Value,
                context.ExecutionId,
                context.ServerRoleId!.Value,
                log
            );
        }

        /// <summary>
        /// Runs one operation in the execution pass. It always returns Normal; errors and warnings
        /// are reflected only through messages the operation logs, which ExecuteActionAsync folds
        /// into the status.
        /// </summary>
        private async Task<ExecutionStatus> PerformExecution(ActionStatement actionStatement, ILogSink logger, Operation operation, OperationExecutionContext operationContext, OperationInputState? hash)
        {
#pragma warning disable VSTHRD108 // Assert thread affinity unconditionally. We don't need a thread here.
            // Demo mode is checked only when the context has a server id.
            var isDemoMode = operationContext.ServerId != null && (await this.ServerManager.GetAgentAsync(operationContext.ServerName!, this.Simulation, operationContext.CancellationToken).ConfigureAwait(false) as LocalAgent)?.DemoMode == true;
#pragma warning restore VSTHRD108 // Assert thread affinity unconditionally

            // Operations that cannot execute do nothing here. Outside ExecuteOnly mode, an
            // executing operation runs only when IsExecutionRequiredForGroup says its block needs
            // it.
            if (operation is IExecutingOperation executing && (this.Mode == PlanExecutionMode.ExecuteOnly || this.IsExecutionRequiredForGroup(operationContext)))
            {
                if (this.Mode == PlanExecutionMode.ExecuteOnly)
                {
                    if (isDemoMode)
                        logger.LogInformation("Agent is configured in demo mode. Nothing will be executed.");
                    else
                        await executing.ExecuteAsync(operationContext);
                }
                else
                {
                    // Uses the same statement and input-hash key as the collect pass, so a hit
                    // means this exact invocation was marked there.
                    var state = this.runStates.GetValueOrDefault(new OperationRunStateKey(actionStatement, hash?.ComputeHash()));
                    if (state != null)
                    {
                        // Reaching or passing the expected count only adds a debug line; the
                        // operation still runs and the actual count still rises.
                        if (state.ActualRunCount >= state.ExpectedRunCount)
                        {
                            logger.LogDebug($"Execution run count ({state.ActualRunCount}) exceeds expected run count ({state.ExpectedRunCount}); if this message is *not* occurring within a retry, this is unexpected behavior.");
                        }
                        state.IncrementActualRunCount();

                        // In demo mode the template itself is saved as the demo configuration, or
                        // null when it says the item should not exist, so the next demo collection
                        // reads back the remediated state.
                        if (isDemoMode)
                        {
                            logger.LogDebug("Writing demo configuration...");
                            // This cast assumes any operation with a run state is also comparing,
                            // which holds because PerformCollection registers run state only for
                            // comparing operations.
                            var demoConfigTemplate = ((IComparingOperation)operation).GetConfigurationTemplate();
                            DemoServerConfigurations_SetConfiguration(
                                operationContext.ServerName!,
                                demoConfigTemplate.ConfigurationTypeName,
                                demoConfigTemplate.ConfigurationKey,
                                demoConfigTemplate is IExistential ex && ex.Exists
                                ? demoConfigTemplate.SerializeToPersistedObjectXml()
                                : null
                            );
                        }
                        else
                        {
                            await executing.ExecuteAsync(operationContext);
                        }

                        // After execution, the template is stored as the server's configuration,
                        // except in simulation.
                        if (operation is IComparingOperation comparing2)
                        {
                            var demoConfigTemplate = comparing2.GetConfigurationTemplate();
                            if (!operationContext.Simulation && this.Mode != PlanExecutionMode.ExecuteOnly)
                            {
                                logger.LogDebug("Storing configuration template...");
                                await comparing2.StoreAsync(demoConfigTemplate, this.GetPersistenceContext(operationContext, logger));
                            }
                        }
                    }
                    else
                    {
                        // No run state means the block runs for another reason, such as a marked
                        // sibling, an AlwaysExecute policy or a skipped role, so the operation
                        // executes without any run-count bookkeeping.
                        if (isDemoMode)
                        {
                            logger.LogInformation("Agent is configured in demo mode. Nothing will be executed.");
                        }
                        else
                        {
                            await executing.ExecuteAsync(operationContext);
                        }

                        if (operation is IComparingOperation comparing2)
                        {
                            var demoConfigTemplate = comparing2.GetConfigurationTemplate();
                            if (!operationContext.Simulation && this.Mode != PlanExecutionMode.ExecuteOnly)
                            {
                                logger.LogDebug("Storing configuration template...");
                                await comparing2.StoreAsync(demoConfigTemplate, this.GetPersistenceContext(operationContext, logger));
                            }
                        }
                    }
                }
            }

            return ExecutionStatus.Normal;
        }
        /// <summary>
        /// Error and Fault both map to "E"; any other status throws InvalidOperationException.
        /// </summary>
        private static string GetDbExecutionStatus(ExecutionStatus executionStatus)
        {
            return executionStatus switch
            {
                ExecutionStatus.Normal => "S",
                ExecutionStatus.Warning => "W",
                ExecutionStatus.Error or ExecutionStatus.Fault => "E",
                _ => throw new InvalidOperationException($"Unexpected value of {nameof(executionStatus)}: {executionStatus}"),
            };
        }
        /// <summary>
        /// Builds, from one database context, a lookup from role name to the id and name of each
        /// role that role depends on; dependency ids are resolved through a list of all roles
        /// sorted by id.
        /// </summary>
        private static ILookup<string, (int id, string name)> GetAllRoleDepenencies()
        {
            using var db = new Context();
            var allRoles = db.ServerRoles_GetServerRolesSlim().ToSortedList(s => s.ServerRole_Id, r => (r.ServerRole_Id, r.ServerRole_Name));
            return db.ServerRoles_GetServerRoleDependencies(null)
                .ToLookup(
                    d => d.ServerRole_Name,
                    d => allRoles[d.DependsOn_ServerRole_Id],
                    StringComparer.OrdinalIgnoreCase
                );
        }
        /// <summary>
        /// The polling interval grows with total waiting time: 5 seconds in the first minute, 30
        /// seconds until 5 minutes, 1 minute until an hour, then 5 minutes. After 3 minutes of
        /// waiting, the next delay is 30 seconds.
        /// </summary>
        private static Task DynamicDelayAsync(DateTime startTime, CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();

            var reEvalInterval = DateTime.UtcNow.Subtract(startTime) switch
            {
                var i when i.TotalMinutes < 1 => TimeSpan.FromSeconds(5),
                var i when i.TotalMinutes < 5 => TimeSpan.FromSeconds(30),
                var i when i.TotalHours < 1 => TimeSpan.FromMinutes(1),
                _ => TimeSpan.FromMinutes(5)
            };

            return Task.Delay(reEvalInterval, cancellationToken);
        }

        ActiveNamedScope IExecutionHostEnvironment.CreateLogScope(ScopeIdentifier current, ActiveNamedScope? parent) => this.CreateLogScope(current, parent);
        /// <summary>
        /// Handles one action: it builds the operation, maps its properties, runs the collect or
        /// execution step for the current pass, and turns logged messages and exceptions into a
        /// status. A metric is written once per call, including when an exception escapes.
        /// </summary>
        async Task<ActionExecutionResult> IExecutionHostEnvironment.ExecuteActionAsync(ActionStatement actionStatement, IExecuterContext context)
        {
            var metric = new OtterScriptOperationEventMetric(actionStatement.ActionName.FullName, this.Mode);

            try
            {
                // A PSCall, PSVerify or PSEnsure whose first positional argument lacks ".ps1" is
                // logged as a warning and rewritten to the name with "1" appended, for example
                // PSCall becoming PSCall1, with the same namespace and arguments.
                if ((string.Equals(actionStatement.ActionName.Name, "PSCall", StringComparison.OrdinalIgnoreCase)
                    || string.Equals(actionStatement.ActionName.Name, "PSVerify", StringComparison.OrdinalIgnoreCase)
                    || string.Equals(actionStatement.ActionName.Name, "PSEnsure", StringComparison.OrdinalIgnoreCase))
                    && actionStatement.PositionalArguments.FirstOrDefault() is var file
                    && file != null
                    && !file.EndsWith(".ps1"))
                {
                    context.LogScope.Log(LogLevel.Warning, actionStatement.ActionName.Name + " " + actionStatement.PositionalArguments.FirstOrDefault() + " is improperly formatted: A file extension (.ps1) was expected, and a \"Parameters\" argument was expected. This may result in errors upon execution.");
                    actionStatement = new ActionStatement(new QualifiedName(actionStatement.ActionName.Name + "1", actionStatement.ActionName.Namespace), actionStatement.Arguments, actionStatement.PositionalArguments, actionStatement.OutArguments);
                }

                // An unknown operation throws outside the inner try, so the exception reaches the
                // executer thread instead of being turned into a status, although the metric is
                // still written.
                var operationType = ExtensionsManager.TryGetOperation(actionStatement.ActionName.Namespace, actionStatement.ActionName.Name);
                if (operationType == null)
                    throw new ExecutionFailureException("Unknown operation: " + actionStatement.ActionName);

                var description = Operation.GetDescription(operationType, actionStatement);

                // Declared before the try so the catch and finally blocks can use it; it stays
                // default if a failure happens before it is assigned.
                WrappedLogger logger = default;
                try
                {
                    var operation = (Operation)Activator.CreateInstance(operationType)!;

                    var opName = description?.ShortDescription?.ToString();
                    // The log scope is named after the operation's short description when it has
                    // one, or else after its type name.
                    logger = new WrappedLogger(this.CreateLogScope(context.LogScope.Current.Push(opName ?? operationType.Name), context.LogScope));

                    logger.BeginScope();

                    bool errorLogged = false, warningLogged = false;

                    // Tracks whether any error or warning was logged, because collection and
                    // execution status come from these flags and not from return values.
                    operation.MessageLogged += (s, e) =>
                    {
                        if (e.Level >= MessageLevel.Error)
                            errorLogged = true;
                        else if (e.Level >= MessageLevel.Warning)
                            warningLogged = true;

                        LogSink.Log(logger, e.Level, e.Message);
                    };

#pragma warning disable CS0618
                    if (Attribute.IsDefined(((object)operation).GetType(), typeof(IntrinsicOperationAttribute)))
                        throw new NotSupportedException("Intrinsic operations are no longer supported as of Otter 3.0.");
#pragma warning restore CS0618

                    OperationInputState? hash = null;
                    // Ensure operations record their mapped property values plus custom values in
                    // an input state. The hash of that state keys runStates in both passes, so it
                    // must be built the same way each time.
                    if (operation is EnsureOperation ensure)
                    {
                        hash = new OperationInputState();
                        await ScriptPropertyMapper.SetPropertiesAsync(operation, actionStatement, context, hash);
                        ensure.AddCustomInputStateValues(hash);
                    }
                    else
                    {
                        await ScriptPropertyMapper.SetPropertiesAsync(operation, actionStatement, context);
                    }

                    // Progress reporting reads the operation's current statement progress each
                    // time the engine asks.
                    context.SetReportProgressDelegate(() => operation.GetProgress()?.StatementProgress ?? default);

                    var operationContext = ((OperationExecutionContext)context.ExternalContext!).WithExecuterContext(context);

                    if (this.collectPass)
                    {
                        await this.PerformCollection(actionStatement, logger, operation, operationContext, hash);

                        // Outputs are read after collection as well, so out variables have values
                        // during the collect pass too.
                        ScriptPropertyMapper.ReadOutputs(operation, actionStatement.OutArguments, context);

                        if (errorLogged)
                            return ExecutionStatus.Error;
                        if (warningLogged)
                            return ExecutionStatus.Warning;

                        return ExecutionStatus.Normal;
                    }
                    else
                    {
                        var status = await this.PerformExecution(actionStatement, logger, operation, operationContext, hash);

                        // The worse of the returned status and the logged level wins; a logged
                        // error makes a Normal result Error.
                        if (errorLogged && status < ExecutionStatus.Error)
                            status = ExecutionStatus.Error;
                        else if (warningLogged && status < ExecutionStatus.Warning)
                            status = ExecutionStatus.Warning;
                        ScriptPropertyMapper.ReadOutputs(operation, actionStatement.OutArguments, context);

                        return status;
                    }
                }
                catch (ExecutionFailureException exFail)
                {
                    // The message is logged only when the exception asks for it. FailFast failures
                    // become Fault and others become Error.
                    if (exFail.LogMessage)
                        LogSink.LogError(logger, exFail.Message);
                    return exFail.FailFast ? ExecutionStatus.Fault : ExecutionStatus.Error;
                }
                catch (OperationCanceledException)
                {
                    LogSink.LogError(logger, "Operation canceled or timeout expired.");
                    return ExecutionStatus.Fault;
                }
                catch (Exception ex)
                {
                    // A remote message attached to the exception is logged in place of the full
                    // exception text. Only this catch sets the metric's error.
                    if (ex.Data.Contains("RemoteMessage"))
                        LogSink.LogError(logger, "Unhandled exception: " + ex.Data["RemoteMessage"]);
                    else
                        LogSink.LogError(logger, "Unhandled exception: " + ex.ToString());
                    metric.Error = ex;
                    return ExecutionStatus.Error;
                }
                finally
                {
                    // A failure while closing the log scope is ignored so it cannot replace the
                    // status being returned.
                    try { logger.EndScope(); } catch { }
                }
            }
            finally
            {
                EventMetric.Write(metric);
            }
        }

        /// <summary>
        /// Applies a context switch named by a case-insensitive type: directory, serverlock, server
        /// or role. Any other type throws ArgumentException. Returning SkipToken tells the thread
        /// to skip the block.
        /// </summary>
        async Task<object?> IExecutionHostEnvironment.GetExternalContextAsync(string contextType, string contextValue, IExecuterContext currentContext)
        {
            var current = (OperationExecutionContext)currentContext.ExternalContext!;

            if (string.Equals("directory", contextType, StringComparison.OrdinalIgnoreCase))
            {
                current = current.WithDirectory(contextValue);
            }
            else if (string.Equals("serverlock", contextType, StringComparison.OrdinalIgnoreCase))
            {
                // Only sets a flag and keeps the current context. The flag stays set for the rest
                // of this executer, across both passes.
                this.serverLocked = true;
            }
            else if (string.Equals("server", contextType, StringComparison.OrdinalIgnoreCase))
            {
                // The allow-list is enforced only after a serverlock directive and only when a
                // list was supplied.
                if (this.serverLocked && this.allowedServerContexts != null && !this.allowedServerContexts.Contains(contextValue))
                    throw new ExecutionFailureException(true, "Server context switching is not allowed on this plan execution.");

                var agent = await this.ServerManager.GetAgentAsync(contextValue, this.Simulation, cancellationToken: current.CancellationToken);
                string? fileOps = null;
                // When no agent is returned, the server context is set without a working
                // directory.
                if (agent != null)
                    fileOps = await this.InitializeAgentAsync(agent);

                current = current.WithServer(contextValue, agent, fileOps);
            }
            else if (string.Equals("role", contextType, StringComparison.OrdinalIgnoreCase))
            {
                // A block for a role the current server is not in, or with no server at all, is
                // skipped.
                if (current.ServerId == null || !this.ServerManager.ServerInRole(current.ServerId.Value, contextValue))
                    return ExecuterThread.SkipToken;

                // During collection, a role is skipped when any role it depends on drifted or was
                // skipped, and it is then marked skipped itself, so skipping cascades. If B
                // depends on a drifted A and C depends on B, both B and C are skipped.
                if (this.collectPass)
                {
                    var roleId = this.ServerManager.GetServerRoleId(contextValue);
                    if (roleId != null)
                    {
                        foreach ((var id, var name) in this.roleDependenciesLookup.Value[contextValue])
                        {
                            // Locks are always taken with driftedRoles first and skippedRoles
                            // second, and every other method in this class takes only one of them,
                            // so they cannot deadlock against each other.
                            lock (this.driftedRoles)
                            {
                                lock (this.skippedRoles)
                                {
                                    if (this.driftedRoles.Contains(id) || this.skippedRoles.Contains(id))
                                    {
                                        currentContext.LogScope.Log(LogLevel.Information, $"Skipping collection for {contextValue} role because dependency {name} has drift.");
                                        this.skippedRoles.Add(roleId.Value);
                                        return ExecuterThread.SkipToken;
                                    }
                                }
                            }
                        }
                    }
                }

                current = current.WithRole(contextValue);
            }
            else
            {
                throw new ArgumentException("Invalid context: " + contextType);
            }

            return current;
        }

        IVariableEvaluationContext IExecutionHostEnvironment.GetVariableEvaluationContext(IExecuterContext context) => new ExecutionVariableEvaluationContext(((OperationExecutionContext)context.ExternalContext!).WithExecuterContext(context), context);
        /// <summary>
        /// For a block under an execution directive with isolation or credentials, returns the
        /// current context with a nested agent; null keeps the context unchanged. A warning is
        /// logged for each feature the agent lacks, and if it supports neither, the block runs
        /// unchanged.
        /// </summary>
        Task<object?> IExtendedContextSetter.GetExternalContextAsync(ScopedStatementBlock block, IExecuterContext currentContext)
        {
            if (block.Parent is ExecutionDirectiveStatement directive)
            {
                var isolation = directive.Isolation();
                var credentials = directive.Credentials();

                if (isolation || !string.IsNullOrEmpty(credentials))
                {
                    var context = (OperationExecutionContext)currentContext.ExternalContext!;
                    var agent = context.Agent!;

                    if (isolation && !agent.SupportsIsolation)
                        currentContext.LogScope.Log(LogLevel.Warning, $"The server in context (\"{context.ServerName}\") is using an agent that does not support isolated execution (i.e. the \"isolation\" execution directive). To use this feature, you will need to upgrade/install the Privobex Agent (version 44+). Go to the Servers page to learn more.");
                    if (!string.IsNullOrEmpty(credentials) && !agent.SupportsImpersonation)
                        currentContext.LogScope.Log(LogLevel.Warning, $"The server in context (\"{context.ServerName}\") is using an agent that does not support running as a different user (i.e. the \"credentials\" execution directive). To use this feature, you will need to upgrade/install the Privobex Agent (version 44+). Go to the Servers page to learn more.");

                    if (!agent.SupportsIsolation && !agent.SupportsImpersonation)
                        return Task.FromResult<object?>(null);

                    UsernamePasswordCredentials? resolvedCredentials = null;
                    if (!string.IsNullOrEmpty(credentials))
                    {
                        // The credential name must resolve to username and password credentials;
                        // anything else fails the block with an ExecutionFailureException.
                        resolvedCredentials = SecureCredentials.TryCreate(credentials, CredentialResolutionContext.None) as UsernamePasswordCredentials;
                        if (resolvedCredentials == null)
                            throw new ExecutionFailureException($"Username & Password credentials \"{credentials}\" not found.");
                    }

                    var nestedAgent = agent.GetNestedAgent(
                        isolated: isolation,
                        userName: resolvedCredentials?.UserName,
                        password: resolvedCredentials?.Password
                    );

                    return Task.FromResult<object?>(context.WithAgent(nestedAgent));
                }
            }

            return Task.FromResult<object?>(null);
        }

        /// <summary>
        /// Entering the lock returns a queue sequence number, where a null result counts as 0. A
        /// sequence of 1 or less means the lock is held at once; otherwise the lock is retried with
        /// growing delays until acquired. On any failure, cancellation included, the queue entry is
        /// released and the exception rethrown.
        /// </summary>
        async Task IGlobalLockProvider.AcquireLockAsync(string lockName, CancellationToken cancellationToken)
        {
            if (string.IsNullOrEmpty(lockName))
                throw new ArgumentNullException(nameof(lockName));

            var sequence = await ExclusiveLocks_EnterLockAsync(lockName, this.ExecutionId).ConfigureAwait(false) ?? 0;
            if (sequence > 1)
            {
                try
                {
                    var startTime = DateTime.UtcNow;
                    bool acquired;
                    do
                    {
                        await DynamicDelayAsync(startTime, cancellationToken).ConfigureAwait(false);
                        // A null result from the try counts as not acquired, so polling continues.
                        acquired = (bool)(await ExclusiveLocks_TryAcquireLockAsync(lockName, sequence).ConfigureAwait(false)).GetValueOrDefault();
                    }
                    while (!acquired);
                }
                catch
                {
                    try { await ExclusiveLocks_ReleaseLockAsync(lockName, sequence); } catch { }
                    throw;
                }
            }

            // The sequence is recorded only after acquisition succeeds, which lets ReleaseLock
            // release exactly the entry this executer holds.
            this.acquiredGlobalLocks[lockName] = sequence;
        }

        /// <summary>
        /// Only locks recorded by AcquireLockAsync are released; an empty or unknown name does
        /// nothing.
        /// </summary>
        void IGlobalLockProvider.ReleaseLock(string lockName)
        {
            if (string.IsNullOrEmpty(lockName))
                return;

            if (this.acquiredGlobalLocks.TryRemove(lockName, out var sequence))
                ExclusiveLocks_ReleaseLock(lockName, sequence);
        }

        /// <summary>
        /// Maps the detailed thread status to a percentage and statement message, or null when no
        /// status can be derived.
        /// </summary>
        OperationProgress? INestedOtterScript.GetProgress() =>
            OperationStatus.GetOperationStatus(this.GetStatus()!) is { } s
            ? new(s.PercentComplete, s.StatementMessage)
            : null;

        /// <summary>
        /// A null argument leaves any variables set earlier in place; otherwise the dictionary is
        /// copied.
        /// </summary>
        void INestedOtterScript.SetAdditionalVariables(IReadOnlyDictionary<RuntimeVariableName, IRuntimeVariable>? variables)
        {
            if (variables != null)
            {
                this.nestedVariables = new Dictionary<RuntimeVariableName, IRuntimeVariable>(variables);
            }
        }

        /// <summary>
        /// Cancellation of the caller's token is forwarded to Cancel for the duration of the run.
        /// If the token was canceled, OperationCanceledException is thrown even though RunAsync
        /// completed. Otherwise the status code is mapped back, with unknown codes treated as
        /// Error.
        /// </summary>
        async Task<ExecutionStatus> INestedOtterScript.ExecuteAsync(CancellationToken cancellationToken)
        {
            using (cancellationToken.Register(this.Cancel))
            {
                (_, var execStatusCode) = await this.RunAsync().ConfigureAwait(false);
                cancellationToken.ThrowIfCancellationRequested();
                return execStatusCode switch
                {
                    "E" => ExecutionStatus.Error,
                    "S" => ExecutionStatus.Normal,
                    "W" => ExecutionStatus.Warning,
                    _ => ExecutionStatus.Error
                };
            }
        }

        /// <summary>
        /// Root scope of each executer thread. It writes straight into rootExecutionLog, and its
        /// Scope property exposes that log to anything holding the scope as an IScopedLogger.
        /// </summary>
        private sealed class RootExecutionLogScope(OtterScriptExecuter executer, ScopeIdentifier current) : ActiveNamedScope(current, null), IScopedLogger
        {
            public ScopedExecutionLog Scope => executer.rootExecutionLog;

            public override void Log(LogLevel level, string message) => LogSink.Log(executer.rootExecutionLog, level, message);
        }

        /// <summary>
        /// Per-action metric. Start time and the stopwatch begin at construction, at the start of
        /// ExecuteActionAsync, and duration and end time are computed when the metric is read.
        /// </summary>
        [EventMetric("Privobex", "Plans", "Operation")]
        private sealed class OtterScriptOperationEventMetric(string name, PlanExecutionMode executionMode)
        {
            [EventMetricValue("StartTime", SummaryFunction.Count, null, Caption = "Start Time")]
            public DateTimeOffset StartTime { get; } = DateTimeOffset.Now;
            [EventMetricValue("Name", SummaryFunction.Count, null)]
            public string Name { get; } = name;
            [EventMetricValue("EndTime", SummaryFunction.Count, null, Caption = "End Time")]
            public DateTimeOffset EndTime => this.StartTime + this.Duration;
            [EventMetricValue("Duration", SummaryFunction.Average, "ms")]
            public TimeSpan Duration => this.stopwatch.Elapsed;
            [EventMetricValue("Error", SummaryFunction.Count, null)]
            public Exception? Error { get; set; }
            [EventMetricValue("ExecutionMode", SummaryFunction.Count, null, Caption = "Execution Mode")]
            public PlanExecutionMode ExecutionMode { get; } = executionMode;
            private readonly Stopwatch stopwatch = Stopwatch.StartNew();
        }
    }
}
