/*
 * Reads appsettings.json from the executable's folder once, in the static constructor, the first
 * time any AppConfig member is used. The website URL is kept only if it is an absolute http or
 * https address. The Supabase settings are kept only when their URL passes the same test and the
 * key is not blank. A missing file, an unreadable file or malformed JSON is logged and leaves both
 * values null, and every caller must handle that.
 */
using System;
using System.IO;
using System.Text.Json;

namespace ObbeVan.Services;

internal sealed record SupabaseSettings(string Url, string PublishableKey);

internal static class AppConfig
{
    public static string FilePath { get; } = Path.Combine(AppContext.BaseDirectory, "appsettings.json");

    public static SupabaseSettings? Supabase { get; }
    public static string? WebsiteUrl { get; }
    /// <summary>
    /// Each early return or caught error leaves Supabase and WebsiteUrl at null, their default.
    /// </summary>
    static AppConfig()
    {
        try
        {
            if (!File.Exists(FilePath))
            {
                Log.Info("Geen " + Path.GetFileName(FilePath) + " gevonden: aanmelden en abonnementen werken niet.");
                return;
            }
            var file = JsonSerializer.Deserialize<SettingsFile>(File.ReadAllText(FilePath),
                new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
            // Checked separately from the Supabase section: a valid website URL is kept even if
            // the Supabase part is missing or invalid.
            WebsiteUrl = IsHttpUrl(file?.WebsiteUrl) ? file!.WebsiteUrl : null;
            var section = file?.Supabase;
            // Example: a Url ending in "/" is stored without the slash, and the key is stored
            // without surrounding spaces.
            if (section is not null && IsHttpUrl(section.Url) && !string.IsNullOrWhiteSpace(section.PublishableKey))
                Supabase = new SupabaseSettings(section.Url!.TrimEnd('/'), section.PublishableKey!.Trim());
            else
                Log.Info(Path.GetFileName(FilePath) + " mist de Supabase-URL of -sleutel.");
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or JsonException)
        {
            Log.Info("Kon " + Path.GetFileName(FilePath) + " niet lezen: " + e.Message);
        }
    }

    /// <summary>
    /// A null value, a relative value such as a bare host name, or any other scheme such as ftp
    /// returns false.
    /// </summary>
    private static bool IsHttpUrl(string? value) =>
        Uri.TryCreate(value, UriKind.Absolute, out var uri) &&
        (uri.Scheme == Uri.UriSchemeHttps || uri.Scheme == Uri.UriSchemeHttp);

    private sealed class SettingsFile
    {
        public SupabaseSection? Supabase { get; set; }
        public string? WebsiteUrl { get; set; }
    }

    private sealed class SupabaseSection
    {
        public string? Url { get; set; }
        public string? PublishableKey { get; set; }
    }
}
