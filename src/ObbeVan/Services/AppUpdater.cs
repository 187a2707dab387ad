/*
 * Looks on the configured website for a newer build on the stable or beta channel, which is chosen
 * by a per-user registry value. It installs that build by downloading a zip, checking its SHA-256
 * against the manifest, extracting the setup executable and starting it silently. The single
 * Instance is created after the static paths. Start runs an hourly timer that checks at most once
 * a day, and CheckNowAsync forces a check. Each result is saved with its channel and time in
 * update-check.json, so a restart restores Available without network access. IsChecking and
 * IsInstalling stop overlapping work, and Changed fires whenever they or Available change.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Reflection;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading.Tasks;
using Microsoft.Win32;

namespace ObbeVan.Services;

internal sealed record UpdateInfo(Version Version, string Sha256);

internal sealed class AppUpdater
{
    /// <summary>
    /// Normalize turns an undefined build or revision (-1) into 0, so a version of 1.2 compares
    /// equal to 1.2.0.0.
    /// </summary>
    public static Version CurrentVersion { get; } =
        Normalize(Assembly.GetEntryAssembly()?.GetName().Version ?? new Version(0, 0));
    public static UpdateChannel Channel { get; } = ReadChannel();

    private static readonly TimeSpan CheckInterval = TimeSpan.FromDays(1);
    /// <summary>
    /// Example: on Beta the manifest is /downloads/ObbeVan-Windows-Beta.json and the zip is
    /// /downloads/ObbeVan-Windows-Beta.zip.
    /// </summary>
    private static readonly string BasePath = Channel == UpdateChannel.Beta
        ? "/downloads/ObbeVan-Windows-Beta"
        : "/downloads/ObbeVan-Windows";
    private static readonly string ManifestPath = BasePath + ".json";
    private static readonly string ZipPath = BasePath + ".zip";
    private static readonly string FilePath =
        Path.Combine(Path.GetDirectoryName(ProfileStore.FilePath)!, "update-check.json");
    private static readonly string DownloadFolder =
        Path.Combine(Path.GetTempPath(), "ObbeVan-Update");
    /// <summary>
    /// Declared after CurrentVersion because the User-Agent header reads it while the client is
    /// created.
    /// </summary>
    private static readonly HttpClient Http = CreateHttpClient();
    // After the static fields above: the constructor reads FilePath, Channel and CurrentVersion, which are still
    // unset before their initializers have run.
    public static AppUpdater Instance { get; } = new();

    private const string ChannelKey = @"Software\ObbeVan";
    private const string ChannelValue = "UpdateChannel";
    /// <summary>
    /// A WinForms timer, so Tick runs through the message loop of the thread that started it.
    /// </summary>
    private readonly System.Windows.Forms.Timer _timer;
    /// <summary>
    /// UTC time of the last successful manifest fetch; DateTime.MinValue means never.
    /// </summary>
    private DateTime _lastCheck;

    public UpdateInfo? Available { get; private set; }
    public bool IsInstalling { get; private set; }
    public bool IsChecking { get; private set; }
    public event EventHandler? Changed;
    public event EventHandler? InstallerStarted;
    private AppUpdater()
    {
        _timer = new System.Windows.Forms.Timer { Interval = (int)TimeSpan.FromHours(1).TotalMilliseconds };
        var saved = Load();
        // A saved result from the other channel is discarded entirely, so a channel switch forces
        // a fresh check and shows no stale offer.
        var current = saved is { Channel: var channel } && channel == Channel ? saved : null;
        _lastCheck = current?.CheckedAt ?? DateTime.MinValue;
        if (current?.Version is { } found && IsNewer(found) && !string.IsNullOrEmpty(current.Sha256))
            Available = new UpdateInfo(found, current.Sha256);
        // The timer fires hourly, but CheckIfDueAsync returns early until a full day has passed
        // since the last check.
        _timer.Tick += async (_, _) => await CheckIfDueAsync();
    }

    public static string Display(Version version)
    {
        var v = Normalize(version);
        return v.Revision > 0 ? v.ToString(4) : v.ToString(3);
    }

    public static string DisplayWithChannel(Version version) =>
        Channel == UpdateChannel.Beta ? Display(version) + " Beta" : Display(version);

    public void Start()
    {
        _timer.Start();
        // The first check starts at once without waiting for the first tick.
        _ = CheckIfDueAsync();
    }

    /// <summary>
    /// Returns false without checking when busy or when no website is configured. Otherwise it
    /// returns true whenever the manifest was read, even if nothing newer was found.
    /// </summary>
    public Task<bool> CheckNowAsync() =>
        IsChecking || IsInstalling || AppConfig.WebsiteUrl is null ? Task.FromResult(false) : CheckAsync();

    private async Task CheckIfDueAsync()
    {
        var now = DateTime.UtcNow;
        // The _lastCheck <= now test lets a check run when the saved time lies in the future, for
        // example after the clock was set back. Example: a check at 10:00 yesterday and now 09:00
        // gives 23 hours, so it is skipped.
        if (IsChecking || IsInstalling || (now - _lastCheck < CheckInterval && _lastCheck <= now) ||
            AppConfig.WebsiteUrl is null)
            return;
        await CheckAsync();
    }

    private async Task<bool> CheckAsync()
    {
        IsChecking = true;
        Changed?.Invoke(this, EventArgs.Empty);
        try
        {
            var latest = await FetchManifestAsync();
            // Set only after a successful fetch: a failed check leaves _lastCheck unchanged, so
            // the next hourly tick tries again.
            _lastCheck = DateTime.UtcNow;
            // A 404 manifest (null) counts as no update.
            var newer = latest is { } found && IsNewer(found.Version) ? found : null;
            Log.Info(newer is null
                ? "Updates: versie " + DisplayWithChannel(CurrentVersion) + " is de nieuwste."
                : $"Updates: versie {DisplayWithChannel(newer.Version)} is beschikbaar (nu {DisplayWithChannel(CurrentVersion)}).");
            // Saving null clears any offer stored earlier.
            Save(newer);
            Available = newer;
            return true;
        }
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException or JsonException or FormatException)
        {
            Log.Info("Updates: controleren mislukt: " + e.Message);
            return false;
        }
        finally
        {
            IsChecking = false;
            Changed?.Invoke(this, EventArgs.Empty);
        }
    }

    /// <summary>
    /// Returns null when the installer was started or when nothing was attempted (no offer, already
    /// busy, no website). Otherwise it returns a message for the user. Exceptions not in the filter
    /// propagate after the finally block.
    /// </summary>
    public async Task<string?> InstallAsync()
    {
        if (Available is null || IsInstalling || AppConfig.WebsiteUrl is null)
            return null;
        IsInstalling = true;
        Changed?.Invoke(this, EventArgs.Empty);
        try
        {
            // Starts from an empty folder so that files from an earlier attempt cannot be picked
            // up.
            if (Directory.Exists(DownloadFolder))
                Directory.Delete(DownloadFolder, true);
            Directory.CreateDirectory(DownloadFolder);
            var zip = Path.Combine(DownloadFolder, Path.GetFileName(ZipPath));
            UpdateInfo? update = null;
            // At most two attempts, and each fetches the manifest again, so a release published
            // between the manifest and the zip is retried with its fresh checksum.
            for (var attempt = 1; attempt <= 2 && update is null; attempt++)
            {
                var latest = await FetchManifestAsync();
                _lastCheck = DateTime.UtcNow;
                // The manifest is gone or no longer newer: the stored offer is cleared and the
                // install stops.
                if (latest is null || !IsNewer(latest.Version))
                {
                    Save(null);
                    Available = null;
                    return "Er staat geen nieuwere versie meer klaar; deze versie is de nieuwste.";
                }
                Save(latest);
                Available = latest;
                using (var source = await Http.GetStreamAsync(WebsiteUri(ZipPath)))
                using (var target = File.Create(zip))
                    await source.CopyToAsync(target);
                using (var stream = File.OpenRead(zip))
                {
                    // Convert.ToHexString gives uppercase hex, so the comparison ignores case to
                    // accept lowercase checksums.
                    var hash = Convert.ToHexString(await SHA256.HashDataAsync(stream));
                    if (string.Equals(hash, latest.Sha256, StringComparison.OrdinalIgnoreCase))
                        update = latest;
                    else
                        Log.Info($"Updates: poging {attempt}: de download komt niet overeen met de controlesom van versie {Display(latest.Version)} ({hash}).");
                }
            }
            // Both downloads failed the checksum.
            if (update is null)
                return "Het gedownloade bestand is beschadigd of niet compleet. Probeer het later opnieuw.";
            string extracted;
            using (var archive = ZipFile.OpenRead(zip))
            {
                // Matches on the entry's file name only, and the file is extracted flat into the
                // download folder, replacing any file with the same name.
                var entry = archive.Entries.FirstOrDefault(e => e.Name.StartsWith("ObbeVan-Setup", StringComparison.OrdinalIgnoreCase) &&
                                                                e.Name.EndsWith(".exe", StringComparison.OrdinalIgnoreCase));
                if (entry is null)
                    return "In de download zit geen installatieprogramma van ObbeVan.";
                extracted = Path.Combine(DownloadFolder, entry.Name);
                entry.ExtractToFile(extracted, true);
            }
            var installChannel = Channel == UpdateChannel.Beta ? "beta" : "stable";
            // Started through the shell without waiting; the channel is passed on to the
            // installer.
            Process.Start(new ProcessStartInfo(extracted,
                "/VERYSILENT /SUPPRESSMSGBOXES /NOCANCEL /NORESTART /CLOSEAPPLICATIONS /update=yes /channel=" + installChannel)
            {
                UseShellExecute = true
            });
            Log.Info("Updates: installatie van versie " + DisplayWithChannel(update.Version) + " gestart.");
            InstallerStarted?.Invoke(this, EventArgs.Empty);
            return null;
        }
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException or IOException or UnauthorizedAccessException or InvalidDataException or JsonException or FormatException or Win32Exception)
        {
            Log.Info("Updates: bijwerken mislukt: " + e.Message);
            return "Bijwerken is mislukt: " + e.Message;
        }
        finally
        {
            IsInstalling = false;
            Changed?.Invoke(this, EventArgs.Empty);
        }
    }

    private static async Task<UpdateInfo?> FetchManifestAsync()
    {
        // A 404 means nothing is published for this channel and returns null. Any other failing
        // status throws HttpRequestException, which both callers catch.
        using var response = await Http.GetAsync(WebsiteUri(ManifestPath));
        if (response.StatusCode == HttpStatusCode.NotFound)
            return null;
        response.EnsureSuccessStatusCode();
        var file = JsonSerializer.Deserialize<ManifestFile>(await response.Content.ReadAsStringAsync(),
            new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
        // A missing or unparseable version, or a blank checksum, throws FormatException, which
        // both callers also catch.
        if (file?.Version is not { } value || !Version.TryParse(value, out var version) || string.IsNullOrWhiteSpace(file.Sha256))
            throw new FormatException(ManifestPath + " mist de versie of de controlesom.");
        return new UpdateInfo(Normalize(version), file.Sha256.Trim());
    }

    /// <summary>
    /// The path starts with "/", so it replaces any path in WebsiteUrl and always resolves from the
    /// host root.
    /// </summary>
    private static Uri WebsiteUri(string path) => new(new Uri(AppConfig.WebsiteUrl!), path);

    private static bool IsNewer(Version version) => Normalize(version) > CurrentVersion;

    private static Version Normalize(Version v) => new(Math.Max(0, v.Major), Math.Max(0, v.Minor),
        Math.Max(0, v.Build), Math.Max(0, v.Revision));

    /// <summary>
    /// The five-minute timeout also covers the zip download, and it surfaces as
    /// TaskCanceledException. NoCache asks caches not to serve an old manifest.
    /// </summary>
    private static HttpClient CreateHttpClient() => new()
    {
        Timeout = TimeSpan.FromMinutes(5),
        DefaultRequestHeaders =
        {
            UserAgent = { new ProductInfoHeaderValue("ObbeVan", Display(CurrentVersion)) },
            CacheControl = new CacheControlHeaderValue { NoCache = true }
        }
    };

    private static UpdateChannel ReadChannel()
    {
        try
        {
            using var key = Registry.CurrentUser.OpenSubKey(ChannelKey);
            // Only a string value equal to "beta", in any case, selects Beta. A missing key, any
            // other value or a non-string value gives Stable.
            return key?.GetValue(ChannelValue) is string value &&
                string.Equals(value, "beta", StringComparison.OrdinalIgnoreCase) ? UpdateChannel.Beta : UpdateChannel.Stable;
        }
        catch (Exception e) when (e is System.Security.SecurityException or UnauthorizedAccessException or IOException)
        {
            return UpdateChannel.Stable;
        }
    }

    /// <summary>
    /// A missing, unreadable or corrupt file gives null, which the constructor treats as never
    /// checked.
    /// </summary>
    private static CheckFile? Load()
    {
        try
        {
            return File.Exists(FilePath)
                ? JsonSerializer.Deserialize<CheckFile>(File.ReadAllText(FilePath))
                : null;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or JsonException)
        {
            return null;
        }
    }

    /// <summary>
    /// Writes the time of the current _lastCheck, so callers must set it first. A write failure is
    /// only logged.
    /// </summary>
    private void Save(UpdateInfo? found)
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
            File.WriteAllText(FilePath, JsonSerializer.Serialize(new CheckFile
            {
                Channel = Channel,
                CheckedAt = _lastCheck,
                Version = found?.Version,
                Sha256 = found?.Sha256
            }));
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            Log.Info("Updates: kon het resultaat van de controle niet opslaan: " + e.Message);
        }
    }

    private sealed class ManifestFile
    {
        public string? Version { get; set; }
        public string? Sha256 { get; set; }
    }

    private sealed class CheckFile
    {
        public UpdateChannel Channel { get; set; }
        public DateTime CheckedAt { get; set; }
        public Version? Version { get; set; }
        public string? Sha256 { get; set; }
    }
}
