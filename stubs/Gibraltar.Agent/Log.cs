// Stand-in for the Loupe agent (Gibraltar.Agent): keeps what is recorded in memory and sends nothing.
#nullable enable
using System;
using System.Collections.Generic;

namespace Gibraltar.Agent;

public enum LogMessageSeverity
{
    Verbose = 16,
    Information = 8,
    Warning = 4,
    Error = 2,
    Critical = 1
}

public sealed class SessionCriteria
{
    public SessionCriteria(string productName, string applicationName, Version applicationVersion)
    {
        this.ProductName = productName;
        this.ApplicationName = applicationName;
        this.ApplicationVersion = applicationVersion;
    }

    public string ProductName { get; }
    public string ApplicationName { get; }
    public Version ApplicationVersion { get; }
}

public sealed record LogEntry(DateTimeOffset Timestamp, LogMessageSeverity Severity, string Category, string Caption, string? Description);

/// <summary>
/// The session log. Entries are kept in memory (the most recent <see cref="MaxEntries"/>) and never sent anywhere.
/// </summary>
public static class Log
{
    public const int MaxEntries = 10000;
    private static readonly LinkedList<LogEntry> entries = new();

    public static SessionCriteria? Session { get; private set; }
    public static bool IsSessionEnding { get; private set; }

    public static void StartSession(SessionCriteria criteria)
    {
        lock (entries)
        {
            Session = criteria;
            IsSessionEnding = false;
        }
    }
    public static void EndSession()
    {
        lock (entries)
            IsSessionEnding = true;
    }

    public static void Write(LogMessageSeverity severity, string category, string caption, string? description)
    {
        lock (entries)
        {
            if (Session == null || IsSessionEnding)
                return;

            entries.AddLast(new LogEntry(DateTimeOffset.Now, severity, category, caption, description));
            if (entries.Count > MaxEntries)
                entries.RemoveFirst();
        }
    }

    public static IReadOnlyList<LogEntry> GetEntries()
    {
        lock (entries)
            return [.. entries];
    }
}
