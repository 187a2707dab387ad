using System.IO;
using ObbeVan.Models;

namespace ObbeVan.Services;

// Raised whenever the saved profile's blocked list changes.
internal sealed class WebFilterListChangedEventArgs(
    string profileName, BlocklistKind kind, string item, bool added) : EventArgs
{
    public string ProfileName { get; } = profileName;
    public BlocklistKind Kind { get; } = kind;

    public string Item { get; } = item;

    // True when the item was added, false when it was removed.
    public bool Added { get; } = added;
}

// The blocked addresses and programs of a profile, rewritten in the profile
// file and passed on to the running session.
internal static class WebFilterList
{
    // Editing works on the profile open in the child window, which may not be
    // the active one yet; set while that window is shown. Without it, opening
    // profile 2 in the editor and adding an address to it would change profile 1.
    public static string? ShownProfileName { get; set; }

    // Raised once per added or removed item.
    public static event EventHandler<WebFilterListChangedEventArgs>? Changed;

    // Addresses and programs of the profile being edited, for showing the
    // current block list in a tray window.
    public static IReadOnlyList<string> CurrentUrls() =>
        [.. ResolveProfile(ProfileStore.Load()).Urls];

    /// <summary>
    /// Apps may be null in the file and is read as an empty list.
    /// </summary>
    public static IReadOnlyList<string> CurrentApps() =>
        [.. (ResolveProfile(ProfileStore.Load()).Apps ?? [])];

    public static bool TryAdd(string raw, out string? error)
    {
        var host = WebFilter.NormalizeHost(raw);
        if (host is null)
        {
            error = "Vul een webadres in, bijvoorbeeld facebook.com.";
            return false;
        }

        var file = ProfileStore.Load();
        var profile = ResolveProfile(file);
        // One site has several encodings: with or without www, and trailing
        // slashes, which WebFilter.NormalizeHost drops, are the same host.
        // Without this, facebook.com and www.facebook.com could both be saved,
        // and blocking one while leaving the other open would be a clean way
        // around the block.
        if (profile.Urls.Any(url => WebFilter.SameSite(url, host)))
        {
            error = "Dit webadres staat al in de webfilters.";
            return false;
        }
        profile.Urls.Add(host);
        return Commit(file, profile, BlocklistKind.Url, [host], added: true, out error);
    }

    // Importing a site list: adds every usable address, skips the ones already
    // present, and reports how many of each, without rewriting the file per site.
    public static bool TryAddMany(IReadOnlyList<string> raws, out int added, out int skipped, out string? error)
    {
        added = 0;
        skipped = 0;

        // Normalized once, dropping the ones that are not usable and any that
        // stand for the same site as one earlier in the file.
        var hosts = new List<string>();
        foreach (var host in raws.Select(WebFilter.NormalizeHost).OfType<string>())
        {
            if (hosts.TrueForAll(seen => !WebFilter.SameSite(seen, host))) hosts.Add(host);
        }
        if (hosts.Count == 0)
        {
            error = "In dit bestand zijn geen webadressen gevonden.";
            return false;
        }

        var file = ProfileStore.Load();
        var profile = ResolveProfile(file);
        var fresh = new List<string>();
        foreach (var host in hosts)
        {
            // A site already in the profile, in any encoding, is counted as skipped.
            if (profile.Urls.Any(url => WebFilter.SameSite(url, host))) { skipped++; continue; }
            profile.Urls.Add(host);
            fresh.Add(host);
        }
        added = fresh.Count;
        // When everything was already present, the result is success without saving or raising
        // Changed.
        if (added == 0)
        {
            error = null;
            return true;
        }
        return Commit(file, profile, BlocklistKind.Url, fresh, added: true, out error);
    }

    public static bool TryRemove(string host, out string? error)
    {
        var file = ProfileStore.Load();
        var profile = ResolveProfile(file);
        var removed = profile.Urls
            .Where(url => string.Equals(url, host, StringComparison.OrdinalIgnoreCase))
            .ToList();
        // Removing an address that is not there counts as success.
        if (removed.Count == 0)
        {
            error = null;
            return true;
        }
        profile.Urls.RemoveAll(url => string.Equals(url, host, StringComparison.OrdinalIgnoreCase));
        return Commit(file, profile, BlocklistKind.Url, removed, added: false, out error);
    }

    // Programs to close while a session is running, added from a picked .exe.
    public static bool TryAddApps(IReadOnlyList<string> paths, out int added, out int skipped, out string? error)
    {
        added = 0;
        skipped = 0;
        // Only the extension is checked. Paths are compared as text, so two spellings of one file
        // both count.
        var fresh = paths
            .Where(path => string.Equals(Path.GetExtension(path), ".exe", StringComparison.OrdinalIgnoreCase))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
        if (fresh.Count == 0)
        {
            error = "Kies een programma: een bestand dat eindigt op .exe.";
            return false;
        }

        var file = ProfileStore.Load();
        var profile = ResolveProfile(file);
        // Created here so an add to a profile without a list can go ahead.
        profile.Apps ??= [];

        var newApps = new List<string>();
        foreach (var path in fresh)
        {
            if (profile.Apps.Contains(path, StringComparer.OrdinalIgnoreCase)) { skipped++; continue; }
            profile.Apps.Add(path);
            newApps.Add(path);
        }
        added = newApps.Count;
        if (added == 0)
        {
            error = null;
            return true;
        }
        return Commit(file, profile, BlocklistKind.App, newApps, added: true, out error);
    }

