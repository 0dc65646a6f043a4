#nullable enable
using System.Collections.Generic;

namespace Privobex.ExecutionEngine.Parser.Processor;

/// <summary>
/// The result of compiling a script: its root block (null when there are errors), the errors, and
/// the additional headers (the text after ##AH: on the script's leading lines).
/// </summary>
public sealed class ScriptProcessorOutput(ScopedStatementBlock? script, ScriptErrorInfo[] errors, IReadOnlyList<string> additionalHeaders)
{
    public ScopedStatementBlock? Script { get; } = script;
    public ScriptErrorInfo[] Errors { get; } = errors;
    public IReadOnlyList<string> AdditionalHeaders { get; } = additionalHeaders;
}
