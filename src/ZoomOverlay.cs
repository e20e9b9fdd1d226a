using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace PeldaNia
{
    // Full-screen zoom: the game area is shown ENLARGED (one uniform scale) to
    // fit the monitor through a live DWM thumbnail. It sits centred over a dimmed
    // background picture. A low-level mouse hook keeps moving the real window
    // under the cursor, so every click lands where the enlarged image shows it.
    internal class ZoomOverlay : Form
    {
        private readonly Form source;
        private readonly Control area;
        private readonly Control hostPart;
        private readonly Rectangle screen;

        private IntPtr thumb = IntPtr.Zero;
        private IntPtr hook = IntPtr.Zero;
        private Win32.LowLevelMouseProc hookProc; // keeps the delegate alive
        private Rectangle dest;                   // enlarged area inside the monitor
        private Size areaSize;                    // logical snapshot of the area
        private Point areaInWindow;               // area inside the form, for DWM
        private float scale = 1f;
        /// <summary>
        /// Starts at a value no real origin can equal, so the first Place always moves the window.
        /// </summary>
        private Point lastPos = new Point(int.MinValue, int.MinValue);
        private Image art;
        private readonly System.Windows.Forms.Timer hintTimer =
            new System.Windows.Forms.Timer { Interval = 4000 };
        private bool hint = true;

        // Needs Windows Vista or later with desktop composition switched on.
        public static bool Available
        {
            get
            {
                try
                {
                    // DWM exists only from version 6 on. The catch also covers a system where the
                    // DWM call cannot be made. A return of 0 is S_OK.
                    if (Environment.OSVersion.Version.Major < 6) return false;
                    bool on;
                    return Win32.DwmIsCompositionEnabled(out on) == 0 && on;
                }
                catch { return false; }
            }
        }

        public ZoomOverlay(Form source, Control area, Control hostPart, Rectangle screen)
        {
            this.source = source;
            this.area = area;
            this.hostPart = hostPart;
            this.screen = screen;
            FormBorderStyle = FormBorderStyle.None;
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.Manual;
            Bounds = screen;
            BackColor = Color.Black;
            DoubleBuffered = true;
            Text = "PeldaNia - tela cheia";
            // The hint shows only once. The timer fires a single time, 4000 ms after Start, and
            // then stops itself.
            hintTimer.Tick += delegate { hintTimer.Stop(); hint = false; Invalidate(); };
        }

        // Never steals focus, so the game keeps keyboard and mouse.
        protected override bool ShowWithoutActivation { get { return true; } }

        protected override CreateParams CreateParams
        {
            get
            {
                CreateParams cp = base.CreateParams;
                // WS_EX_TRANSPARENT lets mouse input fall through to the game window beneath.
                // WS_EX_TOOLWINDOW keeps the overlay out of the taskbar and Alt+Tab.
                cp.ExStyle |= 0x00000080 /*WS_EX_TOOLWINDOW*/ | 0x00000020 /*WS_EX_TRANSPARENT*/ |
                              0x00000008 /*WS_EX_TOPMOST*/ | 0x08000000 /*WS_EX_NOACTIVATE*/;
                return cp;
            }
        }

        protected override void WndProc(ref Message m)
        {
            // HTTRANSPARENT (-1) hands hit-testing to the window below. MA_NOACTIVATE (3) means a
            // click never activates the overlay.
            if (m.Msg == 0x0084 /*WM_NCHITTEST*/) { m.Result = (IntPtr)(-1); return; }
            if (m.Msg == 0x0021 /*WM_MOUSEACTIVATE*/) { m.Result = (IntPtr)3; return; }
            base.WndProc(ref m);
        }

        // The game's own rectangle in MONITOR coordinates, taken from where the
        // host part sits inside the area and enlarged by the same scale.
        public Rectangle GameOnScreen
        {
            get
            {
                Point o = area.PointToClient(hostPart.PointToScreen(Point.Empty));
                return new Rectangle(
                    screen.X + dest.X + (int)(o.X * scale),
                    screen.Y + dest.Y + (int)(o.Y * scale),
                    (int)(hostPart.Width * scale),
                    (int)(hostPart.Height * scale));
            }
        }

        // Geometry from the logical sizes, a live thumbnail, a low-level mouse
        // hook. On failure it returns false and the caller falls back.
        public bool Start()
        {
            try
            {
                areaSize = area.Size;
                // The DWM source rectangle (fSourceClientAreaOnly off) and SetWindowPos both count
                // from the window's outer corner, so the area's place is taken from the form's bounds.
                areaInWindow = area.PointToScreen(Point.Empty) - new Size(source.Location);
                // One scale for both axes keeps the aspect. Example: a 1920x1080 monitor and a
                // 1000x600 area give min(1.92, 1.8) = 1.8. The image is then 1800x1080, and dest
                // starts at (60, 0), leaving 60-pixel bands at the sides.
                scale = Math.Min((float)screen.Width / areaSize.Width,
                                 (float)screen.Height / areaSize.Height);
                int w = (int)Math.Round(areaSize.Width * scale);
                int h = (int)Math.Round(areaSize.Height * scale);
                // dest is relative to the overlay's client area, so screen.X and screen.Y are
                // added wherever monitor coordinates are needed.
                dest = new Rectangle((screen.Width - w) / 2, (screen.Height - h) / 2, w, h);
                try
                {
                    Stream s = Assembly.GetExecutingAssembly().GetManifestResourceStream("PeldaNia.bg.jpg");
                    // The stream stays open because Image.FromStream needs it for the image's
                    // lifetime. A missing or unreadable picture leaves the background black.
                    if (s != null) art = Image.FromStream(s);
                }
                catch { }

                // Shown first so the overlay window exists and is on screen when the thumbnail is
                // attached to it.
                Show();

                if (Win32.DwmRegisterThumbnail(Handle, source.Handle, out thumb) != 0 ||
                    thumb == IntPtr.Zero)
                {
                    // Reset so Stop never unregisters a handle that was not granted.
                    thumb = IntPtr.Zero;
                    return false;
                }
                // 0x1F applies all five fields: destination, source, opacity, visibility and
                // client-area-only.
                var props = new Win32.DWM_THUMBNAIL_PROPERTIES
                {
                    dwFlags = 0x1F,
                    rcDestination = new Win32.RECT
                    { Left = dest.Left, Top = dest.Top, Right = dest.Right, Bottom = dest.Bottom },
                    rcSource = new Win32.RECT
                    { Left = areaInWindow.X, Top = areaInWindow.Y,
                      Right = areaInWindow.X + areaSize.Width, Bottom = areaInWindow.Y + areaSize.Height },
                    opacity = 255,
                    fVisible = true,
                    fSourceClientAreaOnly = false
                };
                // On this and later failures the registered thumbnail is left for Stop to release.
                if (Win32.DwmUpdateThumbnailProperties(thumb, ref props) != 0) return false;

                hookProc = HookProc;
                // A global hook (thread 0). Low-level mouse callbacks run on the installing thread
                // through its message loop, so HookProc can touch the forms directly.
                hook = Win32.SetWindowsHookEx(Win32.WH_MOUSE_LL, hookProc, Win32.GetModuleHandle(null), 0);
                if (hook == IntPtr.Zero) return false;

                Place(Cursor.Position);
                hintTimer.Start();
                return true;
            }
            catch (Exception ex)
            {
                Log.Write("Tela cheia ampliada: " + ex.Message);
                return false;
            }
        }

        // Puts the overlay back on top without activating it.
        public void BringAboveSource()
        {
            Win32.SetWindowPos(Handle, Win32.HWND_TOPMOST, 0, 0, 0, 0,
                Win32.SWP_NOMOVE | Win32.SWP_NOSIZE | Win32.SWP_NOACTIVATE);
        }

        // Releases the mouse hook and the thumbnail. Idempotent.
        public void Stop()
        {
            hintTimer.Stop();
            if (hook != IntPtr.Zero) { Win32.UnhookWindowsHookEx(hook); hook = IntPtr.Zero; }
            if (thumb != IntPtr.Zero) { Win32.DwmUnregisterThumbnail(thumb); thumb = IntPtr.Zero; }
        }

        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            Stop();
            if (art != null) { art.Dispose(); art = null; }
            hintTimer.Dispose();
            base.OnFormClosed(e);
        }

        // ---- position, following the real cursor ----
        private IntPtr HookProc(int code, IntPtr wParam, IntPtr lParam)
        {
            // A negative code must go straight to the next hook.
            if (code >= 0)
            {
                try
                {
                    // Exceptions are swallowed so that none escapes into the native callback.
                    var ms = (Win32.MSLLHOOKSTRUCT)Marshal.PtrToStructure(lParam, typeof(Win32.MSLLHOOKSTRUCT));
                    Place(Win32.ToLogical(Handle, ms.pt));
                }
                catch { }
            }
            // Always chained, so the mouse event itself reaches the game unchanged.
            return Win32.CallNextHookEx(hook, code, wParam, lParam);
        }

        private void Place(Point cursor)
        {
            if (!screen.Contains(cursor) || source.IsDisposed) return;
            // cursor -> position relative to the living area (true aspect);
            // clamped, so the thumbnail keeps the area's geometry all the way to
            // the monitor's edge instead of distorting.
            float rx = (cursor.X - screen.X - dest.X) / scale;
            float ry = (cursor.Y - screen.Y - dest.Y) / scale;
            // Over the side bands the cursor maps to the area's edge row or column, never outside
            // the area.
            rx = Math.Max(0, Math.Min(areaSize.Width - 1, rx));
            ry = Math.Max(0, Math.Min(areaSize.Height - 1, ry));
            var p = new Point(cursor.X - areaInWindow.X - (int)rx,
                              cursor.Y - areaInWindow.Y - (int)ry);
            // Small moves often give the same origin. At scale 1.8 a one-pixel step can also raise
            // (int)rx by one.
            if (p == lastPos) return;
            lastPos = p;
            // SWP_NOZORDER keeps the game below the overlay.
            Win32.SetWindowPos(source.Handle, IntPtr.Zero, p.X, p.Y, 0, 0,
                Win32.SWP_NOSIZE | Win32.SWP_NOZORDER | Win32.SWP_NOACTIVATE);
        }

        // ---- presentation ----
        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            Size cs = ClientSize;
            if (cs.Width < 2 || cs.Height < 2) return;

            if (art != null)
            {
                // Cover fit: the larger ratio fills both sides, and the overflow is cropped
                // evenly. Example: a 1920x1080 client and 1600x1200 art give 1.2, so a 1920x1440
                // image is drawn 180 px above the top.
                double f = Math.Max((double)cs.Width / art.Width, (double)cs.Height / art.Height);
                // Ceiling keeps rounding from leaving a one-pixel strip uncovered.
                int w = (int)Math.Ceiling(art.Width * f), h = (int)Math.Ceiling(art.Height * f);
                g.InterpolationMode = InterpolationMode.HighQualityBicubic;
                g.DrawImage(art, (cs.Width - w) / 2, (cs.Height - h) / 2, w, h);
                using (var tint = new SolidBrush(Color.FromArgb(190, 6, 4, 2)))
                    g.FillRectangle(tint, 0, 0, cs.Width, cs.Height);
            }

            if (!hint) return;
            // Above the game, or rotated along its side when there is no room above.
            using (var font = new Font("Segoe UI", 11f))
            using (var b = new SolidBrush(Color.FromArgb(240, 233, 221)))
            {
                string text = "Tela cheia  ·  Ctrl+F11 para sair";
                SizeF size = g.MeasureString(text, font);
                // The hint goes above the game when that band is at least text height plus 8, and
                // is centred in it.
                if (dest.Top >= size.Height + 8)
                    g.DrawString(text, font, b, (cs.Width - size.Width) / 2, (dest.Top - size.Height) / 2);
                else if (dest.Left >= 40)
                {
                    // After a 90° turn the text extends to the left of the origin. Adding half its
                    // height therefore centres it in the left band, and the Y term centres it
                    // vertically.
                    g.TranslateTransform(dest.Left / 2f + size.Height / 2, (cs.Height - size.Width) / 2);
                    g.RotateTransform(90);
                    g.DrawString(text, font, b, 0, 0);
                    g.ResetTransform();
                }
            }
        }
    }
}
