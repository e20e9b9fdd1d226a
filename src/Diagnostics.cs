using System;
using System.IO;
using System.IO.Compression;
using System.Text;
using System.Windows.Forms;

namespace PeldaNia
{
    // A zip for the support team: the launcher's and the Flash Player's logs and a description of
    // the PC and the settings. Passwords never go in, not even protected.
    internal static class Diagnostics
    {
        public static string Export(Settings cfg, bool discordOn)
        {
            string desktop = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
            Directory.CreateDirectory(desktop);
            string zip = Path.Combine(desktop, "PeldaNia-diagnostico-" + DateTime.Now.ToString("yyyyMMdd-HHmmss") + ".zip");
            string appData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
            using (ZipArchive z = ZipFile.Open(zip, ZipArchiveMode.Create))
            {
                if (Directory.Exists(Log.Dir))
                    foreach (string f in Directory.GetFiles(Log.Dir))
                        Add(z, f, "logs/" + Path.GetFileName(f));
                Add(z, Path.Combine(appData, "Macromedia", "Flash Player", "Logs", "flashlog.txt"), "flashlog.txt");
                Add(z, Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "mm.cfg"), "mm.cfg");
                using (var w = new StreamWriter(z.CreateEntry("system.txt").Open(), Encoding.UTF8))
                    w.Write(SystemText(cfg, discordOn));
            }
            return zip;
        }

        static void Add(ZipArchive z, string file, string name)
        {
            if (!File.Exists(file)) return;
            // The log may be open for writing by another thread, so it is read with sharing on.
            using (var src = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            using (Stream dst = z.CreateEntry(name).Open())
                src.CopyTo(dst);
        }

        static string SystemText(Settings cfg, bool discordOn)
        {
            var sb = new StringBuilder();
            sb.AppendLine("Launcher: " + Updater.Current);
            sb.AppendLine("Sistema: " + Environment.OSVersion);
            sb.AppendLine("CLR: " + Environment.Version);
            sb.AppendLine("64 bits: " + Environment.Is64BitOperatingSystem + " (processo " + Environment.Is64BitProcess + ")");
            foreach (Screen s in Screen.AllScreens)
                sb.AppendLine("Tela: " + s.Bounds.Width + "x" + s.Bounds.Height + (s.Primary ? " (principal)" : ""));
            sb.AppendLine("Servidor: " + cfg.Server);
            sb.AppendLine("Esconder erros do Flash: " + cfg.SuppressFlashDialogs);
            sb.AppendLine("Esconder o launcher ao jogar: " + cfg.MinimizeOnPlay);
            sb.AppendLine("Prioridade alta: " + cfg.HighPriority);
            sb.AppendLine("Qualidade: " + (cfg.Quality.Length == 0 ? "padrão" : cfg.Quality));
            sb.AppendLine("Sempre no topo: " + cfg.AlwaysOnTop + ", régua: " + cfg.ShowRuler + ", foco automático: " + cfg.AutoFocus + ", mudo: " + cfg.Muted);
            bool flash = File.Exists(Settings.FlashPath);
            sb.AppendLine("Flash Player: " + (flash ? "presente" : "ausente") +
                (flash ? ", confere com o hash registrado: " + string.Equals(Net.Sha256(Settings.FlashPath), cfg.FlashSha, StringComparison.OrdinalIgnoreCase) : ""));
            sb.AppendLine("Discord: " + (cfg.Discord && discordOn ? "ligado" : "desligado"));
            return sb.ToString();
        }
    }
}
