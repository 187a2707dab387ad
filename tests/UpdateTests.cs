/*
 * Publishes a manifest and a zip into a fresh folder served as the update site, then drives
 * AppUpdater.Instance through checking, keeping an offer across a restart, and installing. The
 * manifest carries the version and the zip's SHA-256, and the zip holds one entry. A wrong hash or
 * entry name must make InstallAsync return a refusal and raise no InstallerStarted.
 * update-check.json is deleted first so that no earlier offer carries over.
 */
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json.Nodes;
using ObbeVan.Services;
using Xunit;

namespace ObbeVan.Tests;

// AppUpdater against the website's /downloads/, served by the stand-in from a folder of the test's own.
public sealed class UpdateTests : IDisposable
{
    private static readonly string CheckFile = Path.Combine(Path.GetDirectoryName(ProfileStore.FilePath)!, "update-check.json");
    /// <summary>
    /// The folder where the installer is unpacked; the installer started from there records its
    /// arguments in a log.
    /// </summary>
    private static readonly string Unpacked = Path.Combine(Path.GetTempPath(), "ObbeVan-Update");

    // Under the test host the running version reads 0.0.0.0, so 0.0.1 is newer and 0.0.0 the same.
    private static readonly Version Newer = new(0, 0, 1, 0);

    /// <summary>
    /// A new folder for each test instance, so published files never carry over between tests.
    /// </summary>
    private readonly string _site = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "obbevan-site-" + Guid.NewGuid().ToString("N"))).FullName;
    private readonly Started _standIn;

    public UpdateTests()
    {
        File.Delete(CheckFile);
        _standIn = Programs.StartStandIn("update-tests", _site);
    }

    public void Dispose()
    {
        _standIn.Dispose();
        Directory.Delete(_site, true);
    }

    [Theory]
    [InlineData("0.0.1", true)]
    [InlineData("0.0.0", false)]
    [InlineData(null, false)]    // nothing published: the site answers 404
    public async Task OnlyANewerReleaseIsOffered(string? published, bool offered)
    {
        if (published is not null) Publish(Version.Parse(published), "ObbeVan-Setup.exe", rightHash: true);
        // A check succeeds even when the site answers 404; only Available tells whether an update
        // is offered.
        Assert.True(await AppUpdater.Instance.CheckNowAsync());
        Assert.Equal(offered, AppUpdater.Instance.Available is not null);
    }

    [Fact]
    public async Task TheOfferSurvivesARestartUntilTheVersionCatchesUpOrTheChannelDiffers()
    {
        Publish(Newer, "ObbeVan-Setup.exe", rightHash: true);
        await AppUpdater.Instance.CheckNowAsync();
        Assert.Equal(Newer, OfferAfterRestart());

        // The stored record is kept so it can be edited later.
        var check = JsonNode.Parse(File.ReadAllText(CheckFile))!;
        // A record with a different Channel is not offered, even though its version is newer.
        File.WriteAllText(CheckFile, new JsonObject { ["Channel"] = 1, ["Version"] = Newer.ToString(), ["Sha256"] = "ab" }.ToJsonString());
        Assert.Null(OfferAfterRestart());
        // The real record with its version set to the running one is no longer newer, so nothing
        // is offered.
        check["Version"] = AppUpdater.CurrentVersion.ToString();
        File.WriteAllText(CheckFile, check.ToJsonString());
        Assert.Null(OfferAfterRestart());
    }

    [Theory]
    [InlineData("ObbeVan-Setup.exe", true, null)]
    [InlineData("ObbeVan-Setup.exe", false, "Het gedownloade bestand is beschadigd of niet compleet. Probeer het later opnieuw.")]
    [InlineData("readme.txt", true, "In de download zit geen installatieprogramma van ObbeVan.")]
    public async Task InstallStartsTheVerifiedInstallerOnly(string entry, bool rightHash, string? refusal)
    {
        Publish(Newer, entry, rightHash);
        var updater = AppUpdater.Instance;
        await updater.CheckNowAsync();
        var started = false;
        // Kept in a variable so the same delegate can be unhooked from the shared updater.
        EventHandler noted = delegate { started = true; };
        updater.InstallerStarted += noted;

        // null means the installer was started; otherwise the text is the message shown to the
        // user.
        Assert.Equal(refusal, await updater.InstallAsync());
        updater.InstallerStarted -= noted;
        Assert.Equal(refusal is null, started);
        if (refusal is null)
        {
            var record = Path.Combine(Unpacked, "ObbeVan-Setup.log");
            // The installer runs on its own, so the log is polled for up to about ten seconds.
            for (var waited = 0; !File.Exists(record) && waited < 100; waited++) await Task.Delay(100);
            Assert.Equal("/VERYSILENT /SUPPRESSMSGBOXES /NOCANCEL /NORESTART /CLOSEAPPLICATIONS /update=yes /channel=stable",
                File.ReadAllText(record).Trim());
        }
    }

    // The manifest and the zip of a release, the zip holding the installer stand-in under the given name.
    private void Publish(Version version, string entry, bool rightHash)
    {
        var zip = Path.Combine(_site, "ObbeVan-Windows.zip");
        File.Delete(zip);
        using (var archive = ZipFile.Open(zip, ZipArchiveMode.Create))
            archive.CreateEntryFromFile(Path.Combine(Programs.Output, "installer", "ObbeVan-Setup.exe"), entry);
        using var sha = SHA256.Create();
        // The right hash is the zip's SHA-256 as upper-case hex without dashes; otherwise a
        // 64-character value that does not match.
        var hash = rightHash ? BitConverter.ToString(sha.ComputeHash(File.ReadAllBytes(zip))).Replace("-", "") : new string('0', 64);
        File.WriteAllText(Path.Combine(_site, "ObbeVan-Windows.json"),
            new JsonObject { ["version"] = version.ToString(), ["sha256"] = hash }.ToJsonString());
    }

    // What the app offers after a restart: a fresh AppDomain loads its types, and with them update-check.json, anew.
    private static Version? OfferAfterRestart()
    {
        // The new domain reuses the current setup so it loads the same assemblies, and the offered
        // version comes back through domain data.
        var restarted = AppDomain.CreateDomain("restarted", null, AppDomain.CurrentDomain.SetupInformation);
        try
        {
            restarted.DoCallBack(() => AppDomain.CurrentDomain.SetData("offer", AppUpdater.Instance.Available?.Version));
            return (Version?)restarted.GetData("offer");
        }
        finally
        {
            // Unloading throws away the restarted copy of AppUpdater.
            AppDomain.Unload(restarted);
        }
    }
}
