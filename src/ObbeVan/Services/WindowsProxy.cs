/*
 * Reads the user's current WinINet proxy flags and auto-config URL. When that URL points at this
 * app's PAC file, Restore writes back the flags and URL saved under HKCU, or a value derived from
 * the current flags. It then deletes the saved key and tells WinINet to reload its settings. Query
 * and Set both go through WithOptionList, which copies the options into unmanaged memory, runs the
 * WinINet call and reads the options back before freeing everything.
 */
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using Microsoft.Win32;

namespace ObbeVan.Services;

/// <summary>Restores the signed-in user's own proxy setting when the filter leaves their machine.</summary>
internal static class WindowsProxy
{
    /// <summary>
    /// Restore reads PreviousFlags and PreviousAutoConfigURL from this key and deletes the whole
    /// tree after a successful restore.
    /// </summary>
    private const string SavedKey = @"Software\ObbeVan\ContentFilter";
    /// <summary>
    /// Matched as a case-insensitive substring anywhere in the URL, so any host or port serving
    /// this path counts as ours.
    /// </summary>
    private const string PacPath = "/obbevan-contentfilter.pac";

    /// <summary>
    /// WinINet option and flag numbers. The proxy-type values are bits, combined with | and cleared
    /// with &amp; ~.
    /// </summary>
    private const int InternetOptionRefresh = 37;
    private const int InternetOptionSettingsChanged = 39;
    private const int InternetOptionPerConnectionOption = 75;
    private const int PerConnFlags = 1;
    private const int PerConnAutoConfigUrl = 4;
    private const int ProxyTypeDirect = 0x00000001;
    private const int ProxyTypeAutoProxyUrl = 0x00000004;

    /// <summary>
    /// Puts back the signed-in user's own proxy setting, but only while the current PAC URL is ours, so a
    /// second clean-up changes nothing. The previous setting is read from HKCU and removed afterwards.
    /// An address left behind by another program is never erased.
    /// </summary>
    public static void Restore()
    {
        // Only Win32, access and IO exceptions are caught. Any other exception reaches the caller.
        try
        {
            var (flags, url) = Query();
            // After one restore the URL is no longer ours, so a later call returns here and
            // changes nothing.
            if (!IsOurs(url)) return;

            using var saved = Registry.CurrentUser.OpenSubKey(SavedKey, writable: true);
            // The saved value is used only if it is stored as an int. Otherwise the current flags
            // lose the auto-URL bit, for example 0x5 & ~0x4 = 0x1 (direct).
            int previousFlags = saved?.GetValue("PreviousFlags") is int value ? value : flags & ~ProxyTypeAutoProxyUrl;
            // A missing value becomes an empty URL.
            string previousUrl = saved?.GetValue("PreviousAutoConfigURL") as string ?? "";

            // If the saved address is itself our file, put back the mode rather than the address, which no
            // longer exists.
            if (IsOurs(previousUrl))
            {
                // For example, saved flags 0x5 with our URL become 0x1 and an empty address.
                previousFlags &= ~ProxyTypeAutoProxyUrl;
                previousUrl = "";
            }

            // The direct bit is always set, so saved 0x4 with another program's URL is written as
            // 0x5.
            Set(previousFlags | ProxyTypeDirect, previousUrl);
            // Runs only after Set succeeded. If Set throws, the saved key survives and a later
            // call can retry.
            Registry.CurrentUser.DeleteSubKeyTree(SavedKey, throwOnMissingSubKey: false);
            Log.Info("Contentfilter: eigen proxy-instelling van de gebruiker teruggezet.");
        }
        catch (Exception ex) when (ex is Win32Exception or UnauthorizedAccessException or IOException)
        {
            Log.Info("Contentfilter: proxy-instelling terugzetten mislukt: " + ex.Message);
        }
    }

    /// <summary>
    /// A null URL is never ours.
    /// </summary>
    private static bool IsOurs(string? url) =>
        url?.Contains(PacPath, StringComparison.OrdinalIgnoreCase) == true;

    /// <summary>
    /// Flags come back as option 0's Number and the URL as option 1's Pointer.
    /// </summary>
    private static (int Flags, string? AutoConfigUrl) Query()
    {
        var options = new[]
        {
            new InternetPerConnOption { Option = PerConnFlags },
            new InternetPerConnOption { Option = PerConnAutoConfigUrl }
        };
        // The out parameter replaces the array with the values WinINet wrote into the unmanaged
        // blocks.
        WithOptionList(options, (list, size) =>
        {
            if (!InternetQueryOption(IntPtr.Zero, InternetOptionPerConnectionOption, list, ref size))
                throw new Win32Exception(Marshal.GetLastWin32Error());
        }, out options);

        // A zero pointer means no auto-config URL is set, which gives null.
        string? url = options[1].Value.Pointer == IntPtr.Zero ? null : Marshal.PtrToStringUni(options[1].Value.Pointer);
        if (options[1].Value.Pointer != IntPtr.Zero)
            GlobalFree(options[1].Value.Pointer); // WinINet allocates this, and it is the caller's to release

        return (options[0].Value.Number, url);
    }

