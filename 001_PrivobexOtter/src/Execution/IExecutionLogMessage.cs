/*
 * Describes one execution log entry: its message level, text, timestamp and integer sequence
 * number.
 */
using System;
using Privobex.Diagnostics;

namespace Privobex.Otter.Execution
{
    public interface IExecutionLogMessage
    {
        MessageLevel Level { get; }
        String Message { get; }
        DateTime DateTime { get; }
        Int32 Sequence { get;  }
    }
}
