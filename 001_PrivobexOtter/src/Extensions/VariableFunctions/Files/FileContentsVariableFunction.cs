/*
 * Reads up to MaxLength characters of a text file through the agent of the current operation
 * context, resolving the name against its working directory. Only the asynchronous path is
 * supported; the scalar override throws.
 */
using System.ComponentModel;
using System.Text;
using Privobex.Agents;
using Privobex.Documentation;
using Privobex.ExecutionEngine;
using Privobex.Extensibility;
using Privobex.Extensibility.Operations;
using Privobex.Extensibility.VariableFunctions;

#nullable enable

namespace Privobex.Otter.Extensions.VariableFunctions.Files;

[ScriptAlias("FileContents")]
[Description("Returns the contents of a text file.")]
[Tag("files")]
public sealed class FileContentsVariableFunction : ScalarVariableFunction, IAsyncVariableFunction
{
    protected override object EvaluateScalar(IVariableFunctionContext context) => throw new NotSupportedException();

    [Description("The name of the file to read.")]
    [DisplayName("fileName")]
    [VariableFunctionParameter(0)]
    public string? FileName { get; set; }

    [Description("The maximum number of characters to read from the file. The default value is 100.")]
    [DisplayName("maxLength")]
    [VariableFunctionParameter(1, Optional = true)]
    public int MaxLength { get; set; } = 100;

    public async ValueTask<RuntimeValue> EvaluateAsync(IVariableFunctionContext context)
    {
        if (context is not IOperationExecutionContext execContext)
            throw new VariableFunctionException("This function is only valid within a server context.");

        var fileOps = await execContext.Agent.GetServiceAsync<IFileOperationsExecuter>();
        var filePath = fileOps.CombinePath(execContext.WorkingDirectory, this.FileName!);
        using (var stream = await fileOps.OpenFileAsync(filePath, FileMode.Open, FileAccess.Read))
        using (var sr = new StreamReader(stream))
        {
            var builder = new StringBuilder();
            // Cancellation is checked before every read, including this first one.
            context.CancellationToken.ThrowIfCancellationRequested();
            var buffer = new char[4096];
            // Reads go in chunks of at most 4096 characters and stop when remaining reaches zero
            // or a read returns nothing at end of file; with MaxLength 10000 on a long file the
            // reads ask for 4096, 4096 and 1808 characters. MaxLength 0 yields an empty string,
            // and a negative value makes ReadAsync throw.
            int remaining = this.MaxLength;

            int n = await sr.ReadAsync(buffer, 0, Math.Min(buffer.Length, remaining));
            remaining -= n;
            builder.Append(buffer, 0, n);

            while (n > 0 && remaining > 0)
            {
                context.CancellationToken.ThrowIfCancellationRequested();
                n = await sr.ReadAsync(buffer, 0, Math.Min(buffer.Length, remaining));
                remaining -= n;
                builder.Append(buffer, 0, n);
            }

            return builder.ToString();
        }
    }
}
