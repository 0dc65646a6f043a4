#nullable enable
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Privobex.ExecutionEngine.Variables;

namespace Privobex.ExecutionEngine.Executer;

/// <summary>
/// Executes a statement tree: variables, blocks, contexts, conditions, loops, templates,
/// asynchronous and retried blocks and error handling, leaving operations and contexts to the
/// host.
/// </summary>
/// <remarks>
/// An action that returns Error, and throw, fail the enclosing blocks up to the nearest try or
/// retrying with block; Fault (fail;, or a fail-fast error) ends the execution. error; warn; and
/// force normal; only change the status.
/// </remarks>
public sealed class ExecuterThread
{
    /// <summary>
    /// Returned by the host for a context that must be skipped, e.g. a role the server is not in.
    /// </summary>
    public static readonly object SkipToken = new();

    private readonly Statement rootStatement;
    private readonly IExecutionHostEnvironment host;
    private readonly CancellationTokenSource cancellation = new();
    /// <summary>
    /// Guarded by locking the list itself. Entries are removed when awaited, so each task is
    /// awaited by only one await.
    /// </summary>
    private readonly List<(string? Token, Task Task)> asyncBlocks = [];
    /// <summary>
    /// One semaphore per exclusive token (lowercased, without the "!"), or per directive when it
    /// has no token. Entries are never removed.
    /// </summary>
    private readonly ConcurrentDictionary<object, SemaphoreSlim> locks = new();
    /// <summary>
    /// Guards status, which asynchronous blocks change from other threads.
    /// </summary>
    private readonly object statusLock = new();
    private ExecutionStatus status;
    private Statement? currentStatement;
    /// <summary>
    /// Written by the executing code and read by GetDetailedStatus without a lock.
    /// </summary>
    private Func<StatementProgress>? getProgress;

    public ExecuterThread(Statement rootStatement, IExecutionHostEnvironment host)
    {
        this.rootStatement = rootStatement ?? throw new ArgumentNullException(nameof(rootStatement));
        this.host = host ?? throw new ArgumentNullException(nameof(host));
        this.RootLogScope = host.CreateLogScope(ScopeIdentifier.Root, null);
    }

    public ActiveNamedScope RootLogScope { get; }
    public ExecutionStatus CurrentStatus
    {
        get
        {
            lock (this.statusLock)
                return this.status;
        }
    }

    public async Task ExecuteAsync()
    {
        // The root frame has no parent and no block, and it uses the host's default context and
        // this execution's token.
        var root = new Frame(this, null, null, this.host.DefaultExternalContext, this.RootLogScope, this.cancellation.Token);
        try
        {
            try
            {
                // Errors, faults and loop signals outside any loop end the run quietly here; the
                // status was set when each one was raised.
                await this.ExecuteStatementAsync(this.rootStatement, root).ConfigureAwait(false);
            }
            catch (Exception ex) when (ex is ScriptErrorException or ScriptFaultException or LoopSignal)
            {
            }
            finally
            {
                // Every asynchronous block is awaited even after a failure, so none is still
                // running when ExecuteAsync completes.
                await this.AwaitAsyncBlocksAsync(null).ConfigureAwait(false);
            }
        }
        catch (OperationCanceledException)
        {
            // Set outright, so cancellation ends as Fault whatever status came before. A fault in
            // an asynchronous block also lands here through Cancel.
            this.SetStatus(ExecutionStatus.Fault, false);
            this.RootLogScope.Log(LogLevel.Error, "Execution was canceled.");
        }
    }

    public void Cancel() => this.cancellation.Cancel();

    public ExecuterThreadStatus GetDetailedStatus()
    {
        StatementProgress progress = default;
        try
        {
            // A progress delegate that throws gives default progress instead of failing the status
            // query.
            progress = this.getProgress?.Invoke() ?? default;
        }
        catch
        {
        }

        return new ExecuterThreadStatus(this.CurrentStatus, this.currentStatement, progress);
    }

