/*
 * Registers the native messaging host so that Chromium-based browsers can start
 * ObbeVan.NativeHost.exe for the extension. It writes a host manifest to LocalApplicationData and
 * points a per-user registry key for each of four browsers at that manifest. If the host
 * executable is missing, nothing is registered. File and registry errors are logged and not
 * thrown.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using Microsoft.Win32;

namespace ObbeVan.Services;

internal static class BrowserExtension
{
    /// <summary>
    /// Used both as the manifest's "name" and as the registry subkey name, so the two must stay
    /// identical.
    /// </summary>
    public const string HostName = "com.obbevan.contentfilter";

    /// <summary>
    /// Builds the only origin listed in allowed_origins, so browsers let only the extension with
    /// this ID connect to the host.
    /// </summary>
    public const string ExtensionId = "YOUR_EXTENSION_ID";

    private const string HostExe = "ObbeVan.NativeHost.exe";

    private static readonly string[] BrowserKeys =
    {
        @"Software\Google\Chrome\NativeMessagingHosts",
        @"Software\Microsoft\Edge\NativeMessagingHosts",
        @"Software\BraveSoftware\Brave-Browser\NativeMessagingHosts",
        @"Software\Chromium\NativeMessagingHosts"
    };

    public static string Folder { get; } = Path.Combine(AppContext.BaseDirectory, "extension");

    /// <summary>
    /// Stored per user, and each browser key's default value holds this full path.
    /// </summary>
    private static readonly string ManifestPath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "ObbeVan", "native-host.json");

    public static void RegisterNativeHost()
    {
        var host = Path.Combine(AppContext.BaseDirectory, HostExe);
        if (!File.Exists(host))
        {
            Log.Info("Browserextensie: " + HostExe + " ontbreekt, de extensie kan ObbeVan niet bereiken.");
            return;
        }
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(ManifestPath)!);
            // Rewritten on every call with the current executable path, so a moved installation is
            // corrected at the next registration. The "stdio" type means messages pass over the
            // host's standard input and output.
            File.WriteAllText(ManifestPath, JsonSerializer.Serialize(new Dictionary<string, object>
            {
                ["name"] = HostName,
                ["description"] = "ObbeVan",
                ["path"] = host,
                ["type"] = "stdio",
                ["allowed_origins"] = new[] { "chrome-extension://" + ExtensionId + "/" }
            }, new JsonSerializerOptions { WriteIndented = true }));
            // A key is written for every listed browser whether or not it is installed. One
            // failure inside the loop skips the remaining keys because the whole loop is inside
            // the try.
            foreach (var path in BrowserKeys)
                using (var key = Registry.CurrentUser.CreateSubKey(path + "\\" + HostName)!)
                    key.SetValue(string.Empty, ManifestPath);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or System.Security.SecurityException)
        {
            Log.Info("Browserextensie: registratie bij de browsers mislukt: " + e.Message);
        }
    }
}
