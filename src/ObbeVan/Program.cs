using ObbeVan.Forms;
using ObbeVan.Services;

namespace ObbeVan;

internal static class Program
{
    /// <summary>
    /// The copy ChromeExtensionLock starts with administrator rights only changes the policy and
    /// exits with its code. Otherwise the start-up duties run, then the tray icon and the popup
    /// until Quit; <c>--autostart</c> (start with Windows) stays in the tray, a plain start and an
    /// <c>obbevan://</c> link show the popup.
    /// </summary>
    [STAThread]
    private static int Main(string[] args)
    {
        if (args is [ChromeExtensionLock.LockArgument or ChromeExtensionLock.UnlockArgument, ..])
            return ChromeExtensionLock.RunElevatedArgument(args[0]);

        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        // Installed before the account starts, so its awaits and the library's callbacks come back
        // to this thread.
        SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
        Log.Info("ObbeVan gestart" + (args.Length > 0 ? " met " + string.Join(" ", args) : string.Empty) + ".");

        // What an earlier run left behind (ended before it could clean up) goes first.
        UninstallBlocker.RemoveLeftover();
        TaskManagerGuard.RemoveLeftover();
        DateTimeGuard.RemoveLeftover();
        ContentFilterCleanup.Run();
        BrowserExtension.RegisterNativeHost();
        AppProtocol.Register();
        WindowsStartup.ApplyStoredProfile();
        SegmentGuard.RememberStoredProducts();
        ChromeExtensionLock.EnsureLockedAtStartup();
        BrowserMonitor.Instance.Start();
        // Listening before the account starts: a Google sign-in comes back to it.
        ExtensionStatusServer.Instance.Start();
        _ = Account.Instance.StartAsync();
        Subscription.Instance.Start();
        AccountSync.Instance.Start();
        AppUpdater.Instance.Start();
        if (!ProfileStore.IsStopped) Session.Instance.Start();

        using var popup = new TrayPopup();
        using var tray = new NotifyIcon { Icon = SystemIcons.Application, Text = "ObbeVan", Visible = true };
        tray.MouseClick += (_, _) => popup.Toggle();
        // The installer replaces ObbeVan.exe, which it can only do once this process has ended.
        AppUpdater.Instance.InstallerStarted += (_, _) => Application.Exit();
        if (!args.Contains(WindowsStartup.Argument)) popup.ShowAtTray();
        Application.Run();

        tray.Visible = false;
        SegmentGuard.Instance.Dispose();
        UninstallBlocker.Instance.Dispose();
        TaskManagerGuard.Instance.Apply(false);
        DateTimeGuard.Instance.Apply(false);
        BrowserMonitor.Instance.Stop();
        AccountSync.Instance.Stop();
        Account.Instance.Shutdown();
        Log.Info("ObbeVan afgesloten.");
        return 0;
    }
}