    private void SetStatus(ExecutionStatus value, bool raiseOnly = true)
    {
        lock (this.statusLock)
        {
            // With raiseOnly the status can only grow, which relies on ExecutionStatus values
            // growing with severity. Passing false sets it outright.
            if (!raiseOnly || value > this.status)
                this.status = value;
        }
    }

    private async Task ExecuteStatementAsync(Statement statement, Frame frame)
    {
        // Checked before every statement, so Cancel takes effect between statements even when the
        // host ignores the token.
        frame.CancellationToken.ThrowIfCancellationRequested();

        ActiveNamedScope? scope = null;
        // Only block-like statements with a description get a named log scope. The name is the
        // first line of the description, trimmed: "Deploy web\nmore" becomes "Deploy web".
        if (!string.IsNullOrWhiteSpace(statement.Description) && statement is AnonymousBlockStatement or SetContextStatement or ContextIterationStatement or IterationBlockStatement or PredicateStatement or TryStatement or ExecutionDirectiveStatement)
        {
            var name = statement.Description.Split('\n')[0].Trim();
            scope = this.host.CreateLogScope(frame.LogScope.Current.Push(name), frame.LogScope);
            scope.BeginScope();
        }

        // This statement and its nested blocks log to its own scope when it has one, and otherwise
        // to the enclosing one.
        var log = scope ?? frame.LogScope;
        try
        {
            switch (statement)
            {
                case ActionStatement action:
                    await this.ExecuteActionAsync(action, frame).ConfigureAwait(false);
                    break;

                case AssignVariableStatement assign:
                    // The value is fitted to the variable's type before it is stored, so an empty
                    // scalar assigned to a vector gives an empty list.
                    var value = Coerce(await this.EvaluateAsync(assign.VariableValue, frame).ConfigureAwait(false), assign.VariableName);
                    if (assign.Mode == VariableAssignmentMode.Global)
                        frame.Root.DefineVariable(assign.VariableName, value);
                    else
                        frame.SetVariableValue(assign.VariableName, value);
                    break;

                case DeclareGlobalStatement declare:
                    // Only the root frame is checked, so a local of the same name does not stop
                    // the declaration. The value is evaluated only when the variable is declared.
                    if (!frame.Root.HasVariable(declare.VariableName))
                        frame.Root.DefineVariable(declare.VariableName, Coerce(await this.EvaluateAsync(declare.VariableValue ?? string.Empty, frame).ConfigureAwait(false), declare.VariableName));
                    break;

                case LogStatement logStatement:
                    log.Log(logStatement.Level, (await this.EvaluateAsync(logStatement.Text, frame).ConfigureAwait(false)).ToString());
                    // Levels from Warning up raise the status. Only Error maps to Error; every
                    // other such level counts as Warning.
                    if (logStatement.Level >= LogLevel.Warning)
                        this.SetStatus(logStatement.Level == LogLevel.Error ? ExecutionStatus.Error : ExecutionStatus.Warning);
                    break;

                case AnonymousBlockStatement anonymous:
                    await this.ExecuteBlockAsync(anonymous.Body, frame, log).ConfigureAwait(false);
                    break;

                case SetContextStatement setContext:
                    var contextValue = setContext.ContextValue == null ? null : (await this.EvaluateAsync(setContext.ContextValue, frame).ConfigureAwait(false)).ToString();
                    await this.ExecuteInContextAsync(setContext.ContextType, contextValue, setContext.Body, frame, log).ConfigureAwait(false);
                    break;

                case ContextIterationStatement contextIteration:
                    // An empty scalar gives no iterations. Break ends the loop, continue goes to
                    // the next item, and return passes up.
                    foreach (var item in Enumerate(await this.EvaluateAsync(contextIteration.Source, frame).ConfigureAwait(false)))
                    {
                        if (!await this.RunIterationAsync(() => this.ExecuteInContextAsync(contextIteration.ContextType, item.ToString(), contextIteration.Body, frame, log)).ConfigureAwait(false))
                            break;
                    }
                    break;

                case IterationBlockStatement iteration:
                    foreach (var item in Enumerate(await this.EvaluateAsync(iteration.Source, frame).ConfigureAwait(false)))
                    {
                        // The loop variable is defined in each iteration's own frame, so it does
                        // not survive the iteration.
                        if (!await this.RunIterationAsync(() => this.ExecuteBlockAsync(iteration.Body, frame, log, init: f => f.DefineVariable(iteration.IterationVariableName, item))).ConfigureAwait(false))
                            break;
                    }
                    break;

                case PredicateStatement predicate:
                    if (await this.EvaluatePredicateAsync(predicate.Predicate, frame).ConfigureAwait(false))
                        await this.ExecuteBlockAsync(predicate.TrueStatements, frame, log).ConfigureAwait(false);
                    else if (predicate.FalseStatements != null)
                        await this.ExecuteBlockAsync(predicate.FalseStatements, frame, log).ConfigureAwait(false);
                    break;

                case TryStatement tryStatement:
                    // The status from before the body is restored on a script error, so a handled
                    // error leaves no Error behind; the handler can raise it again. Faults and
                    // loop signals pass through.
                    var before = this.CurrentStatus;
                    try
                    {
                        await this.ExecuteBlockAsync(tryStatement.Body, frame, log).ConfigureAwait(false);
                    }
                    catch (ScriptErrorException)
                    {
                        this.SetStatus(before, false);
                        await this.ExecuteBlockAsync(tryStatement.ErrorHandler, frame, log).ConfigureAwait(false);
                    }
                    break;

                case ExecutionDirectiveStatement directive:
                    if (directive.Asynchronous)
                    {
                        // The asynchronous block takes over the named scope. Clearing it keeps the
                        // finally below from ending the scope while the block still runs.
                        var asyncScope = scope;
                        scope = null;
                        // Script errors in the block do not fail this statement; only a fault
                        // cancels the whole execution.
                        var task = Task.Run(() => this.RunAsyncBlockAsync(directive, frame, log, asyncScope));
                        // Locked because asynchronous blocks nested in asynchronous blocks add to
                        // the list from other threads.
                        lock (this.asyncBlocks)
                            this.asyncBlocks.Add((directive.AsyncToken, task));
                    }
                    else
                    {
                        await this.ExecuteDirectiveAsync(directive, frame, log).ConfigureAwait(false);
                    }
                    break;

                case AwaitStatement awaitStatement:
                    await this.AwaitAsyncBlocksAsync(awaitStatement.Token).ConfigureAwait(false);
                    break;

                case CallTemplateStatement call:
                    await this.CallTemplateAsync(call, frame, log).ConfigureAwait(false);
                    break;

                case ErrorStatement:
                    this.SetStatus(ExecutionStatus.Error);
                    break;

                case WarnStatement warn:
                    // With force, Warning is set outright, even over an Error or Fault; without
                    // force it only raises the status.
                    this.SetStatus(ExecutionStatus.Warning, !warn.Force);
                    break;

                case NormalStatement:
                    // Set outright, which clears any earlier warning or error.
                    this.SetStatus(ExecutionStatus.Normal, false);
                    break;

                case ThrowStatement throwStatement:
                    if (throwStatement.ErrorMessage != null)
                        log.Log(LogLevel.Error, (await this.EvaluateAsync(throwStatement.ErrorMessage, frame).ConfigureAwait(false)).ToString());
                    this.SetStatus(ExecutionStatus.Error);
                    // Caught by the nearest try or retrying block; otherwise it ends the execution
                    // with status Error.
                    throw new ScriptErrorException();

                case FailStatement:
                    log.Log(LogLevel.Error, "Execution failed.");
                    this.SetStatus(ExecutionStatus.Fault);
                    // Passes through try and retry and ends the execution.
                    throw new ScriptFaultException();

                case BreakStatement:
                    // Break and continue are caught by the innermost loop. Return is caught by the
                    // template call, or ends the execution outside one.
                    throw new LoopSignal(LoopSignalKind.Break);
                case ContinueStatement:
                    throw new LoopSignal(LoopSignalKind.Continue);
                case ReturnStatement:
                    throw new LoopSignal(LoopSignalKind.Return);

                default:
                    throw new NotSupportedException("Unsupported statement: " + statement.GetType().Name);
            }
        }
        catch (ExecutionFailureException ex)
        {
            // Nested statements have already converted their own failures, so only this
            // statement's failures reach here and each is logged once.
            if (ex.LogMessage)
                log.Log(LogLevel.Error, ex.Message);
            this.SetStatus(ex.FailFast ? ExecutionStatus.Fault : ExecutionStatus.Error);
            throw ex.FailFast ? new ScriptFaultException() : new ScriptErrorException();
        }
        catch (Exception ex) when (ex is not (ScriptErrorException or ScriptFaultException or LoopSignal or OperationCanceledException))
        {
            // Format and argument exceptions log only their message; others log the full
            // exception. Script exceptions, loop signals and cancellation pass through untouched.
            log.Log(LogLevel.Error, ex is FormatException or ArgumentException ? ex.Message : "Unhandled exception: " + ex);
            this.SetStatus(ExecutionStatus.Error);
            throw new ScriptErrorException();
        }
        finally
        {
            // Null here when an asynchronous block took the scope over.
            scope?.EndScope();
        }
    }

