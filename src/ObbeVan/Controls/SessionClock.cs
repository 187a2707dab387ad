using System.Drawing.Drawing2D;

namespace ObbeVan.Controls;

/* Owns the ring, the face background, the digital face, and every label of the clock. Nothing here decides anything; callers pick the face and the status. */
internal sealed class SessionClock : Control
{
    public const int DialSize = 212;
    private const float RingThickness = 7f;

    /* Room left around the whole 200-unit ring for its shadow to spread in, so nothing outside Paint clips it. The renderer clips to the control's own bounds, so this lives inside the control rather than over a sibling. */
    public const int ShadowRoom = 12;

    // The face Empty draws the full ring and the face, with no text.
    private enum Face { Empty, DailyLimit, AllDay, TimeBlock }

    // nothing has been drawn yet, so a control Windows asks to paint first, while the window is still revealing, must not cross the ring in fading-in orange
    private bool _painted;

    private Face _face = Face.Empty;
    private TimeSpan _remaining = TimeSpan.Zero;
    private TimeSpan _total = TimeSpan.Zero;
    private TimeSpan _blockStart = TimeSpan.Zero;
    private TimeSpan _blockEnd = TimeSpan.Zero;
    private bool _inBlock;
    private DateTime? _nextStart;
    private ClockStatus _status = ClockStatus.Stopped;
    /// <summary>
    /// The share of the block still left, from 0 to 1. Outside a block it is held at 1, so the ring
    /// shows full.
    /// </summary>
    private float _blockLeft = 1f;
    private string _countdown = string.Empty;

    private readonly Tween _ringFade = new(1f, 200, null);
    private Color _ringFrom = PopupTheme.Orange;
    private Color _ringTo = PopupTheme.Orange;

