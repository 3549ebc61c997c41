using System.IO;

namespace CustomizationApp.Hosting;

// A log that can never break the app it's logging about: every write is swallowed, so the worst a
// failed line costs is that one line.
public sealed class FileLog
{
    private readonly string _dir;
    private readonly object _gate = new();

    public FileLog(string dir)
    {
        _dir = dir;
        Directory.CreateDirectory(dir);
        foreach (string old in Directory.GetFiles(dir, "app-*.log"))
        {
            // Age is judged by last write time against local now, so a file untouched for more
            // than seven days is removed; a file locked or in use is skipped and tried again next
            // start.
            try { if (File.GetLastWriteTime(old) < DateTime.Now.AddDays(-7)) File.Delete(old); }
            catch (IOException) { }
        }
    }

    public void Info(string message) => Write("INFO", message);

    /// <summary>
    /// With an exception the full ToString is logged, which includes the stack trace, not just the
    /// message.
    /// </summary>
    public void Error(string message, Exception? ex = null) => Write("ERROR", ex is null ? message : $"{message}: {ex}");

    private void Write(string level, string message)
    {
        // The timestamp is taken before the lock, so under contention lines can be written
        // slightly out of time order.
        string line = $"{DateTime.Now:HH:mm:ss.fff} {level} {message}{Environment.NewLine}";
        lock (_gate)
        {
            // The file name is chosen per write, so a run past midnight moves to the new day's
            // file without a restart. The lock keeps lines from two threads from interleaving
            // within this process.
            try { File.AppendAllText(Path.Combine(_dir, $"app-{DateTime.Now:yyyyMMdd}.log"), line); }
            catch (IOException) { }
        }
    }
}
