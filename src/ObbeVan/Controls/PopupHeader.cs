namespace ObbeVan.Controls;

using System.Drawing.Drawing2D;
using ObbeVan.Services;
using ObbeVan.Support;

/// <summary>
/// The shared row above the popup card: the account face left, the lock/menu pill right, and the
/// dashboard title pill filling the band between them.
///
/// It is one control rather than three so the title pill's position — which depends on both
/// neighbours — can never drift out of step with them. Callers position it with
/// <see cref="SetRowBounds"/>: the row rectangle alone, or with a horizontal axis the title pill
/// centres on.
///
/// The control is positioned on the same point as the card, then grown by <see cref="PopupTheme.ShadowMargin"/>
/// on every side so each face can draw a drop shadow without being clipped. Everything below the
/// margin works in a row rectangle over the full card width.
/// </summary>
internal sealed class PopupHeader : Control
{
    /// <summary>The row height at 96 DPI.</summary>
    public const int DesignHeight = 36;

    private const int TitleFontSize = 13;
    private const int TitlePadX = 14;
    private const int TitleGap = 10;         // gap between the title pill and each neighbour
    private const int TitleAxisShift = 5;    // the title's centre is nudged left of the axis
    /// <summary>
    /// The lock centre 20 px from the left and the menu centre 14 px from the right both fall
    /// inside this width.
    /// </summary>
    private const int RightPillWidth = 59;
    private const int LockInset = 20;        // the lock glyph's centre inside the pill's left edge
    private const int MenuInset = 14;        // and the menu glyph's centre inside the right edge
    private const int WashSize = 27;
    private const int LockSize = 20;
    private const int DotsSize = 16;

    private static readonly Color LockBodyTop = Color.FromArgb(154, 158, 166);    // zinc-400 → zinc-500
    private static readonly Color LockBodyBottom = Color.FromArgb(140, 144, 152);
    private static readonly Color LockShackle = Color.FromArgb(136, 140, 148);
    private static readonly Color LockKeyhole = Color.FromArgb(38, 40, 47);       // zinc semantic #26282f

    private const double PulseMs = 1400d;
    private const double TransitionMs = 150d;
    /// <summary>
    /// This is in the lock glyph's 24-unit grid, not in pixels.
    /// </summary>
    private const float OpenLift = 5f;

    private bool _attention;
    private bool _signedIn;
    private string _initials = string.Empty;
    private Image? _picture;
    private string _title = string.Empty;
    private bool _titleMuted;
    private bool _locked;
    private bool _menuOpen;
    private bool _updateBadge;
    private int? _axis;

    private readonly Tween _accountHover = new(0f, TransitionMs);
    private readonly Tween _lockHover = new(0f, TransitionMs);
    private readonly Tween _menuHover = new(0f, TransitionMs);
    private readonly Tween _closed = new(0f, 260d);
    /// <summary>
    /// 33 ms gives roughly 30 frames a second for the pulse.
    /// </summary>
    private readonly System.Windows.Forms.Timer _pulseTimer = new() { Interval = 33 };
    private readonly System.Diagnostics.Stopwatch _pulseClock = new();

    public PopupHeader()
    {
        SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint
                 | ControlStyles.UserPaint | ControlStyles.ResizeRedraw, true);
        BackColor = PopupTheme.Card;
        TabStop = false;

