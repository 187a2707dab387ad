using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace ObbeVan.Controls;

/// <summary>
/// Dark context menu for the popup. It has a rounded face, a hover fill for items and
/// an optional pulsing accent item. A muted version row can be kept as the last row.
/// When opened, it fades in and rises slightly into place.
/// </summary>
internal sealed class PopupMenu : ContextMenuStrip
{
    private const string AccentTag = "accent";
    private const double PulseMs = 1400;

    private readonly ToolStripLabel _version;
    private readonly Tween _entrance = new(1, 120, Easing.EaseOut);
    private readonly System.Windows.Forms.Timer _pulseTimer = new() { Interval = 33 };
    private readonly Stopwatch _pulseClock = new();
    private Point _restingLocation;
    private Font? _font;
    private Font? _smallFont;

    /// <summary>
    /// The accent item that pulses, set by the owner. Null means no item pulses and
    /// the timer is never started.
    /// </summary>
    public ToolStripItem? PulseItem { get; set; }

    private float Glow
    {
        // Runs from 0 up to 1 and back over one PulseMs cycle: 0 at 0 ms, 1 at 700 ms, 0 again at
        // 1400 ms. ShowAt restarts the clock, so each opening begins dim.
        get => 0.5f - 0.5f * MathF.Cos((float)(_pulseClock.Elapsed.TotalMilliseconds / PulseMs * Math.PI * 2));
    }

    public string VersionText
    {
        get => _version.Text ?? string.Empty;
        set => _version.Text = value;
    }

    /// <summary>
    /// Whether the trailing version row is part of this menu.
    /// </summary>
    public bool ShowsVersion { get; init; } = true;

    public PopupMenu()
    {
        Renderer = new PopupMenuRenderer(this);
        BackColor = PopupTheme.Menu;
        ForeColor = PopupTheme.Text;
        ShowImageMargin = false;
        ShowCheckMargin = false;
        DropShadowEnabled = true;
        Padding = new Padding(6);
        MinimumSize = new Size(168, 0);

        _version = new ToolStripLabel
        {
            ForeColor = PopupTheme.Muted,
            Margin = new Padding(0, 4, 0, 0),
            Padding = new Padding(4, 6, 4, 2),
            TextAlign = ContentAlignment.MiddleLeft,
            Enabled = false,
        };

        _entrance.Changed += (_, _) => Animate();
        _pulseTimer.Tick += (_, _) =>
        {
            // Invalidate only the accent item's band, not the whole strip.
            var item = PulseItem;
            if (item is not null && item.Visible) Invalidate(item.Bounds);
        };
    }

    /// <summary>
    /// Adds a menu item. When the version row is part of the menu, it stays the last row.
    /// </summary>
    public ToolStripMenuItem AddItem(string text, EventHandler onClick)
    {
        var item = new ToolStripMenuItem(text, null, onClick)
        {
            Padding = new Padding(4, 6, 4, 6),
            Margin = new Padding(0),
        };
        // The version label is taken out and re-added after the new item, so it ends up as the
        // last row after every add.
        if (ShowsVersion) Items.Remove(_version);
        Items.Add(item);
        if (ShowsVersion) Items.Add(_version);
        return item;
    }

    public void ClearItems()
    {
        // Items are snapshotted first, since removing from Items while enumerating it would break
        // the loop. Only menu items go; the version label stays. Removed items are disposed, so
        // references returned by AddItem are dead afterwards.
        foreach (var item in Items.OfType<ToolStripMenuItem>().ToList())
        {
            Items.Remove(item);
            item.Dispose();
        }
    }

    public static void SetAccent(ToolStripItem item, bool accent) => item.Tag = accent ? AccentTag : null;

    public void ShowAt(Control owner, Point topRight, int? minWidth = null)
    {
        // This is a font size in device pixels, e.g. 13 at 96 DPI and about 20 at 144 DPI. Fonts
        // are rebuilt only when this size changes.
        int fontSize = owner.LogicalToDeviceUnits(13);
        if (_font is null || _smallFont is null || Math.Abs(_font.Size - fontSize) > 0.01f)
        {
            var oldFont = _font;
            var oldSmallFont = _smallFont;
            _font = AppFonts.Create(fontSize);
            _smallFont = AppFonts.Create(owner.LogicalToDeviceUnits(11));
            Font = _font;
            _version.Font = _smallFont;
            // Old fonts are disposed only after the new ones are assigned, so the strip never
            // holds a disposed font.
            oldFont?.Dispose();
            oldSmallFont?.Dispose();
        }

        Padding = new Padding(owner.LogicalToDeviceUnits(6));
        // minWidth is used in device pixels as given; only the 168 floor is scaled.
        MinimumSize = new Size(Math.Max(owner.LogicalToDeviceUnits(168), minWidth ?? 0), 0);
        // Start fully transparent; the entrance tween fades the strip in and lifts it into place.
        Opacity = 0;
        _pulseClock.Restart();
        if (PulseItem is not null) _pulseTimer.Start();
        Show(topRight, ToolStripDropDownDirection.BelowLeft);
        // Captured after Show has placed the strip and before Play, because Play raises Changed at
        // once and Animate offsets from this point.
        _restingLocation = Location;
        _entrance.Play(0, 1);
    }

    protected override void OnSizeChanged(EventArgs e)
    {
        base.OnSizeChanged(e);
        // Below 2 px there is no room for a rounded shape, so the previous region is kept.
        if (Width < 2 || Height < 2) return;
        float radius = this.DeviceDpi / 96f * 6f;
        using var path = PopupTheme.Rounded(new RectangleF(0, 0, Width, Height), radius);
        var old = Region;
        Region = new Region(path);
        // The old region is disposed only after its replacement is assigned.
        old?.Dispose();
    }

