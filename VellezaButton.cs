/*
 * Draws a flat rounded button itself instead of using the system style, taking fill, border and
 * text colors from the theme based on Primary and on hover, press, focus and enabled state. The
 * mouse and focus overrides only update two state flags and call Invalidate, so each visual change
 * comes from the next OnPaint. The font it creates belongs to the button and is disposed with it.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

internal class VellezaButton : Button {
    private bool hovering;
    private bool pressed;
    internal bool Primary { get; set; }
    internal int Radius { get; set; }
    // The theme hands over a new Font that this button owns, so it is kept to be disposed with it.
    private readonly Font font;
    internal VellezaButton() {
        // UserPaint with AllPaintingInWmPaint and double buffering makes OnPaint the only painter,
        // with no separate background erase.
        SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
        FlatStyle = FlatStyle.Flat; FlatAppearance.BorderSize = 0; Radius = 10;
        BackColor = VellezaDesktopTheme.Surface; ForeColor = VellezaDesktopTheme.Text;
        Font = font = VellezaDesktopTheme.Font(10f, FontStyle.Bold);
        Cursor = Cursors.Hand; UseVisualStyleBackColor = false;
    }
    protected override void OnMouseEnter(EventArgs args) { hovering = true; Invalidate(); base.OnMouseEnter(args); }
    /// <summary>
    /// Leaving also clears pressed, so dragging out while the button is held does not keep the
    /// pressed color.
    /// </summary>
    protected override void OnMouseLeave(EventArgs args) { hovering = false; pressed = false; Invalidate(); base.OnMouseLeave(args); }
    protected override void OnMouseDown(MouseEventArgs args) { pressed = true; Invalidate(); base.OnMouseDown(args); }
    protected override void OnMouseUp(MouseEventArgs args) { pressed = false; Invalidate(); base.OnMouseUp(args); }
    protected override void OnGotFocus(EventArgs args) { Invalidate(); base.OnGotFocus(args); }
    protected override void OnLostFocus(EventArgs args) { Invalidate(); base.OnLostFocus(args); }
    protected override void OnEnabledChanged(EventArgs args) { Invalidate(); base.OnEnabledChanged(args); }
    protected override void OnTextChanged(EventArgs args) { Invalidate(); base.OnTextChanged(args); }
    protected override void OnPaint(PaintEventArgs args) {
        // Corners outside the rounded path take the parent's back color, or the theme background
        // when there is no parent, so the button blends into its container.
        args.Graphics.Clear(Parent == null ? VellezaDesktopTheme.Background : Parent.BackColor);
        args.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
        // Later checks win: pressed overrides hover and disabled overrides both, so a hovered
        // disabled Primary button still fills with Surface.
        Color fill = Primary ? VellezaDesktopTheme.Accent : VellezaDesktopTheme.Surface;
        if (hovering && Enabled) fill = Primary ? Color.FromArgb(166, 238, 198) : VellezaDesktopTheme.SurfaceHover;
        if (pressed && Enabled) fill = Primary ? Color.FromArgb(112, 198, 153) : VellezaDesktopTheme.Border;
        if (!Enabled) fill = VellezaDesktopTheme.Surface;
        using (var path = VellezaDesktopTheme.RoundedRectangle(new Rectangle(0, 0, Width - 1, Height - 1), Radius))
        using (var brush = new SolidBrush(fill)) using (var pen = new Pen(Focused && ShowFocusCues ? VellezaDesktopTheme.Accent : (Primary && Enabled ? fill : VellezaDesktopTheme.Border))) {
            args.Graphics.FillPath(brush, path); args.Graphics.DrawPath(pen, path);
        }
        // Primary text uses the dark background color to contrast with the light accent fill.
        var color = !Enabled ? VellezaDesktopTheme.Muted : (Primary ? VellezaDesktopTheme.Background : ForeColor);
        // NoPrefix keeps an ampersand in Text literal and EndEllipsis trims labels too long for
        // the button.
        TextRenderer.DrawText(args.Graphics, Text, Font, ClientRectangle, color,
            TextFormatFlags.EndEllipsis | TextFormatFlags.HorizontalCenter | TextFormatFlags.NoPrefix | TextFormatFlags.VerticalCenter);
        if (Focused && ShowFocusCues) {
            var focus = ClientRectangle; focus.Inflate(-5, -5);
            ControlPaint.DrawFocusRectangle(args.Graphics, focus, color, fill);
        }
    }
    protected override void Dispose(bool disposing) { base.Dispose(disposing); if (disposing) font.Dispose(); }
}
