using System.IO;

namespace ObbeVan.Services;

/// <summary>
/// Appends time-stamped lines to obbevan.log in %AppData%\ObbeVan. A line that can not be written is
/// dropped: the log is never a reason to stop.
/// </summary>
internal static class Log
{
    private static readonly string FilePath = ProtectedFile.PathFor("obbevan.log");
    private static readonly object Gate = new();

    public static void Info(string message)
    {
        var line = $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} {message}{Environment.NewLine}";
        lock (Gate)
        {
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
                File.AppendAllText(FilePath, line);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
            }
        }
    }
}
