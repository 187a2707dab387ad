using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Runtime.Versioning;
using System.Security.Principal;
using System.Security;
using System.Windows.Forms;
using Microsoft.Win32;

namespace ObbeVan.Services;

/// <summary>
/// Vergrendelt de ObbeVan-extensie in Chrome met een <c>ExtensionInstallForcelist</c>-policy onder
/// <c>HKEY_LOCAL_MACHINE\SOFTWARE\Policies\Google\Chrome</c>, zodat een gebruiker haar niet kan verwijderen of
/// uitschakelen.
/// </summary>
[SupportedOSPlatform("windows")]
internal static class ChromeExtensionLock
{
    /// <summary>
    /// De ID van de eigen extensie in de Chrome Web Store. Leeg zolang de extensie daar nog niet staat; dan is er niets
    /// te vergrendelen.
    /// </summary>
    public const string ExtensionId = "";

    /// <summary>
    /// De ID die een eerdere Beta van ObbeVan per vergissing heeft gebruikt: het ID van de Pinterest Feed
    /// Blocker. Die vergrendeling blijft staan tot ze wordt opgeruimd, ook na een verwijdering van de app.
    /// </summary>
    private const string RetiredExtensionId = "jnoicogkmhaflcjdifmmlkpikcllanlm";

    private const string UpdateUrl = "https://clients2.google.com/service/update2/crx";
    /// <summary>
    /// Chrome's forcelist entries take the form "extension-id;update-url". IsLocked counts only an
    /// entry equal to this string, ignoring case.
    /// </summary>
    private const string ForcelistEntry = ExtensionId + ";" + UpdateUrl;
    private const string ForcelistKey = @"Software\Policies\Google\Chrome\ExtensionInstallForcelist";
    public const string LockArgument = "--lock-chrome-extension";
    public const string UnlockArgument = "--unlock-chrome-extension";

    /// <summary>Eigen sleutel onder HKCU; onthoudt of de gebruiker het slot zelf heeft opgeheven.</summary>
    private const string OwnKey = @"Software\ObbeVan";
    /// <summary>
    /// A DWORD under OwnKey. Any nonzero value means the user unlocked, and a successful Lock
    /// deletes it again.
    /// </summary>
    private const string UnlockedValue = "ChromeExtensionUnlocked";

    /// <summary>De Windows-fout "geannuleerd" (UAC door de gebruiker geweigerd): Win32 ERROR_CANCELLED.</summary>
    private const int ErrorCancelled = 1223;

    public const string RetiredLockRemovedMessage = "De vergrendeling is opgeruimd. Chrome verwijdert de Pinterest Feed Blocker meestal vanzelf; staat hij er na een herstart van Chrome nog, verwijder hem dan via chrome://extensions.";

    /// <summary>
    /// Every lock path checks this first, so an empty ExtensionId is never written into the policy.
    /// </summary>
    public static bool IsAvailable => ExtensionId.Length > 0;

    /// <summary>
    /// Under UAC, an administrator's unelevated token is not in the Administrators role, so this is
    /// true only when the process itself runs elevated. It decides between writing the policy
    /// directly and starting an elevated copy.
    /// </summary>
    public static bool IsAdministrator()
    {
        try
        {
            using (var identity = WindowsIdentity.GetCurrent())
                return new WindowsPrincipal(identity).IsInRole(WindowsBuiltInRole.Administrator);
        }
        catch (SecurityException)
        {
            // An unreadable identity counts as not elevated, which falls back to the UAC route.
            return false;
        }
    }

