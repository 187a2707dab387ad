/*
 * Registers the obbevan URL scheme for the current user under Software\Classes, so Windows starts
 * this executable with the clicked link as its argument. Registry errors are logged and not
 * thrown.
 */
using System;
using System.IO;
using Microsoft.Win32;

namespace ObbeVan.Services;

internal static class AppProtocol
{
    public const string Scheme = "obbevan";

    public static void Register()
    {
        // Environment.ProcessPath can be null, so the path falls back to the expected executable
        // in the base directory.
        var exe = Environment.ProcessPath ?? Path.Combine(AppContext.BaseDirectory, "ObbeVan.exe");
        try
        {
            using var key = Registry.CurrentUser.CreateSubKey("Software\\Classes\\" + Scheme)!;
            key.SetValue(string.Empty, "URL:ObbeVan");
            // An empty "URL Protocol" value is what marks this key as a URL protocol handler for
            // Windows.
            key.SetValue("URL Protocol", string.Empty);
            using (var icon = key.CreateSubKey("DefaultIcon")!)
                icon.SetValue(string.Empty, "\"" + exe + "\",0");
            using var cmd = key.CreateSubKey("shell\\open\\command")!;
            // Windows replaces %1 with the full link, and the quotes keep paths and links with
            // spaces as one argument each.
            cmd.SetValue(string.Empty, "\"" + exe + "\" \"%1\"");
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or System.Security.SecurityException)
        {
            Log.Info("Kon de link obbevan:// niet registreren: " + e.Message);
        }
    }
}