    public static bool TryRemoveApp(string path, out string? error)
    {
        var file = ProfileStore.Load();
        var profile = ResolveProfile(file);
        profile.Apps ??= [];
        var removed = profile.Apps
            .Where(app => string.Equals(app, path, StringComparison.OrdinalIgnoreCase))
            .ToList();
        if (removed.Count == 0)
        {
            error = null;
            return true;
        }
        profile.Apps.RemoveAll(app => string.Equals(app, path, StringComparison.OrdinalIgnoreCase));
        return Commit(file, profile, BlocklistKind.App, removed, added: false, out error);
    }

    // Addresses of the selected profile.
    public static IReadOnlyList<string> SelectedUrls() =>
        [.. SelectedProfile(ProfileStore.Load()).Urls];

    // Replaces the selected profile's blocked addresses with ones read from the
    // account, adding and removing as needed, and reports every added and
    // removed address. The profile's other settings are left alone.
    // False when the file could not be saved.
    public static bool TakeOverUrls(IReadOnlyList<string> hosts)
    {
        var file = ProfileStore.Load();
        // The selected profile, not the shown one: the account's list goes to the selected profile
        // even while the editor shows another.
        var profile = SelectedProfile(file);
        // Upper/lower case and a www that is not there are not differences to
        // act on: the site is already blocked in the encoding it was saved in.
        var removed = profile.Urls.Where(url => hosts.All(host => !WebFilter.SameSite(url, host))).ToList();
        var added = hosts.Where(host => profile.Urls.All(url => !WebFilter.SameSite(url, host))).ToList();
        if (removed.Count == 0 && added.Count == 0) return true;

        // removed holds the stored strings themselves, so only those entries leave the list.
        profile.Urls.RemoveAll(removed.Contains);
        profile.Urls.AddRange(added);
        // Makes the next load resolve to this profile when the file had no selection.
        file.Selected ??= profile.Name;
        try { ProfileStore.Save(file); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            Log.Info("Kon de webadressen uit het account niet opslaan: " + ex.Message);
            return false;
        }
        // The session and the listeners hear of the change only after the save succeeded.
        Session.Instance.UseUrls(profile.Name, profile.Urls);
        foreach (var host in removed)
            Changed?.Invoke(null, new WebFilterListChangedEventArgs(profile.Name, BlocklistKind.Url, host, added: false));
        foreach (var host in added)
            Changed?.Invoke(null, new WebFilterListChangedEventArgs(profile.Name, BlocklistKind.Url, host, added: true));
        Log.Info($"Webadressen van profiel '{profile.Name}' bijgewerkt vanuit het account: {added.Count} toegevoegd, {removed.Count} verwijderd.");
        return true;
    }

    // The saved selection first, then the running session's profile, then the
    // first one; a profile is created when the file has none.
    private static ProfileSettings SelectedProfile(ProfileFile file)
    {
        // ShownProfileName is not considered here, unlike ResolveProfile.
        foreach (var name in (string?[])[file.Selected, Session.Instance.ProfileName])
        {
            if (string.IsNullOrWhiteSpace(name)) continue;
            var existing = file.Profiles.Find(profile => string.Equals(profile.Name, name, StringComparison.OrdinalIgnoreCase));
            if (existing is not null) return existing;
        }
        var first = file.Profiles.FirstOrDefault();
        if (first is not null) return first;
        // Created only in memory. It reaches the file only when a later save writes it.
        var created = new ProfileSettings { Name = "profiel 1" };
        file.Profiles.Add(created);
        return created;
    }

    // Writes the profile and pushes it to the running session immediately.
    private static bool Commit(ProfileFile file, ProfileSettings profile, BlocklistKind kind, IReadOnlyList<string> items, bool added, out string? error)
    {
        // Saving the selection makes the next load resolve to the same profile.
        if (string.IsNullOrWhiteSpace(file.Selected)) file.Selected = profile.Name;
        try { ProfileStore.Save(file); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            Log.Info("Kon de blocklist niet opslaan: " + ex.Message);
            error = kind == BlocklistKind.Url
                ? "Het webadres kon niet worden opgeslagen."
                : "Het programma kon niet worden opgeslagen.";
            return false;
        }
        // The session receives the whole list, not just the items that changed.
        if (kind == BlocklistKind.Url) Session.Instance.UseUrls(profile.Name, profile.Urls);
        else Session.Instance.UseApps(profile.Name, profile.Apps);
        var what = kind == BlocklistKind.Url ? "Webadres" : "Programma";
        foreach (var item in items)
        {
            Changed?.Invoke(null, new WebFilterListChangedEventArgs(profile.Name, kind, item, added));
            Log.Info($"{what} '{item}' {(added ? "toegevoegd aan" : "verwijderd uit")} profiel '{profile.Name}'.");
        }
        error = null;
        return true;
    }

    private static ProfileSettings ResolveProfile(ProfileFile file)
    {
        foreach (var name in ((string?[])[ShownProfileName, file.Selected, Session.Instance.ProfileName]))
        {
            if (string.IsNullOrWhiteSpace(name)) continue;
            var existing = file.Profiles.Find(profile => string.Equals(profile.Name, name, StringComparison.OrdinalIgnoreCase));
            if (existing is not null) return existing;
            // Only the shown profile is recreated. A stale selected or session name falls through
            // to the next candidate.
            if (!string.Equals(name, ShownProfileName, StringComparison.Ordinal)) continue;
            // The shown profile lost its file entry (a cloud profile that was not yet
            // applied); recreate it instead of silently writing to another one.
            var recreated = new ProfileSettings { Name = name };
            file.Profiles.Add(recreated);
            return recreated;
        }
        var first = file.Profiles.FirstOrDefault();
        if (first is not null) return first;
        var created = new ProfileSettings { Name = "profiel 1" };
        file.Profiles.Add(created);
        return created;
    }
}
