using System.Text.Json.Nodes;
using ObbeVan.Services;
using Xunit;

namespace ObbeVan.Tests;

// The app's half of the extension's pipe, with the real ObbeVan.NativeHost in between and the test playing Chrome.
public sealed class BrowserMonitorTests
{
    [Fact]
    public async Task TheExtensionLearnsTheBlockedSitesAndElementChoicesAndTellsWhichSitesAreOpen()
    {
        BrowserMonitor.Instance.Apply(["reddit.com"]);
        BrowserMonitor.Instance.Start();
        try
        {
            using var started = Programs.StartHost();
            var host = started.Process;
            // The host connects by itself; the first message Chrome gets is the app's state.
            var state = JsonNode.Parse(await NativeHostTests.ReadFrameAsync(host))!;
            Assert.Equal("state", (string?)state["type"]);
            Assert.True((bool)state["connected"]!);
            Assert.Equal("reddit.com", (string?)state["blocked"]![0]);

            await NativeHostTests.WriteFrameAsync(host, "{\"type\":\"open\",\"urls\":[\"https://www.youtube.com/watch?v=1\",\"https://www.google.com/search?q=ada@example.com\"]}");
            var until = DateTime.Now.AddSeconds(10);
            while (!BrowserMonitor.Instance.IsOpen("youtube.com") && DateTime.Now < until) await Task.Delay(100);
            Assert.True(BrowserMonitor.Instance.IsOpen("youtube.com"));
            Assert.False(BrowserMonitor.Instance.IsOpen("reddit.com"));
            // An e-mail address in the query does not stand for the site.
            Assert.True(BrowserMonitor.Instance.IsOpen("google.com"));

            // A choice saved on the Element Blocker tab reaches the extension at once.
            ShortFormFilter.Update(new ElementBlockerChoice(true, false, false, false, false, false, false, false, false));
            var changed = JsonNode.Parse(await NativeHostTests.ReadFrameAsync(host))!;
            Assert.True((bool)changed["elementBlocker"]!["youtubeShorts"]!);
        }
        finally
        {
            ShortFormFilter.Update(new ElementBlockerChoice(false, false, false, false, false, false, false, false, false));
            BrowserMonitor.Instance.Stop();
            BrowserMonitor.Instance.Apply([]);
        }
    }
}
