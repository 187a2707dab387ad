using System.Security.Principal;

namespace ObbeVan;

/// Pipe name both host halves use, bound to the running user.
internal static class ExtensionPipe
{
    /// <summary>
    /// SID on Windows, user name elsewhere, so each user gets their own pipe.
    /// </summary>
    public static string Name { get; } =
        "ObbeVan.Extension." +
        (OperatingSystem.IsWindows() ? WindowsIdentity.GetCurrent().User?.Value : Environment.UserName);
}
