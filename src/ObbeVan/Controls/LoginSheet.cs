/*
 * Provides an owner-drawn sign-in card with a title and close cross, a Google button, an "or"
 * divider, email and password fields, a login button, an optional note and a centred "Sign up"
 * link. The constructor wires the children so that submitting the email moves focus to the
 * password field, and submitting the password or clicking Login both go through RequestSignIn.
 * RequestSignIn checks that both fields are filled before it raises SignInRequested. OnLayout
 * stacks everything from the top in a fixed order and stores the rectangles that OnPaint and the
 * mouse handlers use. The host drives the sheet's state through Busy, ShowMessage and Reset.
 */
namespace ObbeVan.Controls;

internal sealed class LoginSheet : Control
{
    private const int PadX = 22;
    private const int PadY = 20;
    private const int HeadHeight = 30;
    private const int RowHeight = 40;
    private const int LabelHeight = 18;
    private const string Subtitle = "Sign in to your ObbeVan account.";
    private const string SignUpQuestion = "No account yet? ";
    private const string SignUpLink = "Sign up";
    /// <summary>
    /// Enabled only while Busy is false.
    /// </summary>
    private readonly RaisedButton _google;
    private readonly FieldBox _email;
    private readonly FieldBox _password;
    private readonly RaisedButton _login;
    private readonly Tween _closeHover = new(0f, 150);
    /// <summary>
    /// Hover amount for the sign-up link, from 0 to 1. It blends the colour of the link's
    /// underline.
    /// </summary>
    private readonly Tween _signUpHover = new(0f, 150);
    private string _message = string.Empty;
    /// <summary>
    /// Starts as an error. ShowMessage overwrites it on every call.
    /// </summary>
    private bool _messageIsError = true;
    private bool _busy;
    private RectangleF _subtitleBounds;
    private RectangleF _dividerBounds;
    private RectangleF _emailLabel;
    private RectangleF _passwordLabel;
    private RectangleF _messageBounds;
    private RectangleF _signUpLine;
    /// <summary>
    /// _signUpLine is the full-width row used for repainting. _signUpBounds covers only the "Sign
    /// up" word and is the click and hover target.
    /// </summary>
    private RectangleF _signUpBounds;

    public LoginSheet()
    {
        SetStyle(
            ControlStyles.ContainerControl | ControlStyles.ResizeRedraw |
            ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.UserPaint,
            true);
        BackColor = PopupTheme.Card;
        Visible = false;

        _google = new RaisedButton("Continue with Google", false)
        {
            Glyph = (g, box, opacity) => GoogleMark.Draw(g, box, opacity),
        };
        _google.Click += (_, _) => GoogleRequested?.Invoke(this, EventArgs.Empty);

        _password = new FieldBox(string.Empty) { Secret = true };
        _password.Submitted += (_, _) => RequestSignIn();

        _email = new FieldBox("you@example.com");
        // Pressing submit in the email field moves focus to the password field and does not try to
        // sign in.
        _email.Submitted += (_, _) => _password.FocusField();

        _login = new RaisedButton("Login", true);
        _login.Click += (_, _) => RequestSignIn();

        Controls.AddRange([_google, _email, _password, _login]);

        _closeHover.Changed += (_, _) => Invalidate(CloseBounds);
        // The whole sign-up row is repainted, so the underline changes colour together with the
        // hover.
        _signUpHover.Changed += (_, _) => Invalidate(Rectangle.Ceiling(_signUpLine));
    }

    public event EventHandler? CloseRequested;
    public event EventHandler? GoogleRequested;
    public event EventHandler? SignInRequested;
    public event EventHandler? SignUpRequested;

    public string Email
    {
        // Read trimmed, so surrounding spaces neither count as input in RequestSignIn nor reach
        // the host. The password is returned as typed.
        get => _email.Value.Trim();
        set => _email.Value = value;
    }

    public string Password => _password.Value;