    private async Task ExecuteActionAsync(ActionStatement action, Frame frame)
    {
        // Read by GetDetailedStatus and not cleared after the action.
        this.currentStatement = action;
        ExecutionStatus result;
        try
        {
            result = (await this.host.ExecuteActionAsync(action, frame).ConfigureAwait(false)).Status;
        }
        catch (ExecutionFailureException)
        {
            // Rethrown so ExecuteStatementAsync logs it and honours FailFast.
            throw;
        }
        catch (OperationCanceledException) when (frame.CancellationToken.IsCancellationRequested)
        {
            // Only cancellation of this frame's token, including a directive timeout, passes up.
            // An OperationCanceledException the host raises on its own counts as an unhandled
            // error.
            throw;
        }
        catch (Exception ex)
        {
            frame.LogScope.Log(LogLevel.Error, "Unhandled exception: " + ex);
            result = ExecutionStatus.Error;
        }
        finally
        {
            // A progress delegate the host sets through the frame lasts only for this action.
            this.getProgress = null;
        }

        // Warning only raises the status and goes on; Error and Fault also throw.
        this.SetStatus(result);
        if (result == ExecutionStatus.Fault)
            throw new ScriptFaultException();
        if (result == ExecutionStatus.Error)
            throw new ScriptErrorException();
    }

