using IxveVio.Base;

namespace IxveVio.Helper;

/// <summary>Appends timestamped lines to ~/.dragon/logs/field-sync.log and never throws.</summary>
public static class FieldSyncLog
{
    private static readonly object Gate = new();

    public static string LogFile => Path.Combine(AppSettingsStore.DataDirectory, "logs", "field-sync.log");

    public static void Info(string message) => Write("INFO", message, null);

    public static void Warn(string message, Exception? ex = null) => Write("WARN", message, ex);

    public static void Error(string message, Exception? ex = null) => Write("ERROR", message, ex);

    private static void Write(string level, string message, Exception? ex)
    {
        try
        {
            var line = $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} {level} {message}";
            if (ex != null)
            {
                line += Environment.NewLine + "    " + ex;
            }

            lock (Gate)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(LogFile)!);
                File.AppendAllText(LogFile, line + Environment.NewLine);
            }
        }
        catch
        {
            // Logging must never break a sync.
        }
    }
}