    public bool Busy
    {
        get => _busy;
        set
        {
            // Busy disables both buttons and makes both fields read-only. RequestSignIn also
            // checks _busy, because the password field's submit reaches it without going through
            // the disabled Login button.
            _busy = value;
            _login.Text = value ? "Signing in…" : "Login";
            _login.Enabled = !value;
            _google.Enabled = !value;
            _email.ReadOnly = value;
            _password.ReadOnly = value;
        }
    }

    /// <summary>
    /// Shows a note beneath the form.  Errors read red; progress notes pass
    /// <paramref name="error"/> as false and use the muted text colour.
    /// </summary>
    public void ShowMessage(string message, bool error = true)
    {
        _message = message ?? string.Empty;
        _messageIsError = error;
        PerformLayout();
        Invalidate();
    }

    /// <summary>Returns the sheet to its empty, usable state.</summary>
    public void Reset()
    {
        Busy = false;
        _password.Value = string.Empty;
        // Passing null clears the note, because ShowMessage turns null into an empty string. The
        // email is kept; only the password is cleared.
        ShowMessage(null!, true);
    }

    public void ClearPassword() => _password.Value = string.Empty;

    public void FocusFirst()
    {
        // Focuses the email field when it is empty. Otherwise focuses the password field, for
        // example after Reset has left the email in place.
        if (_email.Value.Length == 0) _email.FocusField();
        else _password.FocusField();
    }

    private void RequestSignIn()
    {
        if (_busy) return;
        // If both fields are empty, the email field gets focus because it is checked first.
        // SignInRequested is raised only when both have text.
        if (Email.Length == 0 || Password.Length == 0)
        {
            ShowMessage("Fill in your email address and password.");
            (Email.Length == 0 ? _email : _password).FocusField();
            return;
        }
        SignInRequested?.Invoke(this, EventArgs.Empty);
    }

    protected override void OnLayout(LayoutEventArgs levent)
    {
        base.OnLayout(levent);
        // Skips layout while the control has no area.
        if (Width <= 0 || Height <= 0) return;

        int pad = this.LogicalToDeviceUnits(PadX);
        int padY = this.LogicalToDeviceUnits(PadY);
        int inner = Width - pad * 2;
        int row = this.LogicalToDeviceUnits(RowHeight);
        int label = this.LogicalToDeviceUnits(LabelHeight);

        // Unlike ListSheet, everything here is stacked from the top, so Height does not move any
        // part. The sheet must be tall enough for the sign-up row. At 96 DPI top starts at 50.
        int top = padY + this.LogicalToDeviceUnits(HeadHeight);
        // PadY also serves as the subtitle's height: 20 at 96 DPI.
        _subtitleBounds = new RectangleF(pad, top, inner, this.LogicalToDeviceUnits(PadY));
        // At 96 DPI the Google button's top is 50 + 20 + 22 = 92.
        top += this.LogicalToDeviceUnits(PadY) + this.LogicalToDeviceUnits(PadX);

        // The login with Google is the more visible of the two ways in, so it goes first.
        _google.SetFaceBounds(new Rectangle(pad, top, inner, row));
        top += row + this.LogicalToDeviceUnits(14);

        _dividerBounds = new RectangleF(pad, top, inner, this.LogicalToDeviceUnits(PadY));
        // At 96 DPI the email label starts at 146 + 20 + 14 = 180.
        top += this.LogicalToDeviceUnits(PadY) + this.LogicalToDeviceUnits(14);

        _emailLabel = new RectangleF(pad, top, inner, label);
        top += label + this.LogicalToDeviceUnits(6);
        _email.SetBounds(pad, top, inner, row);
        top += row + this.LogicalToDeviceUnits(16);

        _passwordLabel = new RectangleF(pad, top, inner, label);
        top += label + this.LogicalToDeviceUnits(6);
        _password.SetBounds(pad, top, inner, row);
        // At 96 DPI the password field ends at 324, and the Login button starts 22 below it, at
        // 346.
        top += row + this.LogicalToDeviceUnits(PadX);

        _login.SetFaceBounds(new Rectangle(pad, top, inner, row));
        // top is now the Login button's bottom edge: 386 at 96 DPI.
        top += row;

        using Graphics g = CreateGraphics();
        using Font body = AppFonts.Create(this.LogicalToDeviceUnits(13));

        // The note sits directly under the button; with no note, the sign-up line takes its place.
        _messageBounds = RectangleF.Empty;
        if (_message.Length > 0)
        {
            top += this.LogicalToDeviceUnits(12);
            // Measured at the inner width, so the note's height covers every wrapped line drawn in
            // OnPaint.
            float height = g.MeasureString(_message, body, inner).Height;
            _messageBounds = new RectangleF(pad, top, inner, height);
            top += (int)Math.Ceiling(height);
        }
        // With no note, the sign-up row starts at 386 + 18 = 404 at 96 DPI. A note pushes it down
        // by 12 plus the note's height.
        top += this.LogicalToDeviceUnits(LabelHeight);

        _signUpLine = new RectangleF(pad, top, inner, this.LogicalToDeviceUnits(PadY));
        using Font bold = AppFonts.CreateMedium(this.LogicalToDeviceUnits(13));
        // These measurements use the same fonts as DrawSignUp, which measures the question again
        // to place it just left of the link.
        float questionWidth = PopupTheme.MeasureText(g, SignUpQuestion, body).Width;
        float linkWidth = PopupTheme.MeasureText(g, SignUpLink, bold).Width;
        // This centres the question and the link together as one line. Example: inner 356,
        // question 110 wide, link 50 wide gives startX = 22 + (356 - 160) / 2 = 120, and the link
        // starts at 230.
        float startX = pad + (inner - questionWidth - linkWidth) / 2f;
        _signUpBounds = new RectangleF(startX + questionWidth, _signUpLine.Top, linkWidth, _signUpLine.Height);
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        base.OnMouseMove(e);
        bool close = CloseBounds.Contains(e.Location);
        bool signUp = _signUpBounds.Contains(e.Location);
        // Both targets are set on every move, so whichever area the pointer has left eases back to
        // 0.
        _closeHover.To(close ? 1 : 0);
        _signUpHover.To(signUp ? 1 : 0);
        Cursor = close || signUp ? Cursors.Hand : Cursors.Default;
    }

