using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace ObbeVan.Services;

/// <summary>
/// Files in the app's folder, %AppData%\ObbeVan, whose text only the current Windows user can read
/// (ProtectedData).
/// </summary>
internal static class ProtectedFile
{
    private static readonly string Folder = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "ObbeVan");

    public static string PathFor(string name) => Path.Combine(Folder, name);

    /// <summary>A failure is only logged; callers that must know read the file back.</summary>
    public static void Write(string path, string text)
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            File.WriteAllBytes(path, ProtectedData.Protect(Encoding.UTF8.GetBytes(text), null, DataProtectionScope.CurrentUser));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or CryptographicException)
        {
            Log.Info("Kon " + Path.GetFileName(path) + " niet opslaan: " + ex.Message);
        }
    }

    /// <summary>Null for a missing file, and for one this user can not read or decrypt.</summary>
    public static string? Read(string path)
    {
        try
        {
            return File.Exists(path)
                ? Encoding.UTF8.GetString(ProtectedData.Unprotect(File.ReadAllBytes(path), null, DataProtectionScope.CurrentUser))
                : null;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or CryptographicException)
        {
            return null;
        }
    }

    public static void Delete(string path)
    {
        try
        {
            File.Delete(path);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            Log.Info("Kon " + Path.GetFileName(path) + " niet verwijderen: " + ex.Message);
        }
    }
}
