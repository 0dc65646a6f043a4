// Placeholder until the owner's type lands on main.
using System;

namespace Privobex.Diagnostics;

public static class Logger
{
    public static void Log(MessageLevel level, string message, string category = null, string data = null, Exception ex = null) => Console.Error.WriteLine($"{level}: {message}");
    public static void Error(string message) => Log(MessageLevel.Error, message);
    public static void Warning(string message) => Log(MessageLevel.Warning, message);
}
