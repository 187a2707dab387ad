namespace ObbeVan.Services;

/// <summary>The Element Blocker's nine choices, in the order the Element Blocker tab saves them.</summary>
internal sealed record ElementBlockerChoice(
    bool YoutubeShorts,
    bool InstagramReels,
    bool FacebookReels,
    bool SnapchatSpotlight,
    bool SnapchatStories,
    bool YoutubeFeed,
    bool FacebookFeed,
    bool InstagramFeed,
    bool LinkedInFeed);

/// <summary>
/// The Element Blocker's choices, kept in the user's Properties.Settings. BlockShortFeed is the YouTube Shorts choice,
/// as on the tab. Whoever hands them on (the account, the browser extension) listens to Changed.
/// </summary>
internal static class ShortFormFilter
{
    private static Properties.Settings Stored => Properties.Settings.Default;

    public static event EventHandler? Changed;

    /// <summary>The Short-Form Content Filter is on while any of its five choices is; the feeds are apart.</summary>
    public static bool IsEnabled => YoutubeShorts || InstagramReels || FacebookReels || SnapchatSpotlight || SnapchatStories;
    public static bool YoutubeShorts => Stored.BlockShortFeed;
    public static bool InstagramReels => Stored.BlockInstagramReels;
    public static bool FacebookReels => Stored.BlockFacebookReels;
    public static bool SnapchatSpotlight => Stored.BlockSnapchatSpotlight;
    public static bool SnapchatStories => Stored.BlockSnapchatStories;
    public static bool YoutubeFeed => Stored.BlockYoutubeFeed;
    public static bool FacebookFeed => Stored.BlockFacebookFeed;
    public static bool InstagramFeed => Stored.BlockInstagramFeed;
    public static bool LinkedInFeed => Stored.BlockLinkedInFeed;

    public static void Update(ElementBlockerChoice choice)
    {
        Stored.BlockShortFeed = choice.YoutubeShorts;
        Stored.BlockInstagramReels = choice.InstagramReels;
        Stored.BlockFacebookReels = choice.FacebookReels;
        Stored.BlockSnapchatSpotlight = choice.SnapchatSpotlight;
        Stored.BlockSnapchatStories = choice.SnapchatStories;
        Stored.BlockYoutubeFeed = choice.YoutubeFeed;
        Stored.BlockFacebookFeed = choice.FacebookFeed;
        Stored.BlockInstagramFeed = choice.InstagramFeed;
        Stored.BlockLinkedInFeed = choice.LinkedInFeed;
        Stored.Save();
        Changed?.Invoke(null, EventArgs.Empty);
    }
}
