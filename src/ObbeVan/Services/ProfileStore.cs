using System.IO;
using System.Text.Json;
using ObbeVan.Models;

namespace ObbeVan.Services;

/// <summary>
/// The profiles on disk, profiles.json in the app's folder, and whether the user stopped the session,
/// so a stopped session stays stopped after a restart.
/// </summary>
internal static class ProfileStore
{
    public static string FilePath { get; } = ProtectedFile.PathFor("profiles.json");

    /// <summary>Present while the session is stopped.</summary>
    private static readonly string StoppedPath = ProtectedFile.PathFor("session-stopped");

    private static readonly JsonSerializerOptions Options = new() { WriteIndented = true };

    public static bool IsStopped => File.Exists(StoppedPath);

    /// <summary>A missing or unreadable file gives an empty profile file.</summary>
    public static ProfileFile Load()
    {
        try
        {
            if (File.Exists(FilePath))
                return JsonSerializer.Deserialize<ProfileFile>(File.ReadAllText(FilePath), Options) ?? new ProfileFile();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            Log.Info("Profielen onleesbaar, er wordt met een lege lijst begonnen: " + ex.Message);
        }
        return new ProfileFile();
    }

    /// <summary>IOException and UnauthorizedAccessException reach the caller.</summary>
    public static void Save(ProfileFile file)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
        File.WriteAllText(FilePath, JsonSerializer.Serialize(file, Options));
    }

    public static void RememberStopped(bool stopped)
    {
        if (stopped == IsStopped) return;
        try
        {
            if (stopped)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(StoppedPath)!);
                File.WriteAllText(StoppedPath, DateTime.Now.ToString("O"));
            }
            else
            {
                File.Delete(StoppedPath);
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            Log.Info("Kon niet onthouden of de sessie gestopt is: " + ex.Message);
        }
    }
}
