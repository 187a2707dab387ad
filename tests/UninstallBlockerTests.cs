/*
 * For each case a process is started with the given name and arguments, and a per-user uninstall
 * entry is registered pointing at it with /S. UninstallBlocker is then switched on, and the test
 * checks whether the process ends and whether a notice appeared. A timer closes every modal form
 * it finds and records that one was shown. The blocker is switched off again in finally.
 */
using System.Windows.Forms;
using Microsoft.Win32;
using ObbeVan.Services;
using Xunit;

namespace ObbeVan.Tests;

// UninstallBlocker's first pass, run when it is switched on, over real processes named as uninstallers.
public sealed class UninstallBlockerTests
{
    [Theory]
    [InlineData("unins000.exe", "", true)]
    [InlineData("msiexec.exe", "/qn /x{0B2A7D11-1C7F-4C3E-9E4A-1A2B3C4D5E6F}", true)]
    [InlineData("msiexec.exe", "/i upgrade.msi", false)]
    [InlineData("remover.exe", "/S", true)]
    [InlineData("remover.exe", "/SILENT", false)]
    [InlineData("notepad.exe", "", false)]
    public void ClosesUninstallersAndShowsTheNotice(string fileName, string arguments, bool closed)
    {
        using var program = Programs.StartAs(fileName, arguments);
        // remover.exe is registered as an uninstaller that runs with /S.
        using (var entry = Registry.CurrentUser.CreateSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\Remover"))
            entry.SetValue("UninstallString", $"\"{ProcessTable.ExecutablePathOf((uint)program.Process.Id)}\" /S");
        bool noticed = false;
        using var answer = new System.Windows.Forms.Timer { Interval = 200 };
        answer.Tick += (_, _) =>
        {
            foreach (var dialog in Application.OpenForms.Cast<Form>().Where(form => form.Modal).ToList())
            {
                noticed = true;
                dialog.Close();
            }
        };
        answer.Start();
        try
        {
            UninstallBlocker.Instance.Apply(true);
            // Processes that should survive get only half a second. The cases show that msiexec
            // with /i and remover.exe with an argument other than its registered /S are left
            // running.
            Assert.Equal(closed, program.Process.WaitForExit(closed ? 5000 : 500));
            Assert.Equal(closed, noticed);
        }
        finally
        {
            UninstallBlocker.Instance.Apply(false);
        }
    }
}