    private async Task ExecuteInContextAsync(string contextType, string? contextValue, ScopedStatementBlock body, Frame frame, ActiveNamedScope log)
    {
        // contextValue is null when the statement gives none, and the host receives it as it is.
        var external = await this.host.GetExternalContextAsync(contextType, contextValue!, frame).ConfigureAwait(false);
        // Compared by reference, so only the exact SkipToken object skips the body.
        if (ReferenceEquals(external, SkipToken))
        {
            log.Log(LogLevel.Debug, $"Skipping {contextType} {contextValue}.");
            return;
        }

        await this.ExecuteBlockAsync(body, frame, log, external).ConfigureAwait(false);
    }

    /// <summary>
    /// Runs one iteration of a loop; returns false when the loop must end.
    /// </summary>
    private async Task<bool> RunIterationAsync(Func<Task> iteration)
    {
        try
        {
            await iteration().ConfigureAwait(false);
            return true;
        }
        catch (LoopSignal signal) when (signal.Kind != LoopSignalKind.Return)
        {
            // Break returns false and continue returns true. Return is not caught, so it leaves
            // the loop.
            return signal.Kind == LoopSignalKind.Continue;
        }
    }

    private async Task ExecuteBlockAsync(ScopedStatementBlock block, Frame parent, ActiveNamedScope log, object? externalContext = null, CancellationToken? cancellationToken = null, Action<Frame>? init = null, Frame? variableParent = null)
    {
        // Each block gets a new frame that inherits context, log scope and token unless they are
        // given. variableParent lets a template frame look up variables in the root instead of the
        // caller.
        var frame = new Frame(this, parent, block, externalContext ?? parent.ExternalContext, log, cancellationToken ?? parent.CancellationToken, variableParent);
        // Runs before the host's extended context and the statements, so both see loop variables
        // and template inputs.
        init?.Invoke(frame);

        // The context is replaced only when the host returns a non-null one.
        if (this.host is IExtendedContextSetter setter && await setter.GetExternalContextAsync(block, frame).ConfigureAwait(false) is { } extended)
            frame.ExternalContext = extended;

        foreach (var statement in block.Statements)
            await this.ExecuteStatementAsync(statement, frame).ConfigureAwait(false);
    }

