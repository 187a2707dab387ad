using ObbeVan.Services;
using Xunit;

namespace ObbeVan.Tests;

public sealed class ShortFormFilterTests
{
    // The Element Blocker's choices are told to the listeners and read back from the user's settings after a restart.
    [Fact]
    public void SavesTheChoicesAndTellsTheListeners()
    {
        var told = 0;
        EventHandler changed = (_, _) => told++;
        ShortFormFilter.Changed += changed;
        try
        {
            ShortFormFilter.Update(new ElementBlockerChoice(false, true, false, false, false, false, false, false, true));
        }
        finally
        {
            ShortFormFilter.Changed -= changed;
        }

        Assert.Equal(1, told);
        Assert.True(ShortFormFilter.IsEnabled && ShortFormFilter.InstagramReels && ShortFormFilter.LinkedInFeed);
        var restarted = new Properties.Settings();
        Assert.True(restarted.BlockInstagramReels && restarted.BlockLinkedInFeed);
        Assert.False(restarted.BlockShortFeed || restarted.BlockYoutubeFeed);
    }
}
