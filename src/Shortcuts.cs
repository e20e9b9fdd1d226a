using System;
using System.IO;
using System.Text;
using System.Windows.Forms;

namespace PeldaNia
{
    // A desktop shortcut that opens the launcher on one account. The .lnk is written in the Shell
    // Link binary format directly, so no COM shell object is needed.
    internal static class Shortcuts
    {
        public const string Prefix = "PeldaNia - ";

        public static string Create(string user, Settings cfg)
        {
            try
            {
                string desktop = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
                string name = Prefix + string.Join("_", user.Split(Path.GetInvalidFileNameChars())) + ".lnk";
                string exe = Application.ExecutablePath;
                Directory.CreateDirectory(desktop);
                File.WriteAllBytes(Path.Combine(desktop, name), Link(exe, Path.GetDirectoryName(exe), "--user \"" + user + "\"", exe));
                Log.Write("Atalho criado: " + name);
                return "Atalho criado na área de trabalho: " + Path.GetFileNameWithoutExtension(name) + "." +
                    (cfg.GetPassword(user).Length == 0 ? " Esta conta não tem senha salva: o atalho vai pedir a senha." : "");
            }
            catch (Exception ex) { return "Não foi possível criar o atalho: " + ex.Message; }
        }

        static byte[] Link(string target, string workDir, string args, string icon)
        {
            var ms = new MemoryStream();
            var w = new BinaryWriter(ms);
            // ShellLinkHeader: size, CLSID, flags HasLinkInfo | HasWorkingDir | HasArguments |
            // HasIconLocation | IsUnicode, FILE_ATTRIBUTE_ARCHIVE, three zero times, file size,
            // icon index, SW_SHOWNORMAL, no hotkey and the reserved fields.
            w.Write(0x4C);
            w.Write(new Guid("00021401-0000-0000-C000-000000000046").ToByteArray());
            w.Write(0x02 | 0x10 | 0x20 | 0x40 | 0x80);
            w.Write(0x20);
            w.Write(new byte[24]);
            w.Write(0);
            w.Write(0);
            w.Write(1);
            w.Write((short)0);
            w.Write(new byte[10]);

            // LinkInfo: a header of 0x1C bytes, then a VolumeID for a fixed drive with an empty
            // label, the local base path and an empty common path suffix.
            byte[] path = Encoding.Default.GetBytes(target + "\0");
            const int header = 0x1C, volume = 0x11;
            w.Write(header + volume + path.Length + 1);
            w.Write(header);
            w.Write(1);                          // VolumeIDAndLocalBasePath
            w.Write(header);                     // VolumeID offset
            w.Write(header + volume);            // LocalBasePath offset
            w.Write(0);                          // no network link
            w.Write(header + volume + path.Length);
            w.Write(volume);
            w.Write(3);                          // DRIVE_FIXED
            w.Write(0);                          // serial number
            w.Write(0x10);                       // label offset
            w.Write((byte)0);
            w.Write(path);
            w.Write((byte)0);

            // StringData in flag order, each a count of UTF-16 units and the text, then the
            // terminal block.
            foreach (string s in new[] { workDir, args, icon })
            {
                w.Write((ushort)s.Length);
                w.Write(Encoding.Unicode.GetBytes(s));
            }
            w.Write(0);
            w.Flush();
            return ms.ToArray();
        }
    }
}