    private async Task RunAsyncBlockAsync(ExecutionDirectiveStatement directive, Frame frame, ActiveNamedScope log, ActiveNamedScope? scope)
    {
        try
        {
            await this.ExecuteDirectiveAsync(directive, frame, log).ConfigureAwait(false);
        }
        catch (ScriptFaultException)
        {
            // A fault in an asynchronous block cancels the whole execution, the main body
            // included. Script errors are dropped here because their status is already set.
            this.cancellation.Cancel();
        }
        catch (Exception ex) when (ex is ScriptErrorException or LoopSignal or OperationCanceledException)
        {
        }
        finally
        {
            scope?.EndScope();
        }
    }

    private async Task AwaitAsyncBlocksAsync(string? token)
    {
        // Repeats because the awaited blocks can start new ones; it returns only when no matching
        // block is left.
        while (true)
        {
            Task[] tasks;
            lock (this.asyncBlocks)
            {
                tasks = this.asyncBlocks.Where(b => token == null || string.Equals(b.Token, token, StringComparison.OrdinalIgnoreCase)).Select(b => b.Task).ToArray();
                // Taken out under the lock, so a task is awaited by only one await.
                this.asyncBlocks.RemoveAll(b => tasks.Contains(b.Task));
            }

            if (tasks.Length == 0)
                return;

            await Task.WhenAll(tasks).ConfigureAwait(false);
        }
    }

    private async Task ExecuteDirectiveAsync(ExecutionDirectiveStatement directive, Frame frame, ActiveNamedScope log)
    {
        SemaphoreSlim? localLock = null;
        string? globalLock = null;
        if (directive.Exclusive)
        {
            var token = directive.ExclusiveToken;
            // "!Deploy" and "deploy" share one semaphore, because the "!" is trimmed and the token
            // lowercased.
            localLock = this.locks.GetOrAdd(string.IsNullOrEmpty(token) ? directive : token.TrimStart('!').ToLowerInvariant(), _ => new SemaphoreSlim(1, 1));
            // The local lock is taken first and then the global one. Both waits can be canceled.
            await localLock.WaitAsync(frame.CancellationToken).ConfigureAwait(false);
            // A leading "!" also asks the host for a global lock. A host without
            // IGlobalLockProvider gives only the local lock.
            if (token?.StartsWith('!') == true && this.host is IGlobalLockProvider provider)
            {
                // The global lock name keeps its case.
                globalLock = token[1..];
                try
                {
                    await provider.AcquireLockAsync(globalLock, frame.CancellationToken).ConfigureAwait(false);
                }
                catch
                {
                    // Released here because the finally below is not entered yet.
                    localLock.Release();
                    throw;
                }
            }
        }

        try
        {
            // Attempts count from 0, so a RetryCount of 2 allows up to 3 runs. The last attempt's
            // error or timeout passes up.
            for (int attempt = 0; ; attempt++)
            {
                // Saved so a failed attempt that is retried leaves no Error behind.
                var before = this.CurrentStatus;
                // The timeout applies to each attempt, and it is linked so that Cancel still stops
                // the attempt.
                using var timeout = directive.Timeout != null ? CancellationTokenSource.CreateLinkedTokenSource(frame.CancellationToken) : null;
                timeout?.CancelAfter(directive.Timeout!.Value);
                try
                {
                    await this.ExecuteBlockAsync(directive.Body, frame, log, cancellationToken: timeout?.Token).ConfigureAwait(false);
                    return;
                }
                catch (OperationCanceledException) when (timeout?.IsCancellationRequested == true && !frame.CancellationToken.IsCancellationRequested)
                {
                    // Reached only when the timeout itself expired; a canceled execution passes up
                    // as cancellation.
                    log.Log(LogLevel.Error, "Timeout expired.");
                    this.SetStatus(ExecutionStatus.Error);
                    if (attempt >= directive.RetryCount)
                        throw new ScriptErrorException();
                }
                catch (ScriptErrorException) when (attempt < directive.RetryCount)
                {
                }

                this.SetStatus(before, false);
                // With RetryCount 2, the first retry logs "attempt 2 of 3".
                log.Log(LogLevel.Warning, $"Retrying (attempt {attempt + 2} of {directive.RetryCount + 1})...");
            }
        }
        finally
        {
            // Released in the reverse order of taking: global first, then local.
            if (globalLock != null)
                ((IGlobalLockProvider)this.host).ReleaseLock(globalLock);
            localLock?.Release();
        }
    }

