using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;

namespace ObbeVan.Support;

/// <summary>
/// Members .NET 8 has and Mono's .NET Framework libraries lack. Extension members bind only where the
/// framework has no member of that name, so on Windows the real ones are still used.
/// </summary>
internal static class MonoCompat
{
    private const int DefaultDpi = 96;

    private static readonly ConditionalWeakTable<TextBox, string> Placeholders = new();

    extension(Control control)
    {
        /// <summary>Mono's Windows Forms does not scale per monitor: every control draws at 96 DPI.</summary>
        public int DeviceDpi => DefaultDpi;

        public int LogicalToDeviceUnits(int value) => value * control.DeviceDpi / DefaultDpi;
    }

    extension(TextBox box)
    {
        public string PlaceholderText
        {
            get => Placeholders.TryGetValue(box, out var text) ? text : string.Empty;
            set
            {
                Placeholders.Remove(box);
                Placeholders.Add(box, value ?? string.Empty);
                box.Invalidate();
            }
        }
    }

    extension(HttpMethod)
    {
        public static HttpMethod Patch => new("PATCH");
    }

    extension(Rfc2898DeriveBytes)
    {
        public static byte[] Pbkdf2(byte[] password, byte[] salt, int iterations, HashAlgorithmName hashAlgorithm, int outputLength)
        {
            using var derive = new Rfc2898DeriveBytes(password, salt, iterations, hashAlgorithm);
            return derive.GetBytes(outputLength);
        }
    }

    extension(Process)
    {
        /// <summary>
        /// Opens a link in the default browser. Mono 6.8 finds xdg-open for a shell-executed link but never starts
        /// it, so there the link is handed to xdg-open itself.
        /// </summary>
        public static Process? StartShell(ProcessStartInfo info) =>
            OperatingSystem.IsWindows() || !info.UseShellExecute
                ? Process.Start(info)
                : Process.Start(new ProcessStartInfo("xdg-open", "\"" + info.FileName + "\"") { UseShellExecute = false });
    }

    extension(Path)
    {
        /// <summary>A drive or UNC root on Windows, a leading slash elsewhere.</summary>
        public static bool IsPathFullyQualified(string path) =>
            path.Length >= 3 && path[1] == ':' && (path[2] == '\\' || path[2] == '/')
            || path.StartsWith(@"\\", StringComparison.Ordinal)
            || Path.DirectorySeparatorChar == '/' && path.StartsWith("/", StringComparison.Ordinal);
    }
}