    /// <summary>
    /// Only an exact ForcelistEntry counts. An own entry with another update URL does not, and
    /// WritePolicy replaces it.
    /// </summary>
    public static bool IsLocked()
    {
        return IsAvailable
            && ForcelistHas(entry => string.Equals(entry, ForcelistEntry, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>Of een eerdere Beta de vergrendeling op een <i>andere</i> extensie heeft gezet.</summary>
    public static bool HasRetiredLock()
    {
        // Matches the bare ID or "ID;anything", so the update URL does not matter.
        return ForcelistHas(entry => NamesExtension(entry, RetiredExtensionId));
    }

    private static bool ForcelistHas(Func<string, bool> match)
    {
        try
        {
            // A missing key gives null and so false. Values are trimmed, and values that are not
            // strings are skipped.
            using (var forcelist = OpenForcelist())
                return forcelist != null
                    && forcelist.GetValueNames().Any(name => forcelist.GetValue(name) is string text && match(text.Trim()));
        }
        catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException || ex is SecurityException)
        {
            Log.Info($"Chrome-extensie: de policy kon niet worden gelezen: {ex.Message}");
            // An unreadable policy counts as no match, so the caller may offer to lock or clean up
            // again.
            return false;
        }
    }

    /// <summary>
    /// Of de gebruiker het slot bewust heeft opgeheven. Zonder dit keuzemoment zou de opstart-controle een
    /// opgeheven slot wéér aanbieden.
    /// </summary>
    public static bool UnlockedByUser
    {
        get
        {
            try
            {
                // Only a DWORD with a nonzero value counts. A missing key, a missing value or
                // another type reads as not unlocked.
                using (var key = Registry.CurrentUser.OpenSubKey(OwnKey))
                    return key?.GetValue(UnlockedValue) is int v && v != 0;
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException || ex is SecurityException)
            {
                return false;
            }
        }
    }

    /// <summary>
    /// Biedt bij de start van de app aan de extensie te vergrendelen, als het slot er niet is en de gebruiker het niet
    /// zelf heeft opgeheven.
    /// </summary>
    public static void EnsureLockedAtStartup()
    {
        // This runs before the lock check because DeletePolicy also removes the own entry. A lock
        // removed here is then missing below and is offered again during the same start.
        if (HasRetiredLock())
            OfferRetiredLockRemoval();

        if (!IsAvailable || UnlockedByUser || IsLocked())
            return;

        Log.Info("Chrome-extensie: de vergrendeling ontbreekt.");

        // Administrators are locked without being asked. Only a user without elevation is asked,
        // because a UAC prompt follows.
        if (!IsAdministrator() && MessageBox.Show(
                "ObbeVan vergrendelt zijn extensie in Chrome, zodat die tijdens het focussen niet kan worden verwijderd of uitgeschakeld. De vergrendeling staat nog niet aan.\r\n\r\nHiervoor zijn administratorrechten nodig; Windows vraagt daarna om toestemming. Nu vergrendelen?",
                "Chrome-extensie vergrendelen", MessageBoxButtons.YesNo, MessageBoxIcon.Information) != DialogResult.Yes)
        {
            Log.Info("Chrome-extensie: vergrendelen overgeslagen.");
            return;
        }

        var error = Lock();
        if (error != null)
            MessageBox.Show(
                $"De Chrome-extensie kon niet worden vergrendeld.\r\n\r\n{error}\r\n\r\nObbeVan probeert het bij de volgende start opnieuw; je kunt het ook doen met Lock Extension op het tabblad Settings.",
                "Chrome-extensie vergrendelen", MessageBoxButtons.OK, MessageBoxIcon.Warning);
    }

    private static void OfferRetiredLockRemoval()
    {
        Log.Info("Chrome-extensie: de vergrendeling van Beta 1.3.47 voor een verkeerde extensie is gevonden.");
        if (MessageBox.Show(
                "Een eerdere Beta van ObbeVan heeft per ongeluk een andere extensie in Chrome vergrendeld (Pinterest Feed Blocker). ObbeVan haalt die vergrendeling nu weg.\r\n\r\nHiervoor zijn administratorrechten nodig; Windows vraagt daarna om toestemming. Nu opruimen?",
                "Chrome-vergrendeling opruimen", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes)
        {
            Log.Info("Chrome-extensie: opruimen overgeslagen.");
            return;
        }

        var error = RemoveRetiredLock();
        if (error != null)
        {
            MessageBox.Show(
                $"De vergrendeling kon niet worden opgeruimd.\r\n\r\n{error}\r\n\r\nObbeVan vraagt het bij de volgende start opnieuw; je kunt het ook doen met Remove Old Lock op het tabblad Settings.",
                "Chrome-vergrendeling opruimen", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }
        MessageBox.Show(RetiredLockRemovedMessage, "Chrome-vergrendeling opgeruimd", MessageBoxButtons.OK, MessageBoxIcon.Information);
    }

    /// <summary>Neemt de vergrendeling van de verkeerde extensie weg. Geeft null bij succes, anders een korte reden.</summary>
    public static string? RemoveRetiredLock()
    {
        // DeletePolicy removes every entry for a known ID, so this also removes the current lock.
        // UnlockedByUser stays untouched, so startup still offers to lock again.
        var error = IsAdministrator() ? DeletePolicy() : RunElevated(UnlockArgument);
        if (error == null)
            Log.Info("Chrome-extensie: vergrendeling van de verkeerde extensie opgeruimd.");
        return error;
    }

    /// <summary>Zet de vergrendeling. Geeft null bij succes, anders een korte reden.</summary>
    public static string? Lock()
    {
        if (!IsAvailable)
            return "De extensie staat nog niet in de Chrome Web Store; pas daarna kan ze worden vergrendeld.";

        var error = IsAdministrator() ? WritePolicy() : RunElevated(LockArgument);
        if (error == null)
        {
            // This runs only after success, so a failed attempt keeps an earlier unlock choice. It
            // runs in the calling process, not the elevated copy.
            SetUnlockedByUser(false);
            Log.Info("Chrome-extensie: vergrendeld met ExtensionInstallForcelist.");
        }
        return error;
    }

    /// <summary>Heft de vergrendeling op. Geeft null bij succes, anders een korte reden.</summary>
    public static string? Unlock()
    {
        var error = IsAdministrator() ? DeletePolicy() : RunElevated(UnlockArgument);
        if (error == null)
        {
            // Remembered so that EnsureLockedAtStartup stops offering the lock.
            SetUnlockedByUser(true);
            Log.Info("Chrome-extensie: vergrendeling opgeheven.");
        }
        return error;
    }

    /// <summary>
    /// Voert in het proces met administratorrechten de gevraagde opdracht uit. Geeft de exitcode terug: 0 bij succes,
    /// anders 1.
    /// </summary>
    public static int RunElevatedArgument(string argument)
    {
        if (!IsAdministrator())
        {
            Log.Info($"Chrome-extensie: {argument} vereist administratorrechten.");
            return 1;
        }
        // Any argument other than LockArgument removes the own entries.
        if (argument == LockArgument && !IsAvailable)
        {
            Log.Info("Chrome-extensie: geen ID uit de Chrome Web Store, er wordt niets vergrendeld.");
            return 1;
        }
        var error = argument == LockArgument ? WritePolicy() : DeletePolicy();
        // RunElevated reads this exit code. 0 means success, and anything else gives the generic
        // failure text.
        return error == null ? 0 : 1;
    }

    /// <summary>Start opnieuw met administratorrechten en geeft terug wat dat opleverde: null bij succes, anders een korte reden.</summary>
    private static string? RunElevated(string argument)
    {
        var path = Environment.ProcessPath;
        if (path == null)
            return "Het pad van ObbeVan is onbekend.";
        try
        {
            // Verb "runas" needs UseShellExecute. It brings up the UAC prompt and starts this
            // executable with the argument, which RunElevatedArgument handles.
            using var process = Process.Start(new ProcessStartInfo(path, argument) { UseShellExecute = true, Verb = "runas" });
            if (process == null)
                return "Windows kon ObbeVan niet met administratorrechten starten.";
            // Waits for the elevated copy to exit, so the exit code reflects the finished registry
            // change.
            process.WaitForExit();
            return process.ExitCode == 0
                ? null
                : "Het register kon niet worden aangepast. Kijk in obbevan.log in %AppData%\\ObbeVan voor details.";
        }
        catch (Win32Exception ex) when (ex.NativeErrorCode == ErrorCancelled)
        {
            // This must stay before the general Win32Exception filter, which would also catch it.
            Log.Info("Chrome-extensie: toestemming voor administratorrechten geweigerd.");
            return "Je hebt Windows geen toestemming gegeven voor administratorrechten.";
        }
        catch (Exception ex) when (ex is Win32Exception || ex is InvalidOperationException)
        {
            Log.Info($"Chrome-extensie: starten met administratorrechten mislukt: {ex.Message}");
            return $"Starten met administratorrechten is mislukt: {ex.Message}";
        }
    }

    /// <summary>
    /// Schrijft de eigen regel in de forcelist. Andere regels die naar een bekende ID wijzen, worden weggehaald; er
    /// blijft er precies één over.
    /// </summary>
    private static string? WritePolicy()
    {
        try
        {
            using var hive = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
            // Creates the key if it is missing, so the first lock also sets up the forcelist.
            using var forcelist = hive.CreateSubKey(ForcelistKey, writable: true);
            var present = false;
            // The first exact ForcelistEntry is kept. Duplicates, own entries with another update
            // URL and entries for RetiredExtensionId are deleted, so exactly one own entry
            // remains.
            foreach (var name in OwnValueNames(forcelist))
            {
                if (!present && string.Equals(forcelist.GetValue(name) as string, ForcelistEntry, StringComparison.OrdinalIgnoreCase))
                    present = true;
                else
                    forcelist.DeleteValue(name, throwOnMissingValue: false);
            }
            if (!present)
            {
                // List values are named "1", "2" and so on, and the smallest free number is used.
                // With "1", "2" and "4" taken, the entry goes under "3". Names held by other
                // extensions' entries stay taken.
                var taken = forcelist.GetValueNames().ToHashSet(StringComparer.OrdinalIgnoreCase);
                var index = 1;
                while (taken.Contains(index.ToString()))
                    index++;
                forcelist.SetValue(index.ToString(), ForcelistEntry, RegistryValueKind.String);
            }
            return null;
        }
        catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException || ex is SecurityException)
        {
            Log.Info($"Chrome-extensie: de policy kon niet worden ingesteld: {ex.Message}");
            return $"De policy kon niet worden ingesteld: {ex.Message}";
        }
    }

    // De Chrome-policy staat in HKEY_LOCAL_MACHINE, in de 64-bits weergave van het register.
    private static RegistryKey? OpenForcelist()
    {
        // Registry64 keeps a 32-bit process from being redirected to WOW6432Node.
        using var hive = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
        return hive.OpenSubKey(ForcelistKey);
    }

    /// <summary>
    /// Haalt de eigen regels uit de forcelist; is de sleutel daarna leeg, dan verdwijnt ze helemaal. Regels van
    /// andere extensies blijven staan.
    /// </summary>
    private static string? DeletePolicy()
    {
        try
        {
            using var hive = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
            // A scoped block, so this handle is closed before the key itself is deleted below.
            using (var forcelist = hive.OpenSubKey(ForcelistKey, writable: true))
            {
                // No forcelist means nothing to remove, which counts as success.
                if (forcelist == null)
                    return null;
                foreach (var name in OwnValueNames(forcelist))
                    forcelist.DeleteValue(name, throwOnMissingValue: false);
                // Entries of other extensions keep the key alive; only an empty key is deleted.
                if (forcelist.ValueCount > 0 || forcelist.SubKeyCount > 0)
                    return null;
            }
            hive.DeleteSubKey(ForcelistKey, throwOnMissingSubKey: false);
            return null;
        }
        catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException || ex is SecurityException)
        {
            Log.Info($"Chrome-extensie: de policy kon niet worden verwijderd: {ex.Message}");
            return $"De policy kon niet worden verwijderd: {ex.Message}";
        }
    }

    /// <summary>
    /// De namen van de lijst-waarden die naar een eigen ID wijzen: <see cref="ExtensionId"/> en de verkeerde van een
    /// eerdere Beta, <see cref="RetiredExtensionId"/>, zodat ook wat die build vergrendelde wordt opgeruimd.
    /// </summary>
    private static List<string> OwnValueNames(RegistryKey forcelist)
    {
        // Collected before the callers delete values from the same key.
        return forcelist.GetValueNames()
            .Where(name => forcelist.GetValue(name) is string text && KnownIds.Any(id => NamesExtension(text.Trim(), id))).ToList();
    }

    /// <summary>
    /// The retired ID is always included; the own ID only when it is available.
    /// </summary>
    private static readonly string[] KnownIds = IsAvailable
        ? new[] { ExtensionId, RetiredExtensionId }
        : new[] { RetiredExtensionId };

    private static bool NamesExtension(string entry, string id)
    {
        // An empty id matches nothing. Otherwise it matches the bare ID, or the ID followed by ";"
        // and an update URL.
        return id.Length > 0 && (string.Equals(entry, id, StringComparison.OrdinalIgnoreCase)
                                 || entry.StartsWith(id + ";", StringComparison.OrdinalIgnoreCase));
    }

    private static void SetUnlockedByUser(bool unlocked)
    {
        try
        {
            // Creates OwnKey if it is missing. A failure here only loses the remembered choice;
            // the policy change has already been made.
            using var key = Registry.CurrentUser.CreateSubKey(OwnKey);
            if (unlocked)
                key.SetValue(UnlockedValue, 1, RegistryValueKind.DWord);
            else
                key.DeleteValue(UnlockedValue, throwOnMissingValue: false);
        }
        catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException || ex is SecurityException)
        {
            Log.Info($"Chrome-extensie: de keuze kon niet worden onthouden: {ex.Message}");
        }
    }
}
