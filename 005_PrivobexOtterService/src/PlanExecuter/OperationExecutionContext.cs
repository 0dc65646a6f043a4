using Privobex.Agents;
using Privobex.ExecutionEngine;
using Privobex.ExecutionEngine.Executer;
using Privobex.Extensibility.Operations;
using Privobex.Extensibility.RaftRepositories;
using Privobex.Extensibility.VariableFunctions;
using Privobex.IO;
using Privobex.Otter.Extensibility.Agents;

namespace Privobex.Otter.Service.PlanExecuter;

/// <summary>
/// The server, role, agent and directory that a statement of an OtterScript execution runs in;
/// the executer keeps one as the external context of each block and derives a new one when a
/// block switches context.
/// </summary>
internal sealed class OperationExecutionContext : IOperationExecutionContext, IOtterContext, IVariableFunctionContext
{
    private readonly OtterScriptExecuter executer;

    /// <summary>
    /// Server and role come from the executer's default root context. The server name is looked up
    /// only when there is a server id.
    /// </summary>
    public OperationExecutionContext(OtterAgent? agent, string? workingDirectory, OtterScriptExecuter executer, IExecuterContext? executerContext)
    {
        this.executer = executer;
        this.Agent = agent;
        this.WorkingDirectory = workingDirectory!;
        this.ExecuterContext = executerContext;
        this.ServerId = executer.DefaultRootContext?.ServerId;
        this.ServerRoleId = executer.DefaultRootContext?.ServerRoleId;
        if (this.ServerId != null)
            this.ServerName = executer.ServerManager.GetServerName(this.ServerId.Value);
    }

    public OtterAgent? Agent { get; private set; }
    public string WorkingDirectory { get; private set; }
    public IExecuterContext? ExecuterContext { get; private set; }
    public ActiveNamedScope? CurrentLogScope => this.ExecuterContext?.LogScope;
    public int? ServerId { get; private set; }
    public string? ServerName { get; private set; }
    public int? ServerRoleId { get; private set; }
    public int ExecutionId => this.executer.ExecutionId;
    public bool Simulation => this.executer.Simulation;
    /// <summary>
    /// When no statement is running, the executer's global token is used.
    /// </summary>
    public CancellationToken CancellationToken => this.ExecuterContext?.CancellationToken ?? this.executer.globalCancellation.Token;
    public int? EnvironmentId => this.executer.DefaultRootContext?.EnvironmentId;
    public int? JobId => this.executer.DefaultRootContext?.JobId;
    public string EnvironmentName => this.executer.DefaultRootContext?.EnvironmentName!;
    public RaftRepository2 Raft => this.executer.Raft!;

    global::Privobex.Extensibility.Agents.Agent IOperationCollectionContext.Agent => this.Agent!;
    int? IOtterContext.ExecutionId => this.ExecutionId;
    /// <summary>
    /// This context never reports a project.
    /// </summary>
    int? IVariableFunctionContext.ProjectId => null;

    public OperationExecutionContext WithExecuterContext(IExecuterContext executerContext) => this.With(c => c.ExecuterContext = executerContext);
    /// <summary>
    /// The directory is resolved against this context's working directory and agent, before the
    /// copy is changed.
    /// </summary>
    public OperationExecutionContext WithDirectory(string directory) => this.With(c => c.WorkingDirectory = this.ResolvePath(directory));
    public OperationExecutionContext WithAgent(OtterAgent agent) => this.With(c => c.Agent = agent);
    public OperationExecutionContext WithRole(string roleName) => this.With(c => c.ServerRoleId = this.executer.ServerManager.GetServerRoleId(roleName));
    /// <summary>
    /// The agent and directory are replaced together with the server, so nothing from the previous
    /// server's agent or directory carries over.
    /// </summary>
    public OperationExecutionContext WithServer(string serverName, OtterAgent? agent, string? workingDirectory)
    {
        return this.With(
            c =>
            {
                c.ServerName = serverName;
                c.ServerId = this.executer.ServerManager.GetServerId(serverName);
                c.Agent = agent;
                c.WorkingDirectory = workingDirectory!;
            }
        );
    }

    /// <summary>
    /// An empty path gives the working directory. A rooted path, or any path when there is no
    /// working directory, is returned unchanged. Otherwise the path is combined by the agent's file
    /// operations service when it has one, and by PathEx.Combine when it does not.
    /// </summary>
    public string ResolvePath(string path)
    {
        if (string.IsNullOrEmpty(path))
            return this.WorkingDirectory;
        if (PathEx.IsPathRooted(path) || string.IsNullOrEmpty(this.WorkingDirectory))
            return path;

        var fileOps = this.Agent?.TryGetService<IFileOperationsExecuter>();
        return fileOps != null ? fileOps.CombinePath(this.WorkingDirectory, path) : PathEx.Combine(this.WorkingDirectory, path);
    }

    public void SetVariableValue(RuntimeVariableName variableName, RuntimeValue value)
    {
        // Only a context attached to a running block (one with an executer context) can set
        // variables.
        if (this.ExecuterContext == null)
            throw new InvalidOperationException("Variables can only be set while a statement runs.");

        this.ExecuterContext.SetVariableValue(variableName, value);
    }

    public INestedOtterScript? CreateNestedOtterScript(string scriptText)
    {
        var output = ExecutionEngine.Parser.Compiler.CompileText(scriptText);
        // A null script means compilation failed; all the errors are joined into the message.
        if (output.Script == null)
            throw new ExecutionFailureException("The script could not be compiled: " + string.Join(" ", output.Errors.Select(e => e.ToString())));

        return this.executer.CreateNested(output, this);
    }

    /// <summary>
    /// Every With method changes a shallow copy, so the original context stays as it was. Reference
    /// members, such as the agent, are shared between copies.
    /// </summary>
    private OperationExecutionContext With(Action<OperationExecutionContext> change)
    {
        var copy = (OperationExecutionContext)this.MemberwiseClone();
        change(copy);
        return copy;
    }
}
