using System.Diagnostics;
using System.Text;

namespace Links.Bridge.Tests;

/// <summary>
/// The built program, started as the README starts it, with its console output kept for the test.
/// </summary>
public sealed class BridgeProcess : IDisposable
{
    private readonly Process _process;
    private readonly StringBuilder _stdout = new();
    private readonly StringBuilder _stderr = new();

    public BridgeProcess(params string[] args)
    {
        var start = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, RedirectStandardError = true };
        start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "Links.Bridge.dll"));
        foreach (var arg in args) start.ArgumentList.Add(arg);
        _process = new Process { StartInfo = start };
        _process.OutputDataReceived += (_, e) => { lock (_stdout) _stdout.AppendLine(e.Data); };
        _process.ErrorDataReceived += (_, e) => { lock (_stderr) _stderr.AppendLine(e.Data); };
        _process.Start();
        _process.BeginOutputReadLine();
        _process.BeginErrorReadLine();
    }

    public string Stdout { get { lock (_stdout) return _stdout.ToString(); } }

    public string Stderr { get { lock (_stderr) return _stderr.ToString(); } }

    /// <summary>Stops it as a service manager or Ctrl+C would, and waits for it to end.</summary>
    public void Stop()
    {
        Process.Start("kill", ["-TERM", _process.Id.ToString()])!.WaitForExit();
        Assert.True(_process.WaitForExit(30_000), "the bridge did not stop");
        _process.WaitForExit();
    }

    /// <summary>Today's shot journal lines written after the given length, as the bridge appends them.</summary>
    public static string[] JournalSince(long length)
    {
        var path = JournalPath();
        if (!File.Exists(path)) return [];
        using var file = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
        file.Position = length;
        return new StreamReader(file).ReadToEnd().Split('\n', StringSplitOptions.RemoveEmptyEntries);
    }

    public static long JournalLength() => File.Exists(JournalPath()) ? new FileInfo(JournalPath()).Length : 0;

    private static string JournalPath() => Path.Combine(AppPaths.LogsDir, $"shots-{DateTime.UtcNow:yyyyMMdd}.jsonl");

    public void Dispose()
    {
        if (!_process.HasExited) _process.Kill(entireProcessTree: true);
        _process.Dispose();
    }
}
