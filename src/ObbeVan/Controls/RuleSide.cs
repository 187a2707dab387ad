using ObbeVan.Models;

namespace ObbeVan.Controls;

/// <summary>
/// One side of a rule on the Rules tab: a choice between a program (App) and a website (Url), the
/// web address typed or the program picked (kept as its full .exe path, shown as its file name),
/// and an info icon. The controls are placed from <paramref name="left"/> over the 234 pixels
/// between the tab's labels.
/// </summary>
internal sealed class RuleSide
{
    private readonly ComboBox _kind;
    private readonly TextBox _value;
    private readonly Button _pick;
    private readonly PictureBox _info;
    private readonly ToolTip _tips;
    private string _program = string.Empty;

    public RuleSide(int left, int top, ToolTip tips)
    {
        _tips = tips;
        _kind = new ComboBox { Bounds = new Rectangle(left, top, 56, 27), DropDownStyle = ComboBoxStyle.DropDownList };
        _kind.Items.AddRange([SegmentRule.App, SegmentRule.Url]);
        _kind.SelectedIndex = 0;
        _value = new TextBox { Bounds = new Rectangle(left + 60, top, 128, 27) };
        _pick = new Button { Text = "...", Bounds = new Rectangle(left + 190, top, 26, 27) };
        _pick.Click += (_, _) => PickProgram();
        _info = new PictureBox { Image = SystemIcons.Information.ToBitmap(), SizeMode = PictureBoxSizeMode.Zoom, Bounds = new Rectangle(left + 218, top + 5, 16, 16), Cursor = Cursors.Help };
        // Another kind means another input, so what was entered for the old kind is dropped.
        _kind.SelectedIndexChanged += (_, _) => { Clear(); ShowKind(); };
        ShowKind();
    }

    public Control[] Controls => [_kind, _value, _pick, _info];

    public string Kind => (string)_kind.SelectedItem;

    public string Value => Kind == SegmentRule.App ? _program : _value.Text.Trim();

    public bool HasInput => Value.Length > 0;

    public void Clear()
    {
        _program = string.Empty;
        _value.Text = string.Empty;
    }

    /// <summary>A website is typed; a program is picked, so its box only shows the choice.</summary>
    private void ShowKind()
    {
        bool app = Kind == SegmentRule.App;
        _value.ReadOnly = app;
        _pick.Visible = app;
        _tips.SetToolTip(_info, app
            ? "Kies met ... een programma (.exe). Het programma wordt herkend aan zijn bestandsnaam."
            : "Vul een webadres in, bijvoorbeeld reddit.com.");
    }

    private void PickProgram()
    {
        using var picker = new OpenFileDialog
        {
            Title = "Kies een programma",
            Filter = "Programma's (*.exe)|*.exe",
            InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles)
        };
        if (picker.ShowDialog(_pick.FindForm()) != DialogResult.OK) return;
        _program = picker.FileName;
        _value.Text = Path.GetFileName(_program);
    }
}