    protected override void OnMouseLeave(EventArgs e)
    {
        base.OnMouseLeave(e);
        _closeHover.To(0f);
        // There is no Invalidate here; repainting is left to the tweens' Changed handlers wired in
        // the constructor.
        _signUpHover.To(0f);
    }

    protected override void OnMouseClick(MouseEventArgs e)
    {
        base.OnMouseClick(e);
        if (e.Button != MouseButtons.Left) return;
        // The cross is tested first. The sign-up link lies far below it.
        if (CloseBounds.Contains(e.Location))
        {
            CloseRequested?.Invoke(this, EventArgs.Empty);
        }
        else if (_signUpBounds.Contains(e.Location))
        {
            SignUpRequested?.Invoke(this, EventArgs.Empty);
        }
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            // Both tweens belong to the sheet and are released together with it.
            _closeHover.Dispose();
            _signUpHover.Dispose();
        }
        base.Dispose(disposing);
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        Graphics g = e.Graphics;
        SharpPaint.Prepare(g);
        g.Clear(PopupTheme.Card);

        int pad = this.LogicalToDeviceUnits(PadX);
        int padY = this.LogicalToDeviceUnits(PadY);
        using (Font heading = AppFonts.CreateMedium(this.LogicalToDeviceUnits(15)))
        {
            PopupTheme.DrawText(
                g, "Login", heading, PopupTheme.Text,
                new RectangleF(pad, padY, CloseBounds.Left - pad, this.LogicalToDeviceUnits(HeadHeight)));
        }
        Rectangle close = CloseBounds;
        float hover = _closeHover.Value;
        // The hover circle is skipped while the tween is close to zero.
        if (hover > 0.01f)
        {
            using SolidBrush tint = new(PopupTheme.WithAlpha(PopupTheme.ButtonHover, hover));
            g.FillEllipse(tint, close);
        }
        PopupTheme.DrawCross(
            g, close, this.LogicalToDeviceUnits(10), Math.Max(1.2f, 1.6f * this.DeviceDpi / 96f),
            PopupTheme.Blend(PopupTheme.Muted, PopupTheme.Text, hover));

