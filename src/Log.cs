namespace NvrViewer;

/// <summary>
/// Minimal activity log so that connection/DVR issues can be diagnosed at runtime
/// (persisted to a file in the application data folder; no console in this WPF app).
/// </summary>
public static class Log
{
    private const long MaxBytes = 2 * 1024 * 1024; // 2 MB

    internal static readonly string Dir = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "NvrViewer");
    private static readonly string FilePath = Path.Combine(Dir, "nvrviewer.log");
    private static readonly object Gate = new();

    public static void Error(string context, Exception ex) => Write($"{context}: {ex}");

    public static void Write(string message)
    {
        try
        {
            // The lock serialises writers within this process only.
            lock (Gate)
            {
                // The directory is recreated on every write, so removing the folder does not stop
                // logging. Past 2 MB the whole file is deleted, not trimmed. The size check comes
                // before the append, so the file can exceed the limit by one message.
                Directory.CreateDirectory(Dir);
                // Simple rotation to avoid unbounded growth.
                if (File.Exists(FilePath) && new FileInfo(FilePath).Length > MaxBytes)
                    File.Delete(FilePath);
                File.AppendAllText(FilePath, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss}  {message}{Environment.NewLine}");
            }
        }
        catch
        {
            // never let logging break the app
        }
    }
}
