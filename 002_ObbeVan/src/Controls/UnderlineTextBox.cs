namespace ObbeVan.Controls;

internal sealed class UnderlineTextBox : Control
{
    public bool UseSystemPasswordChar { get; set; }
    public bool TypingOnly { get; set; }
}
