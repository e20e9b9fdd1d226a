/*
 * Checks the helpers the launcher rests on, one rule per test: Net's JSON reading, error wording,
 * URLs and hash-checked downloads, the Settings round trip with protected passwords, GameServer's
 * list text, Updater's version comparison and the Flash debug config file. Most calls go straight
 * to the helpers, and the Net checks talk to the server at Env.Url. Being in the launcher
 * collection keeps these tests from running in parallel with others that share the same data and
 * server.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using Xunit;

namespace PeldaNia.Tests
{
    // The rules the jobs rest on, each with its branches and error paths.
    [Collection("launcher")]
    public class RulesTests
    {
        [Fact]
        public void NetReadsJsonAndExplainsFailures()
        {
            int status;
            // A wrong password still yields a parsed body alongside the 401 status, so the
            // accessors can be checked on a refusal.
            var refused = Net.PostJson(Env.Url + "/api/launcher/login", new Dictionary<string, string> { { "userName", "ana" }, { "password", "x" } }, out status);
            Assert.Equal(401, status);
            // Str returns text, so a JSON false reads as "False". On this refusal, the absent
            // fields come back as an empty string, an empty list or null, depending on the
            // accessor.
            Assert.Equal("False", Net.Str(refused, "ok"));
            Assert.Equal("", Net.Str(refused, "userName"));
            Assert.Empty(Net.List(refused, "servers"));
            Assert.Null(Net.Obj(refused, "launcher"));
            Assert.Equal(3, Net.List(Net.GetManifest(Env.Url), "news").Count);

            // A binary download is not JSON, so GetJson throws InvalidDataException instead of
            // returning.
            Assert.Throws<InvalidDataException>(() => Net.GetJson(Env.Url + "/download/flashplayer.exe", 5000));
            // HTTP errors and refused connections surface as WebException. Friendly turns each
            // kind, a timeout included, into a Portuguese sentence, while any other exception
            // keeps its own message.
            var missing = Assert.Throws<WebException>(() => Net.GetJson(Env.Url + "/nada", 5000));
            Assert.Equal("o servidor respondeu HTTP 404.", Net.Friendly(missing));
            var down = Assert.Throws<WebException>(() => Net.GetJson("http://localhost:1/", 5000));
            Assert.Equal("sem conexão com o servidor.", Net.Friendly(down));
            Assert.Equal("o servidor demorou demais para responder.", Net.Friendly(new WebException("t", WebExceptionStatus.Timeout)));
            Assert.Equal("outro", Net.Friendly(new Exception("outro")));

            // Absolute joins a root-relative path onto a base ending in a slash without doubling
            // it, and it leaves a full URL as it is.
            Assert.Equal(Env.Url + "/download/a.exe", Net.Absolute(Env.Url + "/", "/download/a.exe"));
            Assert.Equal("https://cdn.example.com/a.exe", Net.Absolute(Env.Url, "https://cdn.example.com/a.exe"));
            // IsLocal is true for loopback addresses and false for remote hosts and for text that
            // is not an address. Only https counts as secure.
            Assert.True(Net.IsLocal("http://127.0.0.1:8765") && Net.IsLocal(Env.Url));
            Assert.False(Net.IsLocal("https://jogo.example.com") || Net.IsLocal("não é endereço"));
            Assert.True(Net.IsSecure("https://jogo.example.com") && !Net.IsSecure(Env.Url));
        }

        [Fact]
        public void DownloadReplacesTheFileOnlyWhenItsHashMatches()
        {
            // Path.GetTempFileName creates the file, so old content exists before the download is
            // tried.
            string path = Path.GetTempFileName(), url = Env.Url + "/download/flashplayer.exe";
            File.WriteAllText(path, "antigo");
            // A wrong expected hash makes Download throw, keep the old file intact and leave no
            // .part file behind.
            Assert.Throws<InvalidDataException>(() => Net.Download(url, path, "00", null));
            Assert.Equal("antigo", File.ReadAllText(path));
            Assert.False(File.Exists(path + ".part"));

            int last = 0;
            string sha = Net.Sha256(Path.Combine(Env.Root, "stubs", "build", "flashplayer.exe"));
            // The expected hash is given upper-cased and must still be accepted. The progress
            // callback must never go backwards or report more done than total, and it ends at 100.
            Net.Download(url, path, sha.ToUpperInvariant(), (p, done, total) => { Assert.True(p >= last && done <= total); last = p; });
            Assert.Equal(100, last);
            Assert.Equal(sha, Net.Sha256(path));
        }

        [Fact]
        public void SettingsSurviveARoundTripWithPasswordsProtected()
        {
            string file = Path.Combine(Settings.DataDir, "settings.json");
            Directory.CreateDirectory(Settings.DataDir);
            // A broken settings file must not throw; Load falls back to the defaults checked on
            // the next line.
            File.WriteAllText(file, "{ quebrado");
            Settings s = Settings.Load();
            Assert.True(s.Remember && s.AutoFocus && s.SuppressFlashDialogs && s.Quality == "" && s.Server == "http://localhost:8765");

            s.Quality = "medium";
            s.Muted = true;
            // SaveAccount returns the stored account, so LastServer is set on it directly.
            // Find("ANA") and GetPassword("ana") show that user names match regardless of case.
            s.SaveAccount("Ana", "segredo").LastServer = 2;
            s.SaveAccount("bruno", "");
            s.Save();
            Assert.DoesNotContain("segredo", File.ReadAllText(file));
            Settings back = Settings.Load();
            Assert.True(back.Muted && back.Quality == "medium" && back.Find("ANA").LastServer == 2);
            Assert.Equal("segredo", back.GetPassword("ana"));
            Assert.Equal("", back.GetPassword("bruno"));
            // An unknown user gives an empty password. So does a stored value that cannot be
            // unprotected, here three arbitrary bytes.
            Assert.Equal("", back.GetPassword("ninguem"));
            back.Find("ana").Password = Convert.ToBase64String(new byte[] { 1, 2, 3 });
            Assert.Equal("", back.GetPassword("ana"));
            // Stamp of a missing file is an empty string.
            Assert.Equal("", Settings.Stamp(file + ".nada"));
        }

        [Fact]
        public void ServerListTextNamesCharacterAndMaintenance()
        {
            // With a character, the text shows the character and its level. Without one it says
            // so, and a server left offline adds the maintenance note.
            Assert.Equal("Aurora - AnaCanhao (nível 42)", new GameServer { Name = "Aurora", Character = "AnaCanhao", Level = 42, Online = true }.ToString());
            Assert.Equal("Brasa - sem personagem - em manutenção", new GameServer { Name = "Brasa", Character = "" }.ToString());
        }

        [Fact]
        public void OnlyAHigherVersionIsAnUpdate()
        {
            // Versions are compared as numbers part by part, so 2.10 counts as newer than 2.5.2.
            // An equal version with a trailing .0, an older one, an empty string and non-numeric
            // text are not updates.
            Assert.True(Updater.IsNewer("2.5.2") && Updater.IsNewer("2.10") && Updater.IsNewer("3.0.0.1"));
            Assert.False(Updater.IsNewer("2.5.1") || Updater.IsNewer("2.5.1.0") || Updater.IsNewer("2.4.9") || Updater.IsNewer("") || Updater.IsNewer("nova"));
        }

        [Fact]
        public void FlashDebugConfigIsCreatedWhenMissing()
        {
            // mm.cfg is deleted first, and calling SuppressDialogs twice must leave exactly one
            // line, not a duplicate.
            string mmcfg = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "mm.cfg");
            File.Delete(mmcfg);
            FlashDebugConfig.SuppressDialogs();
            FlashDebugConfig.SuppressDialogs();
            Assert.Equal(new[] { "SuppressDebuggerExceptionDialogs=1" }, File.ReadAllLines(mmcfg));
        }
    }
}
