using System;
using System.Diagnostics;
using System.IO;
using System.Windows.Forms;
using Microsoft.Win32;

namespace PeldaNia
{
    // The per-user installation: the program in %LocalAppData%\Programs\PeldaNia and its entry in
    // the Windows list of installed programs.
    internal static class Installer
    {
        static readonly string InstallDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs", "PeldaNia");
        const string UninstallKey = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\PeldaNia";

        public static bool IsInstalledCopy
        {
            get
            {
                string dir = Path.GetFullPath(Path.GetDirectoryName(Application.ExecutablePath)).TrimEnd(Path.DirectorySeparatorChar);
                return string.Equals(dir, InstallDir, StringComparison.OrdinalIgnoreCase);
            }
        }

        public static bool Uninstall(IWin32Window owner)
        {
            if (MessageBox.Show(owner, "Desinstalar o PeldaNia deste PC?\n\nOs atalhos, as contas salvas e as configurações serão apagados. As capturas de tela ficam.",
                "Desinstalar", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return false;
            // Each part is removed on its own, so one that fails does not keep the rest.
            string desktop = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
            if (Directory.Exists(desktop))
                foreach (string lnk in Directory.GetFiles(desktop, Shortcuts.Prefix + "*.lnk"))
                    try { File.Delete(lnk); } catch { }
            try { Registry.CurrentUser.DeleteSubKeyTree(UninstallKey, false); } catch { }
            try { if (Directory.Exists(Settings.DataDir)) Directory.Delete(Settings.DataDir, true); } catch { }
            // The running exe cannot delete its own folder, so cmd waits for the launcher to exit
            // and removes it then.
            string dir = Path.GetDirectoryName(Application.ExecutablePath);
            try
            {
                Process.Start(new ProcessStartInfo("cmd.exe", "/c timeout /t 3 /nobreak > nul & rmdir /s /q \"" + dir + "\"")
                { UseShellExecute = false, CreateNoWindow = true });
            }
            catch { }
            return true;
        }
    }
}
