using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace PeldaNia.Tests
{
    // The game window's jobs, opened from the launcher's JOGAR with the Flash Player stand-in.
    [Collection("launcher")]
    public class GameWindowTests : IDisposable
    {
        /// <summary>
        /// xUnit builds a new instance for each test and disposes it afterwards, so the next test
        /// starts with no launcher or game window open and with the server data copied back from
        /// stubs/server.json.
        /// </summary>
        public void Dispose() { Env.CloseAll(); Env.ResetData(); }

        /// <summary>
        /// Read on the UI thread each time, because a reload or reopen puts a new Process in the
        /// field.
        /// </summary>
        static Process Flash(GameWindow g) { return Ui.Get(() => Ui.Field<Process>(g, "flash")); }
        static ContextMenuStrip Menu(GameWindow g) { return Ui.Field<ContextMenuStrip>(g, "menu"); }
        static void MenuClick(GameWindow g, string text) { Ui.Do(() => Ui.MenuItem(Menu(g), text).PerformClick()); }
        /// <summary>
        /// Text of the first Label anywhere under the host panel, or "" when there is none; the
        /// reload tests find the message shown in place of the player here.
        /// </summary>
        static string Waiting(GameWindow g) { return Ui.Get(() => Ui.All(Ui.Field<Panel>(g, "host")).OfType<Label>().Select(l => l.Text).FirstOrDefault() ?? ""); }

        [Fact]
        public void PlayOpensTheGameAndHidesTheLauncherUntilItCloses()
        {
            // An mm.cfg in the user profile with the suppress flag at 0; the assertion further
            // down expects starting a game to rewrite that line to 1 and keep the other line and
            // the order.
            string mmcfg = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "mm.cfg");
            File.WriteAllLines(mmcfg, new[] { "TraceOutputFileEnable=1", "SuppressDebuggerExceptionDialogs=0" });
            // MinimizeOnPlay is on so the launcher is hidden while the game runs and shown again
            // when it closes.
            Env.Fresh(s => s.MinimizeOnPlay = true);
            MainForm f = Env.Start();
            GameWindow g = Env.Play(f);
            Assert.Equal("PeldaNia - Aurora - AnaCanhao", Ui.Get(() => g.Text));
            // The player is started with the game URL for server 1 and the account ana.
            Assert.Contains("/jogo/1?user=ana&key=", Flash(g).StartInfo.Arguments);
            Assert.Equal(Settings.FlashPath, Flash(g).StartInfo.FileName);
            Assert.False(Flash(g).HasExited);
            Assert.Equal(1, Settings.Load().Find("ana").LastServer);
            Assert.Equal(new[] { "TraceOutputFileEnable=1", "SuppressDebuggerExceptionDialogs=1" }, File.ReadAllLines(mmcfg));
            Assert.False(Ui.Get(() => f.Visible));

            // Kept before closing, since the window's field may change as it shuts down.
            Process player = Flash(g);
            Ui.Do(() => g.Close());
            // Checked right after Close returns: the window stops its player before the call ends.
            Assert.True(player.HasExited);
            Assert.True(Ui.Get(() => f.Visible));
            Assert.Equal("Jogo fechado.", Env.Status(f));
        }

        [Fact]
        public void ClosingTheLauncherWithTwoGamesAsksFirst()
        {
            Env.Fresh();
            MainForm f = Env.Start();
            GameWindow a = Env.Play(f), b = Env.Play(f);
            Assert.NotSame(a, b);
            // Posted, not invoked: the close shows a modal question and the UI thread stays inside
            // it until Answer replies.
            Ui.Post(() => f.Close());
            // Answering No cancels the close, and both games stay open.
            Assert.StartsWith("Há 2 jogo(s) aberto(s).", Ui.Answer(DialogResult.No));
            Assert.Equal(2, Env.Games(f).Count);
            Ui.Post(() => f.Close());
            Ui.Answer(DialogResult.Yes);
            // Either outcome counts as closed, as the launcher may be disposed or only hidden.
            Ui.WaitFor(() => f.IsDisposed || !f.Visible, "launcher fechado");
            Assert.True(Ui.Get(() => a.IsDisposed && b.IsDisposed));
        }

        [Fact]
        public void ReloadRestartsThePlayerOrSaysWhyNot()
        {
            Env.Fresh();
            GameWindow g = Env.Play(Env.Start());
            Process first = Flash(g);
            // Waits until the field holds a process that is not the first one, since the restart
            // is not immediate.
            MenuClick(g, "Recarregar o jogo");
            Ui.WaitFor(() => { Process p = Ui.Field<Process>(g, "flash"); return p != null && p != first; }, "novo player");
            Assert.True(first.HasExited);
            // The restart builds its arguments again, and they are expected to differ from the
            // first launch's.
            Assert.NotEqual(first.StartInfo.Arguments, Flash(g).StartInfo.Arguments);

            // Ctrl+F5 this time, as the registered hotkey reaches the window.
            Env.EditData(d => ((System.Collections.Generic.Dictionary<string, object>)((object[])d["servers"])[0])["online"] = false);
            // WndProc is protected, so it is called by reflection; id 3 is the id this test
            // expects the window to use for Ctrl+F5.
            Ui.Do(() => Ui.Call(g, "WndProc", Message.Create(g.Handle, Win32.WM_HOTKEY, (IntPtr)3, IntPtr.Zero)));
            Ui.WaitFor(() => Waiting(g).StartsWith("Não foi possível recarregar"), "motivo");
            Assert.Contains("o servidor Aurora não está disponível agora.", Waiting(g));
        }

        [Fact]
        public void APlayerThatClosesOnItsOwnOffersToReopen()
        {
            Env.Fresh();
            MainForm f = Env.Start();
            GameWindow g = Env.Play(f);
            Process first = Flash(g);
            first.Kill();
            Assert.Contains("O jogo fechou inesperadamente", Ui.Answer(DialogResult.Yes));
            Ui.WaitFor(() => { Process p = Ui.Field<Process>(g, "flash"); return p != null && p != first; }, "reaberto");

            // The second time the answer is No, so the window closes and leaves the launcher's
            // list of games.
            Flash(g).Kill();
            Ui.Answer(DialogResult.No);
            Ui.WaitFor(() => g.IsDisposed, "janela fechada");
            Assert.Empty(Env.Games(f));
        }

        [Fact]
        public void ScreenshotSavesThePictureOfTheGame()
        {
            Env.Fresh();
            GameWindow g = Env.Play(Env.Start());
            // Snapshot of the existing files, so Except leaves exactly the new capture and Single
            // fails on none or several.
            string[] before = Directory.Exists(Settings.ShotsDir) ? Directory.GetFiles(Settings.ShotsDir) : new string[0];
            MenuClick(g, "Captura de tela");
            string shot = Directory.GetFiles(Settings.ShotsDir, "PeldaNia_*.png").Except(before).Single();
            // The capture is 1000 by 600 pixels; disposing the image releases the file.
            using (var img = Image.FromFile(shot)) Assert.Equal(new Size(1000, 600), img.Size);
            // The result message goes to a private field of the window's title bar, not to the
            // launcher's status line.
            Assert.Equal("Captura salva: " + Path.GetFileName(shot), Ui.Get(() => Ui.Field<string>(Ui.Field<TitleBar>(g, "bar"), "status")));
        }

        [Fact]
        public void MuteRulerAndFullScreenFollowTheirSettings()
        {
            Env.Fresh();
            GameWindow g = Env.Play(Env.Start());
            // Mute is saved at once, mirrored in both the tool button and the menu item, and
            // written to the launcher log.
            Ui.Do(() => Ui.Click(Ui.Field<ToolButton>(g, "bMute")));
            Assert.True(Settings.Load().Muted);
            Assert.True(Ui.Get(() => Ui.Field<ToolButton>(g, "bMute").Checked && Ui.Field<ToolStripMenuItem>(g, "miMute").Checked));
            Assert.Contains("Som: ", Env.LogText());

            int height = Ui.Get(() => g.ClientSize.Height);
            MenuClick(g, "Mostrar régua inferior");
            RulerBar ruler = Ui.Field<RulerBar>(g, "ruler");
            // Showing the ruler makes the window 30 pixels taller, and hiding it gives the height
            // back.
            Assert.Equal(height + 30, Ui.Get(() => g.ClientSize.Height));
            Assert.True(Ui.Get(() => ruler.Visible && Settings.Load().ShowRuler));
            // Read in the same UI call: the window's 40 ms tracking moves the ruler's cursor too.
            Assert.Equal("3,5", Ui.Get(() => { Ui.Call(ruler, "OnMouseDown", new MouseEventArgs(MouseButtons.Left, 1, 100, 10, 0)); ruler.SetMouse(450); return ruler.DistanceText; }));
            MenuClick(g, "Mostrar régua inferior");
            Assert.Equal(height, Ui.Get(() => g.ClientSize.Height));

            Rectangle normal = Ui.Get(() => g.Bounds);
            Ui.Do(() => Ui.Click(Ui.Field<ToolButton>(g, "bFull")));
            // In full screen the window covers the whole monitor it is on.
            Assert.Equal(Ui.Get(() => Screen.FromControl(g).Bounds), Ui.Get(() => g.Bounds));
            Panel stage = Ui.Field<Panel>(g, "stage");
            // The 1000-pixel stage is centred: on a 1920-pixel-wide client, Left is (1920 - 1000)
            // / 2 = 460.
            Assert.Equal(Ui.Get(() => (g.ClientSize.Width - 1000) / 2), Ui.Get(() => stage.Left));
            TitleBar bar = Ui.Field<TitleBar>(g, "bar");
            // A double click (click count 2) on the title bar leaves full screen and restores the
            // bounds saved before it.
            Ui.Do(() => Ui.Call(bar, "OnDrag", bar, new MouseEventArgs(MouseButtons.Left, 2, 10, 10, 0)));
            Assert.Equal(normal, Ui.Get(() => g.Bounds));
        }

        [Fact]
        public void MenuSwitchesAndQualityAreSaved()
        {
            Env.Fresh();
            MainForm f = Env.Start();
            GameWindow g = Env.Play(f);
            MenuClick(g, "Sempre no topo");
            MenuClick(g, "Foco automático");
            // The third quality item is expected to save Quality as "low".
            Ui.Do(() => Ui.MenuItem(Menu(g), "Qualidade gráfica").DropDownItems[2].PerformClick());
            Settings s = Settings.Load();
            Assert.True(s.AlwaysOnTop && !s.AutoFocus && s.Quality == "low");
            Assert.True(Ui.Get(() => g.TopMost && Ui.Field<ToolStripMenuItem>(g, "miTop").Checked && !Ui.Field<ToolStripMenuItem>(g, "miFocus").Checked));
            Assert.True(Ui.Get(() => Ui.Field<ToolStripMenuItem[]>(g, "miQuality")[2].Checked));

            // Posted because the settings dialog is modal and blocks the UI thread until Salvar
            // closes it.
            Ui.Post(() => Ui.MenuItem(Menu(g), "Configurações do launcher...").PerformClick());
            Form dlg = Ui.WaitForm(x => x.Text == "Configurações", "configurações");
            // Picking the second entry of the dialog's first combo box and saving is expected to
            // give Quality "high", which the open game window picks up by checking its first
            // quality item.
            Ui.Do(() => { dlg.Controls.OfType<ComboBox>().First().SelectedIndex = 1; Ui.Click(Ui.Find<Button>(dlg, "Salvar")); });
            Ui.WaitFor(() => Ui.Field<ToolStripMenuItem[]>(g, "miQuality")[0].Checked, "qualidade alta no jogo");
            Assert.Equal("high", Settings.Load().Quality);
        }

        [Fact]
        public void LauncherMenuOpensFoldersAndClearsTheCache()
        {
            Env.Fresh();
            MainForm f = Env.Start();
            // The launcher's title-bar menu is not kept in a field, so it is dug out of the Menu
            // button's click handler.
            ContextMenuStrip menu = Ui.Get(() => Ui.TitleMenu(f));
            Ui.Do(() => Ui.MenuItem(menu, "Pasta de capturas").PerformClick());
            Ui.Do(() => Ui.MenuItem(menu, "Abrir pasta de logs").PerformClick());
            Ui.WaitFor(() => Env.StubsText().Contains("explorer.exe " + Log.Dir + "\n"), "explorer.exe");
            Assert.Contains("explorer.exe " + Settings.ShotsDir + "\n", Env.StubsText());

            // A Flash shared-objects folder: the localhost tree belongs to the game, while
            // outro.site belongs to another site and must survive the clearing.
            string shared = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Macromedia", "Flash Player", "#SharedObjects", "AB12");
            Directory.CreateDirectory(Path.Combine(shared, "localhost", "jogo"));
            Directory.CreateDirectory(Path.Combine(shared, "outro.site"));
            File.WriteAllText(Path.Combine(shared, "localhost", "jogo", "partida.sol"), "x");
            Env.Play(f);
            Ui.Do(() => Ui.MenuItem(menu, "Limpar cache do jogo").PerformClick());
            // Clearing is refused while a game is open, and nothing is deleted.
            Assert.Equal("Feche o jogo antes de limpar o cache.", Env.Status(f));
            Assert.True(Directory.Exists(Path.Combine(shared, "localhost")));

            Ui.Do(() => { foreach (GameWindow g in Env.Games(f)) g.Close(); });
            Ui.Post(() => Ui.MenuItem(menu, "Limpar cache do jogo").PerformClick());
            // OK confirms the clearing question.
            Assert.StartsWith("Limpar o cache do jogo?", Ui.Answer(DialogResult.OK));
            Ui.WaitFor(() => Ui.Field<Label>(f, "lblStatus").Text.StartsWith("Cache limpo"), "cache limpo");
            // The count is the one .sol file written above.
            Assert.Equal("Cache limpo (1 arquivos do jogo). Abra o jogo de novo.", Env.Status(f));
            Assert.False(Directory.Exists(Path.Combine(shared, "localhost")));
            Assert.True(Directory.Exists(Path.Combine(shared, "outro.site")));
            Assert.Contains("RunDll32.exe InetCpl.cpl,ClearMyTracksByProcess 8", Env.StubsText());
        }
    }
}
