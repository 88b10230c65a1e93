/*
 * Panel with the theme's surface background and a one-pixel rounded outline in BorderColor, drawn
 * after the base panel paints. Radius defaults to 12 and goes through the shared path helper,
 * which clamps it to the panel size.
 */
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

internal class VellezaSurface : Panel {
    internal int Radius { get; set; }
    internal Color BorderColor { get; set; }
    internal VellezaSurface() { DoubleBuffered = true; Radius = 12; BorderColor = VellezaDesktopTheme.Border; BackColor = VellezaDesktopTheme.Surface; }
    protected override void OnPaint(PaintEventArgs args) {
        base.OnPaint(args); args.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
        using (var path = VellezaDesktopTheme.RoundedRectangle(new Rectangle(0, 0, Width - 1, Height - 1), Radius))
        using (var pen = new Pen(BorderColor)) args.Graphics.DrawPath(pen, path);
    }
}
