using System.Windows.Forms;

namespace ObbeVan.Controls;

/// <summary>
/// A one-line box that can refuse paste.  Both the WM_PASTE message and the ctrl+v
/// accelerator are turned away, so no route re-inserts clipboard text.
/// </summary>
internal sealed class NoPasteTextBox : TextBox
{
    private const int WM_PASTE = 0x302;

    private bool _typingOnly;

    /// <summary>
    /// While true, paste is refused and the box offers no context menu, so the only way in is the
    /// keyboard.  Used for the pause comment, which must be written rather than pasted.
    /// </summary>
    public bool TypingOnly
    {
        get => _typingOnly;
        set
        {
            _typingOnly = value;
            // An empty menu instead of none, so right-clicking cannot hand back Paste.
            ContextMenuStrip = value ? new ContextMenuStrip() : null;
        }
    }

    /// <summary>Raised when something tries to paste into a <see cref="TypingOnly"/> box.</summary>
    public event EventHandler? PasteRefused;

    protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
    {
        // Ctrl+V and Shift+Insert are caught before the box handles them. Returning true marks the
        // key as handled.
        if (TypingOnly && keyData is (Keys.Control | Keys.V) or (Keys.Shift | Keys.Insert))
        {
            PasteRefused?.Invoke(this, EventArgs.Empty);
            return true;
        }
        return base.ProcessCmdKey(ref msg, keyData);
    }

    protected override void WndProc(ref Message m)
    {
        // WM_PASTE is swallowed before the base class sees it, which covers paste routes other
        // than these keys.
        if (TypingOnly && m.Msg == WM_PASTE)
        {
            PasteRefused?.Invoke(this, EventArgs.Empty);
            return;
        }
        base.WndProc(ref m);
    }
}
