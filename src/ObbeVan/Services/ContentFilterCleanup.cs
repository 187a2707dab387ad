using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using System.Runtime.Versioning;

namespace ObbeVan.Services;

/// <summary>
/// Ruimt op wat de contentfilter van een eerdere versie achterliet: de proxy-instelling van Windows, het eigen
/// rootcertificaat en de gegevens van het oude YouTube-venster.
/// </summary>
[SupportedOSPlatform("windows")]
internal static class ContentFilterCleanup
{
    private const string RootName = "CN=ObbeVan Contentfilter";
    private static readonly string WebViewDataFolder = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "ObbeVan", "WebView2");

    /// <summary>
    /// Herstelt de proxy en verwijdert het certificaat direct; de gegevens van het oude venster worden op de
    /// achtergrond verwijderd.
    /// </summary>
    public static void Run()
    {
        // The proxy and the certificate are done before Run returns. Only the folder deletion runs
        // on a thread-pool task, and its outcome is only logged.
        WindowsProxy.Restore();
        RemoveRootCertificate();
        Task.Run(RemoveWebViewData);
    }

    private static void RemoveWebViewData()
    {
        if (!Directory.Exists(WebViewDataFolder))
            return;
        try
        {
            // Fails when files are in use. The folder then stays, and the next Run tries again.
            Directory.Delete(WebViewDataFolder, recursive: true);
            Log.Info("Gegevens van het oude YouTube-venster verwijderd.");
        }
        catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
        {
            Log.Info($"Kon de gegevens van het oude YouTube-venster niet verwijderen: {ex.Message}");
        }
    }

    private static void RemoveRootCertificate()
    {
        // This file marks that the old filter installed a certificate. Without it, the store is
        // not opened at all.
        var path = ProtectedFile.PathFor("contentfilter-root.dat");
        if (!File.Exists(path))
            return;
        try
        {
            using var store = new X509Store(StoreName.Root, StoreLocation.CurrentUser);
            store.Open(OpenFlags.ReadWrite);
            var found = store.Certificates
                .Find(X509FindType.FindBySubjectDistinguishedName, RootName, false);
            foreach (var cert in found)
            {
                store.Remove(cert);
                Log.Info($"Certificaat van de oude contentfilter verwijderd ({cert.Thumbprint}).");
            }
        }
        catch (CryptographicException ex)
        {
            Log.Info($"Kon het certificaat van de oude contentfilter niet verwijderen: {ex.Message}");
        }
        // Deleted even after a CryptographicException, so the removal is tried only once. Other
        // exceptions skip this line and leave the file for the next start.
        ProtectedFile.Delete(path);
    }
}
