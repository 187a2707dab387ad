using System.Diagnostics;
using ObbeVan.Services;
using Xunit;

namespace ObbeVan.Tests;

// ObbeVan.exe as ChromeExtensionLock starts it with administrator rights: one policy change, then its exit code.
public sealed class StartTests
{
    [Theory]
    [InlineData(ChromeExtensionLock.LockArgument, 1)] // there is no Web Store id to lock yet
    [InlineData(ChromeExtensionLock.UnlockArgument, 0)]
    public void ElevatedArgumentsExitWithTheirCode(string argument, int code)
    {
        using var started = new Started(Process.Start(new ProcessStartInfo("mono", $"\"{Path.Combine(Programs.Output, "ObbeVan.exe")}\" {argument}")
        {
            UseShellExecute = false,
        })!);
        Assert.True(started.Process.WaitForExit(30000), "ObbeVan.exe kept running after " + argument);
        // Without administrator rights either argument refuses.
        Assert.Equal(ChromeExtensionLock.IsAdministrator() ? code : 1, started.Process.ExitCode);
    }
}