        foreach (var tween in new[] { _accountHover, _lockHover, _menuHover, _closed })
        {
            tween.Changed += (_, _) => Invalidate();
        }
        // The pulse repaints about 30 times a second, and only while Attention is true.
        _pulseTimer.Tick += (_, _) => Invalidate();
    }

    /// <summary>Raised when the account face is clicked.</summary>
    public event EventHandler? AccountClicked;

    public event EventHandler? LockClicked;

    /// <summary>
    /// Asks the host to show the account menu, anchored to this screen point. Raised by the menu
    /// button's click and by <see cref="OpenMenu"/>.
    /// </summary>
    public event EventHandler<Point>? MenuRequested;

    /// <summary>
    /// While true the avatar's ring pulses.
    /// Starting the pulse restarts its phase, so the ring begins at the same point every time.
    /// </summary>
    public bool Attention
    {
        get => _attention;
        set
        {
            // Without this guard, setting true again would restart the phase and make the ring
            // jump.
            if (_attention == value)
            {
                return;
            }

            _attention = value;
            if (value)
            {
                // The clock is restarted before the timer starts, so the first tick already reads
                // a fresh phase.
                _pulseClock.Restart();
                _pulseTimer.Start();
            }
            else
            {
                // Stopping the timer ends the repaints. The Invalidate below draws one last frame
                // without the ring.
                _pulseTimer.Stop();
            }
            Invalidate();
        }
    }

    /// <summary>
    /// Whether the dashboard pages are locked. Changing it animates the lock's shackle while the
    /// control is visible, and sets it at once otherwise.
    /// </summary>
    public bool Locked
    {
        get => _locked;
        set
        {
            if (_locked == value)
            {
                return;
            }

            _locked = value;
            // A hidden control jumps straight to the end state, so the shackle does not animate
            // when it is next shown.
            if (IsHandleCreated && Visible)
            {
                _closed.To(value ? 1f : 0f);
            }
            else
            {
                _closed.Jump(value ? 1f : 0f);
            }
        }
    }

    /// <summary>
    /// Set by the host while the menu is open, so the menu glyph keeps its hover wash even when the
    /// cursor is not over it.
    /// </summary>
    public bool MenuOpen
    {
        get => _menuOpen;
        set
        {
            _menuOpen = value;
            // The wash is recomputed from the cursor, so closing the menu with the pointer still
            // over the glyph keeps the wash lit.
            _menuHover.To(value || MenuBounds.Contains(PointToClient(Cursor.Position)) ? 1f : 0f);
        }
    }

    /// <summary>
    /// Whether an update is waiting — draws the orange dot on the menu mark. The dot is a separate
    /// accent that draws on top of the mark.
    /// </summary>
    public bool UpdateBadge
    {
        get => _updateBadge;
        set
        {
            _updateBadge = value;
            Invalidate();
        }
    }

    /// <summary>
    /// Makes the avatar face real: the initials, or a circle-cropped picture, in place of the grey
    /// silhouette.
    /// </summary>
    public void SetAccount(string? email, string? name, Image? picture)
    {
        // Being signed in depends only on the email. A picture passed while signed out is dropped.
        _signedIn = email is not null;
        _initials = _signedIn ? AccountProfile.Initials(name, email) : string.Empty;
        _picture = _signedIn ? picture : null;
        Invalidate();
    }

    /// <summary>
    /// Sets the title between the two glyphs. The pill grows to fit the text and centres on the
    /// axis set by <see cref="SetRowBounds"/>, so it can never reach either glyph.
    /// </summary>
    public void SetTitle(string title, bool muted)
    {
        if (title == _title && muted == _titleMuted)
        {
            return;
        }

        _title = title;
        _titleMuted = muted;
        Invalidate();
    }

    /// <summary>
    /// Positions the control over the row. <paramref name="row"/> is the row's own rectangle in
    /// client coordinates of its host. <paramref name="axis"/> is where the title pill's
    /// horizontal centre goes, in those same coordinates.
    /// </summary>
    public void SetRowBounds(Rectangle row, int? axis = null)
    {
        var margin = ScaledMargin;
        // Nullable arithmetic keeps a missing axis null. A given axis is stored relative to the
        // row's left edge, so it survives the margin shift below. TitlePill adds back Row.Left,
        // which is the left margin in client coordinates. Example: row.Left 100 and axis 300 store
        // 200, and the title centres at margin.Left + 200 − TitleAxisShift.
        _axis = axis - row.Left;
        Bounds = new Rectangle(row.Left - margin.Left, row.Top - margin.Top,
            row.Width + margin.Horizontal, row.Height + margin.Vertical);
        Invalidate();
    }

    /// <summary>
    /// Asks for the account menu, anchored below the right pill's right edge.
    /// </summary>
    public void OpenMenu()
    {
        var pill = RightPill;
        // The menu is anchored at the pill's right edge, 6 logical px below its bottom.
        MenuRequested?.Invoke(this, PointToScreen(new Point((int)pill.Right, (int)pill.Bottom + this.LogicalToDeviceUnits(6))));
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        base.OnMouseMove(e);
        var account = AccountBounds.Contains(e.Location);
        var lock_ = LockBounds.Contains(e.Location);
        var menu = MenuBounds.Contains(e.Location);
        Cursor = account || lock_ || menu ? Cursors.Hand : Cursors.Default;
        _accountHover.To(account ? 1f : 0f);
        _lockHover.To(lock_ ? 1f : 0f);
        // The wash stays on while the host reports the menu open, even if the pointer is
        // elsewhere.
        _menuHover.To(menu || _menuOpen ? 1f : 0f);
    }

    protected override void OnMouseLeave(EventArgs e)
    {
        base.OnMouseLeave(e);
        _accountHover.To(0f);
        _lockHover.To(0f);
        _menuHover.To(_menuOpen ? 1f : 0f);
    }

    protected override void OnMouseClick(MouseEventArgs e)
    {
        base.OnMouseClick(e);
        // Only the left button acts. Each target gets its own region, so at most one event fires.
        if (e.Button != MouseButtons.Left)
        {
            return;
        }

        if (MenuBounds.Contains(e.Location))
        {
            OpenMenu();
        }
        else if (LockBounds.Contains(e.Location))
        {
            LockClicked?.Invoke(this, EventArgs.Empty);
        }
        else if (AccountBounds.Contains(e.Location))
        {
            AccountClicked?.Invoke(this, EventArgs.Empty);
        }
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            _accountHover.Dispose();
            _lockHover.Dispose();
            _menuHover.Dispose();
            _closed.Dispose();
            _pulseTimer.Dispose();
        }
        base.Dispose(disposing);
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        var graphics = e.Graphics;
        SharpPaint.Prepare(graphics);
        // UserPaint with AllPaintingInWmPaint skips the background erase, so the paint clears the
        // control itself.
        graphics.Clear(BackColor);

        var account = AccountBounds;
        DrawFace(graphics, account, account.Height / 2f, _accountHover.Value);
        DrawAvatar(graphics, account);
        if (_attention)
        {
            DrawPulse(graphics, account);
        }

        var title = TitlePill;
        if (title.Width > 0)
        {
            // The title pill takes no hover.
            DrawFace(graphics, title, title.Height / 2f, 0);
            using var titleFont = AppFonts.CreateMedium(this.LogicalToDeviceUnits(TitleFontSize));
            var textArea = RectangleF.Inflate(title, -this.LogicalToDeviceUnits(TitlePadX), 0);
            PopupTheme.DrawText(graphics, _title, titleFont, _titleMuted ? PopupTheme.Muted : PopupTheme.Text,
                textArea, StringAlignment.Center, StringAlignment.Center, true);
        }

        var pill = RightPill;
        // The washes are drawn before the glyphs so the glyphs stay on top.
        DrawFace(graphics, pill, pill.Height / 2f, 0);
        DrawWash(graphics, LockSpot, _lockHover.Value);
        DrawWash(graphics, MenuSpot, _menuHover.Value);
        DrawLock(graphics, LockSpot);
        DrawDots(graphics, MenuSpot);
    }

    private void DrawFace(Graphics g, RectangleF face, float radius, float hover)
    {
        var scale = this.DeviceDpi / 96f;
        // A wide soft shadow is drawn first, then a tight darker one under the face.
        PopupTheme.DrawShadow(g, face, radius, 3f * scale, 6f * scale, 0.45f);
        PopupTheme.DrawShadow(g, face, radius, 1f * scale, 2f * scale, 0.35f);
        using var path = PopupTheme.Rounded(face, radius);
        using var fill = new SolidBrush(PopupTheme.Blend(PopupTheme.Button, PopupTheme.ButtonHover, hover));
        g.FillPath(fill, path);
    }

    /// <summary>The circular wash behind a glyph. No-op when the tween is at rest.</summary>
    private static void DrawWash(Graphics g, RectangleF bounds, float hover)
    {
        // Near zero the wash would be invisible, so drawing is skipped.
        if (hover <= 0.01f)
        {
            return;
        }

        using var brush = new SolidBrush(PopupTheme.WithAlpha(PopupTheme.MenuHover, hover));
        g.FillEllipse(brush, bounds);
    }

    /// <summary>
    /// The avatar face: initials for a signed-in account without a picture, the picture centred and
    /// scaled to fill the circle, and the flat person silhouette for a signed-out account. The vector
    /// is the design's 60px circle path, rescaled to the device circle.
    /// </summary>
    private void DrawAvatar(Graphics g, RectangleF circle)
    {
        if (_picture is not null)
        {
            using var clip = new GraphicsPath();
            clip.AddEllipse(circle);
            // Saving and restoring the state stops the ellipse clip from leaking into the pulse
            // ring and the title drawn later.
            var state = g.Save();
            g.SetClip(clip);
            // This is a cover fit: the larger ratio fills the circle and the clip crops the
            // overflow. Example: a 100×50 picture in a 36 px circle scales by 0.72 to 72×36, with
            // 18 px trimmed each side.
            var scale = Math.Max(circle.Width / _picture.Width, circle.Height / _picture.Height);
            var width = _picture.Width * scale;
            var height = _picture.Height * scale;
            g.DrawImage(_picture, circle.Left + (circle.Width - width) / 2f, circle.Top + (circle.Height - height) / 2f, width, height);
            g.Restore(state);
            return;
        }

        if (_initials.Length > 0)
        {
            // The initials are set at 40% of the circle's height.
            using var font = AppFonts.CreateMedium(circle.Height * 0.4f);
            PopupTheme.DrawText(g, _initials, font, PopupTheme.Text, circle, StringAlignment.Center, StringAlignment.Center, false);
            return;
        }

        // The silhouette is designed on a 60-unit circle. A 36 px avatar gives 0.6 px per unit.
        var unit = circle.Width / 60f;
        using var grey = new SolidBrush(PopupTheme.Muted);
        using var clipPath = new GraphicsPath();
        clipPath.AddEllipse(circle);
        var saved = g.Save();
        g.SetClip(clipPath);
        g.FillEllipse(grey, circle.Left + 19f * unit, circle.Top + 12f * unit, 22f * unit, 22f * unit);
        using var shoulders = new GraphicsPath();
        shoulders.AddBezier(circle.Left + 8f * unit, circle.Top + 56f * unit,
            circle.Left + 10f * unit, circle.Top + 44f * unit,
            circle.Left + 19f * unit, circle.Top + 37f * unit,
            circle.Left + 30f * unit, circle.Top + 37f * unit);
        shoulders.AddBezier(circle.Left + 30f * unit, circle.Top + 37f * unit,
            circle.Left + 41f * unit, circle.Top + 37f * unit,
            circle.Left + 50f * unit, circle.Top + 44f * unit,
            circle.Left + 52f * unit, circle.Top + 56f * unit);
        shoulders.CloseFigure();
        g.FillPath(grey, shoulders);
        g.Restore(saved);
    }

    private void DrawPulse(Graphics g, RectangleF circle)
    {
        // The phase comes from the stopwatch rather than from counting ticks, so late or missed
        // ticks never slow the pulse.
        var phase = _pulseClock.Elapsed.TotalMilliseconds / PulseMs * Math.PI * 2;
        // At the restart cos(0) is 1, so the intensity starts at 0 and peaks at 1 after half the
        // period (700 ms). Alpha therefore swings between 0.3 and 1.0.
        var intensity = (float)((1 - Math.Cos(phase)) / 2);
        // The ring is 2 px at 96 DPI and 3 px at 144 DPI, but never thinner than 1.5 px.
        var width = Math.Max(1.5f, 2f * this.DeviceDpi / 96f);
        // A pen strokes centred on its path. Insetting by half the width keeps the whole ring
        // inside the avatar circle.
        var ring = RectangleF.Inflate(circle, -width / 2f, -width / 2f);
        using var pen = new Pen(PopupTheme.WithAlpha(PopupTheme.Orange, 0.3f + 0.7f * intensity), width);
        g.DrawEllipse(pen, ring);
    }

    /// <summary>
    /// The lock glyph straight off its SVG — the shackle lifts while unlocked and drops with the
    /// closing tween.
    /// </summary>
    private void DrawLock(Graphics g, RectangleF bounds)
    {
        var size = this.LogicalToDeviceUnits(LockSize);
        var unit = size / 24f;
        var left = bounds.Left + (bounds.Width - size) / 2f;
        var top = bounds.Top + (bounds.Height - size) / 2f;
        PointF At(float x, float y) => new(left + x * unit, top + y * unit);
        // The lift is in the glyph's 24-unit grid. Fully open (_closed at 0) raises the shackle 5
        // units, which is about 4.2 px at a 20 px glyph. Fully closed adds nothing.
        var lift = -OpenLift * (1f - _closed.Value);

        using (var path = new GraphicsPath())
        using (var stroke = new Pen(LockShackle, 3f * unit))
        {
            path.AddLine(At(7f, 16f + lift), At(7f, 8.25f + lift));
            var arc = At(7f, 3.25f + lift);
            path.AddArc(arc.X, arc.Y, 10f * unit, 10f * unit, 180f, 180f);
            // The right leg stops at 11.5, inside the body when closed. When lifted it ends at
            // 6.5, clear of the body top at 9.5, while the left leg stays tucked behind it.
            path.AddLine(At(17f, 8.25f + lift), At(17f, 11.5f + lift));
            g.DrawPath(stroke, path);
        }

        // The body is filled after the shackle so it covers both legs' lower ends.
        var body = new RectangleF(At(3f, 9.5f), new SizeF(18f * unit, 13f * unit));
        using (var path = PopupTheme.Rounded(body, 2.25f * unit))
        using (var brush = new LinearGradientBrush(new PointF(body.Left, body.Top - 1f), new PointF(body.Left, body.Bottom + 1f),
            LockBodyTop, LockBodyBottom))
        {
            g.FillPath(brush, path);
        }

        using var keyhole = new SolidBrush(LockKeyhole);
        var dot = At(12f, 14.75f);
        g.FillEllipse(keyhole, dot.X - 1.5f * unit, dot.Y - 1.5f * unit, 3f * unit, 3f * unit);
        using var stem = PopupTheme.Rounded(new RectangleF(At(11.4f, 14.75f), new SizeF(1.2f * unit, 3f * unit)), 0.6f * unit);
        g.FillPath(keyhole, stem);
    }

    private void DrawDots(Graphics g, RectangleF bounds)
    {
        var size = this.LogicalToDeviceUnits(DotsSize);
        var unit = size / 24f;
        var centerX = bounds.Left + bounds.Width / 2f;
        var centerY = bounds.Top + bounds.Height / 2f;
        // startY is the top of the 24-unit glyph box. Dots at 5, 12 and 19 put the middle dot on
        // the centre.
        var startY = centerY - 12f * unit;
        using var brush = new SolidBrush(PopupTheme.Text);
        foreach (var cy in new[] { 5f, 12f, 19f })
        {
            var radius = 2f * unit;
            g.FillEllipse(brush, centerX - radius, startY + cy * unit - radius, radius * 2, radius * 2);
        }

        // The update badge at the top right of the glyph, ringed in the button colour so it
        // stands clear of the dots.
        if (_updateBadge)
        {
            var badge = this.LogicalToDeviceUnits(8);
            var scale = this.DeviceDpi / 96f;
            using var badgeBrush = new SolidBrush(PopupTheme.Orange);
            // The badge's outline is at least 1 px wide.
            using var gap = new Pen(PopupTheme.Button, Math.Max(1, this.LogicalToDeviceUnits(2)));
            // The badge sits up and right of the glyph centre, scaled with DPI.
            var ring = new RectangleF(centerX + 2.5f * scale, centerY - 11.5f * scale, badge, badge);
            g.FillEllipse(badgeBrush, ring);
            g.DrawEllipse(gap, ring);
        }
    }

    private Padding ScaledMargin
    {
        get
        {
            var m = PopupTheme.ShadowMargin;
            return new Padding(this.LogicalToDeviceUnits(m.Left), this.LogicalToDeviceUnits(m.Top), this.LogicalToDeviceUnits(m.Right), this.LogicalToDeviceUnits(m.Bottom));
        }
    }

    /// <summary>The row inside the margin — everything below works in it, as in client coordinates.</summary>
    private RectangleF Row
    {
        get
        {
            var margin = ScaledMargin;
            // Width and height never fall below 1 px, even before bounds are set or when they are
            // smaller than the margins.
            return new RectangleF(margin.Left, margin.Top, Math.Max(1, Width - margin.Horizontal), Math.Max(1, Height - margin.Vertical));
        }
    }

    private RectangleF AccountBounds
    {
        get
        {
            var row = Row;
            // The account face is a square whose side is the row height, flush with the row's
            // left.
            return new RectangleF(row.Left, row.Top, row.Height, row.Height);
        }
    }

    private RectangleF RightPill
    {
        get
        {
            var row = Row;
            var width = this.LogicalToDeviceUnits(RightPillWidth);
            return new RectangleF(row.Right - width, row.Top, width, row.Height);
        }
    }

    private float LockCenter => RightPill.Left + this.LogicalToDeviceUnits(LockInset);

    private float MenuCenter => RightPill.Right - this.LogicalToDeviceUnits(MenuInset);

    private RectangleF LockBounds
    {
        get
        {
            var pill = RightPill;
            // The lock and the menu split the pill midway between the two glyph centres. At 96 DPI
            // the centres are at 20 and 45, so the divider is 32.5 px in from the pill's left.
            var divider = (LockCenter + MenuCenter) / 2f;
            return new RectangleF(pill.Left, pill.Top, divider - pill.Left, pill.Height);
        }
    }

    private RectangleF MenuBounds
    {
        get
        {
            var pill = RightPill;
            var divider = (LockCenter + MenuCenter) / 2f;
            return new RectangleF(divider, pill.Top, pill.Right - divider, pill.Height);
        }
    }

    private RectangleF LockSpot => Spot(LockCenter);

    private RectangleF MenuSpot => Spot(MenuCenter);

    private RectangleF Spot(float centerX)
    {
        var size = this.LogicalToDeviceUnits(WashSize);
        var pill = RightPill;
        return new RectangleF(centerX - size / 2f, pill.Top + (pill.Height - size) / 2f, size, size);
    }

    /// <summary>
    /// The title box: its centre on the axis (or the middle of the free band), at least the title
    /// gap clear of each neighbour, its width the text's measured width plus the padding on both
    /// sides, capped to the free band.
    /// </summary>
    private RectangleF TitlePill
    {
        get
        {
            var gap = this.LogicalToDeviceUnits(TitleGap);
            var left = AccountBounds.Right + gap;
            var right = RightPill.Left - gap;
            var available = right - left;
            // When the neighbours leave no room, an empty rectangle is returned. OnPaint tests its
            // width and skips the title entirely.
            if (available <= 0)
            {
                return RectangleF.Empty;
            }

            // The title is measured on every call, so the width follows the current text and the
            // device DPI.
            using var measure = CreateGraphics();
            using var titleFont = AppFonts.CreateMedium(this.LogicalToDeviceUnits(TitleFontSize));
            var measured = PopupTheme.MeasureText(measure, _title, titleFont);
            var wanted = measured.Width + this.LogicalToDeviceUnits(TitlePadX) * 2;
            var width = Math.Min(available, (float)Math.Ceiling(wanted));
            var row = Row;
            var axis = _axis.HasValue ? row.Left + _axis.Value - this.LogicalToDeviceUnits(TitleAxisShift) : left + available / 2f;
            // The round comes before the clamp, so snapping to whole pixels can never push the
            // pill into the title gap. Width is capped at the available band, so right − width is
            // never below left and the clamp bounds never cross.
            return new RectangleF(Math.Clamp((float)Math.Round(axis - width / 2f), left, right - width), row.Top, width, row.Height);
        }
    }
}
