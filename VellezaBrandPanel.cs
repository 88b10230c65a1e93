/*
 * Paints a fixed branding panel: a dark diagonal gradient, two faint accent-colored circles, a
 * title with caption, a centered brand image, the Tagline and Subtitle text and a footer line.
 * Every position is worked out from the current Width and Height on each paint. The brand image is
 * loaded once per panel and released in Dispose, while fonts, brushes and pens are created and
 * disposed inside each OnPaint call.
 */
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

internal sealed class VellezaBrandPanel : Panel {
    internal string Tagline { get; set; }
    internal string Subtitle { get; set; }
    /// <summary>
    /// Null when the embedded image is absent; OnPaint then skips the image but keeps the text
    /// layout unchanged.
    /// </summary>
    private readonly Image brand = VellezaDesktopTheme.LoadBrandImage();
    internal VellezaBrandPanel() {
        DoubleBuffered = true; BackColor = Color.FromArgb(23, 38, 29);
        Tagline = "想法，从这里生长";
        Subtitle = "你的代码、灵感与 AI，\n在同一个工作空间相遇。";
    }
    protected override void OnPaint(PaintEventArgs args) {
        base.OnPaint(args);
        var graphics = args.Graphics;
        graphics.SmoothingMode = SmoothingMode.AntiAlias;
        graphics.InterpolationMode = InterpolationMode.HighQualityBicubic;
        using (var brush = new LinearGradientBrush(ClientRectangle, Color.FromArgb(30, 52, 39), Color.FromArgb(21, 32, 25), 85f))
            graphics.FillRectangle(brush, ClientRectangle);
        using (var pen = new Pen(Color.FromArgb(35, VellezaDesktopTheme.Accent))) {
            // Both circles start left of the panel and end past its right edge, so only arcs of
            // them show.
            graphics.DrawEllipse(pen, -100, Height / 2 - 110, Width + 180, Width + 180);
            graphics.DrawEllipse(pen, -140, Height / 2 - 150, Width + 260, Width + 260);
        }
        using (var logoFont = VellezaDesktopTheme.Font(15f, FontStyle.Bold))
        using (var smallFont = VellezaDesktopTheme.Font(8f))
        using (var taglineFont = VellezaDesktopTheme.Font(19f, FontStyle.Bold))
        using (var bodyFont = VellezaDesktopTheme.Font(10f)) {
            TextRenderer.DrawText(graphics, "灵壳", logoFont, new Point(32, 36), VellezaDesktopTheme.Text, TextFormatFlags.NoPadding);
            TextRenderer.DrawText(graphics, "AI 编程工作台", smallFont, new Point(33, 70), VellezaDesktopTheme.Muted, TextFormatFlags.NoPadding);
            // The image side is at most 184 and shrinks to keep 50 pixels on each side of narrow
            // panels, e.g. Width 260 gives 160, drawn at x 50. Top keeps the block near mid-height
            // but never above 116, so it clears the title text: Height 600 gives 154.
            int size = System.Math.Min(184, Width - 100);
            int top = System.Math.Max(116, Height / 2 - 146);
            if (brand != null) graphics.DrawImage(brand, new Rectangle((Width - size) / 2, top, size, size));
            // Tagline and Subtitle sit below the image space whether or not an image was drawn, in
            // boxes 60 narrower than the panel, with word wrapping inside fixed heights of 72 and
            // 66.
            TextRenderer.DrawText(graphics, Tagline, taglineFont, new Rectangle(30, top + size + 31, Width - 60, 72), VellezaDesktopTheme.Text,
                TextFormatFlags.HorizontalCenter | TextFormatFlags.WordBreak | TextFormatFlags.NoPadding);
            TextRenderer.DrawText(graphics, Subtitle, bodyFont, new Rectangle(30, top + size + 96, Width - 60, 66),
                Color.FromArgb(174, 194, 181), TextFormatFlags.HorizontalCenter | TextFormatFlags.WordBreak | TextFormatFlags.NoPadding);
            TextRenderer.DrawText(graphics, "本地工作  ·  云端协作", smallFont, new Rectangle(30, Height - 49, Width - 60, 22),
                VellezaDesktopTheme.Muted, TextFormatFlags.HorizontalCenter | TextFormatFlags.NoPadding);
        }
    }
    protected override void Dispose(bool disposing) { if (disposing && brand != null) brand.Dispose(); base.Dispose(disposing); }
}