    /// <summary>
    /// Frees the unmanaged UTF-16 copy of the URL in finally, whether or not the call throws.
    /// </summary>
    private static void Set(int flags, string url)
    {
        IntPtr urlPointer = Marshal.StringToHGlobalUni(url);
        try
        {
            var options = new[]
            {
                new InternetPerConnOption { Option = PerConnFlags, Value = { Number = flags } },
                new InternetPerConnOption { Option = PerConnAutoConfigUrl, Value = { Pointer = urlPointer } }
            };
            WithOptionList(options, (list, size) =>
            {
                if (!InternetSetOption(IntPtr.Zero, InternetOptionPerConnectionOption, list, size))
                    throw new Win32Exception(Marshal.GetLastWin32Error());
            }, out _);
        }
        finally
        {
            Marshal.FreeHGlobal(urlPointer);
        }

        // Running browsers only pick up the change after they are asked to re-read the settings.
        InternetSetOption(IntPtr.Zero, InternetOptionSettingsChanged, IntPtr.Zero, 0);
        // These two notifications run only when the set succeeded, because a throw skips them.
        // Their results are ignored.
        InternetSetOption(IntPtr.Zero, InternetOptionRefresh, IntPtr.Zero, 0);
    }

    // WinINet's calling convention: one block holding a list size, a null connection (the default connection),
    // the number of options and the options themselves.
    private struct InternetPerConnOption
    {
        public int Option;
        public OptionValue Value;
    }

    private delegate void OptionListCall(IntPtr list, int size);

    /// <summary>
    /// All three members overlap at offset 0, so the struct is as large as its largest member, like
    /// the native union. Reading the wrong member returns the other member's bits.
    /// </summary>
    [StructLayout(LayoutKind.Explicit)]
    private struct OptionValue
    {
        [FieldOffset(0)] public int Number;
        [FieldOffset(0)] public IntPtr Pointer;
        [FieldOffset(0)] public FILETIME Time;
    }

    /// <summary>
    /// Field order follows the native list: size, connection, option count, error index, options
    /// pointer.
    /// </summary>
    private struct InternetPerConnOptionList
    {
        public int Size;
        public IntPtr Connection;
        public int OptionCount;
        public int OptionError;
        public IntPtr Options;
    }

    /// <summary>
    /// Lays the options out back to back with stride optionSize. On 64-bit this is 16 bytes (an
    /// int, 4 bytes of padding, then the 8-byte union), so option 1 sits at +16.
    /// </summary>
    private static void WithOptionList(InternetPerConnOption[] options, OptionListCall call, out InternetPerConnOption[] result)
    {
        int optionSize = Marshal.SizeOf<InternetPerConnOption>();
        IntPtr optionBlock = Marshal.AllocHGlobal(optionSize * options.Length);
        IntPtr listBlock = IntPtr.Zero;
        try
        {
            for (int i = 0; i < options.Length; i++)
                Marshal.StructureToPtr(options[i], optionBlock + i * optionSize, false);

            var list = new InternetPerConnOptionList
            {
                Size = Marshal.SizeOf<InternetPerConnOptionList>(),
                Connection = IntPtr.Zero,
                OptionCount = options.Length,
                OptionError = 0,
                Options = optionBlock,
            };
            listBlock = Marshal.AllocHGlobal(list.Size);
            Marshal.StructureToPtr(list, listBlock, false);

            // If the call throws, result is never assigned, and the finally block still frees both
            // blocks.
            call(listBlock, list.Size);

            result = new InternetPerConnOption[options.Length];
            for (int i = 0; i < options.Length; i++)
                result[i] = Marshal.PtrToStructure<InternetPerConnOption>(optionBlock + i * optionSize);
        }
        finally
        {
            Marshal.FreeHGlobal(optionBlock);
            // listBlock is still zero if allocation failed before it was made.
            if (listBlock != IntPtr.Zero) Marshal.FreeHGlobal(listBlock);
        }
    }

    /// <summary>
    /// SetLastError lets Marshal.GetLastWin32Error report why a call returned false.
    /// </summary>
    [DllImport("wininet.dll", EntryPoint = "InternetSetOptionW", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool InternetSetOption(IntPtr internet, int option, IntPtr buffer, int length);

    [DllImport("wininet.dll", EntryPoint = "InternetQueryOptionW", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool InternetQueryOption(IntPtr internet, int option, IntPtr buffer, ref int length);

    /// <summary>
    /// Releases the URL string that InternetQueryOption allocated.
    /// </summary>
    [DllImport("kernel32.dll")]
    private static extern IntPtr GlobalFree(IntPtr memory);
}
