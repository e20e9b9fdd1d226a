using System;
using System.Diagnostics;
using System.IO;
using System.Windows.Forms;

namespace PeldaNia
{
    internal static class Updater
    {
        public const string Current = "2.5.1";

        public static bool IsNewer(string version)
        {
            Version v;
            return Version.TryParse(version, out v) && Full(v) > Full(new Version(Current));
        }

        // A running exe cannot be overwritten but can be renamed, so it steps aside as .old for the
        // fresh copy; the restarted launcher deletes it (Program, --updated).
        public static void ReplaceAndRestart(string fresh)
        {
            string exe = Application.ExecutablePath, old = exe + ".old";
            if (File.Exists(old)) File.Delete(old);
            File.Move(exe, old);
            File.Move(fresh, exe);
            Process.Start(exe, "--updated");
        }

        // "2.5.1" and "2.5.1.0" are the same version; Version alone would call the second newer.
        static Version Full(Version v)
        {
            return new Version(v.Major, v.Minor, Math.Max(0, v.Build), Math.Max(0, v.Revision));
        }
    }
}
