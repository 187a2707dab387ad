using ObbeVan.Models;
using ObbeVan.Services;

namespace ObbeVan;

internal sealed partial class SystemConfigurationForm
{
    /// <summary>
    /// Deletes the selected profile from the store once the user confirms, then shows the first
    /// profile left; without any left, a fresh "profiel 1" in memory, as LoadProfiles makes one.
    /// </summary>
    private void DeleteProfile()
    {
        // The new-profile entry names no profile.
        if (_profileCombo.SelectedItem is not string name || FindProfile(name) is not { } profile)
        {
            ShowError("Kies in de lijst het profiel dat je wilt verwijderen.");
            return;
        }
        if (MessageBox.Show(this, $"Wil je profiel '{name}' verwijderen?", "Profiel verwijderen",
                MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;

        var remaining = _profiles.Where(p => p != profile).ToList();
        try
        {
            ProfileStore.Save(new ProfileFile { Selected = remaining.FirstOrDefault()?.Name, Profiles = remaining });
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            ShowError("Het profiel kon niet worden verwijderd.\r\n\r\n" + ex.Message);
            return;
        }
        Log.Info($"Profiel '{name}' verwijderd.");

        _profiles.Remove(profile);
        if (_profiles.Count == 0) _profiles.Add(new ProfileSettings { Name = "profiel 1" });
        _currentProfile = _profiles[0].Name;
        WebFilterList.ShownProfileName = _currentProfile;
        _newProfileName.Text = string.Empty;
        RefreshProfileCombo();
        ApplySettingsToUi(_profiles[0]);
    }
}
