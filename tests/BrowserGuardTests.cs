/*
 * Starts programs named firefox.exe and chrome.exe, applies BrowserGuard, and expects only the
 * Firefox one to exit within five seconds.
 */
using ObbeVan.Services;
using Xunit;

namespace ObbeVan.Tests;

public sealed class BrowserGuardTests
{
    [Fact]
    public void ClosesABrowserTheExtensionCanNotFollow()
    {
        using var firefox = Programs.StartAs("firefox.exe");
        using var chrome = Programs.StartAs("chrome.exe");
        try
        {
            BrowserGuard.Instance.Apply(true, []);
            Assert.True(firefox.Process.WaitForExit(5000), "the unsupported browser kept running");
            Assert.False(chrome.Process.HasExited);
        }
        finally
        {
            // Runs in finally, so a failed assertion still undoes the guard before later tests.
            BrowserGuard.Instance.Apply(false, []);
        }
    }
}
