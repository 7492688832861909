using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Text.RegularExpressions;

namespace Elmevik.Tests;

/// <summary>
/// The management server stand-in in stubs/sync-server, run with node on a free port: what it
/// prints is read line by line, and what a test sends is written to its standard input.
/// </summary>
public sealed class StandInServer : IDisposable
{
    public static readonly string Folder = FindFolder();

    private readonly Process _node;
    private readonly BlockingCollection<string> _lines = new();

    /// <summary>The file served as /api/app/latest, a copy of the committed latest.json at start.</summary>
    public string LatestFile { get; } = Path.GetTempFileName();

    public string Url { get; }

    public StandInServer()
    {
        File.Copy(Path.Combine(Folder, "latest.json"), LatestFile, true);
        var start = new ProcessStartInfo("node", "server.js")
        {
            WorkingDirectory = Folder,
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            Environment = { ["PORT"] = "0", ["LATEST"] = LatestFile },
        };
        _node = Process.Start(start)!;
        _node.OutputDataReceived += (_, e) => { if (e.Data != null) _lines.Add(e.Data); };
        _node.BeginOutputReadLine();
        Url = Regex.Match(WaitFor("listening on "), @"http://\S+").Value;
    }

    /// <summary>Drops what was printed so far.</summary>
    public void Skip()
    {
        while (_lines.TryTake(out _)) { }
    }

    /// <summary>Emits an event to every connected device.</summary>
    public void Send(string line) => _node.StandardInput.WriteLine(line);

    /// <summary>The next printed line that starts with <paramref name="prefix"/>; earlier lines are dropped.</summary>
    public string WaitFor(string prefix, string contains = "")
    {
        var deadline = DateTime.UtcNow.AddSeconds(15);
        while (_lines.TryTake(out var line, (int)Math.Max(0, (deadline - DateTime.UtcNow).TotalMilliseconds)))
        {
            if (line.StartsWith(prefix, StringComparison.Ordinal) && line.Contains(contains, StringComparison.Ordinal))
                return line;
        }
        throw new TimeoutException($"The stand-in printed no line starting with '{prefix}' containing '{contains}'");
    }

    private static string FindFolder()
    {
        var dir = new DirectoryInfo(AppContext.BaseDirectory);
        while (dir != null && !File.Exists(Path.Combine(dir.FullName, "stubs", "sync-server", "server.js")))
            dir = dir.Parent;
        return Path.Combine(dir!.FullName, "stubs", "sync-server");
    }

    public void Dispose()
    {
        try { _node.Kill(true); } catch { }
        _node.Dispose();
        File.Delete(LatestFile);
    }
}