    private async Task CallTemplateAsync(CallTemplateStatement call, Frame frame, ActiveNamedScope log)
    {
        var name = call.QualifiedTemplateName;
        NamedTemplate? template = null;
        // Unqualified names are looked up in the templates of enclosing blocks, innermost first,
        // through Parent. Qualified names go straight to the host.
        if (name.Namespace == null)
        {
            for (var f = frame; f != null && template == null; f = f.Parent)
                template = f.Block?.TryGetTemplate(name.Name);
        }

        if (template == null)
        {
            // Hosts with namespaced templates get the parsed name; other hosts get the full name
            // text.
            template = this.host is IHasNamespacedTemplates namespaced
                ? await namespaced.TryGetGlobalTemplateAsync(name, frame).ConfigureAwait(false)
                : await this.host.TryGetGlobalTemplateAsync(name.FullName, frame).ConfigureAwait(false);
        }

        if (template == null)
            throw new ExecutionFailureException("Template not found: " + name.FullName);

        // Unknown argument names only produce a warning and are not passed on.
        foreach (var argumentName in call.Arguments.Keys.Concat(call.OutArguments.Keys).Where(a => !template.Parameters.ContainsKey(a)))
            log.Log(LogLevel.Warning, $"Template {template.Name} has no parameter named {argumentName}; the argument is ignored.");

        var inputs = new List<(RuntimeVariableName Name, RuntimeValue Value)>();
        foreach (var parameter in template.Parameters.Values)
        {
            if (parameter.IsOut)
            {
                // Out parameters start as an empty scalar or an empty list, and any input argument
                // given for them is ignored.
                inputs.Add((parameter.Name, parameter.Name.Type == RuntimeValueType.Scalar ? default : new RuntimeValue([])));
                continue;
            }

            // The argument text is used, else the parameter's default, else the call fails. It is
            // evaluated in the caller's frame before the template runs.
            var text = call.Arguments.GetValueOrDefault(parameter.Name.Name) ?? parameter.DefaultValue
                ?? throw new ExecutionFailureException($"Missing argument {parameter.Name.Name} for template {template.Name}.");
            inputs.Add((parameter.Name, Coerce(await this.EvaluateAsync(text, frame).ConfigureAwait(false), parameter.Name)));
        }

        Frame? templateFrame = null;
        try
        {
            // Because variableParent is the root frame, the template sees its inputs and globals
            // but not the caller's locals.
            await this.ExecuteBlockAsync(
                template.Body,
                frame,
                log,
                init: f =>
                {
                    // Kept so out parameters can be read after the body ends.
                    templateFrame = f;
                    foreach (var input in inputs)
                        f.DefineVariable(input.Name, input.Value);
                },
                variableParent: frame.Root
            ).ConfigureAwait(false);
        }
        catch (LoopSignal signal) when (signal.Kind == LoopSignalKind.Return)
        {
        }

        // Also reached after return. An error or fault skips the copying.
        foreach (var output in call.OutArguments)
        {
            // Only declared out parameters that are still local to the template frame are copied,
            // through the caller's usual variable lookup.
            if (template.Parameters.GetValueOrDefault(output.Key) is { IsOut: true } parameter && templateFrame!.TryGetLocal(parameter.Name, out var value))
                frame.SetVariableValue(output.Value, value);
        }
    }

