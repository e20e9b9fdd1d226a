using System;
using System.Collections.Generic;
using System.IO;

namespace PeldaNia
{
    // The Flash Player reads mm.cfg from the user's profile folder at start; this setting keeps its
    // script error dialogs from covering the game.
    internal static class FlashDebugConfig
    {
        const string Key = "SuppressDebuggerExceptionDialogs";

        public static void SuppressDialogs()
        {
            try
            {
                string path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "mm.cfg");
                var lines = new List<string>(File.Exists(path) ? File.ReadAllLines(path) : new string[0]);
                // Other settings in the file belong to the player or the user and are kept.
                int at = lines.FindIndex(delegate (string l) { return l.Split('=')[0].Trim().Equals(Key, StringComparison.OrdinalIgnoreCase); });
                if (at >= 0) lines[at] = Key + "=1";
                else lines.Add(Key + "=1");
                File.WriteAllLines(path, lines.ToArray());
            }
            catch (Exception ex) { Log.Write("mm.cfg: " + ex.Message); }
        }
    }
}
