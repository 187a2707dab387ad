/*
 * Plays a one-shot reveal over a sheet: Play captures the sheet into a bitmap, takes ownership of
 * the caller's snapshot of what lay beneath, and covers the sheet's bounds with this control. Each
 * tween tick repaints, and once a tick finds the tween no longer running, Finish hides the curtain
 * and disposes both bitmaps.
 */
namespace ObbeVan.Controls;

/* A curtain that draws a snapshot of what lay under the sheet and slides a snapshot of the sheet up into place while it fades in; 180 ms, ease-out. */
internal sealed class SheetCurtain : Control
{
    private Bitmap? _under;
    private Bitmap? _over;
    private readonly Tween _progress = new(1f, 180, Easing.EaseOut);

    public SheetCurtain()
    {
        SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.UserPaint, true);
        Visible = false;
        TabStop = false;
        _progress.Changed += (_, _) =>
        {
            Invalidate();
            if (!_progress.IsRunning)
            {
                Finish();
            }
        };
    }

    public void Play(Control sheet, Bitmap under)
    {
        // Ends any run still in progress, so its bitmaps are disposed before new ones replace
        // them.
        Finish();
        Bitmap? over = null;
        try
        {
            over = new Bitmap(sheet.Width, sheet.Height);
            sheet.DrawToBitmap(over, new Rectangle(Point.Empty, sheet.Size));
        }
        catch (Exception ex) when (ex is ArgumentException or InvalidOperationException or System.ComponentModel.Win32Exception)
        {
            // A failed capture releases both bitmaps, including the caller's, and leaves the
            // curtain hidden.
            over?.Dispose();
            under.Dispose();
            return;
        }

        _under = under;
        _over = over;
        Bounds = sheet.Bounds;
        Visible = true;
        BringToFront();
        _progress.Play(0f, 1f);
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            _progress.Dispose();
            _under?.Dispose();
            _over?.Dispose();
        }

        base.Dispose(disposing);
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        if (_under is null || _over is null)
        {
            return;
        }

        g.DrawImageUnscaled(_under, 0, 0);
        var t = _progress.Value;
        // The sheet starts 12 device-independent pixels low and rises as t reaches 1; at 144 DPI
        // and t = 0.5 that is round(0.5 × 12 × 1.5) = 9 px.
        var lift = (int)Math.Round((1f - t) * 12f * this.DeviceDpi / 96f);
        using var attributes = new System.Drawing.Imaging.ImageAttributes();
        // Matrix33 scales alpha, so the sheet's opacity equals t.
        attributes.SetColorMatrix(new System.Drawing.Imaging.ColorMatrix { Matrix33 = t });
        g.DrawImage(_over, new Rectangle(0, lift, _over.Width, _over.Height), 0, 0, _over.Width, _over.Height, GraphicsUnit.Pixel, attributes);
    }

    private void Finish()
    {
        Visible = false;
        _under?.Dispose();
        _over?.Dispose();
        _under = null;
        _over = null;
    }
}
