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

internal static class ShortFormFilter
{
    public static event EventHandler? Changed;

    public static bool IsEnabled => false;
    public static bool YoutubeShorts => false;
    public static bool InstagramReels => false;
    public static bool FacebookReels => false;
    public static bool SnapchatSpotlight => false;
    public static bool SnapchatStories => false;
    public static bool YoutubeFeed => false;
    public static bool FacebookFeed => false;
    public static bool InstagramFeed => false;
    public static bool LinkedInFeed => false;

    public static void Update(ElementBlockerChoice choice) => throw new NotImplementedException("Profiles, schedules and the session run for real");
}
