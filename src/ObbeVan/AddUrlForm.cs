using ObbeVan.Controls;
using ObbeVan.Services;

namespace ObbeVan;

/// <summary>Dialog for entering one web address (site domain) from the user.</summary>
internal sealed class AddUrlForm : Form
{
    /// <summary>The field in which the user types the web address.</summary>
    private readonly UnderlineTextBox _url;

    /// <summary>Web addresses (sites) already in the list.</summary>
    private readonly IReadOnlyCollection<string> _existing;

    /// <summary>
    /// The constructor is private; callers go through Ask.
    /// </summary>
    private AddUrlForm(IReadOnlyCollection<string> existing)
    {
        _existing = existing;
        SuspendLayout();
        AutoScaleDimensions = new SizeF(120F, 120F);
        AutoScaleMode = AutoScaleMode.Dpi;
        Text = "URL toevoegen";
        ClientSize = new Size(378, 159);
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        MinimizeBox = false;
        ShowIcon = false;
        ShowInTaskbar = false;
        StartPosition = FormStartPosition.CenterParent;
        BackColor = Color.FromArgb(249, 249, 249);

        Controls.Add(new Label { Text = "Vul het webadres in dat je wilt blokkeren, bijvoorbeeld facebook.com.", Bounds = new Rectangle(18, 14, 345, 44) });
        Controls.Add(new Label { Text = "URL:", AutoSize = true, Location = new Point(18, 73) });
        _url = new UnderlineTextBox { Bounds = new Rectangle(70, 68, 293, 27) };
        Controls.Add(_url);

        var add = new Button { Text = "Add", Bounds = new Rectangle(196, 115, 80, 28) };
        add.Click += (_, _) => Check();
        // Only Cancel carries a DialogResult. Add closes the dialog itself after validation, so
        // invalid input keeps it open.
        var cancel = new Button { Text = "Cancel", Bounds = new Rectangle(284, 115, 80, 28), DialogResult = DialogResult.Cancel };
        Controls.AddRange([add, cancel]);
        AcceptButton = add;
        CancelButton = cancel;
        ResumeLayout(false);
        PerformLayout();
    }

    /// <summary>
    /// Shows a dialog and returns the normalized form of the new web address
    /// (hostname), or <see langword="null"/> if the user cancelled.
    /// </summary>
    public static string? Ask(IWin32Window? owner, IReadOnlyCollection<string> existing)
    {
        using var form = new AddUrlForm(existing);
        // Host is read only on OK and before the form is disposed; any other result returns null.
        return form.ShowDialog(owner) == DialogResult.OK ? form.Host : null;
    }

    protected override void OnShown(EventArgs e)
    {
        base.OnShown(e);
        _url.Focus();
    }

    /// <summary>Validates (shows a message if necessary), otherwise closes the dialog with OK.</summary>
    private void Check()
    {
        string? problem = null;
        // NormalizeHost returns null for input it cannot turn into a host, such as an empty field.
        var host = WebFilter.NormalizeHost(_url.Text);
        if (host is null) problem = "Vul een webadres in, bijvoorbeeld facebook.com.";
        else if (_existing.Any(url => WebFilter.SameSite(url, host))) problem = "Dit webadres staat al in de lijst.";
        else
        {
            // Host must be set before DialogResult, because setting OK ends the modal loop and Ask
            // reads Host next.
            Host = host;
            DialogResult = DialogResult.OK;
            return;
        }
        MessageBox.Show(this, problem, "ObbeVan", MessageBoxButtons.OK, MessageBoxIcon.Information);
        _url.Focus();
    }

    /// <summary>The web address the user entered, as a normalized hostname.</summary>
    public string? Host { get; private set; }
}
