/*
 * Runs the launcher's outward-facing services end to end: a self-update through a separate
 * process, desktop shortcuts read back byte by byte, the diagnostics zip, uninstall and Discord
 * presence. UpdateServer writes a changed copy of the server data so a second server advertises
 * version 9.9.9 with a chosen file. Dialogs are driven by posting the action with Ui.Post and
 * closing the message box with Ui.Answer. Dispose closes windows and resets data after each test.
 * The processes these tests start are stopped in finally blocks, so a failed assertion does not
 * leave them running.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;

namespace PeldaNia.Tests
{
    // Self-update, account shortcuts, diagnostics, uninstall and Discord presence.
    [Collection("launcher")]
    public class ServicesTests : IDisposable
    {
        /// <summary>
        /// The built launcher, which the self-update test both copies and serves as the update.
        /// </summary>
        static readonly string Exe = Path.Combine(Env.Root, "src", "bin", "Debug", "net48", "PeldaNia.exe");
        /// <summary>
        /// Shortcuts and the diagnostics zip are written here, so the tests read them back from
        /// this folder.
        /// </summary>
        static readonly string Desktop = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);

        public void Dispose() { Env.CloseAll(); Env.ResetData(); }

        // A second server stand-in that advertises a newer launcher, served from the given file.
        static string UpdateServer(string launcherFile, List<string> log, out string data)
        {
            // A new file name per call keeps each update server's data separate, so editing it
            // later affects only that server.
            data = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".json");
            // The replacements raise the advertised version from 2.5.1 to 9.9.9 and point the
            // launcher download at launcherFile. The returned value is the server's URL.
            File.WriteAllText(data, File.ReadAllText(Env.DataFile).Replace("\"2.5.1\"", "\"9.9.9\"").Replace("../src/bin/Debug/net48/PeldaNia.exe", launcherFile));
            return Env.StartServer(data, log);
        }

        [Fact]
        public void SelfUpdateReplacesTheExeAndStartsItAgain()
        {
            // The copy runs from its own temporary folder, so replacing its exe cannot touch the
            // build output.
            string dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"))).FullName;
            string exe = Path.Combine(dir, "PeldaNia.exe");
            File.Copy(Exe, exe);
            // Appending text makes the copy's hash differ from Exe, so a matching hash at the end
            // proves it was replaced.
            File.AppendAllText(exe, "antigo");
            var log = new List<string>();
            string data;
            string url = UpdateServer(Exe, log, out data);
            Env.Fresh(s => s.Server = url);
            // The copy is started under mono as a separate process, since an update replaces and
            // restarts the running exe.
            Process.Start(new ProcessStartInfo("mono", "\"" + exe + "\"") { UseShellExecute = false });
            try
            {
                // The restarted copy must find the version it is, or it would update again.
                Ui.WaitFor(() => { lock (log) return log.Any(l => l.Contains("/download/launcher.exe")); }, "download do launcher");
                File.WriteAllText(data, File.ReadAllText(data).Replace("\"9.9.9\"", "\"2.5.1\""));
                // The second manifest request comes from the restarted copy; the longer 30-second
                // limit allows for the restart.
                Ui.WaitFor(() => { lock (log) return log.Count(l => l.Contains("/api/launcher/manifest")) >= 2; }, "launcher reiniciado", 30000);
                // The wait ends only once the .old file left by the swap is gone, and no .new file
                // may remain afterwards.
                Ui.WaitFor(() => !File.Exists(exe + ".old"), ".old apagado");
                Assert.Equal(Net.Sha256(Exe), Net.Sha256(exe));
                Assert.False(File.Exists(exe + ".new"));
                Assert.Contains("Atualizando o launcher para 9.9.9", Env.LogText());
            }
            finally { Process.Start("pkill", "-f \"" + exe + "\"").WaitForExit(); }
            // What the restarted copy shows, here in the test's own launcher.
            Env.Fresh();
            Assert.Equal("Launcher atualizado para a versão 2.5.1.", Env.Status(Env.Start(null, true)));
        }

        [Fact]
        public void AnUpdateThatFailsItsHashLeavesTheExeAlone()
        {
            // The manifest is fetched while fake still holds its first content. The file then
            // changes, so the later download no longer matches the advertised hash.
            string fake = Path.GetTempFileName();
            File.WriteAllText(fake, "versao nova");
            var log = new List<string>();
            string data;
            string url = UpdateServer(fake, log, out data);
            Net.GetManifest(url);
            File.WriteAllText(fake, "versao adulterada");
            string before = Net.Sha256(Application.ExecutablePath);
            Env.FlashInPlace();
            Env.Fresh(s => s.Server = url);
            MainForm f = Env.Start();
            Assert.StartsWith("Falha ao atualizar o launcher: o arquivo baixado não confere", Env.Status(f));
            // The running test executable must be unchanged, with no .new file left beside it.
            Assert.Equal(before, Net.Sha256(Application.ExecutablePath));
            Assert.False(File.Exists(Application.ExecutablePath + ".new"));
        }

        [Fact]
        public void AccountShortcutStartsTheLauncherOnThatAccount()
        {
            Env.Fresh();
            MainForm f = Env.Start();
            Env.Login(f, "ana", "ana123");
            Ui.Do(() => Ui.Click(Ui.Find<LinkLabel>(f, "Criar atalho desta conta na área de trabalho")));
            Assert.Equal("Atalho criado na área de trabalho: PeldaNia - ana.", Env.Status(f));

            // The Shell Link layout read back: header, flags, LinkInfo's local path, then the
            // counted strings.
            byte[] lnk = File.ReadAllBytes(Path.Combine(Desktop, "PeldaNia - ana.lnk"));
            var r = new BinaryReader(new MemoryStream(lnk));
            // 0x4C is the Shell Link header size and the GUID is its class ID. The flags must
            // announce LinkInfo, a working directory, arguments, an icon location and Unicode
            // strings, and nothing else.
            Assert.Equal(0x4C, r.ReadInt32());
            Assert.Equal(new Guid("00021401-0000-0000-C000-000000000046"), new Guid(r.ReadBytes(16)));
            Assert.Equal(0x02 | 0x10 | 0x20 | 0x40 | 0x80, r.ReadInt32());
            // LinkInfo starts right after the header and begins with its own size. The field 16
            // bytes in gives the offset of the local base path, a zero-terminated string in the
            // default code page.
            r.BaseStream.Position = 0x4C;
            int infoSize = r.ReadInt32();
            r.BaseStream.Position = 0x4C + 16;
            int basePath = r.ReadInt32();
            string target = Encoding.Default.GetString(lnk, 0x4C + basePath, Array.IndexOf(lnk, (byte)0, 0x4C + basePath) - 0x4C - basePath);
            Assert.Equal(Application.ExecutablePath, target);
            // Skipping LinkInfo reaches the counted strings. Each is a 16-bit character count
            // followed by UTF-16 text, in the order working directory, arguments, icon location.
            r.BaseStream.Position = 0x4C + infoSize;
            var strings = new List<string>();
            for (int i = 0; i < 3; i++) strings.Add(Encoding.Unicode.GetString(r.ReadBytes(r.ReadUInt16() * 2)));
            Assert.Equal(new[] { Path.GetDirectoryName(target), "--user \"ana\"", target }, strings);
            // A zero terminal block must end the file exactly.
            Assert.Equal(0, r.ReadInt32());
            Assert.Equal(r.BaseStream.Length, r.BaseStream.Position);

            GameWindow g = Env.Play(f);
            Ui.Do(() => Ui.Click(Ui.Find<ToolButton>(g, "Novo atalho")));
            // The game window's own shortcut button reports into the status field of its title
            // bar, not the main form's status line.
            Assert.StartsWith("Atalho criado", Ui.Get(() => Ui.Field<string>(Ui.Field<TitleBar>(g, "bar"), "status")));
            Env.CloseAll();

            // Starting with ana, whose password is saved, opens a game without any clicks.
            f = Env.Start("ana");
            Ui.WaitFor(() => Ui.Field<List<GameWindow>>(f, "games").Count == 1, "jogo aberto pelo atalho");
            Env.CloseAll();
            // bruno is saved with no password, so the same start only asks for it.
            Env.Fresh(x => x.Accounts.Add(new Account { User = "bruno" }));
            f = Env.Start("bruno");
            Ui.WaitFor(() => Ui.Field<Label>(f, "lblStatus").Text == "Digite a senha de bruno para entrar.", "pedido de senha");
        }

        [Fact]
        public void DiagnosticsZipHoldsTheLogsAndNoPassword()
        {
            Env.Fresh();
            MainForm f = Env.Start();
            Env.Login(f, "ana", "ana123");
            // The stored, protected password is read so the zip can be checked for it as well as
            // for the plain text.
            string stored = Settings.Load().Find("ana").Password;
            Ui.Post(() => Ui.MenuItem(Ui.TitleMenu(f), "Exportar diagnóstico (logs)").PerformClick());
            // Answer closes the message box with OK and returns its text, which must name the zip.
            string text = Ui.Answer(DialogResult.OK);
            // If earlier runs left zips behind, the last one by name is taken.
            string zip = Directory.GetFiles(Desktop, "PeldaNia-diagnostico-*.zip").OrderBy(x => x).Last();
            Assert.Contains(Path.GetFileName(zip), text);
            using (ZipArchive z = ZipFile.OpenRead(zip))
            {
                Assert.Contains("logs/launcher.log", z.Entries.Select(e => e.FullName));
                foreach (ZipArchiveEntry e in z.Entries)
                    using (var rd = new StreamReader(e.Open()))
                    {
                        string content = rd.ReadToEnd();
                        Assert.DoesNotContain("ana123", content);
                        Assert.DoesNotContain(stored, content);
                        // system.txt must name the server URL in use.
                        if (e.FullName == "system.txt") Assert.Contains("Servidor: " + Env.Url, content);
                    }
            }
        }

        [Fact]
        public void UninstallAsksThenRemovesWhatTheLauncherLeft()
        {
            Env.Fresh();
            MainForm f = Env.Start();
            Ui.Post(() => Ui.Click(Ui.Find<ToolButton>(f, "Configurações")));
            Form dlg = Ui.WaitForm(x => x.Text == "Configurações", "configurações");
            // Before the uninstall registry key exists, the uninstall button is disabled.
            Assert.False(Ui.Get(() => Ui.Find<Button>(dlg, "Desinstalar o PeldaNia...").Enabled));
            Ui.Do(() => Ui.Click(Ui.Find<Button>(dlg, "Cancelar")));

            string lnk = Path.Combine(Desktop, "PeldaNia - ana.lnk");
            Directory.CreateDirectory(Desktop);
            File.WriteAllText(lnk, "");
            // The key under the current user's Uninstall path gives Uninstall a registry entry to
            // remove.
            Registry.CurrentUser.CreateSubKey(@"Software\Microsoft\Windows\CurrentVersion\Uninstall\PeldaNia").Close();
            Ui.Post(() => Installer.Uninstall(f));
            // Answering No must leave the shortcut and the data folder in place.
            Ui.Answer(DialogResult.No);
            Assert.True(File.Exists(lnk) && Directory.Exists(Settings.DataDir));

            bool done = false;
            // The result is set on the form's thread and polled here, because Uninstall waits on
            // the confirmation box.
            Ui.Post(() => done = Installer.Uninstall(f));
            Assert.StartsWith("Desinstalar o PeldaNia deste PC?", Ui.Answer(DialogResult.Yes));
            Ui.WaitFor(() => done, "desinstalado");
            Assert.False(File.Exists(lnk) || Directory.Exists(Settings.DataDir));
            Assert.Null(Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Uninstall\PeldaNia"));
            // The exe folder is removed by a cmd.exe command that waits three seconds, then
            // deletes the folder quietly. The command is checked through the text Env.StubsText
            // reports.
            Ui.WaitFor(() => Env.StubsText().Contains("cmd.exe /c timeout /t 3 /nobreak > nul & rmdir /s /q " + Path.GetDirectoryName(Application.ExecutablePath)), "cmd.exe");
        }

        [Fact]
        public void DiscordShowsTheGameBeingPlayed()
        {
            string log = Path.GetTempFileName();
            // The started process writes each frame it receives to log. frames reads the whole
            // log, and lastSet picks the latest SET_ACTIVITY line.
            Func<string> frames = () => File.ReadAllText(log);
            Func<string> lastSet = () => frames().Split('\n').Last(l => l.Contains("SET_ACTIVITY"));
            Process discord = Process.Start(new ProcessStartInfo("mono", "\"" + Path.Combine(Env.Root, "stubs", "build", "discord.exe") + "\" \"" + log + "\"") { UseShellExecute = false, RedirectStandardOutput = true });
            try
            {
                Env.Fresh();
                MainForm f = Env.Start();
                GameWindow aurora = Env.Play(f, "bruno", "bruno123");
                // Launchers of earlier tests may still be trying to reach Discord with their own
                // account, so the wait is for this one's.
                Ui.WaitFor(() => frames().Contains("Bruninho"), "presença do Aurora");
                // The op 0 handshake frame carries protocol version 1 and the launcher's client
                // id.
                Assert.Contains("op=0 {\"v\":1,\"client_id\":\"1187000000000000042\"}", frames());
                // The latest frame for this character names the server and carries the game's
                // start time in Unix seconds, with no buttons.
                string set = frames().Split('\n').Last(l => l.Contains("Bruninho"));
                Assert.Contains("\"state\":\"Servidor Aurora\"", set);
                Assert.Contains("\"timestamps\":{\"start\":" + aurora.StartedUnix + "}", set);
                Assert.DoesNotContain("buttons", set);

                Ui.Do(() => Ui.Field<ComboBox>(f, "cmbServers").SelectedIndex = 2);
                GameWindow cometa = Env.Play(f);
                Ui.WaitFor(() => frames().Contains("Servidor Cometa"), "presença do Cometa");
                // Aurora's frames are counted before activating it, so the wait below can detect a
                // new one.
                int auroraFrames = frames().Split('\n').Count(l => l.Contains("Servidor Aurora"));
                Ui.Do(() => Ui.Call(aurora, "OnActivated", EventArgs.Empty));
                // The window system may still activate the newer window on its own, so the wait is
                // for one more Aurora frame rather than for Aurora being the last.
                Ui.WaitFor(() => frames().Split('\n').Count(l => l.Contains("Servidor Aurora")) > auroraFrames, "volta ao Aurora");
                Ui.Do(() => { aurora.Close(); cometa.Close(); });
                // Closing both games must end with a frame that clears the activity.
                Ui.WaitFor(() => lastSet().Contains("\"activity\":null"), "presença limpa");
            }
            finally { discord.Kill(); }
            // With the Discord process killed, a new launcher that starts a game must log that
            // Discord was not found.
            Env.CloseAll();
            MainForm again = Env.Start();
            Env.Play(again);
            Ui.WaitFor(() => Env.LogText().Contains("Discord nao encontrado"), "Discord ausente no log");
        }
    }
}
