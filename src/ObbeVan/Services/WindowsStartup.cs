using Microsoft.Win32;
using ObbeVan.Models;

namespace ObbeVan.Services;

/// <summary>
/// Starts the app when its owner signs in to Windows, in their own session. Stored in HKCU so it needs no
/// admin rights and turns itself off when that account is removed.
/// </summary>
internal static class WindowsStartup
{
    public const string Argument = "--autostart";

    private const string ValueName = "ObbeVan";
    private const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";

    // Where Explorer remembers that the user switched a start-up entry off in Task Manager. Removing our
    // entry alone would not be enough: Explorer would find it again, but still looking disabled.
    private const string ApprovedKey = @"Software\Microsoft\Windows\CurrentVersion\Explorer\StartupApproved\Run";

    /// <summary>
    /// Changes nothing when no profile matches the selected name.
    /// </summary>
    public static void ApplyStoredProfile()
    {
        ProfileFile stored = ProfileStore.Load();
        // Names match ignoring case, and the first match wins.
        ProfileSettings? selected = stored.Profiles.Find(p => string.Equals(p.Name, stored.Selected, StringComparison.OrdinalIgnoreCase));
        if (selected is not null) Apply(selected.StartWithWindows);
    }

    /// <summary>Registers or removes the entry. A machine without write access keeps its old setting.</summary>
    public static void Apply(bool enabled)
    {
        try
        {
            // Cleared on both enable and disable, so a re-enabled entry does not come back
            // switched off.
            using (RegistryKey? approved = Registry.CurrentUser.OpenSubKey(ApprovedKey, writable: true))
                approved?.DeleteValue(ValueName, throwOnMissingValue: false);

            using RegistryKey key = Registry.CurrentUser.CreateSubKey(RunKey);
            // The path is quoted so a folder name with spaces still parses. With no known process
            // path, the entry is removed even when enabled.
            if (enabled && Environment.ProcessPath is { } exe)
                key.SetValue(ValueName, "\"" + exe + "\" " + Argument);
            else
                key.DeleteValue(ValueName, throwOnMissingValue: false);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Security.SecurityException)
        {
            Log.Info("Opstarten met Windows: aanpassen van de opstartlijst mislukt: " + ex.Message);
        }
    }
}
