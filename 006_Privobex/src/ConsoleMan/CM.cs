using System;
using System.IO;

#nullable enable

namespace ConsoleMan;

/// <summary>
/// Console output with colors; colors are left out when the output is redirected.
/// </summary>
public static class CM
{
    public static void WriteLine(params TextSpan[] spans) => Write(Console.Out, Console.IsOutputRedirected, spans);

    public static void WriteError(string message) => Write(Console.Error, Console.IsErrorRedirected, new TextSpan("error: ", ConsoleColor.Red), message);

    /// <summary>
    /// Puts the option's name between "error: " and the message.
    /// </summary>
    public static void WriteError<TOption>(string message) where TOption : IConsoleOptionBase
    {
        Write(Console.Error, Console.IsErrorRedirected, new TextSpan("error: ", ConsoleColor.Red), new TextSpan(TOption.Name, ConsoleColor.White), ": " + message);
    }

    private static void Write(TextWriter writer, bool redirected, params TextSpan[] spans)
    {
        foreach (var span in spans)
        {
            // Console.ForegroundColor is process-wide even when writing to the error stream, so it
            // is restored after each span.
            if (span.Color is { } color && !redirected)
            {
                var previous = Console.ForegroundColor;
                Console.ForegroundColor = color;
                writer.Write(span.Text);
                Console.ForegroundColor = previous;
            }
            else
            {
                writer.Write(span.Text);
            }
        }
        writer.WriteLine();
    }
}
