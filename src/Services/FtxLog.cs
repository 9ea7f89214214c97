/*
 * Each message is stamped with local time and level, written to standard error, and appended to
 * the file. The lock stops concurrent callers in this process from appending at the same time. Any
 * I/O failure is dropped.
 */
namespace JalraVex.Services;

/// <summary>Program log: each line goes to the console and to ftx.log in the application
/// data folder. Never throws.</summary>
public static class FtxLog
{
    private static readonly object _gate = new();

    public static string LogPath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "JalraVex", "ftx.log");

    public static void Info(string message) => Write("INFO", message);
    public static void Warn(string message) => Write("WARN", message);
    /// <summary>
    /// The exception is appended through its ToString, so its type, message and stack trace land in
    /// the same entry.
    /// </summary>
    public static void Error(string message, Exception? ex = null) =>
        Write("ERROR", ex == null ? message : message + ": " + ex);

    private static void Write(string level, string message)
    {
        var line = $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} [{level}] {message}";
        try
        {
            Console.Error.WriteLine("[FTX] " + line);
            lock (_gate)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(LogPath)!);
                File.AppendAllText(LogPath, line + Environment.NewLine);
            }
        }
        catch { }
    }
}
