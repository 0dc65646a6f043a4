/*
 * Runs an Otter plan inside the service, resolving templates and variables from rafts and the
 * database. Templates are read on first request from the named raft, or from the default one, then
 * compiled and cached by name for the life of the executer. Variable lookups prefer cascaded
 * variables for the context's server, environment, role and job, and fall back to the raft
 * variable snapshot given at construction. Log scopes are created as ServiceScopedLogger instances
 * bound to this executer.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using Privobex.Agents;
using Privobex.Diagnostics;
using Privobex.ExecutionEngine;
using Privobex.ExecutionEngine.Executer;
using Privobex.ExecutionEngine.Parser;
using Privobex.ExecutionEngine.Parser.Processor;
using Privobex.Otter.Data.Domains;
using Privobex.Otter.Execution.ResourcePools;
using Privobex.Otter.Extensibility.RaftRepositories;
using Privobex.Otter.FileSynchronization;
using Privobex.Otter.FileSynchronization.BasicSyncEngine;
using Privobex.Otter.Local;
using Privobex.Otter.PlanExecuter;
using Privobex.Otter.Variables;

namespace Privobex.Otter.Service.PlanExecuter
{
    internal sealed class ServicePlanExecuter : OtterPlanExecuterBase
    {
        /// <summary>
        /// The cache ignores case and also keeps null results, so a template not found once is not
        /// looked up again by this executer.
        /// </summary>
        private ConcurrentDictionary<string, NamedTemplate> templates = new ConcurrentDictionary<string, NamedTemplate>(StringComparer.OrdinalIgnoreCase);
        private readonly IReadOnlyDictionary<RuntimeVariableName, string> variables;
        private readonly string defaultRaftName;
        internal readonly object logLock = new object();

        /// <summary>
        /// Each executer gets its own DatabaseServerManager.
        /// </summary>
        public override ExecutionServerManager ServerManager { get; } = new DatabaseServerManager();

        public ServicePlanExecuter(ScopedStatementBlock plan, PlanExecutionMode mode, bool simulation, string defaultRaftName, IReadOnlyDictionary<RuntimeVariableName, string> variables, IOtterContext rootContext, IEnumerable<string> allowedServerContexts)
            : base(plan, mode, simulation, allowedServerContexts)
        {
            this.variables = variables;
            this.DefaultRootContext = rootContext;
            // A null raft name falls back to the default raft, which template names without a
            // namespace then read from.
            this.defaultRaftName = defaultRaftName ?? RaftRepository.DefaultName;
        }

        public override IOtterContext DefaultRootContext { get; }

        public override NamedTemplate TryGetGlobalTemplate(string templateName)
        {
            // GetOrAdd calls ReadTemplate only on a cache miss; under concurrent first requests
            // for one name the reader may run more than once, with one result kept.
            return templates.GetOrAdd(templateName, this.ReadTemplate);
        }
        public override IRuntimeVariable TryGetGlobalVariable(RuntimeVariableName variableName, IExecuterContext context)
        {
            // When the external context is not an IOtterContext, every scope ID passed below is
            // null.
            var serverContext = context.ExternalContext as IOtterContext;

            var variable = OtterVariable.GetCascadedVariable(
                variableName.Name,
                serverContext?.ServerId,
                serverContext?.EnvironmentId,
                serverContext?.ServerRoleId,
                serverContext?.JobId,
                null,
                true,
                true
            );

            if (variable != null)
                return variable;

            // Falls back to the raft variable snapshot taken before the run; a name found in
            // neither place yields null.
            string varValue;
            this.variables.TryGetValue(variableName, out varValue);
            if (varValue != null)
                return new ExecutionVariable(variableName, varValue);

            return null;
        }
        protected override ActiveNamedScope CreateLogScope(ScopeIdentifier current, ActiveNamedScope parent)
        {
            return new ServiceScopedLogger(this, current, parent);
        }

        private NamedTemplate ReadTemplate(string templateName)
        {
            try
            {
                var qualifiedName = QualifiedName.Parse(templateName);

                // A name with a raft namespace reads from that raft; a name without one reads from
                // the default raft given at construction.
                using (var rep = RaftRepository.OpenRaft(qualifiedName.Namespace ?? this.defaultRaftName))
                using (var s = rep.OpenRaftItem(RaftItemType.Template, qualifiedName.Name, System.IO.FileMode.Open, System.IO.FileAccess.Read))
                {
                    // When the raft returns no stream there is nothing to compile, and the null
                    // result is cached for this name.
                    if (s == null)
                        return null;

                    var tokenizerOut = Compiler.Compile(s);

                    // Accepted only if the file compiles to exactly one template whose name
                    // matches the requested name without its raft namespace, ignoring case;
                    // anything else returns null.
                    if (tokenizerOut.Script != null && tokenizerOut.Script.Templates.Count == 1 && string.Equals(tokenizerOut.Script.Templates.Values.First().Name, qualifiedName.Name, System.StringComparison.OrdinalIgnoreCase))
                        return tokenizerOut.Script.Templates.Values.First();
                }
            }
            catch (System.IO.FileNotFoundException)
            {
            }

            // A missing file also gives null; other exceptions from reading or compiling propagate
            // to the caller of TryGetGlobalTemplate.
            return null;
        }
    }
}
