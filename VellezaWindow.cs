/*
 * Borderless themed form that gives itself rounded corners, an outline and its own minimize and
 * close buttons. The window Region is rebuilt from a rounded path on each resize, and OnPaint
 * draws the matching border inside it. Setting CanCloseWindow to false makes the close button do
 * nothing and cancels closings whose reason is UserClosing.
 */
using System;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Windows.Forms;

internal class VellezaWindow : Form {
    [DllImport("user32.dll")] private static extern bool ReleaseCapture();
    [DllImport("user32.dll")] private static extern IntPtr SendMessage(IntPtr window, int message, IntPtr wParam, IntPtr lParam);
    internal bool CanCloseWindow = true;
    internal VellezaWindow() {
        BackColor = VellezaDesktopTheme.Background; ForeColor = VellezaDesktopTheme.Text;
        Font = VellezaDesktopTheme.Font(10f);
        FormBorderStyle = FormBorderStyle.None; StartPosition = FormStartPosition.CenterScreen;
        AutoScaleMode = AutoScaleMode.Dpi; DoubleBuffered = true; Padding = new Padding(1);
        Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath);
        EnableDrag(this);
    }
    protected void EnableDrag(Control control) {
        // Left presses on the given control release mouse capture and pass a message to the window
        // through SendMessage; other buttons are ignored.
        control.MouseDown += delegate(object sender, MouseEventArgs args) {
            if (args.Button != MouseButtons.Left) return;
            ReleaseCapture(); SendMessage(Handle, 0xA1, new IntPtr(2), IntPtr.Zero);
        };
    }
    protected void AddWindowControls() {
        var minimize = new VellezaButton { Text = "−", AccessibleName = "最小化", TabStop = false, Radius = 8,
            Bounds = new Rectangle(ClientSize.Width - 90, 12, 32, 30), Anchor = AnchorStyles.Top | AnchorStyles.Right };
        var close = new VellezaButton { Text = "×", AccessibleName = "关闭", TabStop = false, Radius = 8,
            Bounds = new Rectangle(ClientSize.Width - 50, 12, 32, 30), Anchor = AnchorStyles.Top | AnchorStyles.Right };
        minimize.Click += delegate { WindowState = FormWindowState.Minimized; };
        close.Click += delegate { if (CanCloseWindow) Close(); };
        // BringToFront keeps both buttons above controls added earlier.
        Controls.Add(minimize); Controls.Add(close); minimize.BringToFront(); close.BringToFront();
    }
    protected override void OnSizeChanged(EventArgs args) {
        base.OnSizeChanged(args);
        // Empty client sizes are skipped, so no region is built for them.
        if (ClientSize.Width < 1 || ClientSize.Height < 1) return;
        using (var path = VellezaDesktopTheme.RoundedRectangle(new Rectangle(0, 0, Width, Height), 18)) {
            // The old Region is disposed only after the new one has been assigned.
            var previous = Region; Region = new Region(path); if (previous != null) previous.Dispose();
        }
    }
    protected override void OnPaint(PaintEventArgs args) {
        base.OnPaint(args); args.Graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
        // The outline uses Width-1 and Height-1 so its right and bottom edges fall inside the
        // client area, while the region above uses the full size.
        using (var path = VellezaDesktopTheme.RoundedRectangle(new Rectangle(0, 0, Width - 1, Height - 1), 18))
        using (var pen = new Pen(VellezaDesktopTheme.Border)) args.Graphics.DrawPath(pen, path);
    }
    protected override void OnFormClosing(FormClosingEventArgs args) {
        if (!CanCloseWindow && args.CloseReason == CloseReason.UserClosing) args.Cancel = true;
        base.OnFormClosing(args);
    }
}
