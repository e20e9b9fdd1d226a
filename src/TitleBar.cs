/*
 * Draws a custom top bar that replaces the window caption. Two auto-sized flow panels hold
 * caller-supplied controls at each edge, and OnPaint centres a logo and optional caption in the
 * free strip between them. ShowStatus swaps that centre text for a message until a one-shot timer
 * clears it. Pressing on the bar or on either panel starts a window move, and a double-click
 * raises TitleDoubleClick instead.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace PeldaNia
{
    // Dark title bar with the logo, a status line and inline buttons on both sides,
    // so the window no longer needs the OS title bar.
    internal class TitleBar : Panel
    {
        /// <summary>
        /// Fixed bar height. Painting uses it for vertical centring and to place the 2-px glow line
        /// at the bottom.
        /// </summary>
        public const int H = 38;

        private static readonly Font LogoFont = new Font("Segoe UI", 12.5f, FontStyle.Bold);
        private static readonly Font SmallFont = new Font("Segoe UI", 8.5f);

        private readonly FlowLayoutPanel left;
        private readonly FlowLayoutPanel right;
        /// <summary>
        /// Acts as a one-shot timer: the Tick handler stops it and clears the status.
        /// </summary>
        private readonly Timer statusTimer = new Timer { Interval = 3500 };
        private string status;
        /// <summary>
        /// Shown after the logo when there is room. Empty means no caption.
        /// </summary>
        public string Caption = "";

        public event EventHandler TitleDoubleClick;

        public TitleBar()
        {
            Dock = DockStyle.Top;
            Height = H;
            DoubleBuffered = true;
            SetStyle(ControlStyles.ResizeRedraw, true);

            left = new FlowLayoutPanel
            {
                Dock = DockStyle.Left, AutoSize = true, WrapContents = false,
                Padding = new Padding(6, 5, 0, 0), BackColor = Color.Transparent
            };
            right = new FlowLayoutPanel
            {
                Dock = DockStyle.Right, AutoSize = true, WrapContents = false,
                Padding = new Padding(0, 5, 6, 0), BackColor = Color.Transparent
            };
            Controls.Add(left);
            Controls.Add(right);

            // Only these three controls start a drag. Controls added to the panels receive their
            // own mouse events.
            foreach (var c in new Control[] { this, left, right })
                c.MouseDown += OnDrag;

            statusTimer.Tick += delegate { statusTimer.Stop(); status = null; Invalidate(); };
        }

        public void AddLeft(Control c)
        {
            c.Margin = new Padding(0, 0, 4, 0);
            left.Controls.Add(c);
        }

        public void AddRight(Control c)
        {
            c.Margin = new Padding(4, 0, 0, 0);
            right.Controls.Add(c);
        }

        /// <summary>
        /// Stop followed by Start restarts the countdown, so each new message stays the full 3.5 s
        /// even if an older one was showing.
        /// </summary>
        public void ShowStatus(string text)
        {
            status = text;
            statusTimer.Stop();
            statusTimer.Start();
            Invalidate();
        }

        /// <summary>
        /// Only the left button counts. The second press of a double-click raises the event instead
        /// of starting a move. No move is started while maximized.
        /// </summary>
        private void OnDrag(object sender, MouseEventArgs e)
        {
            if (e.Button != MouseButtons.Left) return;
            if (e.Clicks == 2)
            {
                if (TitleDoubleClick != null) TitleDoubleClick(this, EventArgs.Empty);
                return;
            }
            Form f = FindForm();
            if (f == null || f.WindowState == FormWindowState.Maximized) return;
            // Releasing the mouse capture and posting a caption-area button-down lets Windows run
            // its own move loop, as if the real caption had been pressed.
            Win32.ReleaseCapture();
            Win32.SendMessage(f.Handle, Win32.WM_NCLBUTTONDOWN, (IntPtr)Win32.HTCAPTION, IntPtr.Zero);
        }

        protected override void OnPaintBackground(PaintEventArgs e)
        {
            if (ClientSize.Width < 2 || ClientSize.Height < 2) return;
            Graphics g = e.Graphics;
            var rc = ClientRectangle;

            // Vertical gradient, lighter at the top and darker at the bottom.
            using (var lb = new LinearGradientBrush(rc, Color.FromArgb(40, 30, 21),
                                                   Color.FromArgb(19, 14, 10), LinearGradientMode.Vertical))
                g.FillRectangle(lb, rc);

            // Center radiance in the amber accent, fading to the edges.
            using (var lb = new LinearGradientBrush(new Rectangle(0, H - 2, Math.Max(1, rc.Width), 2),
                                                   Color.FromArgb(0, 240, 160, 32),
                                                   Color.FromArgb(0, 240, 160, 32), LinearGradientMode.Horizontal))
            {
                // The blend overrides the brush's two end colors: transparent at both ends and
                // amber at alpha 220 in the middle.
                var cb = new ColorBlend();
                cb.Colors = new[] { Color.FromArgb(0, 240, 160, 32), Color.FromArgb(220, 255, 192, 77),
                                    Color.FromArgb(0, 240, 160, 32) };
                cb.Positions = new[] { 0f, 0.5f, 1f };
                lb.InterpolationColors = cb;
                g.FillRectangle(lb, 0, H - 2, rc.Width, 2);
            }
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            if (ClientSize.Width < 2 || ClientSize.Height < 2) return;
            base.OnPaint(e);
            Graphics g = e.Graphics;
            g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.ClearTypeGridFit;
            // The usable strip runs from 8 px past the left panel to 8 px before the right one.
            // Below 60 px, nothing is drawn.
            int padL = left.Right + 8;
            int padR = right.Left - 8;
            if (padR - padL < 60) return;

            var flags = TextFormatFlags.SingleLine | TextFormatFlags.NoPadding;

            // While a status is shown it takes the middle of the bar instead of
            // the logo; the logo comes back when the timer clears it.
            if (status != null)
            {
                Size ss = TextRenderer.MeasureText(g, status, SmallFont, Size.Empty, flags);
                // Capped to the strip width, so a long message is cut with an ellipsis rather than
                // overlapping the panels.
                int sw = Math.Min(ss.Width, padR - padL);
                Rectangle sr = new Rectangle(padL + (padR - padL - sw) / 2, (H - ss.Height) / 2,
                                             sw, ss.Height);
                TextRenderer.DrawText(g, status, SmallFont, sr,
                    Color.FromArgb(255, 210, 120), flags | TextFormatFlags.EndEllipsis);
                return;
            }

            Size s1 = TextRenderer.MeasureText(g, "DDTank", LogoFont, Size.Empty, flags);
            Size s2 = TextRenderer.MeasureText(g, "PRO", LogoFont, Size.Empty, flags);
            Size sc = Caption.Length > 0 ? TextRenderer.MeasureText(g, "   " + Caption, SmallFont,
                                                                   Size.Empty, flags) : Size.Empty;
            // The logo's two words sit 4 px apart. The caption carries three leading spaces as its
            // gap. For example, with a 300 px strip, a 120 px logo and a 200 px caption total 320,
            // so the caption is dropped and the logo starts at padL + 90.
            int total = s1.Width + 4 + s2.Width + sc.Width;
            bool showCaption = total <= padR - padL;
            if (!showCaption) total = s1.Width + 4 + s2.Width; // never overlap: drop the caption
            if (total > padR - padL) return;                   // not even the logo fits
            int x = padL + (padR - padL - total) / 2;
            // One pixel above the exact centre.
            int y = (H - s1.Height) / 2 - 1;
            TextRenderer.DrawText(g, "DDTank", LogoFont, new Point(x, y), Color.White, flags);
            TextRenderer.DrawText(g, "PRO", LogoFont, new Point(x + s1.Width + 4, y),
                Color.FromArgb(255, 192, 77), flags);
            if (showCaption)
                TextRenderer.DrawText(g, "   " + Caption, SmallFont,
                    new Point(x + s1.Width + 4 + s2.Width, (H - sc.Height) / 2),
                    Color.FromArgb(170, 158, 143), flags);
        }

        /// <summary>
        /// Adding buttons or resizing moves the panels, which shifts the free strip, so the bar
        /// repaints.
        /// </summary>
        protected override void OnLayout(LayoutEventArgs e)
        {
            base.OnLayout(e);
            Invalidate();
        }
    }
}
