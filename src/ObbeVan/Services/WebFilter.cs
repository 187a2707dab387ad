namespace ObbeVan.Services;

internal static class UninstallGuard
{
    // Uninstalling is blocked only while the selected profile asks for it and
    // its schedule is active right now.
    public static bool BlocksUninstall()
    {
        // A stopped store never blocks, whatever the profile says.
        if (ProfileStore.IsStopped) return false;
        var stored = ProfileStore.Load();
        // Without a selected profile of that name, uninstalling is not blocked.
        var profile = stored.Profiles.Find(p =>
            string.Equals(p.Name, stored.Selected, StringComparison.OrdinalIgnoreCase));
        return profile is not null
            && profile.BlockUninstallDuringSession
            && ScheduleCalendar.IsActive(profile.Schedule, DateTime.Now);
    }
}

// Turns typed addresses into bare host names and matches them against a list
// of blocked domains.
internal static class WebFilter
{
    // Reduces whatever was typed to a bare host: the scheme, a path and a port
    // are dropped, case does not matter. Null when the text is no usable
    // address, so a typo is refused instead of being saved.
    public static string? NormalizeHost(string value)
    {
        var text = value.Trim().Trim('"').Trim();
        var schemeEnd = text.IndexOf("://", StringComparison.Ordinal);
        if (schemeEnd >= 0) text = text[(schemeEnd + 3)..];

        // The path goes first, so an at sign in it or in the query (an e-mail address) is left out.
        var pathStart = text.IndexOfAny(['/', '?', '#', '\\']);
        if (pathStart >= 0) text = text[..pathStart];

        // user@host is not an address to block.
        var userEnd = text.LastIndexOf('@');
        if (userEnd >= 0) text = text[(userEnd + 1)..];

        // A port, as in "host:8080" or cut off as just "host:". A bare IPv6
        // address also contains colons and is rejected by the check below.
        var portStart = text.LastIndexOf(':');
        if (portStart >= 0) text = text[..portStart];

        text = text.Trim().TrimEnd('.').ToLowerInvariant();
        // The dot rule refuses single-label names such as localhost.
        if (!text.Contains('.') || Uri.CheckHostName(text) != UriHostNameType.Dns)
            return null;
        return text;
    }

    // www is dropped so the common encodings of one site are recognized as the
    // same site: www.facebook.com adds nothing to facebook.com, and blocking
    // one without the other leaves the www encoding as a clean way around it.
    // Subdomains other than www are different sites and stay different.
    public static string StripWww(string host) =>
        host.StartsWith("www.", StringComparison.Ordinal) ? host["www.".Length..] : host;

    // True when both stand for the same site, whatever encoding was typed.
    public static bool SameSite(string left, string right)
    {
        var l = NormalizeHost(left);
        var r = NormalizeHost(right);
        // When either is not a usable host, the trimmed texts are compared, so a stored entry that
        // no longer normalizes still matches itself.
        if (l is null || r is null)
            return string.Equals(left.Trim(), right.Trim(), StringComparison.OrdinalIgnoreCase);
        return string.Equals(StripWww(l), StripWww(r), StringComparison.Ordinal);
    }

    // Blocking a domain also covers every subdomain below it: blocking
    // facebook.com while leaving m.facebook.com open would be bypassed
    // trivially.
    public static bool IsBlocked(string address, IReadOnlyCollection<string> blockedDomains)
    {
        var host = NormalizeHost(address);
        if (host is null) return false;
        foreach (var blocked in blockedDomains)
        {
            if (host == blocked || host.EndsWith("." + blocked, StringComparison.Ordinal))
                return true;
        }
        return false;
    }
}