    /// <summary>
    /// The text is parsed again on every evaluation.
    /// </summary>
    private ValueTask<RuntimeValue> EvaluateAsync(string text, Frame frame) => ProcessedString.Parse(text).EvaluateValueAsync(this.host.GetVariableEvaluationContext(frame));

    private async ValueTask<bool> EvaluatePredicateAsync(Predicate predicate, Frame frame)
    {
        switch (predicate)
        {
            case TruePredicate p:
                var value = (await this.EvaluateAsync(p.Value, frame).ConfigureAwait(false)).ToString();
                // Empty text, "0" and "false" in any case are false. Anything else, including " "
                // or "no", is true.
                return !(value.Length == 0 || value == "0" || value.Equals("false", StringComparison.OrdinalIgnoreCase));
            case EqualityPredicate p:
                return await this.CompareAsync(p.Value1, p.Value2, frame).ConfigureAwait(false);
            case InequalityPredicate p:
                return !await this.CompareAsync(p.Value1, p.Value2, frame).ConfigureAwait(false);
            case NotPredicate p:
                return !await this.EvaluatePredicateAsync(p.Value, frame).ConfigureAwait(false);
            case AndPredicate p:
                // Stops at the first false operand, so later operands are not evaluated. An empty
                // And is true and an empty Or is false.
                foreach (var item in p.Values)
                {
                    if (!await this.EvaluatePredicateAsync(item, frame).ConfigureAwait(false))
                        return false;
                }
                return true;
            case OrPredicate p:
                foreach (var item in p.Values)
                {
                    if (await this.EvaluatePredicateAsync(item, frame).ConfigureAwait(false))
                        return true;
                }
                return false;
            default:
                throw new NotSupportedException("Unsupported predicate: " + predicate.GetType().Name);
        }
    }