        using Font body = AppFonts.Create(this.LogicalToDeviceUnits(13));
        using Font bold = AppFonts.CreateMedium(this.LogicalToDeviceUnits(13));
        PopupTheme.DrawText(g, Subtitle, body, PopupTheme.Muted, _subtitleBounds);

        DrawDivider(g, body);

        using (Font label = AppFonts.CreateMedium(this.LogicalToDeviceUnits(12)))
        {
            PopupTheme.DrawText(g, "Email", label, PopupTheme.Muted, _emailLabel);
            PopupTheme.DrawText(g, "Password", label, PopupTheme.Muted, _passwordLabel);
        }

        // Both checks are needed: the message can be set before a layout pass has measured its
        // box.
        if (_message.Length > 0 && !_messageBounds.IsEmpty)
        {
            System.Drawing.Text.TextRenderingHint previous = g.TextRenderingHint;
            g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.ClearTypeGridFit;
            using SolidBrush brush = new(_messageIsError ? PopupTheme.Danger : PopupTheme.Muted);
            g.DrawString(_message, body, brush, _messageBounds);
            // The previous rendering hint is restored, so the sign-up text drawn after this is not
            // affected by ClearType.
            g.TextRenderingHint = previous;
        }
        DrawSignUp(g, body, bold);
    }

    private void DrawDivider(Graphics g, Font font)
    {
        // The divider is drawn in the band that OnLayout set between the Google button and the
        // email label.
        RectangleF area = _dividerBounds;
        float textWidth = PopupTheme.MeasureText(g, "or", font).Width;
        float gap = this.LogicalToDeviceUnits(16);
        float centreX = area.Left + area.Width / 2f;
        float centreY = area.Top + area.Height / 2f;
        using (Pen line = new(PopupTheme.Line, Math.Max(1, this.LogicalToDeviceUnits(1))))
        {
            // Each line stops at half the width of "or" plus a 16-unit gap from the centre,
            // leaving a clear slot around the centred word.
            g.DrawLine(line, area.Left, centreY, centreX - (textWidth / 2f) - gap, centreY);
            g.DrawLine(line, centreX + (textWidth / 2f) + gap, centreY, area.Right, centreY);
        }
        PopupTheme.DrawText(
            g, "or", font, PopupTheme.Placeholder, area,
            StringAlignment.Center, StringAlignment.Center, ellipsis: false);
    }

    private void DrawSignUp(Graphics g, Font body, Font bold)
    {
        RectangleF link = _signUpBounds;
        // Measured again with the same body font as in OnLayout, so the question's right edge
        // lines up with the link's left edge.
        float questionWidth = PopupTheme.MeasureText(g, SignUpQuestion, body).Width;
        PopupTheme.DrawText(
            g, SignUpQuestion, body, PopupTheme.Muted,
            new RectangleF(link.Left - questionWidth, link.Top, questionWidth, link.Height),
            StringAlignment.Near, StringAlignment.Center, ellipsis: false);

        PopupTheme.DrawText(
            g, SignUpLink, bold, PopupTheme.Text, link,
            StringAlignment.Near, StringAlignment.Center, ellipsis: false);
        // Half the link height below the centre puts the rule at the bottom of the text line. Its
        // colour fades from the placeholder to the text colour with hover.
        float baseline = link.Top + (link.Height / 2f) + (bold.GetHeight(g) / 2f);
        using Pen rule = new(
            PopupTheme.Blend(PopupTheme.Placeholder, PopupTheme.Text, _signUpHover.Value),
            Math.Max(1, this.LogicalToDeviceUnits(1)));
        g.DrawLine(rule, link.Left, baseline, link.Right, baseline);
    }

    private Rectangle CloseBounds
    {
        get
        {
            // The same top-right square as in ListSheet: HeadHeight on each side, inside the
            // horizontal and vertical padding.
            int size = this.LogicalToDeviceUnits(HeadHeight);
            return new Rectangle(
                Width - this.LogicalToDeviceUnits(PadX) - size, this.LogicalToDeviceUnits(PadY), size, size);
        }
    }
}
