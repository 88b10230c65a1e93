/*
 * Holds the shared dark green palette and the helpers the custom controls use: a font factory,
 * loading of the embedded brand image and a rounded-rectangle path builder. Each helper returns a
 * new object that the caller must dispose.
 */
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Reflection;

internal static class VellezaDesktopTheme {
    internal static readonly Color Background = Color.FromArgb(18, 25, 21);
    internal static readonly Color Surface = Color.FromArgb(26, 35, 30);
    internal static readonly Color SurfaceHover = Color.FromArgb(34, 46, 39);
    internal static readonly Color Border = Color.FromArgb(49, 65, 55);
    internal static readonly Color Text = Color.FromArgb(236, 243, 238);
    internal static readonly Color Muted = Color.FromArgb(145, 163, 151);
    internal static readonly Color Accent = Color.FromArgb(141, 226, 181);
    internal static readonly Color Danger = Color.FromArgb(255, 157, 157);
    /// <summary>
    /// A new Font is returned on each call, so every caller owns and disposes its own.
    /// </summary>
    internal static Font Font(float size, FontStyle style = FontStyle.Regular) {
        return new Font("Microsoft YaHei UI", size, style, GraphicsUnit.Point);
    }
    internal static Image LoadBrandImage() {
        using (var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("TalvoDor.Brand.png")) {
            if (stream == null) return null;
            // Copying into a new Bitmap lets the stream and decoded image be disposed here, since
            // an image from FromStream needs its stream kept open.
            using (var image = Image.FromStream(stream)) return new Bitmap(image);
        }
    }
    internal static GraphicsPath RoundedRectangle(Rectangle bounds, int radius) {
        var path = new GraphicsPath();
        // The radius is clamped so the corner arcs never exceed the shorter side: radius 10 on a
        // 32 by 16 rectangle gives diameter 16. A zero or negative diameter yields a plain
        // rectangle.
        int diameter = System.Math.Min(radius * 2, System.Math.Min(bounds.Width, bounds.Height));
        if (diameter <= 0) { path.AddRectangle(bounds); return path; }
        path.AddArc(bounds.Left, bounds.Top, diameter, diameter, 180, 90);
        path.AddArc(bounds.Right - diameter, bounds.Top, diameter, diameter, 270, 90);
        path.AddArc(bounds.Right - diameter, bounds.Bottom - diameter, diameter, diameter, 0, 90);
        path.AddArc(bounds.Left, bounds.Bottom - diameter, diameter, diameter, 90, 90);
        path.CloseFigure();
        return path;
    }
}