    protected override void OnClosed(ToolStripDropDownClosedEventArgs e)
    {
        // Ends a half-finished entrance so its timer stops moving the strip. The next ShowAt
        // starts again from 0.
        _entrance.Jump(1);
        _pulseTimer.Stop();
        base.OnClosed(e);
    }

    protected override void Dispose(bool disposing)
    {
        // The strip disposes its items first: leaving the strip, an item measures its text with
        // the fonts released below.
        base.Dispose(disposing);
        if (disposing)
        {
            _entrance.Dispose();
            _pulseTimer.Dispose();
            _font?.Dispose();
            _smallFont?.Dispose();
        }
    }

    private void Animate()
    {
        if (!Visible) return;
        float progress = _entrance.Value;
        Opacity = progress;
        // The offset shrinks from 4 px at 96 DPI (6 px at 144) to 0. It is subtracted from Y, so
        // the strip starts above its resting point and settles down. At progress 0.5 and 96 DPI it
        // is 2 px.
        int rise = (int)Math.Round((1 - progress) * 4 * this.DeviceDpi / 96);
        Location = new Point(_restingLocation.X, _restingLocation.Y - rise);
    }

    private sealed class PopupMenuRenderer(PopupMenu menu) : ToolStripRenderer
    {
        protected override void OnRenderToolStripBackground(ToolStripRenderEventArgs e)
        {
            // The corners painted here fall outside the rounded Region and are not shown.
            e.Graphics.Clear(PopupTheme.Menu);
        }

        /// <summary>
        /// Left empty because the rounded Region forms the outline.
        /// </summary>
        protected override void OnRenderToolStripBorder(ToolStripRenderEventArgs e)
        {
        }

        /// <summary>
        /// An enabled item under the mouse gets the MenuHover fill. The accent item also
        /// gets an orange band and ring whose opacity follows a cosine pulse over 1.4 s.
        /// </summary>
        protected override void OnRenderMenuItemBackground(ToolStripItemRenderEventArgs e)
        {
            // Only PulseItem gets the band and ring. Items merely tagged through SetAccent get
            // orange text only.
            bool accent = e.Item == menu.PulseItem;
            // Disabled items, such as the version label, never get the hover fill.
            bool hovered = e.Item.Enabled && (e.Item.Selected || e.Item.Pressed);
            if (!accent && !hovered) return;

            var g = e.Graphics;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            // The item path is inset by half the pen width so the ring is not clipped.
            float pen = Math.Max(1.5f, 1.5f * ((e.ToolStrip?.DeviceDpi ?? 96) / 96f));
            // The band is clamped to the strip's display rectangle.
            int right = e.ToolStrip is { } ts ? Math.Min(e.Item.Width, ts.DisplayRectangle.Right - e.Item.Bounds.Left) : e.Item.Width;
            using var path = PopupTheme.Rounded(new RectangleF(pen / 2f, pen / 2f, right - pen, e.Item.Height - pen), 4 * ((e.ToolStrip?.DeviceDpi ?? 96) / 96f));
            if (hovered)
            {
                using var brush = new SolidBrush(PopupTheme.MenuHover);
                g.FillPath(brush, path);
            }
            if (accent)
            {
                float glow = menu.Glow;
                // Fill alpha runs from 0.08 to 0.28 of orange and ring alpha from 0.30 to 1.0,
                // which is about 20 to 71 and 77 to 255.
                using var fill = new SolidBrush(PopupTheme.WithAlpha(PopupTheme.Orange, 0.08f + 0.20f * glow));
                using var ring = new Pen(PopupTheme.WithAlpha(PopupTheme.Orange, 0.30f + 0.70f * glow), pen);
                g.FillPath(fill, path);
                g.DrawPath(ring, path);
            }
        }

        protected override void OnRenderLabelBackground(ToolStripItemRenderEventArgs e)
        {
            using var line = new SolidBrush(PopupTheme.Line);
            // A label's background is only a line across its top. It is 1 device pixel thick per
            // whole multiple of 96 DPI: 1 at 144 DPI, 2 at 192.
            e.Graphics.FillRectangle(line, 0, 0, e.Item.Width, Math.Max(1, (e.ToolStrip?.DeviceDpi ?? 96) / 96));
        }

        protected override void OnRenderItemText(ToolStripItemTextRenderEventArgs e)
        {
            // Order matters here: labels and disabled items turn muted before any accent check.
            var color = e.Item is ToolStripLabel ? PopupTheme.Muted :
                        !e.Item.Enabled ? PopupTheme.Muted :
                        Equals(e.Item.Tag, AccentTag) || e.Item == menu.PulseItem ? PopupTheme.Orange :
                        PopupTheme.Text;
            var rect = e.TextRectangle;
            // With the image and check margins hidden, menu item text starts at a fixed offset
            // from the item's left padding.
            rect.X = e.Item is ToolStripLabel ? rect.X : e.Item.Padding.Left + 6;
            // The rectangle spans the whole item height, so vertical centring uses the item rather
            // than the layout's text rectangle.
            PopupTheme.DrawText(e.Graphics, e.Text ?? string.Empty, e.TextFont ?? e.Item.Font!, color,
                new RectangleF(rect.X, 0, e.Item.Width - rect.X, e.Item.Height), StringAlignment.Near, StringAlignment.Center);
        }
    }
}