    private async ValueTask<bool> CompareAsync(string value1, string value2, Frame frame)
    {
        var v1 = (await this.EvaluateAsync(value1, frame).ConfigureAwait(false)).ToString();
        var v2 = (await this.EvaluateAsync(value2, frame).ConfigureAwait(false)).ToString();
        // Compared as text ignoring case: "Yes" matches "yes", but "10" does not match "10.0".
        return string.Equals(v1, v2, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// An empty scalar gives no items rather than one empty item.
    /// </summary>
    private static IEnumerable<RuntimeValue> Enumerate(RuntimeValue source) => source.ValueType == RuntimeValueType.Scalar && string.IsNullOrEmpty(source.AsString()) ? [] : source.AsEnumerable();

    /// <summary>
    /// Fits a value to the type of the variable it is assigned to: a scalar assigned to a vector
    /// becomes a one-item list (or an empty list when empty); other mismatches fail.
    /// </summary>
    private static RuntimeValue Coerce(RuntimeValue value, RuntimeVariableName name)
    {
        if (value.ValueType == name.Type)
            return value;

        if (name.Type == RuntimeValueType.Vector && value.ValueType == RuntimeValueType.Scalar)
            return string.IsNullOrEmpty(value.AsString()) ? new RuntimeValue([]) : new RuntimeValue([value]);

        // For example, a vector assigned to a scalar variable. It becomes a script error at that
        // statement.
        throw new ExecutionFailureException($"Cannot assign a {value.ValueType} value to {name}.");
    }

    /// <summary>
    /// Used only for control flow. ExecuteAsync catches these, so they never reach the host.
    /// </summary>
    private sealed class ScriptErrorException : Exception;
    private sealed class ScriptFaultException : Exception;
    private enum LoopSignalKind { Break, Continue, Return }
    private sealed class LoopSignal(LoopSignalKind kind) : Exception
    {
        public LoopSignalKind Kind { get; } = kind;
    }

    /// <summary>
    /// The executer context of one block run: its variables, external context, log scope and
    /// cancellation. Variables are looked up through the enclosing frames (a template's frame goes
    /// straight to the root frame), then the host.
    /// </summary>
    private sealed class Frame(ExecuterThread thread, Frame? parent, ScopedStatementBlock? block, object? externalContext, ActiveNamedScope logScope, CancellationToken cancellationToken, Frame? variableParent = null) : IExecuterContext
    {
        /// <summary>
        /// Concurrent because asynchronous blocks share frames with the main body.
        /// </summary>
        private readonly ConcurrentDictionary<RuntimeVariableName, RuntimeValue> variables = new();
        /// <summary>
        /// Variable lookup follows variableParent; template lookup, Root and containing scopes
        /// follow Parent.
        /// </summary>
        private readonly Frame? variableParent = variableParent ?? parent;

        public Frame? Parent { get; } = parent;
        public ScopedStatementBlock? Block { get; } = block;
        /// <summary>
        /// Follows Parent, so the Root of a template frame is still the execution's root.
        /// </summary>
        public Frame Root => this.Parent?.Root ?? this;
        public object? ExternalContext { get; set; } = externalContext;
        public ActiveNamedScope LogScope { get; } = logScope;
        public CancellationToken CancellationToken { get; } = cancellationToken;

        public void SetReportProgressDelegate(Func<StatementProgress>? getProgress) => thread.getProgress = getProgress;

        public RuntimeValue? GetVariableValue(RuntimeVariableName variableName)
        {
            ArgumentNullException.ThrowIfNull(variableName);
            for (var f = this; f != null; f = f.variableParent)
            {
                if (f.variables.TryGetValue(variableName, out var value))
                    return value;
            }

            // Not found in any frame: the host's global variable is used, blocking on its
            // asynchronous lookup, and null is returned when there is none.
            return thread.host.TryGetGlobalVariableAsync(variableName, this).GetAwaiter().GetResult()?.GetValue();
        }

        public void SetVariableValue(RuntimeVariableName variableName, RuntimeValue value)
        {
            ArgumentNullException.ThrowIfNull(variableName);
            for (var f = this; f != null; f = f.variableParent)
            {
                if (f.variables.ContainsKey(variableName))
                {
                    f.variables[variableName] = value;
                    return;
                }
            }

            // A new name is first offered to a settable host variable; otherwise it becomes local
            // to this frame, not the root.
            if (thread.host.TryGetGlobalVariableAsync(variableName, this).GetAwaiter().GetResult() is ISettableRuntimeVariable settable)
                settable.SetValue(value);
            else
                this.variables[variableName] = value;
        }

        public ValueTask<RuntimeValue> EvaluateAsync(string text) => thread.EvaluateAsync(text, this);

        public IEnumerable<ScopedStatementBlock> GetContainingScopes()
        {
            for (var f = this; f != null; f = f.Parent)
            {
                if (f.Block != null)
                    yield return f.Block;
            }
        }

        /// <summary>
        /// Checks this frame only, not its parents.
        /// </summary>
        public bool HasVariable(RuntimeVariableName name) => this.variables.ContainsKey(name);
        public bool TryGetLocal(RuntimeVariableName name, out RuntimeValue value) => this.variables.TryGetValue(name, out value);
        public void DefineVariable(RuntimeVariableName name, RuntimeValue value) => this.variables[name] = value;
    }
}
