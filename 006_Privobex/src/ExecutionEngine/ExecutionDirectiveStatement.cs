#nullable enable
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;

namespace Privobex.ExecutionEngine;

/// <summary>
/// with async = token, retry = 3, timeout = 60, lock = token, executionPolicy = always { ... }
/// </summary>
public sealed class ExecutionDirectiveStatement : Statement
{
    public ExecutionDirectiveStatement(ScopedStatementBlock body, ExecutionDirective directive)
    {
        ArgumentNullException.ThrowIfNull(directive);
        this.Body = Adopt(body, this);
        this.RetryCount = directive.RetryCount;
        this.Asynchronous = directive.Asynchronous;
        // The async token is kept only for an asynchronous block, so WriteStatement never prints a
        // token without async.
        this.AsyncToken = directive.Asynchronous ? directive.AsyncToken : null;
        this.Timeout = directive.Timeout;
        // A lock token alone makes the block exclusive, so lock = token reads back as exclusive.
        this.Exclusive = directive.Exclusive || directive.ExclusiveToken != null;
        this.ExclusiveToken = directive.ExclusiveToken;
        this.Flags = ActionStatement.ToMap(directive.Flags);
    }
    /// <summary>
    /// This overload leaves Exclusive false and ExclusiveToken null, so a lock cannot be set
    /// through it.
    /// </summary>
    public ExecutionDirectiveStatement(ScopedStatementBlock body, int retryCount, bool asynchronous, string? asyncToken, TimeSpan? timeout, IEnumerable<KeyValuePair<string, string?>>? flags)
    {
        this.Body = Adopt(body, this);
        this.RetryCount = retryCount;
        this.Asynchronous = asynchronous;
        this.AsyncToken = asynchronous ? asyncToken : null;
        this.Timeout = timeout;
        this.Flags = ActionStatement.ToMap(flags);
    }

    public ScopedStatementBlock Body { get; }
    public int RetryCount { get; }
    public bool Asynchronous { get; }
    public string? AsyncToken { get; }
    public TimeSpan? Timeout { get; }
    public bool Exclusive { get; }
    public string? ExclusiveToken { get; }
    public ReadOnlyDictionary<string, string?> Flags { get; }

    private protected override void WriteStatement(ScriptWriter writer)
    {
        var parts = new List<string>();
        if (this.Asynchronous)
            parts.Add(string.IsNullOrEmpty(this.AsyncToken) ? "async" : "async = " + Format(this.AsyncToken));
        if (this.RetryCount > 0)
            parts.Add("retry = " + this.RetryCount.ToString(CultureInfo.InvariantCulture));
        if (this.Timeout != null)
            parts.Add("timeout = " + this.Timeout.Value.TotalSeconds.ToString(CultureInfo.InvariantCulture));
        if (this.Exclusive)
            parts.Add(string.IsNullOrEmpty(this.ExclusiveToken) ? "lock" : "lock = " + Format(this.ExclusiveToken));
        foreach (var flag in this.Flags)
            parts.Add(flag.Value == null ? flag.Key : flag.Key + " = " + Format(flag.Value));

        writer.WriteLine("with " + string.Join(", ", parts));
        this.Body.WriteBraced(writer);

        static string Format(string value) => ScriptWriter.FormatValue(value, ScriptWriter.ValueContext.Directive);
    }
}
