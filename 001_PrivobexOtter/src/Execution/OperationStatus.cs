using System.Net;
using Privobex.ExecutionEngine.Executer;
using Privobex.Serialization;

namespace Privobex.Otter.Execution;

/// <summary>
/// The statement an execution is running, with that statement's progress.
/// </summary>
[SlimSerializable]
public sealed class OperationStatus
{
    [SlimSerializable]
    public string? Statement { get; set; }
    [SlimSerializable]
    public string? StatementMessage { get; set; }
    [SlimSerializable]
    public int? PercentComplete { get; set; }

    /// <summary>
    /// Returns null when the executer is between statements and reports no progress.
    /// </summary>
    public static OperationStatus? GetOperationStatus(ExecuterThreadStatus status)
    {
        if (status.CurrentStatement == null && status.Message == null && status.PercentComplete == null)
            return null;

        return new OperationStatus
        {
            Statement = status.CurrentStatement?.ToString(),
            StatementMessage = status.Message,
            PercentComplete = status.PercentComplete
        };
    }

    /// <summary>
    /// The same status with its text HTML-encoded, for display in a page.
    /// </summary>
    public static OperationStatus? GetOperationStatusHtml(ExecuterThreadStatus status)
    {
        var operation = GetOperationStatus(status);
        if (operation != null)
        {
            operation.Statement = WebUtility.HtmlEncode(operation.Statement);
            operation.StatementMessage = WebUtility.HtmlEncode(operation.StatementMessage);
        }

        return operation;
    }
}
