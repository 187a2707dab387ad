/*
 * Writes a current proxy setting to the Setting file and a saved earlier setting to the registry,
 * runs WindowsProxy.Restore, then reads both back. When the current PAC URL is the app's local
 * one, the saved URL must come back with changed flags and the saved key must be gone. With any
 * other URL both the setting and the key stay as they were.
 */
using System.Text;
using Microsoft.Win32;
using ObbeVan.Services;
using Xunit;

namespace ObbeVan.Tests;

// The old content filter's clean-up of the proxy setting, through the WinINet stand-in (stubs/wininet).
public sealed class WindowsProxyTests
{
    private const string SavedKey = @"Software\ObbeVan\ContentFilter";

    // Where the stand-in keeps the setting: the flags as four bytes, then the URL in UTF-16.
    private static readonly string Setting = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "wininet-connection");

    [Theory]
    [InlineData("http://localhost:8899/obbevan-contentfilter.pac", 0x3, "http://wpad.example/proxy.pac")]
    [InlineData("http://wpad.example/other.pac", 0x5, "http://wpad.example/other.pac")]
    public void RestoresTheSavedSettingOnlyWhileThePacUrlIsOurs(string current, int flags, string url)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(Setting)!);
        // The current flags as four bytes, then the URL bytes with no terminator and no length.
        File.WriteAllBytes(Setting, [.. BitConverter.GetBytes(0x5), .. Encoding.Unicode.GetBytes(current)]);
        using (var saved = Registry.CurrentUser.CreateSubKey(SavedKey))
        {
            saved.SetValue("PreviousFlags", 0x2);
            saved.SetValue("PreviousAutoConfigURL", "http://wpad.example/proxy.pac");
        }
        try
        {
            WindowsProxy.Restore();
            byte[] setting = File.ReadAllBytes(Setting);
            // Flags and URL are read back from the same layout.
            Assert.Equal((flags, url), (BitConverter.ToInt32(setting, 0), Encoding.Unicode.GetString(setting, 4, setting.Length - 4)));
            using var left = Registry.CurrentUser.OpenSubKey(SavedKey);
            Assert.Equal(current == url, left is not null);
        }
        finally
        {
            // The saved key is removed in every case so that each run starts without it.
            Registry.CurrentUser.DeleteSubKeyTree(SavedKey, throwOnMissingSubKey: false);
        }
    }
}
