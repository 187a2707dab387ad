using ObbeVan.Controls;
using ObbeVan.Services;

namespace ObbeVan;

/// <summary>Small dialog that requests your password before a sensitive action is performed.</summary>
internal sealed class PasswordPromptForm : Form
{
    /// <summary>The field in which the user types his password.</summary>
    private readonly UnderlineTextBox _password;

    private PasswordPromptForm(string reason)
    {
        SuspendLayout();
        AutoScaleDimensions = new SizeF(120F, 120F);
        AutoScaleMode = AutoScaleMode.Dpi;
        Text = "Wachtwoord vereist";
        ClientSize = new Size(378, 159);
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        MinimizeBox = false;
        ShowIcon = false;
        ShowInTaskbar = false;
        // TopMost keeps the prompt in front even when shown without an owner window.
        TopMost = true;
        StartPosition = FormStartPosition.CenterParent;
        BackColor = Color.FromArgb(249, 249, 249);

        Controls.Add(new Label { Text = "Voer je wachtwoord in " + reason + ".", Bounds = new Rectangle(18, 14, 345, 44) });
        Controls.Add(new Label { Text = "Password:", AutoSize = true, Location = new Point(18, 73) });
        _password = new UnderlineTextBox { Bounds = new Rectangle(120, 68, 243, 27), UseSystemPasswordChar = true, TypingOnly = true };
        Controls.Add(_password);

        var ok = new Button { Text = "OK", Bounds = new Rectangle(196, 115, 80, 28) };
        ok.Click += (_, _) => Check();
        // Cancel closes with DialogResult.Cancel, so Confirm returns false.
        var cancel = new Button { Text = "Cancel", Bounds = new Rectangle(284, 115, 80, 28), DialogResult = DialogResult.Cancel };
        Controls.AddRange([ok, cancel]);
        AcceptButton = ok;
        CancelButton = cancel;
        ResumeLayout(false);
        PerformLayout();
    }

    /// <summary>
    /// Requests a password and returns <see langword="true"/> if it is approved.
    /// No dialog box appears if no app password is required.
    /// </summary>
    public static bool Confirm(IWin32Window? owner, string reason)
    {
        // When no protection password is set, every sensitive action is allowed without a prompt.
        if (!AppPassword.IsRequired) return true;
        using var form = new PasswordPromptForm(reason);
        // CenterParent has nothing to center on without an owner, so the screen is used.
        if (owner is null) form.StartPosition = FormStartPosition.CenterScreen;
        return form.ShowDialog(owner) == DialogResult.OK;
    }

    protected override void OnShown(EventArgs e)
    {
        base.OnShown(e);
        // Activate brings the prompt to the foreground when it opens without an owner, so typing
        // goes to the password field.
        Activate();
        _password.Focus();
    }

    /// <summary>Verifies the password and closes the dialog or shows an error.</summary>
    private void Check()
    {
        // A correct password ends the dialog with OK. A wrong one clears the field and keeps the
        // dialog open; there is no limit on attempts.
        if (AppPassword.Verify(_password.Text)) { DialogResult = DialogResult.OK; return; }
        MessageBox.Show(this, "Onjuist wachtwoord.", "ObbeVan", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        _password.Text = string.Empty;
        _password.Focus();
    }
}
