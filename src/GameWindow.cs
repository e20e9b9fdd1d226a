/*
 * Hosts an external player process inside this window, below a custom title bar. Launch starts the
 * process, and a background thread waits for its main window; AttachFlash then strips that
 * window's frame and makes it a child of the host panel on the UI thread. A 40 ms timer keeps that
 * child pinned over the host, feeds the cursor position to the ruler and handles auto-focus, while
 * a 3 s timer reapplies muting. Title-bar buttons, the options menu and the hotkeys all go through
 * Command, which flips persisted Settings values and ends with UpdateState and FocusGame. Reload,
 * settings, diagnostics and launcher requests are raised as events for the owner to handle.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Media;
using System.Reflection;
using System.Windows.Forms;

namespace PeldaNia {
    /// <summary>
    /// Game window: embeds the Flash Player running the game client below a dark
    /// title bar. Everyday actions are title-bar buttons with tooltips; settings
    /// live in the options menu. Offers screenshots, mute, an optional distance
    /// ruler under the game, zoomed full screen and reload, with Ctrl+F12, Ctrl+F8,
    /// Ctrl+F5 and Ctrl+F11 as hotkeys while the window is active.
    /// </summary>
    internal class GameWindow : ShellForm {
        const int GameW = 1000, GameH = 600;   // the game's drawing area
        const int RulerH = 30;                 // optional ruler strip under the game
        /// <summary>
        /// UnregisterHotkeys loops from HK_SHOT to HK_FULL, so these ids must stay contiguous;
        /// WndProc treats any id other than the first three as full screen.
        /// </summary>
        const int HK_SHOT = 1, HK_MUTE = 2, HK_RELOAD = 3, HK_FULL = 4;

        readonly Settings cfg;
        public readonly string User, Password;
        public readonly GameServer Server;
        /// <summary>
        /// Whole seconds since the Unix epoch when the window was built, taken from UTC and
        /// truncated by the cast.
        /// </summary>
        public readonly long StartedUnix = (long) (DateTime.UtcNow -
            new DateTime(1970, 1, 1)).TotalSeconds;

        public event Action<GameWindow> ReloadRequested;
        public event Action ShowLauncherRequested;
        public event Action<GameWindow> SettingsRequested;
        public event Action<GameWindow> DiagnosticsRequested;

        readonly TitleBar bar;
        readonly Panel stage, host;    // stage = host + ruler (the whole client area below the title)
        readonly RulerBar ruler;
        readonly ToolButton bMute, bRuler, bFull;
        readonly ContextMenuStrip menu;
        ToolStripMenuItem miMute, miFocus, miTop, miRuler;
        /// <summary>
        /// Indexed in the same order as QualityKeys, so item i always stands for QualityKeys[i].
        /// </summary>
        readonly ToolStripMenuItem[] miQuality = new ToolStripMenuItem[3];
        Process flash;
        /// <summary>
        /// Zero until AttachFlash embeds the player's window, and reset to zero when the player is
        /// replaced or exits; FocusGame, KeepFlashInPlace and ApplyQuality do nothing while it is
        /// zero.
        /// </summary>
        IntPtr flashWnd = IntPtr.Zero;
        static readonly string[] QualityKeys = { "high", "medium", "low" };
        /// <summary>
        /// Maps "high", "medium" and "low" to the WM_COMMAND ids found in the player's own menu; it
        /// stays empty until ReadFlashMenu finds matching items.
        /// </summary>
        readonly System.Collections.Generic.Dictionary<string, uint> qualityCmd =
            new System.Collections.Generic.Dictionary<string, uint>();
        /// <summary>
        /// closing is set first thing in FormClosing so the exit handler and focus calls stand
        /// down; hotkeys records whether the hotkeys are registered, so registering and
        /// unregistering twice is harmless.
        /// </summary>
        bool closing, hotkeys;
        /// <summary>
        /// fullScreen covers only the stretched mode, and the zoom overlay is tracked by zoom being
        /// non-null. cursorInside holds the previous tick's result, so auto-focus fires only when
        /// the cursor enters the game.
        /// </summary>
        bool fullScreen, cursorInside;
        /// <summary>
        /// Saved before either full-screen mode starts and restored when it ends.
        /// </summary>
        Rectangle normalBounds;
        ZoomOverlay zoom;
        readonly Timer muteTimer = new Timer { Interval = 3000 };
        readonly Timer trackTimer = new Timer { Interval = 40 };
        /// <summary>
        /// Loaded lazily on first use and shared by every window.
        /// </summary>
        static Image art;
        static readonly Font WaitFont = new Font("Segoe UI", 12);   // shared by the wait labels, so a message makes no font of its own
        Bitmap backdrop;     // dark artwork backdrop cached for the current window size

        public GameWindow(Settings cfg, string user, string password, GameServer server) {
            this.cfg = cfg;
            User = user;
            Password = password;
            Server = server;

            // Server names equal to the generic ones are dropped, so the title only shows
            // distinguishing parts; a Name of " DDTank " with Character "Hero1" gives the text
            // "PeldaNia - Hero1".
            string sname = (server.Name ?? "").Trim();
            if (sname.Equals("PeldaNia", StringComparison.OrdinalIgnoreCase) ||
                sname.Equals("DDTank", StringComparison.OrdinalIgnoreCase)) sname = "";
            var titleBits = new System.Collections.Generic.List<string>();
            if (sname.Length > 0) titleBits.Add(sname);
            if (!string.IsNullOrEmpty(server.Character)) titleBits.Add(server.Character);
            Text = "PeldaNia" + (titleBits.Count > 0 ? " - " + string.Join(" - ", titleBits.ToArray()) : "");
            StartPosition = FormStartPosition.CenterScreen;
            BackColor = Color.FromArgb(8, 6, 4);
            TopMost = cfg.AlwaysOnTop;
            // Lets the form see keys before the focused control does.
            KeyPreview = true;

            stage = new Panel { BackColor = Color.Black };
            host = new Panel { Location = Point.Empty, Size = new Size(GameW, GameH), BackColor = Color.Black };
            ruler = new RulerBar { Location = new Point(0, GameH), Size = new Size(GameW, RulerH),
                Visible = cfg.ShowRuler };
            stage.Controls.Add(host);
            stage.Controls.Add(ruler);     // the ruler lives inside the client and makes the window taller
            ruler.BringToFront();
            Controls.Add(stage);

            // The caption joins the same parts with a dot separator and has no prefix, so it is
            // empty when both parts are missing.
            bar = new TitleBar { Caption = string.Join("  ·  ", titleBits.ToArray()) };
            menu = BuildMenu();
            var bMenu = new ToolButton("\uE700", "≡", "Opções", "Opções do jogo", 92);
            bMenu.Click += (s, e) => menu.Show(bMenu, new Point(0, bMenu.Height + 2));
            var bShortcut = new ToolButton("\uE710", "+", "Novo atalho",
                "Criar um atalho desta conta na área de trabalho", 112);
            // The result string of Shortcuts.Create is shown as a status message, and the keyboard
            // then goes back to the game.
            bShortcut.Click += (s, e) => { Notify(Shortcuts.Create(User, cfg)); FocusGame(); };
            var bReload = new ToolButton("\uE72C", "↻", "Recarregar",
                "Recarregar o jogo sem fechar a janela (Ctrl+F5)", 106);
            bReload.Click += (s, e) => Command("reload");
            bar.AddLeft(bMenu);
            bar.AddLeft(bShortcut);
            bar.AddLeft(bReload);

            var bShot = new ToolButton("\uE722", "◙", null, "Captura de tela (Ctrl+F12)", 34);
            bShot.Click += (s, e) => Command("shot");
            bMute = new ToolButton("\uE767", "♪", null, "Som do jogo liga/desliga (Ctrl+F8)", 34);
            bMute.Click += (s, e) => Command("mute");
            bRuler = new ToolButton("\uED5E", "↔", null, "Régua de distância embaixo do jogo", 34);
            bRuler.Click += (s, e) => Command("ruler");
            bFull = new ToolButton("\uE740", "□", null, "Tela cheia (Ctrl+F11)", 34);
            bFull.Click += (s, e) => Command("full");
            var bMin = new ToolButton("\uE921", "–", null, "Minimizar", 34);
            bMin.Click += (s, e) => WindowState = FormWindowState.Minimized;
            var bClose = new ToolButton("\uE8BB", "×", null, "Fechar o jogo", 34);
            bClose.Danger = true;
            bClose.Click += (s, e) => Close();
            foreach (ToolButton b in new[] { bShot, bMute, bRuler, bFull, bMin, bClose }) bar.AddRight(b);

            // Double-clicking the title toggles full screen, just like the button.
            bar.TitleDoubleClick += (s, e) => Command("full");
            Controls.Add(bar);
            FitWindow();            // sets the client size and lays out the stage below the title
            // The label stays in the host until AttachFlash disposes it and embeds the player's
            // window in its place.
            ShowWait("Carregando o jogo...\n\nCtrl+F12 captura a tela  ·  Ctrl+F8 liga/desliga o som  ·  Ctrl+F5 recarrega  ·  Ctrl+F11 tela cheia\nRégua embaixo do jogo: clique na posição do seu tanque para medir a distância até o alvo");
            Resize += (s, e) => OnResized();

            // closing is set before StopFlash, so the player's exit caused here is ignored by
            // OnFlashExited. The zoom overlay is torn down before the hotkeys and timers go.
            FormClosing += (s, e) => {
                closing = true;
                ExitZoom();
                UnregisterHotkeys();
                muteTimer.Stop();
                trackTimer.Stop();
                StopFlash(flash);
            };
            // RegisterHotKey keys are system-wide, so they are held only while this window is
            // active and released on Deactivate.
            Activated += (s, e) => { RegisterHotkeys(); FocusGame(); };
            Deactivate += (s, e) => {
                UnregisterHotkeys();
                // The check is deferred with BeginInvoke and made again, so zoom ends only if,
                // once pending messages have run, the foreground window is still not this form.
                if (zoom != null) BeginInvoke((Action) delegate {
                    if (zoom != null && Win32.GetForegroundWindow() != Handle) ExitZoom();
                });
            };
            // Muting is reapplied every 3 s, but only while muted; unmuting is applied once,
            // through Command.
            muteTimer.Tick += (s, e) => { if (cfg.Muted) ApplyMute(); };
            trackTimer.Tick += (s, e) => Track();
            // The track timer runs from construction on; until the player is attached,
            // KeepFlashInPlace returns at once.
            trackTimer.Start();
            // The menu fields are already set by BuildMenu here, so the full state is applied.
            UpdateState();
        }

        /// <summary>
        /// Items whose check mark follows settings are kept in fields so UpdateState can refresh
        /// them. The auto-focus item toggles the setting directly, and focus returns through the
        /// Closed handler.
        /// </summary>
        ContextMenuStrip BuildMenu() {
            var s = DarkMenu.Create();
            DarkMenu.Item(s.Items, "Captura de tela", "Ctrl+F12", (o, e) => Command("shot"));
            DarkMenu.Item(s.Items, "Abrir pasta de capturas", null, (o, e) => Command("shots"));
            s.Items.Add(new ToolStripSeparator());
            miMute = DarkMenu.Item(s.Items, "Mutar jogo", "Ctrl+F8", (o, e) => Command("mute"));
            miFocus = DarkMenu.Item(s.Items, "Foco automático", null, (o, e) => {
                cfg.AutoFocus = !cfg.AutoFocus; cfg.Save(); UpdateState(); });
            miFocus.ToolTipText = "Ao passar o mouse sobre o jogo, o teclado já vai para o jogo";
            miTop = DarkMenu.Item(s.Items, "Sempre no topo", null, (o, e) => Command("top"));
            miRuler = DarkMenu.Item(s.Items, "Mostrar régua inferior", null, (o, e) => Command("ruler"));

            var qualityMenu = DarkMenu.Item(s.Items, "Qualidade gráfica", null, null);
            string[] qualityNames = { "Alta", "Média", "Baixa (PCs fracos)" };
            for (int i = 0; i < 3; i++) {
                // The key is copied on each pass because all lambdas would share the loop variable
                // i; each one would then see 3 and index past the end of QualityKeys.
                string key = QualityKeys[i];
                miQuality[i] = DarkMenu.Item(qualityMenu.DropDownItems, qualityNames[i], null, (o, e) => SetQuality(key));
            }
            DarkMenu.Style(qualityMenu.DropDown);
            DarkMenu.Item(s.Items, "Tela cheia", "Ctrl+F11", (o, e) => Command("full"));
            s.Items.Add(new ToolStripSeparator());
            DarkMenu.Item(s.Items, "Recarregar o jogo", "Ctrl+F5", (o, e) => Command("reload"));
            DarkMenu.Item(s.Items, "Criar atalho desta conta", null, (o, e) => Notify(Shortcuts.Create(User, cfg)));
            DarkMenu.Item(s.Items, "Abrir o launcher (outra conta)", null, (o, e) => { if (ShowLauncherRequested != null) ShowLauncherRequested(); });
            s.Items.Add(new ToolStripSeparator());
            DarkMenu.Item(s.Items, "Exportar diagnóstico (logs)", null, (o, e) => { if (DiagnosticsRequested != null) DiagnosticsRequested(this); });
            DarkMenu.Item(s.Items, "Configurações do launcher...", null, (o, e) => { if (SettingsRequested != null) SettingsRequested(this); });
            // Give the keyboard back to the game once the menu has closed.
            s.Closed += (o, e) => FocusGame();
            return s;
        }

        /// <summary>Window sized to show the drawing area plus the title bar, with the stage below it.</summary>
        void FitWindow() {
            // In stretched full screen the client area already fills the screen, so only the
            // layout is redone. Otherwise, with the ruler on, the client is 1000 by 630 plus the
            // title bar height.
            if (!fullScreen)
                ClientSize = new Size(GameW, GameH + (cfg.ShowRuler ? RulerH : 0) + TitleBar.H);
            LayoutStage();
        }

        void LayoutStage() {
            // For example, a 1920-wide client gives a stage x of (1920 - 1000) / 2 = 460.
            int w = ClientSize.Width, h = ClientSize.Height - TitleBar.H;   // the title bar sits on top
            int ext = cfg.ShowRuler ? RulerH : 0;
            host.Size = new Size(GameW, GameH);
            // The ruler keeps fixed bounds even when hidden, so toggling it only needs Visible and
            // a new stage height.
            ruler.Bounds = new Rectangle(0, GameH, GameW, RulerH);
            stage.Size = new Size(GameW, GameH + ext);
            // The stage is centred horizontally and vertically below the title bar; the
            // Max keeps it at the top-left when the window is smaller than the stage.
            stage.Location = new Point(Math.Max(0, (w - GameW) / 2), TitleBar.H + Math.Max(0, (h - stage.Height) / 2));
            // The cached backdrop draws its glow around the stage's position, so any layout change
            // makes it stale.
            if (backdrop != null) { backdrop.Dispose(); backdrop = null; }
            Invalidate();
        }

        /// <summary>In full screen the empty part of the window gets the game's artwork with a dark veil;
        /// the embedded Flash client covers the stage itself.</summary>
        protected override void OnPaintBackground(PaintEventArgs e) {
            // Bitmap sizes must be positive, so tiny clients skip painting; the Max below keeps
            // the height at least 1.
            if (ClientSize.Width < 2 || ClientSize.Height < 2) return;
            if (fullScreen) {   // game centred on the artwork
                Rectangle area = new Rectangle(0, TitleBar.H, ClientSize.Width,
                    Math.Max(1, ClientSize.Height - TitleBar.H));
                // The bitmap is rebuilt only when the size changes; LayoutStage also clears it
                // when the stage moves.
                if (backdrop == null || backdrop.Size != area.Size) {
                    if (backdrop != null) backdrop.Dispose();
                    backdrop = MakeBackdrop(area.Size);
                }
                e.Graphics.DrawImageUnscaled(backdrop, area.Location);
                return;
            }
            // Outside full screen the base class paints the plain background.
            base.OnPaintBackground(e);
        }

        Bitmap MakeBackdrop(Size size) {
            var bmp = new Bitmap(size.Width, size.Height, PixelFormat.Format24bppRgb);
            using (Graphics g = Graphics.FromImage(bmp)) {
                g.Clear(BackColor);
                try {
                    // A load failure is swallowed and leaves art null, so the backdrop falls back
                    // to BackColor with the veil and glow, and the load is tried again on the next
                    // rebuild.
                    if (art == null) {
                        Stream s = Assembly.GetExecutingAssembly().GetManifestResourceStream("PeldaNia.bg.jpg");
                        if (s != null) art = Image.FromStream(s);
                    }
                } catch { }
                if (art != null) {
                    // Cover scaling: the larger ratio fills both sides and the overflow is cropped
                    // by centring. Art of 1600x900 in 1920x1050 gives sc = max(1.2, 1.167) = 1.2,
                    // so it is drawn at 1920x1080 with y = -15.
                    double sc = Math.Max((double) size.Width / art.Width, (double) size.Height / art.Height);
                    int w = (int) Math.Ceiling(art.Width * sc), h = (int) Math.Ceiling(art.Height * sc);
                    g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
                    g.DrawImage(art, (size.Width - w) / 2, (size.Height - h) / 2, w, h);
                }
                // A translucent near-black layer with alpha 150 dims the artwork.
                using (var veil = new SolidBrush(Color.FromArgb(150, 6, 4, 2)))
                    g.FillRectangle(veil, 0, 0, size.Width, size.Height);
                // An amber glow around the game.
                Rectangle board = new Rectangle(stage.Left, stage.Top - TitleBar.H, stage.Width, stage.Height);
                g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
                // Ten rings 2 px apart fade outward, with alpha 26 for i = 1 down to 8 for i = 10.
                for (int i = 1; i <= 10; i++) {
                    using (var pen = new Pen(Color.FromArgb(28 - i * 2, 240, 170, 60), 2f))
                        g.DrawRectangle(pen, Rectangle.Inflate(board, i * 2, i * 2));
                }
                using (var pen = new Pen(Color.FromArgb(200, 120, 90, 50)))
                    g.DrawRectangle(pen, Rectangle.Inflate(board, 1, 1));
            }
            return bmp;
        }

        public void ShowWait(string text) {
            // Disposing a control also takes it out of the panel; Clear alone would leak its handle.
            while (host.Controls.Count > 0) host.Controls[0].Dispose();
            // The label fills the host until the player's window is embedded or another message
            // replaces it.
            host.Controls.Add(new Label {
                Text = text, ForeColor = Color.FromArgb(240, 233, 221), BackColor = Color.Black,
                AutoSize = false, TextAlign = ContentAlignment.MiddleCenter, Dock = DockStyle.Fill,
                Font = WaitFont
            });
        }

        void Notify(string text) { bar.ShowStatus(text); }

        void FocusGame() {
            // Nothing happens before the player is attached or once closing has started.
            if (flashWnd != IntPtr.Zero && !closing) Win32.SetFocus(flashWnd);
        }

        void Track() {
            // Runs every 40 ms from trackTimer.
            if (WindowState == FormWindowState.Minimized || !Visible) return;   // idle while minimised or hidden
            KeepFlashInPlace();
            Point cur = Cursor.Position;
            Rectangle game = host.RectangleToScreen(host.ClientRectangle);
            // When the ruler is hidden, the game rectangle is unioned with itself, so only the
            // game counts.
            Rectangle hover = Rectangle.Union(game, ruler.Visible ? ruler.RectangleToScreen(ruler.ClientRectangle) : game);
            // WindowFromPoint plus IsOurWindow make sure the cursor is over this window's own
            // tree, not over another window covering the area.
            bool over = hover.Contains(cur) && Win32.WindowFromPoint(cur) != IntPtr.Zero &&
                IsOurWindow(Win32.WindowFromPoint(cur));
            // The ruler gets x relative to the game's left edge, or -1 when the cursor is outside;
            // with game.Left = 460 and cursor X = 700 it gets 240.
            if (ruler.Visible) ruler.SetMouse(over ? cur.X - game.Left : -1);
            bool onGame = over && game.Contains(cur);
            // Focus is moved only on entry, with auto-focus on, and only when this form is already
            // the foreground window.
            if (onGame && !cursorInside && cfg.AutoFocus && Win32.GetForegroundWindow() == Handle) FocusGame();
            cursorInside = onGame;
        }

        /// <summary>Keep the Flash window exactly over the game area.</summary>
        void KeepFlashInPlace() {
            if (flashWnd == IntPtr.Zero) return;
            Win32.RECT rc;
            if (!Win32.GetWindowRect(flashWnd, out rc)) return;
            Rectangle want = host.RectangleToScreen(host.ClientRectangle);
            // Both rectangles are compared in screen coordinates, but the move uses 0,0 because
            // the player is a child of the host, so its position is in host client coordinates.
            if (rc.Left != want.Left || rc.Top != want.Top ||
                rc.Right - rc.Left != want.Width || rc.Bottom - rc.Top != want.Height)
                Win32.MoveWindow(flashWnd, 0, 0, want.Width, want.Height, true);
        }

        bool IsOurWindow(IntPtr w) {
            // A point over the player's window reaches the form in three steps (player, host,
            // stage); the limit of 8 leaves room for the player's own child windows.
            for (int i = 0; i < 8 && w != IntPtr.Zero; i++, w = Win32.GetParent(w))
                if (w == Handle) return true;
            return false;
        }

        void UpdateState() {
            bMute.Glyph = cfg.Muted ? "\uE74F" : "\uE767";   // speaker off / speaker icon
            bMute.Fallback = cfg.Muted ? "×" : "♪";
            bMute.Checked = cfg.Muted;
            bRuler.Checked = cfg.ShowRuler;
            bFull.Glyph = (fullScreen || zoom != null) ? "\uE73F" : "\uE740";   // restore / fullscreen
            foreach (ToolButton b in new[] { bMute, bRuler, bFull }) b.Invalidate();
            // The guard lets this run before the menu items exist.
            if (miMute == null) return;
            miMute.Checked = cfg.Muted;
            miFocus.Checked = cfg.AutoFocus;
            miTop.Checked = cfg.AlwaysOnTop;
            miRuler.Checked = cfg.ShowRuler;
            for (int i = 0; i < 3; i++) {
                miQuality[i].Checked = cfg.Quality == QualityKeys[i];
                // Before the player is attached every level can be chosen and is kept for later;
                // afterwards only levels found in the player's menu are enabled.
                miQuality[i].Enabled = flashWnd == IntPtr.Zero || qualityCmd.ContainsKey(QualityKeys[i]);
            }
        }

        /// <summary>
        /// Every branch, including an unknown command, is followed by UpdateState and FocusGame.
        /// </summary>
        void Command(string cmd) {
            switch (cmd) {
                case "shot": Screenshot(); break;
                case "shots":
                    // Failure to create or open the folder is ignored without a message.
                    try { Directory.CreateDirectory(Settings.ShotsDir); Process.Start("explorer.exe", "\"" + Settings.ShotsDir + "\""); }
                    catch { }
                    break;
                case "mute":
                    cfg.Muted = !cfg.Muted; cfg.Save(); ApplyMute();
                    Notify(cfg.Muted ? "Som do jogo desligado" : "Som do jogo ligado");
                    break;
                case "reload":
                    // With no subscriber the command only refreshes state; the wait label is shown
                    // only when someone will act on the request.
                    if (ReloadRequested != null) { ShowWait("Recarregando o jogo..."); ReloadRequested(this); }
                    break;
                case "top": cfg.AlwaysOnTop = !cfg.AlwaysOnTop; cfg.Save(); TopMost = cfg.AlwaysOnTop; break;
                case "ruler":
                    // FitWindow grows or shrinks the client by RulerH; in full screen it only lays
                    // out again.
                    cfg.ShowRuler = !cfg.ShowRuler; cfg.Save(); ruler.Visible = cfg.ShowRuler; FitWindow(); break;
                case "full": ToggleFullScreen(); break;
            }
            UpdateState();
            FocusGame();
        }

        /// <summary>Ctrl+F11: zoomed full screen through the overlay when it is available,
        /// otherwise the window is stretched over the screen with the game centred.
        /// Pressing it again restores the window.</summary>
        void ToggleFullScreen() {
            // The overlay is checked first, so one toggle leaves whichever full-screen mode is
            // active; from the normal window, zoom is tried before stretching.
            if (zoom != null) { ExitZoom(); return; }
            if (!fullScreen && EnterZoom()) return;
            if (!fullScreen) {
                normalBounds = Bounds;
                fullScreen = true;
                Bounds = Screen.FromControl(this).Bounds;
            } else {
                fullScreen = false;
                Bounds = normalBounds;
            }
            LayoutStage();
        }

        /// <summary>Zoomed full screen through the overlay; false when it is unavailable or fails to start.</summary>
        bool EnterZoom() {
            if (!ZoomOverlay.Available) return false;
            // The window is restored before the bounds are saved, so normalBounds holds the normal
            // window size.
            if (WindowState != FormWindowState.Normal) WindowState = FormWindowState.Normal;
            if (menu.Visible) menu.Close();
            normalBounds = Bounds;
            var z = new ZoomOverlay(this, stage, host, Screen.FromControl(this).Bounds);
            if (!z.Start()) {
                z.Dispose();
                Bounds = normalBounds;
                Log.Write("Tela cheia ampliada indisponivel (DWM): usando o modo centralizado");
                return false;
            }
            zoom = z;
            TopMost = true;          // must cover the taskbar
            z.BringAboveSource();
            Activate();
            UpdateState();
            FocusGame();
            return true;
        }

        void ExitZoom() {
            // zoom is cleared before Stop and Close, so a call made again from Deactivate or
            // FormClosing during the teardown finds null and returns.
            ZoomOverlay z = zoom;
            if (z == null) return;
            zoom = null;
            z.Stop();
            z.Close();
            z.Dispose();
            // When reached during closing after disposal, the form is left alone.
            if (IsDisposed) return;
            Bounds = normalBounds;
            TopMost = cfg.AlwaysOnTop;
            UpdateState();
            if (!closing) FocusGame();
        }

        void OnResized() {
            // Minimising reports a tiny client; skipping the layout keeps the stage and the
            // backdrop as they were.
            if (WindowState == FormWindowState.Minimized) return;   // keep everything while minimised
            LayoutStage();
        }

        void SetQuality(string key) {
            cfg.Quality = key; cfg.Save();
            ApplyQuality();
            // Any key other than "high" or "medium" is reported as low.
            Notify("Qualidade " + (key == "high" ? "alta" : key == "medium" ? "média" : "baixa"));
            UpdateState();
        }

        public void Launch(string playUrl) {
            // The client's URL goes on the player's command line, quoted; AttachFlash
            // embeds the player's window once it appears.
            var p = new Process {
                StartInfo = new ProcessStartInfo(Settings.FlashPath, "\"" + (playUrl ?? "").Replace("\"", "%22") + "\"") {
                    UseShellExecute = false, WindowStyle = ProcessWindowStyle.Minimized
                }
            };
            // Exited is raised only when EnableRaisingEvents is set.
            p.EnableRaisingEvents = true;
            p.Exited += OnFlashExited;
            p.Start();
            // flash is set right after Start, so the process is current for ApplyPriority and for
            // the attach thread's checks.
            flash = p;
            ApplyPriority();
            // Waiting for the player's window happens on a background thread, so the UI stays
            // responsive for up to 15 s.
            new System.Threading.Thread(() => AttachFlash(p)) { IsBackground = true }.Start();
        }

        /// <summary>Reload the game inside this window: the old player is closed and a
        /// new one launched with a fresh URL. One session per window, so the account
        /// never ends up logged in twice.</summary>
        public void Restart(string playUrl) {
            // flash is cleared before the old player is stopped, so OnFlashExited sees a stale
            // process and ignores it, and any attach thread still polling for it returns.
            Process old = flash;
            flash = null;
            flashWnd = IntPtr.Zero;
            // The new player's menu is read again once it attaches.
            qualityCmd.Clear();
            StopFlash(old);
            ShowWait("Recarregando o jogo...");
            Log.Write("Recarregando o jogo (" + Text + ")");
            Launch(playUrl);
        }

        void OnFlashExited(object sender, EventArgs e) {
            Process p = sender as Process;
            // Exits of replaced players and exits during closing are ignored.
            if (p == null || p != flash || closing) return;
            int code = 0;
            // ExitCode can throw, and the message then reports 0.
            try { code = p.ExitCode; } catch { }
            Log.Write("Flash Player fechou sozinho (codigo " + code + ") em " + Text);
            try {
                // Exited arrives off the UI thread, so the handling moves to the UI thread;
                // BeginInvoke throws InvalidOperationException once the window handle is gone, and
                // that case is dropped.
                BeginInvoke((Action) delegate {
                    // Closing may have started between the event and this callback.
                    if (closing || IsDisposed) return;
                    flash = null;
                    flashWnd = IntPtr.Zero;
                    ShowWait("O jogo foi fechado.");
                    DialogResult r = MessageBox.Show(this,
                        "O jogo fechou inesperadamente (código " + code + ").\n\nAbrir de novo?\n\nSe acontecer sempre, use Opções > Exportar diagnóstico e envie o arquivo ao suporte.",
                        "PeldaNia", MessageBoxButtons.YesNo, MessageBoxIcon.Warning);
                    if (r == DialogResult.Yes && ReloadRequested != null) {
                        ShowWait("Reabrindo o jogo...");
                        ReloadRequested(this);
                    } else Close();
                });
            } catch (InvalidOperationException) { }
        }

        void AttachFlash(Process p) {
            IntPtr wnd = IntPtr.Zero;
            // Polls up to 150 times at 100 ms, about 15 s, and stops early if the process exits or
            // is no longer current.
            for (int i = 0; i < 150 && wnd == IntPtr.Zero; i++) {
                if (p.HasExited || p != flash) return;
                wnd = Win32.FindMainWindow(p.Id);
                if (wnd == IntPtr.Zero) System.Threading.Thread.Sleep(100);
            }
            if (wnd == IntPtr.Zero) { Log.Write("Janela do Flash nao encontrada em 15 s"); return; }
            try {
                BeginInvoke((Action) delegate {
                    // A reload may have replaced the process while the call was queued.
                    if (p != flash || IsDisposed) return;
                    flashWnd = wnd;
                    // The menu is read before SetMenu removes it, because the quality command ids
                    // come from it.
                    ReadFlashMenu(Win32.GetMenu(wnd));
                    // Drop the player's menu, caption and frame, and make it a visible
                    // child window of the host panel without its own taskbar button.
                    Win32.SetMenu(wnd, IntPtr.Zero);
                    int style = Win32.GetWindowLong(wnd, Win32.GWL_STYLE);
                    style = (style & 0x7F30FFFF) | 0x50000000;
                    Win32.SetWindowLong(wnd, Win32.GWL_STYLE, style);
                    int exStyle = Win32.GetWindowLong(wnd, Win32.GWL_EXSTYLE);
                    Win32.SetWindowLong(wnd, Win32.GWL_EXSTYLE, exStyle & ~Win32.WS_EX_APPWINDOW);
                    while (host.Controls.Count > 0) host.Controls[0].Dispose();
                    Win32.SetParent(wnd, host.Handle);
                    Win32.ShowWindow(wnd, 1);   // SW_SHOWNORMAL
                    Win32.MoveWindow(wnd, 0, 0, host.Width, host.Height, true);
                    Activate();
                    Win32.SetFocus(wnd);
                    UpdateState();
                    ApplyQuality();
                    ApplyMute();
                    muteTimer.Start();
                    // A one-shot timer applies the quality once more after 25 s, disposes itself,
                    // and does nothing if the player was replaced in the meantime.
                    var again = new Timer { Interval = 25000 };
                    again.Tick += delegate { again.Stop(); again.Dispose(); if (p == flash) ApplyQuality(); };
                    again.Start();
                });
            } catch (InvalidOperationException) { }
        }

        /// <summary>Read the player's own menu once to find the command IDs of its quality items.</summary>
        void ReadFlashMenu(IntPtr m) {
            // Cleared first so ids from an earlier player's menu never remain.
            qualityCmd.Clear();
            if (m == IntPtr.Zero) return;
            var tree = new System.Text.StringBuilder();
            WalkMenu(m, false, tree, 0);
            // When no quality items are found, the whole menu tree is logged.
            if (qualityCmd.Count == 0) Log.Write("Menu do Flash sem itens de qualidade:\n" + tree);
            else Log.Write("Qualidade do Flash disponivel: " +
                string.Join(", ", new System.Collections.Generic.List<string>(qualityCmd.Keys).ToArray()));
        }

        void WalkMenu(IntPtr m, bool inQuality, System.Text.StringBuilder tree, int depth) {
            // Recursion stops more than four submenu levels below the root.
            if (depth > 4) return;
            int n = Win32.GetMenuItemCount(m);
            for (int i = 0; i < n; i++) {
                var name = new System.Text.StringBuilder(128);
                Win32.GetMenuString(m, (uint) i, name, name.Capacity, Win32.MF_BYPOSITION);
                // Mnemonic ampersands are removed and anything after a tab is dropped, so
                // "&Low\tCtrl+L" becomes "Low".
                string label = name.ToString().Replace("&", "").Split('\t')[0].Trim();
                string lower = label.ToLowerInvariant();
                IntPtr sub = Win32.GetSubMenu(m, i);
                // Labels beginning with "http" are left out of the logged tree.
                if (!lower.StartsWith("http")) tree.Append(new string(' ', depth * 2)).Append(label.Length == 0 ? "-" : label).AppendLine();
                // Once a submenu label mentions quality, every item below it is a candidate, at
                // any depth within the limit.
                if (sub != IntPtr.Zero) WalkMenu(sub, inQuality || lower.Contains("quality") || lower.Contains("qualidade"), tree, depth + 1);
                else {
                    uint id = Win32.GetMenuItemID(m, i);
                    // Ids 0 and 0xFFFFFFFF are skipped. Checks run low, then medium, then high, so
                    // a label matching several goes to the first; a later matching item overwrites
                    // an earlier one.
                    if (id != 0 && id != 0xFFFFFFFF && inQuality) {
                        if (lower.Contains("low") || lower.Contains("baix")) qualityCmd["low"] = id;
                        else if (lower.Contains("medium") || lower.Contains("méd") || lower.Contains("med")) qualityCmd["medium"] = id;
                        else if (lower.Contains("high") || lower.Contains("alt")) qualityCmd["high"] = id;
                    }
                }
            }
        }

        public void ApplyQuality() {
            uint cmd;
            // With no player, no stored preference, or a level missing from the player's menu,
            // only the menu state is refreshed.
            if (flashWnd == IntPtr.Zero || cfg.Quality.Length == 0 ||
                !qualityCmd.TryGetValue(cfg.Quality, out cmd)) { UpdateState(); return; }
            // Posting WM_COMMAND with the item's id acts as if that menu item had been chosen in
            // the player.
            Win32.PostMessage(flashWnd, Win32.WM_COMMAND, (IntPtr) cmd, IntPtr.Zero);
            UpdateState();
        }

        public void ApplyPriority() {
            try {
                // Errors are ignored, for example when the process exits between the check and the
                // assignment.
                if (flash != null && !flash.HasExited)
                    flash.PriorityClass = cfg.HighPriority ? ProcessPriorityClass.AboveNormal : ProcessPriorityClass.Normal;
            } catch { }
        }

        void ApplyMute() {
            try {
                // Muting is applied by process id; failures are logged, not shown.
                if (flash != null && !flash.HasExited) AudioMute.Set(flash.Id, cfg.Muted);
            } catch (Exception e) { Log.Write("Som: " + e.Message); }
        }

        /// <summary>
        /// First asks the player to close its main window, waits up to 1.5 s, then kills it;
        /// exceptions are ignored.
        /// </summary>
        static void StopFlash(Process p) {
            if (p == null) return;
            try {
                if (!p.HasExited) {
                    p.CloseMainWindow();
                    if (!p.WaitForExit(1500)) p.Kill();
                }
            } catch { }
        }

        void RegisterHotkeys() {
            if (hotkeys) return;
            hotkeys = true;
            Win32.RegisterHotKey(Handle, HK_SHOT, Win32.MOD_CONTROL | Win32.MOD_NOREPEAT, Win32.VK_F12);   // Ctrl+F12: screenshot
            Win32.RegisterHotKey(Handle, HK_MUTE, Win32.MOD_CONTROL | Win32.MOD_NOREPEAT, Win32.VK_F8);    // Ctrl+F8: mute
            Win32.RegisterHotKey(Handle, HK_RELOAD, Win32.MOD_CONTROL | Win32.MOD_NOREPEAT, Win32.VK_F5);  // Ctrl+F5: reload
            Win32.RegisterHotKey(Handle, HK_FULL, Win32.MOD_CONTROL | Win32.MOD_NOREPEAT, Win32.VK_F11);   // Ctrl+F11: full screen
        }

        void UnregisterHotkeys() {
            // Reading Handle would create a handle if none exists, so nothing is done when the
            // handle is gone.
            if (!hotkeys || !IsHandleCreated) return;
            hotkeys = false;
            for (int i = HK_SHOT; i <= HK_FULL; i++) Win32.UnregisterHotKey(Handle, i);
        }

        protected override void WndProc(ref Message m) {
            // The hotkeys are only registered while this window is active (Activated/Deactivate).
            if (m.Msg == Win32.WM_HOTKEY && cfg != null) {
                switch ((int) m.WParam) {
                    case HK_SHOT: Command("shot"); break;
                    case HK_MUTE: Command("mute"); break;
                    case HK_RELOAD: Command("reload"); break;
                    // Any other id is treated as full screen; HK_FULL is the only other one
                    // registered.
                    default: Command("full"); break;
                }
                // A handled hotkey is not passed to the base procedure.
                return;
            }
            base.WndProc(ref m);
        }

        void Screenshot() {
            try {
                // The menu is closed and pending paints are flushed first; the capture copies
                // whatever is on screen, so anything covering the game would appear in it.
                if (menu.Visible) menu.Close();
                Activate();
                Update();
                // In zoom the overlay's on-screen game rectangle is captured; otherwise the
                // host's.
                Rectangle r = zoom != null ? zoom.GameOnScreen : host.RectangleToScreen(host.ClientRectangle);
                Directory.CreateDirectory(Settings.ShotsDir);
                string file = Path.Combine(Settings.ShotsDir,
                    "PeldaNia_" + DateTime.Now.ToString("yyyy-MM-dd_HH-mm-ss") + ".png");
                using (var bmp = new Bitmap(r.Width, r.Height, PixelFormat.Format24bppRgb)) {
                    using (Graphics g = Graphics.FromImage(bmp))
                        g.CopyFromScreen(r.Location, Point.Empty, r.Size);   // 1:1 with the game, no rescaling
                    bmp.Save(file, ImageFormat.Png);
                }
                // A sound and a status message confirm the capture; any failure is reported in the
                // status instead.
                SystemSounds.Asterisk.Play();
                Notify("Captura salva: " + Path.GetFileName(file));
            } catch (Exception e) {
                Notify("Falha na captura: " + e.Message);
            }
        }
    }
}
