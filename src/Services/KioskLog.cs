/*
 * Keeps recent log entries in a thread-safe queue, stamping each with UTC milliseconds and local
 * time and notifying subscribers as it is written. Readers take a snapshot, oldest first.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;

namespace Elmevik.Services;

/// <summary>
/// In-memory ring buffer (last 250 entries) of kiosk log lines.
/// </summary>
public static class KioskLog
{
    private const int MaxEntries = 250;
    private static readonly ConcurrentQueue<LogEntry> Buffer = new();

    public record LogEntry(long Timestamp, string Time, string Level, string Tag, string Message);

    public static event Action<LogEntry>? LogLogged;

    public static void d(string tag, string message) => Log("DEBUG", tag, message);
    public static void i(string tag, string message) => Log("INFO", tag, message);
    public static void w(string tag, string message) => Log("WARN", tag, message);
    public static void e(string tag, string message, Exception? tr = null)
    {
        // The exception's full text, stack trace included, follows on a new line.
        string msg = tr == null ? message : $"{message}\n{tr}";
        Log("ERROR", tag, msg);
    }

    private static void Log(string level, string tag, string message)
    {
        var entry = new LogEntry(
            Timestamp: DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
            Time: DateTime.Now.ToString("HH:mm:ss.fff"),
            Level: level, Tag: tag, Message: message);
        Buffer.Enqueue(entry);
        // Trim to the cap.
        while (Buffer.Count > MaxEntries && Buffer.TryDequeue(out _)) { }

        // Subscriber exceptions are swallowed, so a failing listener never breaks the caller that
        // logged.
        try { LogLogged?.Invoke(entry); } catch { }
    }

    public static List<LogEntry> GetAllLogs() => Buffer.ToList();
}