    public SessionClock()
    {
        SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.ResizeRedraw | ControlStyles.UserPaint, true);
        BackColor = PopupTheme.Card;
        TabStop = false;
        // Every tween step repaints, and that is what animates the ring colour.
        _ringFade.Changed += (_, _) => Invalidate();
    }

    public void ShowDailyLimit(TimeSpan remaining, TimeSpan total)
    {
        _face = Face.DailyLimit;
        // Negative inputs clamp to zero, so the digits never show a negative time and the ring
        // fraction never drops below zero.
        _remaining = remaining < TimeSpan.Zero ? TimeSpan.Zero : remaining;
        _total = total < TimeSpan.Zero ? TimeSpan.Zero : total;
        Invalidate();
    }

    public void ShowEmpty() => SetFace(Face.Empty, default, default, false, null, 1f);

    public void ShowAllDay() => SetFace(Face.AllDay, default, default, true, null, 1f);

    /// <summary>
    /// Outside a block the ring stays full. Inside one the next start is dropped, so no countdown
    /// is built.
    /// </summary>
    public void ShowTimeBlock(TimeSpan start, TimeSpan end, bool inBlock, DateTime? nextStart, double left = 1) =>
        SetFace(Face.TimeBlock, start, end, inBlock, inBlock ? null : nextStart, inBlock ? (float)Math.Clamp(left, 0, 1) : 1f);

    private void SetFace(Face face, TimeSpan start, TimeSpan end, bool inBlock, DateTime? nextStart, float left)
    {
        // The countdown is formatted here from the current time. A repeat call with the same
        // inputs still repaints once the minute text changes.
        var countdown = nextStart is { } next ? FormatCountdown(next - DateTime.Now) : string.Empty;
        // Changes in the block's share smaller than 0.0005 are ignored, so frequent updates
        // repaint only when the arc would visibly move.
        if (face == _face && start == _blockStart && end == _blockEnd && inBlock == _inBlock && nextStart == _nextStart && countdown == _countdown && Math.Abs(left - _blockLeft) < 0.0005f)
        {
            return;
        }

        (_blockLeft, _face, _blockStart, _blockEnd, _inBlock, _nextStart, _countdown) = (left, face, start, end, inBlock, nextStart, countdown);
        Invalidate();
    }

    /* A change of signal crosses the ring instead of printing one. The tween runs from wherever the ring is drawn right now, so turning clear back off mid-fade does not jump either. */
    public void SetStatus(ClockStatus status)
    {
        if (status == _status)
        {
            return;
        }

        _status = status;
        // Before the first paint the fade starts at the target colour, so the ring first appears
        // in its status colour.
        _ringFrom = _painted ? RingColor : StatusColor(status);
        _ringTo = StatusColor(status);
        _ringFade.Play(0f, 1f);
        Invalidate();
    }

    private Color RingColor => PopupTheme.Blend(_ringFrom, _ringTo, _ringFade.Value);

    /* One source for the ring's opaque core and the caption word. */
    private static Color StatusColor(ClockStatus status) => status switch
    {
        ClockStatus.Running => PopupTheme.SessionActive,
        ClockStatus.Paused => PopupTheme.SessionPaused,
        ClockStatus.Stopped => PopupTheme.SessionStopped,
        _ => PopupTheme.Orange
    };

    private string? StatusWord => _status switch
    {
        ClockStatus.Running => "STARTED",
        ClockStatus.Paused => "PAUSED",
        ClockStatus.Stopped => "STOPPED",
        _ => null
    };

    /// <summary>
    /// Running and unmapped states use the muted caption. Only paused and stopped take their signal
    /// colour.
    /// </summary>
    private Color CaptionColor => _status is ClockStatus.Paused or ClockStatus.Stopped
        ? StatusColor(_status)
        : PopupTheme.Muted;

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            _ringFade.Dispose();
        }

        base.Dispose(disposing);
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        // This is set before the size check, so a paint too small to draw anything still counts as
        // painted.
        _painted = true;
        var g = e.Graphics;
        SharpPaint.Prepare(g);
        g.Clear(BackColor);

        // The shadow room is taken off both sides. For example, a 236-pixel square at 96 DPI
        // leaves a 212-pixel dial.
        var size = Math.Min(Width, Height) - (2 * this.LogicalToDeviceUnits(ShadowRoom));
        // Below 8 pixels there is no room for the ring and face, so only the background is
        // cleared.
        if (size < 8)
        {
            return;
        }

        // Geometry works in a 200-unit dial. The ring's centre line sits at radius 90, leaving 10
        // units outside it. A 200-pixel dial gives a 90-pixel radius.
        var unit = size / 200f;
        var cx = Width / 2f;
        var cy = Height / 2f;
        var radius = 90 * unit;
        // The stroke follows DPI only, not dial size, so a larger control gets a ring that is
        // thinner relative to its face.
        var thickness = RingThickness * this.DeviceDpi / 96f;
        var ring = new RectangleF(cx - radius, cy - radius, radius * 2f, radius * 2f);

        // A zero total yields an empty ring rather than a division by zero. For example, 15 of 60
        // minutes left gives 0.25, a 90-degree arc.
        var fraction = _face switch
        {
            Face.TimeBlock => _blockLeft,
            Face.DailyLimit => _total <= TimeSpan.Zero ? 0f : (float)Math.Clamp(_remaining.TotalSeconds / _total.TotalSeconds, 0, 1),
            _ => 1f
        };

        DrawRings(g, ring, thickness, fraction);

        var faceInset = this.LogicalToDeviceUnits(14);
        var face = new RectangleF(cx - (size / 2f) + faceInset, cy - (size / 2f) + faceInset, size - (faceInset * 2), size - (faceInset * 2));
        DrawFace(g, face);

        switch (_face)
        {
            case Face.DailyLimit:
                // the caption speaks the signal; the numbers always say where the day stands
                DrawDigits(g, cx, DrawStatusWord(g, StatusWord, cx, cy, this.LogicalToDeviceUnits(26)));
                break;

            case Face.AllDay:
                DrawAllDay(g, cx, cy, face.Width);
                break;

            case Face.TimeBlock:
                DrawTimeBlock(g, cx, cy, face.Width);
                break;
        }
    }

    private void DrawTimeBlock(Graphics g, float cx, float cy, float width)
    {
        var time = $"{FormatTime(_blockStart)} – {FormatTime(_blockEnd)}";

        using var clock = AppFonts.CreateMedium(this.LogicalToDeviceUnits(20));
        // In a block, and whenever stopped, the status word sits above the time range. Otherwise
        // the face shows the wait for the next start.
        if (_inBlock || _status == ClockStatus.Stopped)
        {
            // the caption owns the live signal; the range stays on the clock
            DrawLine(g, time, clock, PopupTheme.Text, cx, DrawStatusWord(g, StatusWord, cx, cy, this.LogicalToDeviceUnits(22)), width);
            return;
        }

        if (_nextStart is { } next)
        {
            DrawSpaced(g, "NEXT SESSION IN", PopupTheme.Muted, cx, cy - this.LogicalToDeviceUnits(36));
            using var wait = AppFonts.CreateMedium(this.LogicalToDeviceUnits(17));
            DrawLine(g, _countdown, wait, PopupTheme.Text, cx, cy - this.LogicalToDeviceUnits(6), width);
            using var target = AppFonts.Create(this.LogicalToDeviceUnits(13));
            // The invariant culture keeps day and month names in English whatever the user's
            // locale.
            var starts = next.ToString("ddd d MMM", System.Globalization.CultureInfo.InvariantCulture) + " " + time;
            DrawLine(g, starts, target, PopupTheme.Text, cx, cy + this.LogicalToDeviceUnits(22), width);
        }
        else
        {
            DrawLine(g, time, clock, PopupTheme.Text, cx, cy - this.LogicalToDeviceUnits(10), width);
            using var none = AppFonts.Create(this.LogicalToDeviceUnits(12));
            DrawLine(g, "No upcoming session", none, PopupTheme.Muted, cx, cy + this.LogicalToDeviceUnits(16), width);
        }
    }

    private void DrawAllDay(Graphics g, float cx, float cy, float width)
    {
        // The fallback caption appears only when the status maps to no word.
        var baseline = DrawStatusWord(g, StatusWord ?? "FOCUS SESSION", cx, cy, this.LogicalToDeviceUnits(22));
        using var all = AppFonts.CreateMedium(this.LogicalToDeviceUnits(18));
        DrawLine(g, "Active All Day", all, PopupTheme.Text, cx, baseline, width);
    }

    /// <summary>
    /// This returns the centre line for the text below. With no word that is the dial centre, so
    /// the text stays centred.
    /// </summary>
    private float DrawStatusWord(Graphics g, string? word, float cx, float cy, float above)
    {
        if (word is null)
        {
            return cy;
        }

        DrawSpaced(g, word, CaptionColor, cx, cy - above);
        return cy + this.LogicalToDeviceUnits(10);
    }

    private static void DrawLine(Graphics g, string text, Font font, Color color, float cx, float centerY, float width)
    {
        var height = font.GetHeight(g);
        PopupTheme.DrawText(g, text, font, color, new RectangleF(cx - (width / 2), centerY - (height / 2), width, height), StringAlignment.Center, StringAlignment.Center, true);
    }

    private static string FormatTime(TimeSpan time) => time.ToString(@"hh\:mm", System.Globalization.CultureInfo.InvariantCulture);

    /* Rounded up to whole minutes and never less than one, so a few seconds left still read as a minute. */
    internal static string FormatCountdown(TimeSpan left)
    {
        // The tiny subtraction keeps an exact whole-minute count from rounding up. For example, 61
        // seconds gives 2 minutes, and zero or negative time gives 1.
        var minutes = Math.Max(1, (int)Math.Ceiling(left.TotalMinutes - 1e-9));
        // Once days are shown, leftover minutes are dropped, so 1,501 minutes reads "1 day 1
        // hour".
        int days = minutes / 1_440, hours = (minutes / 60) % 24, mins = minutes % 60;
        if (days > 0)
        {
            return hours > 0 ? $"{Count(days, "day")} {Count(hours, "hour")}" : Count(days, "day");
        }

        if (hours > 0)
        {
            return mins > 0 ? $"{Count(hours, "hour")} {Count(mins, "minute")}" : Count(hours, "hour");
        }

        return Count(mins, "minute");
    }

    private static string Count(int value, string unit) => value == 1 ? $"1 {unit}" : $"{value} {unit}s";

    /* The ring is traced as a filled band rather than a stroked arc. A soft shadow is laid under the whole track and under the filled stretch, then the track and the filled arc are filled in the current ring colour. */
    private void DrawRings(Graphics g, RectangleF ring, float thickness, float fraction)
    {
        var dpi = this.DeviceDpi / 96f;
        var core = RingColor;
        /* The unfilled track is the ring colour at the soft orange's alpha. */
        var track = Color.FromArgb(PopupTheme.OrangeSoft.A, core);
        var sweep = 360f * fraction;
        // A fraction within 0.001 of full draws a closed ring, and one within 0.001 of empty draws
        // no arc, so slivers never show as stray caps.
        var complete = fraction >= 0.999f;

        // The track's shadow is scaled by the track's alpha, so a faint track casts a faint
        // shadow. The filled arc's shadow uses full strength.
        DrawStrokeShadow(g, ring, -90, 360, thickness, 4 * dpi, 6 * dpi, 0.45f * track.A / 255f);
        if (fraction > 0.001f)
        {
            DrawStrokeShadow(g, ring, -90, complete ? 360 : sweep, thickness, 4 * dpi, 6 * dpi, 0.45f);
        }

        using (var path = Band(ring, -90, 360, thickness))
        using (var brush = new SolidBrush(track))
        {
            g.FillPath(brush, path);
        }

        if (fraction <= 0.001f)
        {
            return;
        }

        using var arc = Band(ring, -90, complete ? 360 : sweep, thickness);
        using var ink = new SolidBrush(core);
        g.FillPath(ink, arc);
    }

    /* The band between the ring's two radii, capped with semicircles so nothing stops as a square end. At a full sweep the band is two concentric ellipses whose overlap leaves the hole open. */
    private static GraphicsPath Band(RectangleF ring, float start, float sweep, float thickness)
    {
        // Alternate fill makes the inner ellipse cut a hole out of the outer one.
        var path = new GraphicsPath(FillMode.Alternate);
        var half = thickness / 2f;
        var outer = RectangleF.Inflate(ring, half, half);

        if (sweep >= 359.9f)
        {
            path.AddEllipse(outer);
            var hole = RectangleF.Inflate(ring, -half, -half);
            // A stroke wider than the ring leaves no hole, so a solid disc is drawn.
            if (hole.Width > 0)
            {
                path.AddEllipse(hole);
            }

            return path;
        }

        var center = new RectangleF(ring.Left + (ring.Width / 2f), ring.Top + (ring.Height / 2f), 0, 0);
        var radius = ring.Width / 2f;

        RectangleF Cap(float angle)
        {
            var (x, y) = PointOn(center.Left, center.Top, radius, angle);
            return new RectangleF(x - half, y - half, thickness, thickness);
        }

        // The outline runs along the outer edge, round the end cap, back along the inner edge and
        // round the start cap. That order keeps it one closed figure.
        var end = start + sweep;
        var inner = RectangleF.Inflate(ring, -half, -half);
        path.AddArc(outer, start, sweep);
        path.AddArc(Cap(end), end, 180);
        // When the stroke is wider than the ring, the inner edge is left out.
        if (inner.Width > 0)
        {
            path.AddArc(inner, end, -sweep);
        }

        path.AddArc(Cap(start), start + 180, 180);
        path.CloseFigure();
        return path;
    }

    /* A blurred drop shadow approximated by stacking progressively narrower bands, each at a share of the opacity so the layers together reach it. */
    private static void DrawStrokeShadow(Graphics g, RectangleF ring, float start, float sweep, float thickness, float offsetY, float blur, float opacity)
    {
        if (opacity <= 0.005f)
        {
            return;
        }

        // A wider blur gets more layers, never fewer than three. For example, a blur of 6 gives 9
        // layers.
        var steps = Math.Max(3, (int)Math.Ceiling(blur * 1.5f));
        // Each layer's opacity is 1 − (1 − o)^(1/n), so n overlapping layers compound to o. For
        // example, 0.45 over 9 layers gives about 0.064 each, an alpha of 16.
        var perStep = 1 - MathF.Pow(1 - opacity, 1f / steps);
        // Alpha is kept at least 1, so a very faint shadow still draws.
        using var brush = new SolidBrush(Color.FromArgb(Math.Max(1, (int)Math.Round(perStep * 255)), Color.Black));
        var shifted = ring;
        shifted.Offset(0, offsetY);
        for (var i = 0; i < steps; i++)
        {
            // Layers shrink from wider than the stroke to narrower, so the middle of the band gets
            // every layer and the edges fewer. With 9 layers, the grow runs from 0.8 to −0.8 of
            // the blur.
            var grow = blur * (1 - (2f * (i + 1) / (steps + 1)));
            var width = thickness + (grow * 2);
            // Layers that collapse to almost nothing are skipped.
            if (width > 0.2f)
            {
                using var layer = Band(shifted, start, sweep, width);
                g.FillPath(brush, layer);
            }
        }
    }

    private void DrawFace(Graphics g, RectangleF face)
    {
        if (face.Width < 4f)
        {
            return;
        }

        var dpi = this.DeviceDpi / 96f;
        var radius = face.Width / 2f;
        PopupTheme.DrawInsetShadow(g, face, radius, 3 * dpi, 8 * dpi, 0.35f);
    }

    /* Every digit takes the width of a zero so the figures do not shift as they count down. */
    private void DrawDigits(Graphics g, float cx, float cy)
    {
        var text = FormatRemaining(_remaining);

        using var font = AppFonts.CreateMedium(this.LogicalToDeviceUnits(26));
        var digit = PopupTheme.MeasureText(g, "0", font).Width;
        var gap = 0.01f * font.Size;
        var width = 0f;
        foreach (var c in text)
        {
            width += (char.IsDigit(c) ? digit : PopupTheme.MeasureText(g, c.ToString(), font).Width) + gap;
        }

        var height = font.GetHeight(g);
        var x = cx - (width / 2);
        foreach (var c in text)
        {
            var advance = char.IsDigit(c) ? digit : PopupTheme.MeasureText(g, c.ToString(), font).Width;
            // The extra pixel keeps the glyph from being clipped at its own measured width.
            PopupTheme.DrawText(g, c.ToString(), font, PopupTheme.Text, new RectangleF(x, cy - (height / 2), advance + 1, height), StringAlignment.Center, StringAlignment.Center, false);
            x += advance + gap;
        }
    }

    /* Letter spacing: each letter is drawn on its own with its advance plus a gap. */
    private void DrawSpaced(Graphics g, string text, Color color, float cx, float top)
    {
        using var font = AppFonts.Create(this.LogicalToDeviceUnits(11));
        var gap = 0.08f * font.Size;
        var advances = text.Select(c => PopupTheme.MeasureText(g, c.ToString(), font).Width).ToArray();
        // Gaps fall only between letters, so the run is centred on its ink.
        var width = advances.Sum() + (gap * (text.Length - 1));
        var height = font.GetHeight(g);
        var x = cx - (width / 2);
        for (var i = 0; i < text.Length; i++)
        {
            PopupTheme.DrawText(g, text[i].ToString(), font, color, new RectangleF(x, top, advances[i] + 1, height), StringAlignment.Near, StringAlignment.Near, false);
            x += advances[i] + gap;
        }
    }

    private static string FormatRemaining(TimeSpan remaining)
    {
        var seconds = WholeSeconds(remaining);
        var secs = seconds % 60;
        var mins = seconds / 60 % 60;
        // Hours, then minutes before the comma and seconds after it, so 125 seconds reads "00:02,05"
        // and two and a half hours "02:30,00".
        return $"{seconds / 3600:00}:{mins:00},{secs:00}";
    }

    private static (float X, float Y) PointOn(float cx, float cy, float radius, float angleDegrees)
    {
        var a = angleDegrees * Math.PI / 180.0;
        // Angles are in degrees with y growing downward, so they run clockwise and −90 is the top.
        return (cx + ((float)Math.Cos(a) * radius), cy + ((float)Math.Sin(a) * radius));
    }

    /* Whole seconds rounded up, with a millisecond of slack so a tick that lands a touch late does not add a second. */
    internal static int WholeSeconds(TimeSpan remaining) => remaining <= TimeSpan.Zero ? 0 : (int)Math.Ceiling(remaining.TotalSeconds - 0.001);
}
