/*
 * Main launcher window for the game. It checks the server manifest for launcher and Flash Player
 * updates, shows news and server status, logs the player in and opens a game window for each
 * launch. Long work runs on background threads and reports back through SetStatus, SetProgress and
 * Ui, which pass it to the UI thread. This covers the manifest, downloads, login, status polls and
 * file checks. The updating and flashReady flags decide whether the login and play buttons are
 * enabled. A successful login sets sessionUser and sessionPassword, which every game window
 * started afterwards receives. The games list tracks open game windows and drives Discord
 * presence, the closing prompt and cache clearing.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Net;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;

namespace PeldaNia
{
    /// <summary>
    /// The controls are laid out first in BuildUi and then shifted down below a custom title bar.
    /// CardBounds ties the painted card to the panel placed over it.
    /// </summary>
    class MainForm : ShellForm
    {
        /// <summary>
        /// Accent fills primary buttons. Accent2 is their hover color and also the link and heading
        /// color.
        /// </summary>
        static readonly Color Accent = Color.FromArgb(240, 160, 32), Accent2 = Color.FromArgb(255, 192, 77);
        static readonly Color CardBg = Color.FromArgb(215, 22, 14, 9), TextMain = Color.FromArgb(240, 233, 221), TextMuted = Color.FromArgb(170, 158, 143), InputBg = Color.FromArgb(14, 9, 6);
        /// <summary>
        /// Places the CardPanel in BuildUi and is also where OnPaintBackground paints the rounded
        /// card. Moving the card means changing only this rectangle.
        /// </summary>
        static readonly Rectangle CardBounds = new Rectangle(560, 40, 360, 420);

        /// <summary>
        /// Loaded once in the constructor. It is saved back after logins, account removal, Flash
        /// checks and settings changes.
        /// </summary>
        readonly Settings cfg;
        readonly bool justUpdated;
        /// <summary>
        /// Account to sign into automatically after the startup checks. CheckAll sets it to null
        /// once it has acted on it, so the auto login happens at most once.
        /// </summary>
        string autoUser;
        /// <summary>
        /// Set when the auto login starts, so that a successful login goes straight on to
        /// StartGame. It is cleared on both success and failure.
        /// </summary>
        bool autoPlayPending;
        /// <summary>
        /// Stays null when the embedded image is missing or cannot be decoded; the background is
        /// then a plain fill.
        /// </summary>
        Image background;

        Label lblStatus, lblServer, lblHello, lblError, lblVersion;
        Label[] newsTitle = new Label[3], newsText = new Label[3];
        ComboBox cmbUser, cmbServers;
        TextBox txtPass;
        CheckBox chkShow, chkRemember;
        Button btnLogin, btnPlay;
        LinkLabel lnkSwitch, lnkForget;
        Panel pnlLogin, pnlPlay;
        ProgressBar progress;

        /// <summary>
        /// Credentials of the last successful login. StartGame hands them to each new game window,
        /// and DoLogin reuses the password when Play is pressed for the same user.
        /// </summary>
        string sessionUser = "", sessionPassword = "";
        List<GameServer> servers = new List<GameServer>();
        /// <summary>
        /// flashReady says the Flash Player executable is usable, and updating is true while
        /// CheckAll runs. Both are written on worker threads and read on the UI thread to enable
        /// buttons.
        /// </summary>
        bool flashReady, updating;
        /// <summary>
        /// Taken from the manifest. While it is empty, Discord presence stays off whatever the
        /// setting says.
        /// </summary>
        string discordAppId = "";
        readonly DiscordPresence discord = new DiscordPresence();
        /// <summary>
        /// Game windows currently open. Each removes itself on FormClosed, so the count tells
        /// whether any game is running.
        /// </summary>
        readonly List<GameWindow> games = new List<GameWindow>();
        /// <summary>
        /// Fires every 60000 ms, that is once a minute, to refresh the server line. StartChecks
        /// starts it.
        /// </summary>
        readonly System.Windows.Forms.Timer statusTimer = new System.Windows.Forms.Timer { Interval = 60000 };

        public MainForm(bool justUpdated, string autoUser)
        {
            cfg = Settings.Load();
            this.justUpdated = justUpdated;
            this.autoUser = autoUser;
            Text = "PeldaNia";
            ClientSize = new Size(960, 618);
            StartPosition = FormStartPosition.CenterScreen;
            BackColor = Color.FromArgb(18, 10, 5);
            Font = new Font("Segoe UI", 9.5f);
            try
            {
                // The resource name must match the embedded file's logical name. A null stream
                // simply leaves no background.
                var res = Assembly.GetExecutingAssembly().GetManifestResourceStream("PeldaNia.bg.jpg");
                if (res != null) background = Image.FromStream(res);
            }
            catch { }

            BuildUi();
            // Every control built so far moves down by the title bar's height to leave room for it.
            // BuildTitleBar runs after this loop so the bar itself stays at the top, and
            // OnPaintBackground shifts by the same height.
            foreach (Control c in Controls) c.Top += TitleBar.H;
            BuildTitleBar();
            // Checks start only once the window is shown, so the Focus calls in StartChecks land
            // on visible controls.
            Shown += delegate { StartChecks(); };
            // Skips a poll while CheckAll is running, since CheckAll calls CheckServerStatus
            // itself. Each poll runs on its own background thread.
            statusTimer.Tick += delegate { if (!updating) new Thread(CheckServerStatus) { IsBackground = true }.Start(); };
            FormClosing += OnMainClosing;
        }

        /// <summary>
        /// Only a user close with games open asks for confirmation. Any answer but Yes cancels the
        /// close and also skips disposing the Discord presence.
        /// </summary>
        void OnMainClosing(object sender, FormClosingEventArgs e)
        {
            if (e.CloseReason == CloseReason.UserClosing && games.Count > 0)
            {
                if (MessageBox.Show(this, "Há " + games.Count + " jogo(s) aberto(s). Fechar o launcher fecha os jogos também. Continuar?",
                    "PeldaNia", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
                {
                    e.Cancel = true;
                    return;
                }
                // Walks a copy of the list, because each game's FormClosed handler removes that
                // game from games, which would break enumeration of the live list.
                foreach (GameWindow g in games.ToArray()) g.Close();
            }
            // Runs on every close that is not cancelled, including closes with no games open.
            discord.Dispose();
        }

        /// <summary>
        /// Builds all launcher controls at coordinates measured from the top of the area below the
        /// title bar. The constructor then shifts them down by TitleBar.H.
        /// </summary>
        void BuildUi()
        {
            // Painel esquerdo (hero)
            var title = new Label { Text = "DDTank", Font = new Font("Segoe UI", 34, FontStyle.Bold), ForeColor = Color.White, AutoSize = true, BackColor = Color.Transparent, Location = new Point(40, 34) };
            var sub = new Label { Text = "PRO", Font = new Font("Segoe UI", 20, FontStyle.Bold), ForeColor = Accent2, AutoSize = true, BackColor = Color.Transparent, Location = new Point(46, 92) };
            var desc = new Label { Text = "Batalhas de artilharia por turnos. Ajuste o angulo e a forca, derrube os rivais.", ForeColor = TextMain, BackColor = Color.Transparent, Location = new Point(44, 134), Size = new Size(430, 40) };
            lblServer = new Label { Text = "● verificando servidor...", ForeColor = TextMuted, BackColor = Color.Transparent, AutoSize = true, Location = new Point(44, 178) };
            Controls.AddRange(new Control[] { title, sub, desc, lblServer });

            var newsHeader = new Label { Text = "NOVIDADES", Font = new Font("Segoe UI", 9, FontStyle.Bold), ForeColor = Accent2, BackColor = Color.Transparent, AutoSize = true, Location = new Point(44, 226) };
            Controls.Add(newsHeader);
            // Three fixed news slots, 70 pixels apart. For slot 2 the title sits at y 390 and its
            // text at y 411. ShowNews fills them.
            for (int i = 0; i < 3; i++)
            {
                newsTitle[i] = new Label { ForeColor = Color.White, Font = new Font("Segoe UI", 10, FontStyle.Bold), BackColor = Color.Transparent, Location = new Point(44, 250 + i * 70), Size = new Size(440, 20) };
                newsText[i] = new Label { ForeColor = TextMain, BackColor = Color.Transparent, Location = new Point(44, 271 + i * 70), Size = new Size(440, 42) };
                Controls.Add(newsTitle[i]); Controls.Add(newsText[i]);
            }

            // Card da direita
            var card = new CardPanel { Location = CardBounds.Location, Size = CardBounds.Size };
            Controls.Add(card);

            // Painel: login
            pnlLogin = new Panel { BackColor = Color.Transparent, Dock = DockStyle.Fill };
            card.Controls.Add(pnlLogin);
            pnlLogin.Controls.Add(new Label { Text = "Entrar", Font = new Font("Segoe UI", 16, FontStyle.Bold), ForeColor = Color.White, AutoSize = true, Location = new Point(26, 22) });
            pnlLogin.Controls.Add(new Label { Text = "Use a mesma conta do site.", ForeColor = TextMuted, AutoSize = true, Location = new Point(28, 58) });

            pnlLogin.Controls.Add(new Label { Text = "Usuário", ForeColor = TextMain, AutoSize = true, Location = new Point(28, 96) });
            cmbUser = new ComboBox { Location = new Point(28, 116), Size = new Size(304, 28), Font = new Font("Segoe UI", 11f), FlatStyle = FlatStyle.Flat, BackColor = InputBg, ForeColor = Color.White, DropDownStyle = ComboBoxStyle.DropDown, MaxLength = 32 };
            // The user box lists every saved account and starts on the last signed-in user, with
            // that user's saved password in the field below.
            foreach (Account a in cfg.Accounts) cmbUser.Items.Add(a.User);
            cmbUser.Text = cfg.User;
            // Choosing a saved account fills in its password. Leaving the box does so only when
            // the password field is empty, so a typed password is not overwritten.
            cmbUser.SelectedIndexChanged += delegate { FillSavedPassword(); };
            cmbUser.Leave += delegate { if (txtPass.Text.Length == 0) FillSavedPassword(); };
            pnlLogin.Controls.Add(cmbUser);

            pnlLogin.Controls.Add(new Label { Text = "Senha", ForeColor = TextMain, AutoSize = true, Location = new Point(28, 156) });
            txtPass = new TextBox { Location = new Point(28, 176), Size = new Size(304, 28), Font = new Font("Segoe UI", 11f), BorderStyle = BorderStyle.FixedSingle, BackColor = InputBg, ForeColor = Color.White, UseSystemPasswordChar = true, MaxLength = 32 };
            txtPass.Text = cfg.GetPassword(cfg.User);
            pnlLogin.Controls.Add(txtPass);

            chkShow = new CheckBox { Text = "Mostrar senha", ForeColor = TextMuted, AutoSize = true, Location = new Point(28, 212) };
            chkShow.CheckedChanged += delegate { txtPass.UseSystemPasswordChar = !chkShow.Checked; };
            chkRemember = new CheckBox { Text = "Lembrar senha neste PC", ForeColor = TextMuted, AutoSize = true, Location = new Point(150, 212), Checked = cfg.Remember };
            pnlLogin.Controls.Add(chkShow);
            pnlLogin.Controls.Add(chkRemember);

            // Enter in the login panel triggers this button, because AcceptButton points at it
            // until a login succeeds.
            btnLogin = NewButton("ENTRAR", new Point(28, 250), new Size(304, 46), true);
            btnLogin.Click += delegate { DoLogin(false); };
            pnlLogin.Controls.Add(btnLogin);

            lblError = new Label { ForeColor = Color.FromArgb(255, 120, 110), Location = new Point(28, 304), Size = new Size(304, 40) };
            pnlLogin.Controls.Add(lblError);

            var create = NewLink("Criar conta grátis", new Point(28, 360));
            create.LinkClicked += delegate { OpenSite("/cadastro"); };
            pnlLogin.Controls.Add(create);
            lnkForget = NewLink("Esquecer esta conta", new Point(200, 360));
            lnkForget.LinkClicked += delegate { ForgetAccount(); };
            pnlLogin.Controls.Add(lnkForget);
            // ShowLogin restores this, and a successful login swaps it for btnPlay.
            AcceptButton = btnLogin;

            // Painel: pronto para jogar
            pnlPlay = new Panel { BackColor = Color.Transparent, Dock = DockStyle.Fill, Visible = false };
            card.Controls.Add(pnlPlay);
            lblHello = new Label { Font = new Font("Segoe UI", 15, FontStyle.Bold), ForeColor = Color.White, AutoSize = true, Location = new Point(26, 22) };
            pnlPlay.Controls.Add(lblHello);
            pnlPlay.Controls.Add(new Label { Text = "Servidor", ForeColor = TextMain, AutoSize = true, Location = new Point(28, 80) });
            cmbServers = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Location = new Point(28, 100), Size = new Size(304, 28), FlatStyle = FlatStyle.Flat, BackColor = InputBg, ForeColor = Color.White, Font = new Font("Segoe UI", 10.5f) };
            // Re-evaluates whether the chosen server can be played whenever the selection changes.
            cmbServers.SelectedIndexChanged += delegate { UpdatePlayButton(); };
            pnlPlay.Controls.Add(cmbServers);
            btnPlay = NewButton("JOGAR", new Point(28, 150), new Size(304, 64), true);
            btnPlay.Font = new Font("Segoe UI", 18, FontStyle.Bold);
            btnPlay.Click += delegate { Play(); };
            pnlPlay.Controls.Add(btnPlay);
            var shortcuts = new Label { Text = "No jogo: Ctrl+F12 captura a tela, Ctrl+F8 som, Ctrl+F5 recarrega, Ctrl+F11 tela cheia. Mais opções no botão Opções da barra do jogo.", ForeColor = TextMuted, Location = new Point(28, 222), Size = new Size(304, 58) };
            pnlPlay.Controls.Add(shortcuts);
            var manage = NewLink("Criar ou gerenciar personagem no site", new Point(28, 290));
            manage.LinkClicked += delegate { OpenSite("/servidores"); };
            pnlPlay.Controls.Add(manage);
            var shortcut = NewLink("Criar atalho desta conta na área de trabalho", new Point(28, 318));
            shortcut.LinkClicked += delegate { CreateShortcut(); };
            pnlPlay.Controls.Add(shortcut);
            lnkSwitch = NewLink("Trocar / adicionar conta", new Point(28, 346));
            lnkSwitch.LinkClicked += delegate { ShowLogin(); };
            pnlPlay.Controls.Add(lnkSwitch);

            // Barra inferior
            progress = new ProgressBar { Location = new Point(40, 500), Size = new Size(880, 10), Style = ProgressBarStyle.Continuous };
            lblStatus = new Label { Text = "Iniciando...", ForeColor = TextMain, BackColor = Color.Transparent, Location = new Point(40, 516), Size = new Size(640, 20) };
            lblVersion = new Label { Text = "v" + Updater.Current, ForeColor = TextMuted, BackColor = Color.Transparent, AutoSize = true, Location = new Point(40, 546) };
            var site = NewLink("Site", new Point(700, 546));
            site.LinkClicked += delegate { OpenSite("/"); };
            var shots = NewLink("Capturas", new Point(744, 546));
            shots.LinkClicked += delegate { OpenShotsFolder(); };
            var cache = NewLink("Limpar cache", new Point(820, 546));
            cache.LinkClicked += delegate { ClearFlashCache(); };
            Controls.AddRange(new Control[] { progress, lblStatus, lblVersion, site, shots, cache });
        }

        // ------------------------------------------------------------ barra de título
        void BuildTitleBar()
        {
            // Built after the control shift in the constructor, so the bar stays at the top while
            // everything else sits below it.
            var bar = new TitleBar { Caption = "Launcher v" + Updater.Current };
            ContextMenuStrip menu = DarkMenu.Create();
            DarkMenu.Item(menu.Items, "Abrir o site", null, delegate { OpenSite("/"); });
            DarkMenu.Item(menu.Items, "Baixar / compartilhar o launcher", null, delegate { OpenSite("/baixar"); });
            menu.Items.Add(new ToolStripSeparator());
            DarkMenu.Item(menu.Items, "Pasta de capturas", null, delegate { OpenShotsFolder(); });
            DarkMenu.Item(menu.Items, "Verificar arquivos", null, delegate { VerifyFiles(); });
            DarkMenu.Item(menu.Items, "Limpar cache do jogo", null, delegate { ClearFlashCache(); });
            menu.Items.Add(new ToolStripSeparator());
            DarkMenu.Item(menu.Items, "Exportar diagnóstico (logs)", null, delegate { ExportDiagnostics(this); });
            DarkMenu.Item(menu.Items, "Abrir pasta de logs", null, delegate { try { Directory.CreateDirectory(Log.Dir); Process.Start("explorer.exe", "\"" + Log.Dir + "\""); } catch { } });

            var bMenu = new ToolButton("\uE700", "≡", "Menu", "Site, capturas, verificar arquivos, cache e diagnóstico", 84);
            // Opens the menu directly under the button, 2 pixels below its bottom edge.
            bMenu.Click += delegate { menu.Show(bMenu, new Point(0, bMenu.Height + 2)); };
            bar.AddLeft(bMenu);
            var bSettings = new ToolButton("\uE713", "⚙", "Configurações", "Servidor, qualidade, Discord e mais", 138);
            bSettings.Click += delegate { ShowSettings(); };
            var bMin = new ToolButton("\uE921", "–", null, "Minimizar", 34);
            bMin.Click += delegate { WindowState = FormWindowState.Minimized; };
            var bClose = new ToolButton("\uE8BB", "×", null, "Fechar", 34) { Danger = true };
            bClose.Click += delegate { Close(); };
            bar.AddRight(bSettings);
            bar.AddRight(bMin);
            bar.AddRight(bClose);
            Controls.Add(bar);
        }

        // ------------------------------------------------------------ login UI
        void FillSavedPassword()
        {
            string saved = cfg.GetPassword(cmbUser.Text.Trim());
            if (saved.Length > 0) { txtPass.Text = saved; chkRemember.Checked = true; }
            else if (cfg.Find(cmbUser.Text.Trim()) != null) txtPass.Text = "";
        }

        /// <summary>
        /// Removes the typed account from this PC. If it was the default user, the default falls
        /// back to the first remaining account, or to an empty name when none remain.
        /// </summary>
        void ForgetAccount()
        {
            Account a = cfg.Find(cmbUser.Text.Trim());
            if (a == null) { lblError.Text = "Esta conta não está salva neste PC."; return; }
            cfg.Accounts.Remove(a);
            if (string.Equals(cfg.User, a.User, StringComparison.OrdinalIgnoreCase))
                cfg.User = cfg.Accounts.Count > 0 ? cfg.Accounts[0].User : "";
            cfg.Save();
            cmbUser.Items.Remove(a.User);
            cmbUser.Text = ""; txtPass.Text = "";
            lblError.Text = "";
            SetStatus("Conta " + a.User + " removida deste PC.");
        }

        /// <summary>
        /// Primary buttons use the accent colors with dark text; others use dark fills with white
        /// text. Both kinds have no flat border.
        /// </summary>
        Button NewButton(string text, Point at, Size size, bool primary)
        {
            var b = new Button
            {
                Text = text, Location = at, Size = size, FlatStyle = FlatStyle.Flat,
                Cursor = Cursors.Hand, Font = new Font("Segoe UI", 11, FontStyle.Bold),
                BackColor = primary ? Accent : Color.FromArgb(40, 30, 22),
                ForeColor = primary ? Color.FromArgb(36, 21, 3) : Color.White
            };
            b.FlatAppearance.BorderSize = 0;
            b.FlatAppearance.MouseOverBackColor = primary ? Accent2 : Color.FromArgb(60, 46, 34);
            return b;
        }

        LinkLabel NewLink(string text, Point at)
        {
            return new LinkLabel { Text = text, AutoSize = true, Location = at, BackColor = Color.Transparent, LinkColor = Accent2, ActiveLinkColor = Color.White, VisitedLinkColor = Accent2, LinkBehavior = LinkBehavior.HoverUnderline };
        }

        // ------------------------------------------------------------ pintura
        protected override void OnPaintBackground(PaintEventArgs e)
        {
            // Skips a minimized or collapsed client area, which keeps the gradient rectangles
            // below from getting zero or negative sizes.
            if (ClientSize.Width < 2 || ClientSize.Height < 2) return;
            Graphics g = e.Graphics;
            GraphicsState state = g.Save();
            // This offset must match the control shift in the constructor, or the painted
            // card would not line up with the CardPanel placed at CardBounds.
            g.TranslateTransform(0, TitleBar.H);
            var area = new Rectangle(0, 0, ClientSize.Width, ClientSize.Height - TitleBar.H);

            if (background != null)
            {
                // Cover scaling: the larger ratio fills both sides and the excess is cropped
                // evenly. For a 1920×1080 image in a 960×580 area, scale is max(0.5, 0.537) =
                // 0.537. That gives a 1031×580 image drawn at x −35, cutting about 35 pixels on
                // each side.
                float scale = Math.Max((float)area.Width / background.Width, (float)area.Height / background.Height);
                int w = (int)(background.Width * scale), h = (int)(background.Height * scale);
                g.InterpolationMode = InterpolationMode.HighQualityBicubic;
                g.DrawImage(background, (area.Width - w) / 2, (area.Height - h) / 2, w, h);
            }
            else g.Clear(BackColor);

            // Horizontal overlay from alpha 235 on the left to 90 on the right. It darkens the
            // left side, where the title, news and server line sit.
            using (var overlay = new LinearGradientBrush(area,
                Color.FromArgb(235, 18, 10, 5), Color.FromArgb(90, 18, 10, 5), LinearGradientMode.Horizontal))
            {
                g.FillRectangle(overlay, area);
            }
            // A 120-pixel band at the bottom, fading from transparent to alpha 230 behind the
            // progress bar and status line.
            using (var shade = new LinearGradientBrush(new Rectangle(0, area.Height - 120, area.Width, 120),
                Color.FromArgb(0, 10, 6, 3), Color.FromArgb(230, 10, 6, 3), LinearGradientMode.Vertical))
            {
                g.FillRectangle(shade, 0, area.Height - 120, area.Width, 120);
            }

            g.SmoothingMode = SmoothingMode.AntiAlias;
            // One pixel narrower and shorter than CardBounds, so the right and bottom edges of the
            // 1-pixel border fall inside the panel's area.
            var card = new Rectangle(CardBounds.X, CardBounds.Y, CardBounds.Width - 1, CardBounds.Height - 1);
            using (GraphicsPath path = CardPanel.Rounded(card, 14))
            using (var fill = new SolidBrush(CardBg))
            using (var border = new Pen(Color.FromArgb(45, 255, 255, 255)))
            {
                g.FillPath(fill, path);
                g.DrawPath(border, path);
            }
            // Undoes the translation and smoothing so later painting on this Graphics is not
            // affected.
            g.Restore(state);
        }

        // ------------------------------------------------------------ estado
        void SetStatus(string text) { if (InvokeRequired) { BeginInvoke(new Action<string>(SetStatus), text); return; } lblStatus.Text = text; }
        /// <summary>
        /// Same hand-off as SetStatus. Values outside 0–100 are clamped, so 120 shows as 100 and −5
        /// as 0.
        /// </summary>
        void SetProgress(int pct) { if (InvokeRequired) { BeginInvoke(new Action<int>(SetProgress), pct); return; } progress.Value = Math.Max(0, Math.Min(100, pct)); }
        /// <summary>
        /// Runs an action on the UI thread. It does nothing once the form is disposed, and it
        /// swallows the exceptions raised when the handle is gone during shutdown.
        /// </summary>
        void Ui(Action a) { if (IsDisposed) return; try { if (InvokeRequired) BeginInvoke(a); else a(); } catch (ObjectDisposedException) { } catch (InvalidOperationException) { } }

        // ------------------------------------------------------------ atualização
        void StartChecks()
        {
            if (justUpdated) SetStatus("Launcher atualizado para a versão " + Updater.Current + ".");
            // Abriu só para escolher a conta: senha já salva, foco no botão Entrar.
            if (txtPass.Text.Length > 0 && cmbUser.Text.Length > 0) btnLogin.Focus();
            else if (cmbUser.Text.Length > 0) txtPass.Focus();
            // Comes after the focus choice, so focus reflects the default account while the box
            // shows the auto-login user.
            if (autoUser != null) { cmbUser.Text = autoUser; FillSavedPassword(); }
            new Thread(CheckAll) { IsBackground = true }.Start();
            statusTimer.Start();
        }

        /// <summary>
        /// Startup check on a worker thread. It fetches the manifest and shows news, and updates
        /// the launcher itself if a newer version is listed. It then makes sure the Flash Player is
        /// present and refreshes the server line and the ready message.
        /// </summary>
        void CheckAll()
        {
            // Keeps login disabled, and the play button disabled through UpdatePlayButton, until
            // the finally block clears the flag.
            updating = true;
            Ui(delegate { btnLogin.Enabled = false; });
            try
            {
                SetStatus("Procurando atualizações...");
                Dictionary<string, object> m = null;
                bool keepStatus = false;
                // An InvalidDataException is reported as a refused update. Any other failure is
                // treated as no connection and marks its message to be kept.
                try { m = Net.GetManifest(cfg.Server); }
                catch (InvalidDataException ex) { SetStatus("Atualização recusada: " + ex.Message); Log.Write("manifest: " + ex.Message); }
                catch (Exception ex) { keepStatus = true; SetStatus("Sem conexão com o servidor. Verifique sua internet e tente de novo."); Log.Write("manifest: " + ex.Message); }

                // Without a manifest, flashReady rests only on whether the Flash Player file
                // exists, with no hash check.
                if (m != null)
                {
                    ShowNews(Net.List(m, "news"));
                    discordAppId = Net.Str(Net.Obj(m, "discord"), "appId");

                    var launcher = Net.Obj(m, "launcher");
                    // The launcher updates itself only when the manifest lists a version newer
                    // than Updater.Current.
                    if (launcher != null && Updater.IsNewer(Net.Str(launcher, "version")))
                    {
                        string version = Net.Str(launcher, "version");
                        SetStatus("Baixando a versão " + version + " do launcher...");
                        Log.Write("Atualizando o launcher para " + version);
                        // The download is written next to the running executable with a ".new"
                        // suffix. Net.Download receives the manifest's sha256 value, and the file
                        // is then handed to ReplaceAndRestart.
                        string fresh = Application.ExecutablePath + ".new";
                        try
                        {
                            Net.Download(Net.Absolute(cfg.Server, Net.Str(launcher, "url")), fresh, Net.Str(launcher, "sha256"),
                                delegate (int p, long done, long total) { SetProgress(p); });
                            SetStatus("Reiniciando na versão " + version + "...");
                            Updater.ReplaceAndRestart(fresh);
                            // The return skips the Flash and status steps, but the finally block
                            // still runs. Ui does nothing once the form is disposed.
                            Ui(delegate { Close(); });
                            return;
                        }
                        catch (UnauthorizedAccessException) { keepStatus = true; SetStatus("Sem permissão para atualizar nesta pasta. Mova o launcher para Documentos ou Área de Trabalho."); }
                        catch (Exception ex) { keepStatus = true; SetStatus("Falha ao atualizar o launcher: " + ex.Message); Log.Write("update: " + ex); }
                    }

                    // Without a flash entry in the manifest, flashReady keeps its earlier value,
                    // which is false at startup.
                    var fl = Net.Obj(m, "flash");
                    if (fl != null) EnsureFlash(fl, false);
                }
                else flashReady = File.Exists(Settings.FlashPath);

                // Called synchronously here, which is why the timer skips its own poll while
                // updating is true.
                CheckServerStatus();
                // A "Sem conexão" or failed-update message is kept instead of being replaced by
                // "ready", so the player still sees that the manifest could not be fetched or the
                // update failed. A flag is used because the label may not show that message yet:
                // SetStatus only queues it for the UI thread. After an update, the ready message
                // is the update's, which the checks above have overwritten.
                if (flashReady && !keepStatus) SetStatus(justUpdated ? "Launcher atualizado para a versão " + Updater.Current + "." : "Pronto para jogar.");
                SetProgress(100);
            }
            finally
            {
                // Cleared before the queued UI callback runs, so UpdatePlayButton inside the
                // callback sees updating as false.
                updating = false;
                Ui(delegate
                {
                    btnLogin.Enabled = true;
                    UpdatePlayButton();
                    // Auto login runs once and only when the Flash Player is ready. With a saved
                    // password it logs in and goes on to play; otherwise it asks for the password.
                    if (autoUser != null && flashReady)
                    {
                        autoUser = null;
                        // Volta de uma troca de conta: já salvou a senha da anterior.
                        if (txtPass.Text.Length > 0) { autoPlayPending = true; DoLogin(false); }
                        else { SetStatus("Digite a senha de " + cmbUser.Text + " para entrar."); txtPass.Focus(); }
                    }
                });
            }
        }

        /// <summary>
        /// Makes sure the Flash Player at Settings.FlashPath matches the manifest hash, in three
        /// steps. First it trusts the saved hash and file stamp unless force is set, then it
        /// rehashes an existing file, and only then it downloads. It returns true when the file
        /// ends up usable, and records hash and stamp so the next start can take the first step.
        /// </summary>
        bool EnsureFlash(Dictionary<string, object> flash, bool force)
        {
            string path = Settings.FlashPath, sha = Net.Str(flash, "sha256");
            // The quick path needs all three conditions: no force, the same saved hash, and a file
            // stamp equal to the one saved after the last check.
            bool cached = !force && File.Exists(path) &&
                          string.Equals(cfg.FlashSha, sha, StringComparison.OrdinalIgnoreCase) &&
                          cfg.FlashStamp == Settings.Stamp(path);
            if (cached) { flashReady = true; return true; }

            if (File.Exists(path))
            {
                SetStatus("Conferindo os arquivos do Flash Player...");
                // Even with force, a file that still hashes to the manifest value is kept without
                // downloading.
                if (string.Equals(Net.Sha256(path), sha, StringComparison.OrdinalIgnoreCase))
                {
                    cfg.FlashSha = sha; cfg.FlashStamp = Settings.Stamp(path); cfg.Save();
                    flashReady = true; return true;
                }
                Log.Write("Flash Player com SHA-256 diferente do manifest: baixando de novo");
            }

            SetStatus("Baixando o Flash Player...");
            try
            {
                Net.Download(Net.Absolute(cfg.Server, Net.Str(flash, "url")), path, sha,
                    delegate (int p, long done, long total)
                    {
                        SetProgress(p);
                        // Sizes are bytes divided by 1048576. For example, 5242880 bytes done of
                        // 15728640 shows "5.0 de 15.0 MB".
                        SetStatus(string.Format("Baixando o Flash Player... {0}% ({1:0.0} de {2:0.0} MB)", p, done / 1048576.0, total / 1048576.0));
                    });
                cfg.FlashSha = sha; cfg.FlashStamp = Settings.Stamp(path); cfg.Save();
                flashReady = true;
                return true;
            }
            catch (Exception ex)
            {
                // After a failed download, readiness falls back to whether any file exists at the
                // path.
                flashReady = File.Exists(path);
                SetStatus("Não foi possível baixar o Flash Player: " + Net.Friendly(ex));
                Log.Write("download flash: " + ex);
                return false;
            }
        }

        /// <summary>
        /// Polls the status endpoint, times the round trip and rewrites the server line. Any
        /// failure shows the server as unavailable.
        /// </summary>
        void CheckServerStatus()
        {
            try
            {
                Stopwatch sw = Stopwatch.StartNew();
                var status = Net.GetJson(cfg.Server + "/api/launcher/status", 8000);
                // The ping covers the whole GetJson call, not just network latency.
                long ping = sw.ElapsedMilliseconds;
                bool online = false;
                var names = new List<string>();
                foreach (object o in Net.List(status, "servers"))
                {
                    var d = o as Dictionary<string, object>;
                    if (d == null) continue;
                    // A server counts as up only when its online value reads as the text "True".
                    // The overall state is online if any one server is up.
                    bool up = Net.Str(d, "online") == "True";
                    online |= up;
                    names.Add(Net.Str(d, "name") + (up ? " online" : " em manutenção"));
                }
                string accounts = Net.Str(status, "accounts");
                Ui(delegate
                {
                    lblServer.Text = "● " + string.Join("  ·  ", names.ToArray()) +
                                     (accounts.Length > 0 ? "   ·   " + accounts + " contas" : "") + "   ·   ping " + ping + " ms";
                    // Green when a server is up and the ping is under 150 ms, yellow when one is
                    // up at 150 ms or more, red when none is up. For example, 90 ms with one
                    // server up is green.
                    lblServer.ForeColor = online ? (ping < 150 ? Color.FromArgb(90, 210, 140) : Color.FromArgb(240, 200, 90)) : Color.FromArgb(255, 120, 110);
                });
            }
            catch { Ui(delegate { lblServer.Text = "● servidor indisponível"; lblServer.ForeColor = Color.FromArgb(255, 120, 110); }); }
        }

        /// <summary>
        /// Fills the three news slots from the manifest list. A missing entry, or one that is not
        /// an object, leaves its slot blank.
        /// </summary>
        void ShowNews(ArrayList news)
        {
            Ui(delegate
            {
                for (int i = 0; i < 3; i++)
                {
                    var d = i < news.Count ? news[i] as Dictionary<string, object> : null;
                    newsTitle[i].Text = d == null ? "" : Net.Str(d, "title");
                    newsText[i].Text = d == null ? "" : Net.Str(d, "text");
                }
            });
        }

        // ------------------------------------------------------------ login
        LoginResult LoginApi(string user, string pass)
        {
            int status;
            var body = new Dictionary<string, string> { { "userName", user }, { "password", pass } };
            var m = Net.PostJson(cfg.Server + "/api/launcher/login", body, out status);
            if (status == 429) throw new Exception("Muitas tentativas. Aguarde alguns minutos.");
            if (Net.Str(m, "ok") != "True")
                throw new Exception(Net.Str(m, "error").Length > 0 ? Net.Str(m, "error") : "Não foi possível entrar (HTTP " + status + ").");
            var r = new LoginResult { UserName = Net.Str(m, "userName") };
            foreach (object o in Net.List(m, "servers"))
            {
                var d = o as Dictionary<string, object>;
                if (d == null) continue;
                int lvl, id;
                // A level or id that cannot be parsed becomes 0.
                int.TryParse(Net.Str(d, "level"), out lvl); int.TryParse(Net.Str(d, "id"), out id);
                r.Servers.Add(new GameServer { Id = id, Name = Net.Str(d, "name"), Character = Net.Str(d, "character"), Level = lvl, Online = Net.Str(d, "online") == "True", Play = Net.Str(d, "play") });
            }
            return r;
        }

        /// <summary>
        /// Runs the login on a worker thread. thenPlay means the play button started it, and a
        /// successful login goes on to StartGame.
        /// </summary>
        void DoLogin(bool thenPlay)
        {
            string user = cmbUser.Text.Trim();
            // When playing, the session password is reused if the name is unchanged, so playing
            // does not depend on the login field.
            string pass = (thenPlay && sessionPassword.Length > 0 && user == sessionUser) ? sessionPassword : txtPass.Text;
            if (user.Length == 0 || pass.Length == 0) { lblError.Text = "Preencha usuário e senha."; return; }
            lblError.Text = "";
            btnLogin.Enabled = false; btnPlay.Enabled = false;
            SetStatus(thenPlay ? "Preparando o jogo..." : "Entrando...");

            // Server to select after login: the one chosen in the list when playing, else the
            // account's last saved server, else −1.
            int selected = (thenPlay && cmbServers.SelectedItem is GameServer) ? ((GameServer)cmbServers.SelectedItem).Id : -1;
            if (selected < 0) { Account prev = cfg.Find(user); if (prev != null) selected = prev.LastServer; }

            // Read here on the UI thread, because the worker below only reaches controls through
            // Ui.
            bool remember = chkRemember.Checked;
            new Thread(delegate ()
            {
                try
                {
                    LoginResult res = LoginApi(user, pass);
                    Ui(delegate
                    {
                        sessionUser = user; sessionPassword = pass;
                        cfg.User = user; cfg.Remember = remember;
                        // The account's last server is read before SaveAccount and written back
                        // onto the returned account, so saving the password keeps it.
                        int last = cfg.Find(user) != null ? cfg.Find(user).LastServer : -1;
                        cfg.SaveAccount(user, remember ? pass : "").LastServer = last;
                        cfg.Save();
                        // New names go to the top of the list.
                        if (!cmbUser.Items.Contains(user)) cmbUser.Items.Insert(0, user);

                        servers = res.Servers;
                        lblHello.Text = "Olá, " + res.UserName + "!";
                        cmbServers.Items.Clear();
                        foreach (GameServer s in servers) cmbServers.Items.Add(s);
                        // Prefers the wanted server if it has a play value, else the first server
                        // that has one; if neither exists, index 0 is selected. With servers 3 (no
                        // play value), 5 and 7 and a wanted id of 3, the choice falls through to
                        // server 5.
                        int idx = servers.FindIndex(delegate (GameServer x) { return x.Id == selected && !string.IsNullOrEmpty(x.Play); });
                        if (idx < 0) idx = servers.FindIndex(delegate (GameServer x) { return !string.IsNullOrEmpty(x.Play); });
                        if (cmbServers.Items.Count > 0) cmbServers.SelectedIndex = Math.Max(0, idx);

                        pnlLogin.Visible = false; pnlPlay.Visible = true;
                        AcceptButton = btnPlay;
                        // If the Flash Player is not ready, the current status text is kept, so a
                        // download error stays visible.
                        SetStatus(flashReady ? "Pronto para jogar." + (Net.IsSecure(cfg.Server) ? "" : "  (aviso: servidor sem HTTPS)") : lblStatus.Text);
                        Log.Write("Login ok: " + user + " (" + servers.Count + " servidores)");
                        // autoPlayPending covers the auto login from CheckAll, which calls
                        // DoLogin(false).
                        if (thenPlay || autoPlayPending)
                        {
                            autoPlayPending = false;
                            StartGame();
                        }
                    });
                }
                catch (Exception ex)
                {
                    Log.Write("Login falhou (" + user + "): " + ex.Message);
                    Ui(delegate
                    {
                        autoPlayPending = false;
                        // A failure while playing is reported only in the status line, and the
                        // play panel stays as it is.
                        if (thenPlay)
                        {
                            SetStatus("Não foi possível abrir o jogo: " + Net.Friendly(ex));
                            return;
                        }
                        lblError.Text = ex is WebException ? "Servidor indisponível: " + Net.Friendly(ex) : ex.Message;
                        SetStatus("Não conectado.");
                    });
                }
                finally
                {
                    // Login stays disabled if CheckAll is still running.
                    Ui(delegate { btnLogin.Enabled = !updating; UpdatePlayButton(); });
                }
            }) { IsBackground = true }.Start();
        }

        /// <summary>
        /// Brings the launcher back from hidden or minimized and returns to the login panel. Game
        /// windows reach it through ShowLauncherRequested.
        /// </summary>
        void ShowLogin()
        {
            Show();
            if (WindowState == FormWindowState.Minimized) WindowState = FormWindowState.Normal;
            Activate();
            pnlPlay.Visible = false; pnlLogin.Visible = true;
            AcceptButton = btnLogin;
            cmbUser.Focus();
        }

        /// <summary>
        /// Play needs all of these: CheckAll not running, the Flash Player ready, a selected server
        /// with a play value, and a character. A server without a character shows "CRIE UM
        /// PERSONAGEM" and stays disabled.
        /// </summary>
        void UpdatePlayButton()
        {
            var sel = cmbServers.SelectedItem as GameServer;
            btnPlay.Enabled = !updating && flashReady && sel != null && !string.IsNullOrEmpty(sel.Play);
            btnPlay.Text = sel != null && string.IsNullOrEmpty(sel.Character) ? "CRIE UM PERSONAGEM" : "JOGAR";
            if (sel != null && string.IsNullOrEmpty(sel.Character)) btnPlay.Enabled = false;
        }

        /// <summary>
        /// Always logs in again before starting, so the game gets play parameters from a fresh
        /// login.
        /// </summary>
        void Play() { DoLogin(true); }

        /// <summary>
        /// Quick check before launch. A stamp equal to the saved one is accepted. Otherwise the
        /// file is rehashed against the saved hash, and a match refreshes the stored stamp.
        /// </summary>
        bool FlashIntact()
        {
            string path = Settings.FlashPath;
            if (!File.Exists(path)) return false;
            if (cfg.FlashStamp == Settings.Stamp(path)) return true;
            bool same = string.Equals(Net.Sha256(path), cfg.FlashSha, StringComparison.OrdinalIgnoreCase);
            if (same) { cfg.FlashStamp = Settings.Stamp(path); cfg.Save(); }
            return same;
        }

        // A janela do jogo é do launcher: volta pro login ou troca de conta sem pegar a do Flash.
        void StartGame()
        {
            // Reads the selection again, since it can differ from the one when the login began.
            GameServer s = cmbServers.SelectedItem as GameServer;
            if (s == null || string.IsNullOrEmpty(s.Play)) return;
            if (!File.Exists(Settings.FlashPath)) { SetStatus("Flash Player não encontrado. Reabra o launcher para baixar."); return; }
            if (!FlashIntact())
            {
                Log.Write("flashplayer.exe alterado: jogo bloqueado ate verificar");
                SetStatus("O Flash Player foi alterado neste PC. Use Configurações > Verificar arquivos.");
                return;
            }
            // Applied before each launch while the setting is on.
            if (cfg.SuppressFlashDialogs) FlashDebugConfig.SuppressDialogs();
            try
            {
                // Storing the chosen server as the account's last server lets the next login
                // preselect it.
                Account mine = cfg.Find(sessionUser);
                if (mine != null && mine.LastServer != s.Id) { mine.LastServer = s.Id; cfg.Save(); }

                // Each launch gets its own window holding the session credentials and the server,
                // so several accounts or servers can run side by side.
                var game = new GameWindow(cfg, sessionUser, sessionPassword, s);
                game.ReloadRequested += ReloadGame;
                game.ShowLauncherRequested += delegate { ShowLogin(); };
                game.SettingsRequested += delegate (GameWindow w) { ShowSettings(w); };
                game.DiagnosticsRequested += delegate (GameWindow w) { ExportDiagnostics(w); };
                game.Activated += delegate { UpdateDiscord(game); };
                // When the last game closes, Discord presence is cleared and the launcher
                // reappears if it was hidden. Otherwise presence moves to the most recently added
                // remaining game.
                game.FormClosed += delegate
                {
                    games.Remove(game);
                    Log.Write("Jogo fechado: " + game.Text);
                    if (games.Count == 0)
                    {
                        discord.Clear();
                        if (cfg.MinimizeOnPlay) { Show(); WindowState = FormWindowState.Normal; }
                        Activate();
                        SetStatus("Jogo fechado.");
                    }
                    else UpdateDiscord(games[games.Count - 1]);
                };
                games.Add(game);
                game.Show();
                // The window is shown before the game is launched in it.
                game.Launch(s.Play);
                Log.Write("Jogo aberto: " + sessionUser + " em " + s.Name);
                UpdateDiscord(game);
                SetStatus("Jogo aberto: " + s.Name + (string.IsNullOrEmpty(s.Character) ? "" : " - " + s.Character));
                if (cfg.MinimizeOnPlay) Hide();
            }
            catch (Exception ex) { SetStatus("Não foi possível abrir o Flash Player: " + ex.Message); Log.Write("StartGame: " + ex); }
        }

        // Ctrl+F5: confere se seguimos válidos, refaz parâmetros e recarrega o jogo na MESMA janela.
        void ReloadGame(GameWindow g)
        {
            new Thread(delegate ()
            {
                try
                {
                    LoginResult r = LoginApi(g.User, g.Password);
                    GameServer s = r.Servers.Find(delegate (GameServer x) { return x.Id == g.Server.Id; });
                    if (s == null || string.IsNullOrEmpty(s.Play))
                        throw new Exception("o servidor " + g.Server.Name + " não está disponível agora.");
                    // The window may have closed while the login was running.
                    Ui(delegate { if (!g.IsDisposed) g.Restart(s.Play); });
                }
                catch (Exception ex)
                {
                    Log.Write("Recarregar falhou: " + ex.Message);
                    Ui(delegate { if (!g.IsDisposed) g.ShowWait("Não foi possível recarregar: " + Net.Friendly(ex) + "\nTente Ctrl+F5 de novo."); });
                }
            }) { IsBackground = true }.Start();
        }

        // ------------------------------------------------------------ discord
        void UpdateDiscord(GameWindow g)
        {
            if (!cfg.Discord || string.IsNullOrEmpty(discordAppId)) { discord.Clear(); return; }
            GameServer s = g.Server;
            string details = string.IsNullOrEmpty(s.Character) ? "" : s.Character + (s.Level > 0 ? " · nível " + s.Level : "");
            // A local server address is not passed on.
            discord.Set(discordAppId, "Servidor " + s.Name, details, g.StartedUnix,
                Net.IsLocal(cfg.Server) ? null : cfg.Server);
        }

        void OpenSite(string path) { try { Process.Start(cfg.Server.TrimEnd('/') + path); } catch { } }
        void OpenShotsFolder() { try { Directory.CreateDirectory(Settings.ShotsDir); Process.Start("explorer.exe", "\"" + Settings.ShotsDir + "\""); } catch { } }
        /// <summary>
        /// Works only after a login; the status line shows whatever message Shortcuts.Create
        /// returns.
        /// </summary>
        void CreateShortcut() { if (sessionUser.Length > 0) SetStatus(Shortcuts.Create(sessionUser, cfg)); }

        /// <summary>
        /// Refused while games are open. After confirmation it deletes the Flash shared-object
        /// folders for the local hosts and the server's host. It then runs the RunDll32 cache
        /// command, waiting up to 30 seconds, and reports how many files were removed.
        /// </summary>
        void ClearFlashCache()
        {
            if (games.Count > 0) { SetStatus("Feche o jogo antes de limpar o cache."); return; }
            if (MessageBox.Show(this, "Limpar o cache do jogo?\n\nOs arquivos do jogo serão baixados de novo na próxima vez que abrir (demora um pouco mais uma vez).",
                "Limpar cache", MessageBoxButtons.OKCancel, MessageBoxIcon.Question) != DialogResult.OK) return;
            int removed = 0;
            try
            {
                // Shared objects sit under a first-level folder here and then in one folder per
                // host. Every wanted host is checked in each first-level folder.
                string shared = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Macromedia", "Flash Player", "#SharedObjects");
                var wanted = new List<string> { "127.0.0.1", "localhost", "#localhost" };
                // A server address that is not a valid URI just leaves its host out of the list.
                try { wanted.Add(new Uri(cfg.Server).Host); } catch { }
                if (Directory.Exists(shared))
                    foreach (string serverDir in Directory.GetDirectories(shared))
                        foreach (string host in wanted)
                        {
                            string d = Path.Combine(serverDir, host);
                            if (!Directory.Exists(d)) continue;
                            // Files are counted before the delete. A folder whose delete fails is
                            // skipped, though its count may already have been added.
                            try { removed += Directory.GetFiles(d, "*", SearchOption.AllDirectories).Length; Directory.Delete(d, true); }
                            catch { }
                        }
                // Cache do Flash (navegador embutido) - a partida local do jogo fica em SharedObjects, não aqui.
                using (Process clear = Process.Start(new ProcessStartInfo("RunDll32.exe", "InetCpl.cpl,ClearMyTracksByProcess 8") { UseShellExecute = false, CreateNoWindow = true }))
                    clear.WaitForExit(30000);
                SetStatus("Cache limpo (" + removed + " arquivos do jogo). Abra o jogo de novo.");
                Log.Write("Cache limpo: " + removed + " arquivos");
            }
            catch (Exception ex) { SetStatus("Não foi possível limpar o cache: " + ex.Message); }
        }

        /// <summary>
        /// Re-checks files on a worker thread. It forces EnsureFlash past its quick step. When the
        /// manifest's launcher version equals the running one, it also hashes the running
        /// executable against the manifest value.
        /// </summary>
        void VerifyFiles()
        {
            SetStatus("Verificando os arquivos...");
            new Thread(delegate ()
            {
                try
                {
                    var m = Net.GetManifest(cfg.Server);
                    var fl = Net.Obj(m, "flash");
                    // A manifest without a flash entry counts as a problem.
                    bool ok = fl != null && EnsureFlash(fl, true);
                    var l = Net.Obj(m, "launcher");
                    // Label só com a versão não é prova: compara o binário em uso com o hash do manifest.
                    string extra = "";
                    if (l != null && Net.Str(l, "version") == Updater.Current)
                        extra = string.Equals(Net.Sha256(Application.ExecutablePath), Net.Str(l, "sha256"), StringComparison.OrdinalIgnoreCase)
                            ? " Launcher original."
                            : " ATENÇÃO: este launcher difere do oficial; baixe de novo pelo site.";
                    SetProgress(100);
                    SetStatus((ok ? "Arquivos verificados: Flash Player OK." : "Flash Player com problema (veja acima).") + extra);
                    Log.Write("Verificar arquivos: flash=" + ok + extra);
                }
                catch (Exception ex) { SetStatus("Não foi possível verificar: " + Net.Friendly(ex)); Log.Write("verificar: " + ex.Message); }
                finally { Ui(UpdatePlayButton); }
            }) { IsBackground = true }.Start();
        }

        /// <summary>
        /// Opens the settings dialog owned by the launcher; the overload below is also called with
        /// a game window as owner.
        /// </summary>
        void ShowSettings() { ShowSettings(this); }
        /// <summary>
        /// Modal dialog. Changes are written to cfg only on Salvar, then applied to every open game
        /// and to Discord presence.
        /// </summary>
        void ShowSettings(IWin32Window owner)
        {
            using (var f = new Form { Text = "Configurações", ClientSize = new Size(460, 414), FormBorderStyle = FormBorderStyle.FixedDialog, MaximizeBox = false, MinimizeBox = false, StartPosition = FormStartPosition.CenterParent, Font = Font })
            {
                var chkDlg = new CheckBox { Text = "Esconder janelas de erro do Flash Player (recomendado)", Checked = cfg.SuppressFlashDialogs, AutoSize = true, Location = new Point(16, 16) };
                var chkMin = new CheckBox { Text = "Esconder o launcher enquanto joga", Checked = cfg.MinimizeOnPlay, AutoSize = true, Location = new Point(16, 40) };
                var chkDiscord = new CheckBox { Text = "Mostrar no Discord que estou jogando" + (discordAppId.Length == 0 ? " (servidor sem Discord)" : ""),
                    Checked = cfg.Discord, AutoSize = true, Location = new Point(16, 64) };
                var chkPrio = new CheckBox { Text = "Dar prioridade ao jogo no Windows (mais fluido em PCs fracos)", Checked = cfg.HighPriority, AutoSize = true, Location = new Point(16, 88) };
                f.Controls.Add(new Label { Text = "Qualidade gráfica do Flash:", AutoSize = true, Location = new Point(16, 128) });
                // Stored quality values, in the same order as the combo entries; "" means the
                // game's default.
                var qualities = new[] { "", "high", "medium", "low" };
                var cmb = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Location = new Point(16, 148), Size = new Size(428, 24) };
                cmb.Items.AddRange(new object[] { "Padrão do jogo", "Alta (mais bonito)", "Média", "Baixa (mais rápido em PCs fracos)" });
                // An unknown saved value gives an IndexOf of −1, which falls back to entry 0.
                cmb.SelectedIndex = Math.Max(0, Array.IndexOf(qualities, cfg.Quality));
                var btnVerify = new Button { Text = "Verificar arquivos", Location = new Point(16, 188), Size = new Size(138, 30) };
                // Verification runs on its own thread, so the dialog closes right away.
                btnVerify.Click += delegate { VerifyFiles(); f.Close(); };
                var btnDiag = new Button { Text = "Exportar diagnóstico", Location = new Point(160, 188), Size = new Size(142, 30) };
                btnDiag.Click += delegate { ExportDiagnostics(f); };
                var btnLogs = new Button { Text = "Abrir pasta de logs", Location = new Point(308, 188), Size = new Size(136, 30) };
                btnLogs.Click += delegate { try { Directory.CreateDirectory(Log.Dir); Process.Start("explorer.exe", "\"" + Log.Dir + "\""); } catch { } };
                var btnUnin = new Button { Text = "Desinstalar o PeldaNia...", Location = new Point(16, 224), Size = new Size(200, 30), Enabled = Installer.IsInstalledCopy };
                // A confirmed uninstall closes the dialog and then the launcher.
                btnUnin.Click += delegate { if (Installer.Uninstall(f)) { f.Close(); Close(); } };
                var info = new Label
                {
                    Text = "Atalhos no jogo: Ctrl+F12 captura de tela (salva em Imagens\\PeldaNia) · Ctrl+F8 som · Ctrl+F5 recarregar · Ctrl+F11 tela cheia. " +
                           "Botão Opções na barra do jogo: qualidade, régua, foco automático, sempre no topo e mais.\n\nVersão " + Updater.Current + (Installer.IsInstalledCopy ? "  ·  instalado" : "  ·  sem instalar (portátil)"),
                    ForeColor = Color.DimGray, Location = new Point(16, 270), Size = new Size(428, 88)
                };
                var ok = new Button { Text = "Salvar", DialogResult = DialogResult.OK, Location = new Point(278, 372), Size = new Size(80, 30) };
                var cancel = new Button { Text = "Cancelar", DialogResult = DialogResult.Cancel, Location = new Point(364, 372), Size = new Size(80, 30) };
                f.Controls.AddRange(new Control[] { chkDlg, chkMin, chkDiscord, chkPrio, cmb, btnVerify, btnDiag, btnLogs, btnUnin, info, ok, cancel });
                f.AcceptButton = ok; f.CancelButton = cancel;
                // Cancelling or closing the dialog leaves every setting as it was.
                if (f.ShowDialog(owner) != DialogResult.OK) return;
                cfg.SuppressFlashDialogs = chkDlg.Checked;
                cfg.MinimizeOnPlay = chkMin.Checked;
                cfg.Discord = chkDiscord.Checked;
                cfg.HighPriority = chkPrio.Checked;
                cfg.Quality = qualities[Math.Max(0, cmb.SelectedIndex)];
                cfg.Save();
                // Settings take effect in running games at once.
                foreach (GameWindow g in games) { g.ApplyQuality(); g.ApplyPriority(); }
                if (games.Count > 0) UpdateDiscord(games[games.Count - 1]); else discord.Clear();
            }
        }

        /// <summary>
        /// Builds the diagnostics archive, tells the user where it was saved and selects it in
        /// Explorer. Failures appear in a warning box owned by the given window.
        /// </summary>
        void ExportDiagnostics(IWin32Window owner)
        {
            try
            {
                string zip = Diagnostics.Export(cfg, discordAppId.Length > 0);
                Log.Write("Diagnostico exportado: " + zip);
                MessageBox.Show(owner, "Diagnóstico salvo na área de trabalho:\n\n" + Path.GetFileName(zip) +
                    "\n\nContém os logs do launcher e do Flash e dados do sistema. Não contém senhas.\nEnvie este arquivo ao suporte do PeldaNia.",
                    "Exportar diagnóstico", MessageBoxButtons.OK, MessageBoxIcon.Information);
                // An Explorer failure is ignored, since the file is already saved.
                try { Process.Start("explorer.exe", "/select,\"" + zip + "\""); } catch { }
            }
            catch (Exception ex) { MessageBox.Show(owner, "Não foi possível exportar o diagnóstico: " + ex.Message, "Exportar diagnóstico", MessageBoxButtons.OK, MessageBoxIcon.Warning); }
        }
    }
}
