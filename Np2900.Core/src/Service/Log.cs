using System.Text;

namespace Np2900.Core.Service;

/// <summary>
/// A small rolling log, so that when the service is running in the background
/// without a console you can still see what it did and why something didn't
/// work. Every line is also raised through LineWritten.
/// </summary>
public static class Log
{
    private static readonly object Gate = new();
    private static string? _dir;
    private static string? _todayPath;
    private static DateTime _today;

    /// <summary>Days of daily log files kept (older ones are deleted at each start).</summary>
    public static int KeepDays { get; set; } = 14;

    /// <summary>Every line, with its timestamp. Invoked on the caller's thread, outside the lock.</summary>
    public static event Action<string>? LineWritten;

    public static void Init(string dir)
    {
        lock (Gate)
        {
            _dir = dir;
            try
            {
                Directory.CreateDirectory(dir);
                Prune(dir);
            }
            catch
            {
                // logging is best-effort
            }
        }
    }

    public static void Info(string msg) => Write("I", msg);

    public static void Warn(string msg) => Write("W", msg);

    public static void Error(string msg) => Write("E", msg);

    public static void Error(string msg, Exception ex) =>
        Write("E", $"{msg}: {ex.GetType().Name}: {ex.Message}");

    private static void Write(string lvl, string msg)
    {
        // The timestamp is taken before waiting on the lock, so under contention lines can land in
        // the file slightly out of time order.
        var line = $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} {lvl} {msg}";
        lock (Gate)
        {
            try
            {
                if (_dir is not null)
                {
                    var d = DateTime.Today;
                    // The path is recomputed when the local date changes, so a long-running
                    // process rolls over to a new file at midnight without a restart.
                    if (_todayPath is null || d != _today)
                    {
                        _today = d;
                        _todayPath = Path.Combine(_dir, $"np2900-{d:yyyyMMdd}.log");
                    }
                    // Before Init has run, _dir is null and nothing is written to disk, but
                    // LineWritten still fires.
                    File.AppendAllText(_todayPath, line + Environment.NewLine, Encoding.UTF8);
                }
            }
            catch
            {
                // logging is best-effort
            }
        }
        try
        {
            // The handler runs outside the lock, so it may itself call Log without deadlocking.
            LineWritten?.Invoke(line);
        }
        catch
        {
            // a failing handler must not take the caller with it
        }
    }

    private static void Prune(string dir)
    {
        // Age is judged by last write time, not by the date in the file name. Pruning happens only
        // in Init, not at rollover.
        var cutoff = DateTime.Now.AddDays(-KeepDays);
        foreach (var f in Directory.EnumerateFiles(dir, "np2900-*.log"))
        {
            try
            {
                if (File.GetLastWriteTime(f) < cutoff)
                    File.Delete(f);
            }
            catch
            {
                // another process may have it open
            }
        }
    }

    /// <summary>The last <paramref name="maxLines"/> lines of today's log.</summary>
    public static IReadOnlyList<string> Tail(int maxLines = 500)
    {
        lock (Gate)
        {
            try
            {
                // _todayPath is set only by Write, so before the first line of a run Tail returns
                // empty even if a file for today exists.
                if (_todayPath is null || !File.Exists(_todayPath))
                    return [];
                var all = File.ReadAllLines(_todayPath, Encoding.UTF8);
                // For example, 1200 lines with maxLines 500 returns lines 701 through 1200.
                return all.Length <= maxLines ? all : all[^maxLines..];
            }
            catch
            {
                return [];
            }
        }
    }
}
