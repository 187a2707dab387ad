/*
 * A card-styled control that walks the user through four pages for the app password: unlock,
 * overview, set or change, and delete. ShowPage is the single switch between pages: it clears
 * every field, sets which fields and buttons are visible, and triggers a relayout. OnLayout then
 * computes the bounds of the painted text, the line and the delete link into fields that OnPaint
 * and the mouse handlers read back. Submit sends the Enter key and the primary button to the
 * current page's check against AppPassword. A failed check lands in Refuse, and a success returns
 * to the overview with a non-error message.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using ObbeVan.Services;

namespace ObbeVan.Controls
{
    /// <summary>
    /// The password sheet of the popups: setting, changing or deleting the app password
    /// and unlocking the security settings. Its password fields refuse pasting and say so.
    /// </summary>
    internal sealed class SecuritySheet : Control
    {
        /// <summary>
        /// Sizes in logical units, scaled with LogicalToDeviceUnits at each use so the layout
        /// follows the control's DPI.
        /// </summary>
        private const int PadX = 22;
        private const int PadY = 20;
        private const int HeadHeight = 30;
        private const int RowHeight = 40;
        private const int LabelHeight = 18;
        private const int ManageWidth = 116;

        private const string PasteRefusedMessage = "Pasting is turned off here. Type it in yourself.";

        /// <summary>
        /// Overview has no fields and is the only page that shows the manage button and the delete
        /// link.
        /// </summary>
        private enum Page { Unlock, Overview, Edit, Delete }

        /// <summary>
        /// Serves both the unlock and the delete page, since only one of them is shown at a time.
        /// </summary>
        private readonly FieldBox _password;
        private readonly FieldBox _current;
        private readonly FieldBox _new;
        private readonly FieldBox _repeat;
        private readonly RaisedButton _primary;
        private readonly RaisedButton _cancel;
        private readonly RaisedButton _manage;
        /// <summary>
        /// Hover fades from 0 to 1, read by OnPaint as the close circle's alpha and the cross
        /// colour blend.
        /// </summary>
        private readonly Tween _closeHover = new Tween(0f, 150, null);
        private readonly Tween _deleteHover = new Tween(0f, 150, null);
        /// <summary>
        /// Field captions and their rectangles, rebuilt on every layout pass so that only visible
        /// fields get a caption.
        /// </summary>
        private readonly List<(string Text, RectangleF Bounds)> _labels = new List<(string Text, RectangleF Bounds)>();
        private Page _page;
        private string _message = string.Empty;
        private bool _messageIsError = true;
        /// <summary>
        /// Written by OnLayout and read by OnPaint and the mouse handlers; the delete and message
        /// rectangles are reset to empty when unused, so Contains and IsEmpty tests fail for them.
        /// </summary>
        private RectangleF _subtitleBounds, _lineBounds, _rowTitleBounds, _rowStatusBounds, _deleteBounds, _messageBounds;

        public SecuritySheet()
        {
            SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer
                | ControlStyles.ResizeRedraw | ControlStyles.UserPaint
                | ControlStyles.ContainerControl, true);
            BackColor = PopupTheme.Card;
            Visible = false;

            _password = NewField();
            _current = NewField();
            _new = NewField();
            _repeat = NewField();
            // Enter moves through the edit fields in order and submits only from the last field,
            // or from the single password field.
            _password.Submitted += delegate { Submit(); };
            _current.Submitted += delegate { _new.FocusField(); };
            _new.Submitted += delegate { _repeat.FocusField(); };
            _repeat.Submitted += delegate { Submit(); };

            _primary = new RaisedButton(string.Empty, primary: true);
            _primary.Click += delegate { Submit(); };
            _cancel = new RaisedButton("Cancel", primary: false);
            // Cancel discards the edit or delete page, and the field values with it, because
            // ShowPage clears every field.
            _cancel.Click += delegate { ShowPage(Page.Overview); };
            _manage = new RaisedButton(string.Empty, primary: false);
            _manage.Click += delegate { ShowPage(Page.Edit); };

            Controls.AddRange(new Control[] { _password, _current, _new, _repeat, _primary, _cancel, _manage });

            // Each tween repaints only its own area, not the whole sheet.
            _closeHover.Changed += delegate { Invalidate(CloseBounds); };
            _deleteHover.Changed += delegate { Invalidate(Rectangle.Ceiling(_deleteBounds)); };
            // AppPassword.Changed is a static event, so Dispose must unsubscribe or the sheet
            // stays referenced after it is closed.
            AppPassword.Changed += OnPasswordChanged;
        }

        public event EventHandler CloseRequested;

        /// <summary>
        /// Opens the sheet: the unlock page while a password is required, the overview
        /// otherwise.
        /// </summary>
        public void Open()
        {
            // When no password is required the overview opens directly, so a sheet without a
            // password never asks for one.
            ShowPage(AppPassword.IsRequired ? Page.Unlock : Page.Overview);
        }

        /// <summary>
        /// Forgets anything typed and any message shown.
        /// </summary>
        public void Reset()
        {
            // Keeps the current page and does not relayout, so the cleared message disappears on
            // the next ShowPage or layout.
            ClearFields();
            _message = string.Empty;
        }

        /// <summary>Gives the keyboard to the sheet's first field - call when the host shows it.</summary>
        public void FocusFirst()
        {
            // The overview has no field, so nothing is focused there. On the edit page the
            // current-password field comes first only while a password is set.
            switch (_page)
            {
                case Page.Unlock: case Page.Delete: _password.FocusField(); break;
                case Page.Edit: (_current.Visible ? _current : _new).FocusField(); break;
            }
        }

        private FieldBox NewField()
        {
            // Every field is masked and typing-only; a refused paste shows the shared message
            // instead of inserting text.
            var field = new FieldBox(string.Empty) { Secret = true, TypingOnly = true, Visible = false };
            field.PasteRefused += delegate { ShowMessage(PasteRefusedMessage); };
            return field;
        }

        private void OnPasswordChanged(object sender, EventArgs e)
        {
            // Only the overview shows state that depends on AppPassword.IsSet (the status line and
            // the delete link), so other pages and a hidden sheet skip the relayout.
            if (IsDisposed || !Visible || _page != Page.Overview) return;
            PerformLayout();
            Invalidate();
        }

        private void ShowPage(Page page, string message = null, bool error = true)
        {
            _page = page;
            // Switching pages always empties all four fields, so no typed password carries from
            // one page to another.
            ClearFields();
            _message = message ?? string.Empty;
            _messageIsError = error;
            bool set = AppPassword.IsSet;
            _password.Visible = page == Page.Unlock || page == Page.Delete;
            // The current-password field appears only when a password already exists, which turns
            // the edit page into a set page otherwise.
            _current.Visible = page == Page.Edit && set;
            _new.Visible = page == Page.Edit;
            _repeat.Visible = page == Page.Edit;
            _primary.Visible = page != Page.Overview;
            _cancel.Visible = page == Page.Edit || page == Page.Delete;
            _manage.Visible = page == Page.Overview;
            _primary.Text = page == Page.Unlock ? "Unlock access"
                : page == Page.Delete ? "Delete password" : "Save";
            _manage.Text = set ? "Change" : "Set password";
            PerformLayout();
            Invalidate();
            // A hidden sheet can't take focus; FocusFirst must then be called by the host once the
            // sheet is shown.
            if (Visible) FocusFirst();
        }

        private void ShowMessage(string message, bool error = true)
        {
            _message = message ?? string.Empty;
            _messageIsError = error;
            PerformLayout();
            Invalidate();
        }

        private void ClearFields()
        {
            foreach (FieldBox field in new[] { _password, _current, _new, _repeat }) field.Value = string.Empty;
        }

        private void Submit()
        {
            switch (_page)
            {
                case Page.Unlock:
                    // On success the message is cleared by ShowPage; on failure the page stays and
                    // only the field is emptied.
                    if (AppPassword.Verify(_password.Value)) ShowPage(Page.Overview);
                    else Refuse("Incorrect password.", _password);
                    break;
                case Page.Edit:
                    SavePassword();
                    break;
                case Page.Delete:
                    // The password is checked again before deleting, even after an unlock, so the
                    // delete page needs its own proof.
                    if (!AppPassword.Verify(_password.Value)) { Refuse("Incorrect password.", _password); return; }
                    AppPassword.Clear();
                    ShowPage(Page.Overview, "The password is deleted. "
                        + "Stopping a session, opening the settings and quitting ObbeVan no longer ask for it.", error: false);
                    break;
            }
        }

        private void SavePassword()
        {
            // Read before Set changes it, so the success message can tell a first set from a
            // change.
            bool wasSet = AppPassword.IsSet;
            // Checks run in order (current password, length, match, save), and the first failure
            // stops the rest and focuses its field.
            if (wasSet && !AppPassword.Verify(_current.Value)) { Refuse("The current password is incorrect.", _current); return; }
            if (_new.Value.Length < AppPassword.MinLength)
            { Refuse("Choose a new password of at least 4 characters.", _new); return; }
            if (_new.Value != _repeat.Value)
            { _repeat.Value = string.Empty;
                Refuse("The two new passwords are not the same. Type the new password twice, exactly alike.", _new); return; }
            if (!AppPassword.Set(_new.Value)) { Refuse("The password could not be saved.", _new); return; }
            ShowPage(Page.Overview, wasSet
                ? "The password is changed."
                : "The password is set. From now on it is asked before a session is stopped, the settings are opened or ObbeVan is quit.",
                error: false);
        }

        private void Refuse(string message, FieldBox field)
        {
            // Clearing the field the error refers to avoids resubmitting the same wrong value. A
            // failed new password also clears its repeat, which would no longer match.
            field.Value = string.Empty;
            if (field == _new) _repeat.Value = string.Empty;
            ShowMessage(message);
            field.FocusField();
        }

        private string Title
        {
            get
            {
                switch (_page)
                {
                    // The edit page is titled by IsSet, the same flag that ShowPage used to show
                    // or hide the current field.
                    case Page.Edit: return AppPassword.IsSet ? "Change password" : "Set a password";
                    case Page.Delete: return "Delete password";
                    default: return "Security";
                }
            }
        }

        private string Subtitle
        {
            get
            {
                switch (_page)
                {
                    case Page.Unlock: return "Enter your password to open the security settings.";
                    case Page.Edit: return "Type the new password twice, so a typo can't lock you out.";
                    case Page.Delete: return "Without a password, anyone at this computer can stop a session or quit ObbeVan. Enter your password to delete it.";
                    default: return "Your password is asked before a session is stopped, the settings are opened, ObbeVan is quit or updated, or you log out.";
                }
            }
        }

        private static string PasswordStatus
        {
            get { return AppPassword.IsSet ? "On. It is asked before anything that would loosen the blocking." : "Off. Anyone at this computer can stop a session or quit ObbeVan."; }
        }

        protected override void OnVisibleChanged(EventArgs e)
        {
            base.OnVisibleChanged(e);
            // While the sheet is hidden every child reports invisible, so a page opened then got no
            // fields laid out. Once shown, the page is laid out again.
            if (Visible) PerformLayout();
        }

        protected override void OnLayout(LayoutEventArgs levent)
        {
            base.OnLayout(levent);
            // A zero-sized control, such as one not yet docked, has no room to lay out, so the
            // previous bounds are kept.
            if (Width <= 0 || Height <= 0) return;

            int padX = this.LogicalToDeviceUnits(PadX), padY = this.LogicalToDeviceUnits(PadY);
            int inner = Width - padX * 2;
            int row = this.LogicalToDeviceUnits(RowHeight), label = this.LogicalToDeviceUnits(LabelHeight);
            int y = padY + this.LogicalToDeviceUnits(HeadHeight);

            using (Graphics g = CreateGraphics())
            using (Font body = AppFonts.Create(this.LogicalToDeviceUnits(13)))
            {
                // Height of the text wrapped at the given width, rounded up. For example, a
                // measured 33.2 pixels gives 34, so the next element never overlaps the last line.
                int Wrapped(string text, float width) { return (int)Math.Ceiling(g.MeasureString(text, body, (int)width).Height); }
                // Lays out a caption, a 6-unit gap, the field, then a 16-unit gap, and advances
                // the shared y. Hidden fields take no space.
                void Field(FieldBox field, string caption)
                {
                    if (!field.Visible) return;
                    _labels.Add((caption, new RectangleF(padX, y, inner, label)));
                    y += label + this.LogicalToDeviceUnits(6);
                    field.SetBounds(padX, y, inner, row);
                    y += row + this.LogicalToDeviceUnits(16);
                }
                _labels.Clear();
                _subtitleBounds = new RectangleF(padX, y, inner, Wrapped(Subtitle, inner));
                y += (int)_subtitleBounds.Height + this.LogicalToDeviceUnits(22);
                _lineBounds = RectangleF.Empty;
                _deleteBounds = RectangleF.Empty;

                if (_page == Page.Overview)
                {
                    // Pulls the divider up slightly, closing part of the 22-unit gap left under
                    // the subtitle.
                    y -= this.LogicalToDeviceUnits(4);
                    _lineBounds = new RectangleF(padX, y, inner, Math.Max(1, this.LogicalToDeviceUnits(1)));
                    y += this.LogicalToDeviceUnits(18);

                    int manageWidth = this.LogicalToDeviceUnits(ManageWidth);
                    // The text column leaves room for the manage button plus a 16-unit gap on its
                    // right.
                    int textWidth = inner - manageWidth - this.LogicalToDeviceUnits(16);
                    int rowTop = y;
                    _rowTitleBounds = new RectangleF(padX, y, textWidth, this.LogicalToDeviceUnits(22));
                    y += this.LogicalToDeviceUnits(22) + this.LogicalToDeviceUnits(4);
                    _rowStatusBounds = new RectangleF(padX, y, textWidth, Wrapped(PasswordStatus, textWidth));
                    y += (int)_rowStatusBounds.Height;
                    // The row is at least one button tall. At 96 DPI with a 17-pixel status, the
                    // text ends at rowTop+43, so rowBottom is rowTop+43 and the 40-pixel button
                    // sits at rowTop+1, centred.
                    int rowBottom = Math.Max(y, rowTop + row);
                    _manage.SetFaceBounds(new Rectangle(padX + inner - manageWidth, rowTop + (rowBottom - rowTop - row) / 2, manageWidth, row));
                    y = rowBottom;

                    // The delete link exists only while a password is set; otherwise _deleteBounds
                    // stays empty, so it is neither painted nor clickable.
                    if (AppPassword.IsSet)
                    {
                        y += this.LogicalToDeviceUnits(16);
                        using (Font small = AppFonts.CreateMedium(this.LogicalToDeviceUnits(13)))
                        {
                            SizeF deleteSize = PopupTheme.MeasureText(g, "Delete password", small);
                            _deleteBounds = new RectangleF(padX, y, deleteSize.Width, this.LogicalToDeviceUnits(20));
                        }
                        y += this.LogicalToDeviceUnits(20);
                    }
                }
                else
                {
                    Field(_password, "Password");
                    Field(_current, "Current password");
                    Field(_new, "New password");
                    Field(_repeat, "Repeat new password");
                    y += this.LogicalToDeviceUnits(6);
                    if (_cancel.Visible)
                    {
                        // The two buttons split the width around a 10-unit gap. With an inner
                        // width of 301, half is 145 and the primary button gets 146, so the odd
                        // pixel goes to the primary.
                        int gap = this.LogicalToDeviceUnits(10), half = (inner - gap) / 2;
                        _cancel.SetFaceBounds(new Rectangle(padX, y, half, row));
                        _primary.SetFaceBounds(new Rectangle(padX + half + gap, y, inner - half - gap, row));
                    }
                    else _primary.SetFaceBounds(new Rectangle(padX, y, inner, row));
                    y += row;
                }

                _messageBounds = RectangleF.Empty;
                // The message sits under the last element and is measured at full width; with no
                // message its bounds stay empty.
                if (_message.Length > 0)
                {
                    y += this.LogicalToDeviceUnits(14);
                    _messageBounds = new RectangleF(padX, y, inner, Wrapped(_message, inner));
                }
            }
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            // Both tests run against bounds from the last layout; an empty delete rectangle never
            // contains the mouse.
            bool onClose = CloseBounds.Contains(e.Location), onDelete = _deleteBounds.Contains(e.Location);
            _closeHover.To(onClose ? 1f : 0f);
            _deleteHover.To(onDelete ? 1f : 0f);
            Cursor = onClose || onDelete ? Cursors.Hand : Cursors.Default;
        }

        /// <summary>
        /// Without this, a hover would stay lit when the pointer leaves the control across a hot
        /// area.
        /// </summary>
        protected override void OnMouseLeave(EventArgs e)
        {
            base.OnMouseLeave(e);
            _closeHover.To(0f);
            _deleteHover.To(0f);
        }

        protected override void OnMouseClick(MouseEventArgs e)
        {
            base.OnMouseClick(e);
            if (e.Button != MouseButtons.Left) return;
            // Only the left button acts. The close area wins if the two ever overlap, and the host
            // decides what closing means.
            if (CloseBounds.Contains(e.Location)) CloseRequested?.Invoke(this, EventArgs.Empty);
            else if (_deleteBounds.Contains(e.Location)) ShowPage(Page.Delete);
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                AppPassword.Changed -= OnPasswordChanged;
                // The tweens are owned by this control, so they are released with it.
                _closeHover.Dispose();
                _deleteHover.Dispose();
            }
            base.Dispose(disposing);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            SharpPaint.Prepare(g);
            g.Clear(PopupTheme.Card);
            int padX = this.LogicalToDeviceUnits(PadX), padY = this.LogicalToDeviceUnits(PadY);

            // The title stops at the close button's left edge, so a long title is cut off rather
            // than drawn under the cross.
            using (Font titleFont = AppFonts.CreateMedium(this.LogicalToDeviceUnits(15)))
                PopupTheme.DrawText(g, Title, titleFont, PopupTheme.Text,
                    new RectangleF(padX, padY, CloseBounds.Left - padX, this.LogicalToDeviceUnits(HeadHeight)),
                    StringAlignment.Near, StringAlignment.Center, true);
            Rectangle close = CloseBounds;
            float hover = _closeHover.Value;
            // Below a hundredth of a fade the circle would be invisible, so its fill is skipped.
            if (hover > 0.01f)
            {
                using (var fill = new SolidBrush(PopupTheme.WithAlpha(PopupTheme.ButtonHover, hover)))
                    g.FillEllipse(fill, close);
            }
            // The cross line width scales with DPI but never drops below 1.2 pixels, and its
            // colour blends from muted to full text as hover grows.
            PopupTheme.DrawCross(g, close, this.LogicalToDeviceUnits(10), Math.Max(1.2f, 1.6f * this.DeviceDpi / 96f),
                PopupTheme.Blend(PopupTheme.Muted, PopupTheme.Text, hover));

            using (Font body = AppFonts.Create(this.LogicalToDeviceUnits(13)))
            {
                DrawWrapped(g, Subtitle, body, PopupTheme.Muted, _subtitleBounds);
                using (Font small = AppFonts.CreateMedium(this.LogicalToDeviceUnits(12)))
                    foreach ((string text, RectangleF bounds) in _labels)
                        PopupTheme.DrawText(g, text, small, PopupTheme.Muted, bounds,
                            StringAlignment.Near, StringAlignment.Center, true);

                if (_page == Page.Overview)
                {
                    using (var line = new SolidBrush(PopupTheme.Line))
                        g.FillRectangle(line, _lineBounds);
                    using (Font title = AppFonts.CreateMedium(this.LogicalToDeviceUnits(15)))
                        PopupTheme.DrawText(g, "Password", title, PopupTheme.Text, _rowTitleBounds,
                            StringAlignment.Near, StringAlignment.Center, true);
                    DrawWrapped(g, PasswordStatus, body, PopupTheme.Muted, _rowStatusBounds);
                    if (!_deleteBounds.IsEmpty)
                    {
                        using (Font small = AppFonts.CreateMedium(this.LogicalToDeviceUnits(13)))
                        {
                            PopupTheme.DrawText(g, "Delete password", small, PopupTheme.Danger, _deleteBounds,
                                StringAlignment.Near, StringAlignment.Center, false);
                            // The underline sits half a font height below the middle of the link.
                            // Its alpha follows the hover tween, so at rest it is fully
                            // transparent.
                            float lineY = _deleteBounds.Top + _deleteBounds.Height / 2f + small.GetHeight(g) / 2f;
                            using (var pen = new Pen(PopupTheme.WithAlpha(PopupTheme.Danger, _deleteHover.Value),
                                Math.Max(1, this.LogicalToDeviceUnits(1))))
                                g.DrawLine(pen, _deleteBounds.Left, lineY, _deleteBounds.Right, lineY);
                        }
                    }
                }

                // Green-ish success text and danger-coloured errors share the same place under the
                // form.
                if (_message.Length > 0 && !_messageBounds.IsEmpty)
                    DrawWrapped(g, _message, body, _messageIsError ? PopupTheme.Danger : PopupTheme.SessionActive, _messageBounds);
            }
        }

        private static void DrawWrapped(Graphics g, string text, Font font, Color color, RectangleF bounds)
        {
            // Wrapped text is drawn with grid-fit antialiasing, and the caller's hint is restored
            // afterwards so later drawing is unaffected.
            System.Drawing.Text.TextRenderingHint hint = g.TextRenderingHint;
            g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAliasGridFit;
            using (var brush = new SolidBrush(color))
                g.DrawString(text, font, brush, bounds);
            g.TextRenderingHint = hint;
        }

        private Rectangle CloseBounds
        {
            // A square as tall as the header, inset by the padding from the top-right corner. At
            // 96 DPI with a width of 400 it is 30 by 30 at (348, 20).
            get { int size = this.LogicalToDeviceUnits(HeadHeight); return new Rectangle(Width - this.LogicalToDeviceUnits(PadX) - size, this.LogicalToDeviceUnits(PadY), size, size); }
        }
    }
}
