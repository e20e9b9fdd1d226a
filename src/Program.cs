using System;
using System.IO;
using System.Windows.Forms;

namespace PeldaNia
{
    static class Program
    {
        [STAThread]
        static void Main(string[] args)
        {
            bool justUpdated = false;
            string autoUser = null;
            for (int i = 0; i < args.Length; i++)
            {
                if (args[i] == "--updated") justUpdated = true;
                else if (args[i] == "--user" && i + 1 < args.Length) autoUser = args[++i];
            }
            if (justUpdated)
            {
                // The copy that Updater.ReplaceAndRestart moved aside may still be closing, so a
                // failed delete is left for the next update.
                try { File.Delete(Application.ExecutablePath + ".old"); }
                catch (Exception ex) { Log.Write("Nao foi possivel apagar a versao antiga: " + ex.Message); }
            }
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new MainForm(justUpdated, autoUser));
        }
    }
}
