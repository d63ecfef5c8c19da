using System.Collections.Concurrent;
using System.IO;
using System.Text;

namespace Metric.Services;

/// <summary>
/// A lightweight rolling diagnostic log.
///
/// Writes are queued and flushed by one background thread rather than appended on the caller's thread.
/// <see cref="Initialize"/> never throws.
/// </summary>
public static class Log
{
    /// <summary>Lines below this level aren't recorded.</summary>
    public static LogLevel MinimumLevel { get; set; } = LogLevel.Info;

    private static readonly BlockingCollection<string> s_queue = new();
    private static readonly Lazy<Thread> s_worker = new(StartWorker);
    private static string s_path = string.Empty;
    private static long s_maxBytes = 1_000_000;

    public static void Initialize(string directory)
    {
        try
        {
            Directory.CreateDirectory(directory);
            s_path = Path.Combine(directory, "metric.log");
            RollIfTooLarge();
            // Starts the single worker; Lazy ensures only one thread.
            _ = s_worker.Value;
            Info($"Metric started (v{typeof(Log).Assembly.GetName().Version}).");
        }
        catch
        {
            // An empty path makes Write discard every line.
            s_path = string.Empty;
        }
    }

    public static void Debug(string message) => Write(LogLevel.Debug, message);
    public static void Info(string message)  => Write(LogLevel.Info, message);
    public static void Warn(string message)  => Write(LogLevel.Warn, message);
    public static void Error(string message) => Write(LogLevel.Error, message);

    public static void Error(string message, Exception ex)
        => Write(LogLevel.Error, $"{message}{Environment.NewLine}{ex}");

    private static void Write(LogLevel level, string message)
    {
        if (level < MinimumLevel) return;

        var line = $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} [{level,-5}] {message}";
        // Lines are dropped when Initialize was never called or failed, and after Shutdown.
        if (string.IsNullOrEmpty(s_path) || s_queue.IsAddingCompleted) return;
        try { s_queue.TryAdd(line); }
        catch (InvalidOperationException) { } // Shutdown completed adding after the check above.
    }

    private static Thread StartWorker()
    {
        var thread = new Thread(FlushLoop)
        {
            IsBackground = true,
            Name = "Metric.Log",
            Priority = ThreadPriority.BelowNormal,
        };
        thread.Start();
        return thread;
    }

    private static void FlushLoop()
    {
        var batch = new StringBuilder();
        // This ends once adding is completed and the queue is empty.
        foreach (var line in s_queue.GetConsumingEnumerable())
        {
            batch.Clear();
            batch.AppendLine(line);
            // Drain whatever else accumulated in the same burst so a flood of messages is one write.
            while (s_queue.TryTake(out var more)) batch.AppendLine(more);

            try
            {
                File.AppendAllText(s_path, batch.ToString(), Encoding.UTF8);
                RollIfTooLarge();
            }
            catch
            {
                // A log that can't be written has nowhere to report itself.
            }
        }
    }

    private static void RollIfTooLarge()
    {
        try
        {
            var info = new FileInfo(s_path);
            // Size is checked only after an append, so the file can exceed s_maxBytes by one batch
            // before it rolls.
            if (!info.Exists || info.Length <= s_maxBytes) return;

            var archive = s_path + ".old";
            // File.Move throws if the destination exists, so the previous archive is deleted
            // first; only one ".old" file is kept.
            File.Delete(archive);
            File.Move(s_path, archive);
        }
        catch
        {
        }
    }

    /// <summary>Stops accepting lines and waits briefly for pending ones to be written.</summary>
    public static void Shutdown()
    {
        try
        {
            s_queue.CompleteAdding();
            // Joins only if the worker was ever started. The one-second wait bounds exit time, and
            // unwritten lines are lost after it.
            if (s_worker.IsValueCreated) s_worker.Value.Join(TimeSpan.FromSeconds(1));
        }
        catch
        {
        }
    }
}
