#nullable enable
using System;
using System.Collections.Generic;

namespace Privobex.ExecutionEngine;

/// <summary>
/// The settings of a with block: asynchronous execution, retries, timeout, an exclusive lock
/// (a token starting with ! locks across executions) and other flags such as executionPolicy,
/// isolation and credentials.
/// </summary>
public sealed class ExecutionDirective
{
    public int RetryCount { get; set; }
    public bool Asynchronous { get; set; }
    public string? AsyncToken { get; set; }
    public TimeSpan? Timeout { get; set; }
    public bool Exclusive { get; set; }
    public string? ExclusiveToken { get; set; }
    public Dictionary<string, string?> Flags { get; } = new(StringComparer.OrdinalIgnoreCase);
}
