using System.IO;
using System.Security;
using Microsoft.Win32;

namespace ObbeVan.Services;

/// <summary>
/// Per-user policies that a guard switches on while a session runs. As UninstallBlocker does, it
/// records under its own key each value it wrote and removes only those, so a policy that was
/// already in place stays in place.
/// </summary>
internal sealed class UserPolicies(string what, string ownKey, params (string Key, string Value, object Data)[] policies)
{
    private bool _on;

    /// <summary>Passing the current state again does nothing.</summary>
    public void Apply(bool on)
    {
        if (on == _on) return;
        _on = on;
        if (on) Set();
        else Remove();
        Log.Info(on ? what + " is geblokkeerd tijdens de sessie." : what + " is weer beschikbaar.");
    }

    // Also start-up's clean-up of what a previous run left behind.
    public void Remove()
    {
        try
        {
            using (var own = Registry.CurrentUser.OpenSubKey(ownKey))
            {
                if (own is null) return;
                foreach (var (path, value, _) in policies.Where(policy => own.GetValue(policy.Value) is not null))
                {
                    using var key = Registry.CurrentUser.OpenSubKey(path, writable: true);
                    key?.DeleteValue(value, throwOnMissingValue: false);
                }
            }

            // Only once every recorded value is gone; after a failure the record stays for the next try.
            Registry.CurrentUser.DeleteSubKeyTree(ownKey, throwOnMissingSubKey: false);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or SecurityException)
        {
            Log.Info(what + ": blokkade opheffen mislukt: " + ex.Message);
        }
    }

    // A value that is already set (other than 0, meaning off) is not this guard's.
    private void Set()
    {
        try
        {
            using var own = Registry.CurrentUser.CreateSubKey(ownKey);
            foreach (var (path, value, data) in policies)
            {
                using var key = Registry.CurrentUser.CreateSubKey(path);
                if (key.GetValue(value) is { } existing && !Equals(existing, 0)) continue;
                // Recorded before it is written, so no policy is left that the record does not name.
                own.SetValue(value, 1, RegistryValueKind.DWord);
                key.SetValue(value, data);
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or SecurityException)
        {
            Log.Info(what + ": blokkeren mislukt: " + ex.Message);
        }
    }
}
