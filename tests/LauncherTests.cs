/*
 * Drives MainForm end to end. Each test prepares data with Env.Fresh, opens the form with
 * Env.Start, reads its private controls through Ui.Field, and acts on them through Ui.Do, Ui.Post
 * and Ui.Click so the work runs on the form's thread. The tests check the status line, the news
 * and server labels, login errors, saved accounts, the settings dialog and file verification,
 * asserting on the exact Portuguese texts the form shows. xUnit disposes each test's instance, so
 * Dispose closes every window and resets data after every test. The shared collection keeps these
 * tests from running in parallel with the other launcher tests.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace PeldaNia.Tests
{
    // The login screen's jobs, through MainForm against the server stand-in.
    [Collection("launcher")]
    public class LauncherTests : IDisposable
    {
        public void Dispose() { Env.CloseAll(); Env.ResetData(); }

        [Fact]
        public void StartShowsNewsAndServersAndFetchesTheFlashPlayerOnce()
        {
            // Deleting the Flash Player first forces a download on start, so the request count
            // below must rise by exactly one.
            if (File.Exists(Settings.FlashPath)) File.Delete(Settings.FlashPath);
            Env.Fresh();
            // Requests are counted before starting, so the checks compare a difference and hold
            // whatever earlier tests fetched.
            int downloads = Env.Requests("/download/flashplayer.exe");
            MainForm f = Env.Start();
            Assert.Equal("Pronto para jogar.", Env.Status(f));
            // newsTitle and newsText hold one label per news item, so index 2 is the third item.
            Assert.Equal("Temporada de inverno", Ui.Get(() => Ui.Field<Label[]>(f, "newsTitle")[0].Text));
            Assert.Equal("O servidor Brasa está em manutenção para a troca de hardware.", Ui.Get(() => Ui.Field<Label[]>(f, "newsText")[2].Text));
            // The server line is checked piece by piece because it joins each server's state, the
            // account count and a ping whose value varies.
            string line = Ui.Get(() => Ui.Field<Label>(f, "lblServer").Text);
            Assert.Contains("Aurora online", line);
            Assert.Contains("Brasa em manutenção", line);
            Assert.Contains("2 contas", line);
            Assert.Contains("ping ", line);
            Assert.Equal(downloads + 1, Env.Requests("/download/flashplayer.exe"));
            // After the download, the saved settings must hold both the file's SHA-256 and its
            // stamp.
            Settings saved = Settings.Load();
            Assert.Equal(Net.Sha256(Settings.FlashPath), saved.FlashSha);
            Assert.Equal(Settings.Stamp(Settings.FlashPath), saved.FlashStamp);
            Env.CloseAll();

            // A second start with the file in place must not request it again, so the count stays
            // at one more than before.
            Env.Start();
            Assert.Equal(downloads + 1, Env.Requests("/download/flashplayer.exe"));
        }

        [Fact]
        public void StartWithTheServerDownStaysUsable()
        {
            // Port 1 on localhost has nothing listening in this setup, so every request from the
            // form fails to connect.
            Env.Fresh(s => s.Server = "http://localhost:1");
            MainForm f = Env.Start();
            Assert.StartsWith("Sem conexão com o servidor.", Env.Status(f));
            Assert.Equal("● servidor indisponível", Ui.Get(() => Ui.Field<Label>(f, "lblServer").Text));
            // Login is still attempted while the server is down, and the error label must explain
            // the failure while the form stays open.
            Env.Login(f, "ana", "ana123");
            Assert.StartsWith("Servidor indisponível: sem conexão", Ui.Get(() => Ui.Field<Label>(f, "lblError").Text));
        }

        [Fact]
        public void LoginShowsTheAccountsServers()
        {
            // bruno is saved beforehand with LastServer 3, and after login the preselected item is
            // Cometa rather than the first server.
            Env.Fresh(s => s.Accounts.Add(new Account { User = "bruno", LastServer = 3 }));
            MainForm f = Env.Start();
            Env.Login(f, "bruno", "bruno123");
            Assert.Equal("Olá, bruno!", Ui.Get(() => Ui.Field<Label>(f, "lblHello").Text));
            ComboBox servers = Ui.Field<ComboBox>(f, "cmbServers");
            Assert.Equal("Cometa - BrunoCometa (nível 19)", Ui.Get(() => servers.SelectedItem.ToString()));
            Assert.Equal(3, Ui.Get(() => servers.Items.Count));
            Button play = Ui.Field<Button>(f, "btnPlay");
            Assert.True(Ui.Get(() => play.Enabled));
            // Index 1 is a server without a character, so the play button turns into the
            // create-a-character prompt and is disabled.
            Ui.Do(() => servers.SelectedIndex = 1);
            Assert.Equal("CRIE UM PERSONAGEM", Ui.Get(() => play.Text));
            Assert.False(Ui.Get(() => play.Enabled));
        }

        [Fact]
        public void LoginRefusalsShowTheirReasons()
        {
            Env.Fresh();
            MainForm f = Env.Start();
            Label error = Ui.Field<Label>(f, "lblError");
            int posts = Env.Requests("/api/launcher/login");
            // An empty password is refused before any request, so the login request count must not
            // change.
            Env.Login(f, "ana", "");
            Assert.Equal("Preencha usuário e senha.", Ui.Get(() => error.Text));
            Assert.Equal(posts, Env.Requests("/api/launcher/login"));

            Env.Login(f, "carla", "errada");
            Assert.Equal("Usuário ou senha incorretos.", Ui.Get(() => error.Text));
            // Five more wrong tries make six in a row, after which the message switches to the
            // too-many-attempts text.
            for (int i = 0; i < 5; i++) Env.Login(f, "carla", "errada");
            Assert.Equal("Muitas tentativas. Aguarde alguns minutos.", Ui.Get(() => error.Text));
            // No login succeeded, so the play panel stays hidden.
            Assert.False(Ui.Get(() => Ui.Field<Panel>(f, "pnlPlay").Visible));
        }

        [Fact]
        public void SavedAccountsKeepTheirPasswordProtected()
        {
            Env.Fresh();
            MainForm f = Env.Start();
            Env.Login(f, "ana", "ana123");
            // The raw settings file must not contain the password, yet Settings.Load still returns
            // it, so it is kept in a protected form.
            string json = File.ReadAllText(Path.Combine(Settings.DataDir, "settings.json"));
            Assert.DoesNotContain("ana123", json);
            Assert.Equal("ana123", Settings.Load().GetPassword("ana"));
            Env.CloseAll();

            f = Env.Start();
            ComboBox user = Ui.Field<ComboBox>(f, "cmbUser");
            TextBox pass = Ui.Field<TextBox>(f, "txtPass");
            // The selection and password are cleared first, so the password can only reappear by
            // selecting the saved account.
            Ui.Do(() => { user.SelectedIndex = -1; pass.Text = ""; user.SelectedIndex = user.Items.IndexOf("ana"); });
            Assert.Equal("ana123", Ui.Get(() => pass.Text));
            // Forgetting the account removes it both from the list and from the saved settings.
            Ui.Do(() => Ui.Click(Ui.Find<LinkLabel>(f, "Esquecer esta conta")));
            Assert.DoesNotContain("ana", Ui.Get(() => user.Items.Cast<string>().ToList()));
            Assert.Null(Settings.Load().Find("ana"));

            // With remember unchecked, the account is still saved but its stored password is
            // empty.
            Ui.Do(() => Ui.Field<CheckBox>(f, "chkRemember").Checked = false);
            Env.Login(f, "ana", "ana123");
            Assert.NotNull(Settings.Load().Find("ana"));
            Assert.Equal("", Settings.Load().GetPassword("ana"));
        }

        [Fact]
        public void SettingsDialogSavesOnlyOnSalvar()
        {
            Env.Fresh();
            MainForm f = Env.Start();
            // The gear button is fetched once and reused for both openings of the dialog.
            Control gear = Ui.Get(() => Ui.Find<ToolButton>(f, "Configurações"));

            // The click is posted so the test can go on while the modal dialog is open, and
            // WaitForm then finds the dialog by its title.
            Ui.Post(() => Ui.Click(gear));
            Form dlg = Ui.WaitForm(x => x.Text == "Configurações", "configurações");
            Ui.Do(() =>
            {
                // Every checkbox is flipped and the first combo box is set to index 3. Cancelar
                // must then discard all of it, leaving the defaults asserted below.
                foreach (CheckBox c in dlg.Controls.OfType<CheckBox>()) c.Checked = !c.Checked;
                dlg.Controls.OfType<ComboBox>().First().SelectedIndex = 3;
                Ui.Click(Ui.Find<Button>(dlg, "Cancelar"));
            });
            Ui.WaitFor(() => !dlg.Visible, "fechar");
            Settings s = Settings.Load();
            Assert.True(s.SuppressFlashDialogs && !s.MinimizeOnPlay && s.Discord && !s.HighPriority && s.Quality == "");

            Ui.Post(() => Ui.Click(gear));
            dlg = Ui.WaitForm(x => x.Text == "Configurações", "configurações");
            Ui.Do(() =>
            {
                foreach (CheckBox c in dlg.Controls.OfType<CheckBox>()) c.Checked = !c.Checked;
                dlg.Controls.OfType<ComboBox>().First().SelectedIndex = 3;
                // The same changes saved with Salvar invert each flag, and index 3 of the quality
                // list is stored as "low".
                Ui.Click(Ui.Find<Button>(dlg, "Salvar"));
            });
            Ui.WaitFor(() => !dlg.Visible, "fechar");
            s = Settings.Load();
            Assert.True(!s.SuppressFlashDialogs && s.MinimizeOnPlay && !s.Discord && s.HighPriority && s.Quality == "low");
        }

        [Fact]
        public void VerifyFilesRepairsAndGuardsTheFlashPlayer()
        {
            Env.Fresh();
            MainForm f = Env.Start();
            string good = Net.Sha256(Settings.FlashPath);
            // Appending one character changes the Flash Player so its hash no longer matches.
            File.AppendAllText(Settings.FlashPath, "x");
            Ui.Do(() => Ui.MenuItem(Ui.TitleMenu(f), "Verificar arquivos").PerformClick());
            Ui.WaitFor(() => Ui.Field<Label>(f, "lblStatus").Text.StartsWith("Arquivos verificados"), "verificação");
            // Verification restores the original file and reports it OK, and it also notes that
            // the running launcher differs from the official one.
            Assert.StartsWith("Arquivos verificados: Flash Player OK. ", Env.Status(f));
            Assert.Contains("launcher difere do oficial", Env.Status(f));
            Assert.Equal(good, Net.Sha256(Settings.FlashPath));

            Env.Login(f, "ana", "ana123");
            // The file is changed again after login, and Play must then refuse, showing the
            // altered-file message and opening no game window.
            File.AppendAllText(Settings.FlashPath, "x");
            Ui.Do(() => Ui.Click(Ui.Field<Button>(f, "btnPlay")));
            Ui.WaitFor(() => Ui.Field<Label>(f, "lblStatus").Text.StartsWith("O Flash Player foi alterado"), "bloqueio");
            Assert.Empty(Env.Games(f));
        }
    }
}
