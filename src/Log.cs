using System;
using System.IO;

namespace PeldaNia
{
    internal static class Log
    {
        public static readonly string Dir = Path.Combine(Settings.DataDir, "logs");
        static readonly object Gate = new object();

        // Logging must never break the caller, so every failure here is swallowed.
        public static void Write(string text)
        {
            try
            {
                lock (Gate)
                {
                    Directory.CreateDirectory(Dir);
                    File.AppendAllText(Path.Combine(Dir, "launcher.log"),
                        DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + "  " + text + Environment.NewLine);
                }
            }
            catch { }
        }
    }
}
