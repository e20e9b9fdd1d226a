using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;

namespace PeldaNia
{
    // The launcher's settings, kept as settings.json in the data folder. Public because
    // JavaScriptSerializer builds it.
    public class Settings
    {
        public static readonly string DataDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "PeldaNia");
        public static readonly string FlashPath = Path.Combine(DataDir, "flashplayer.exe");
        public static readonly string ShotsDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyPictures), "PeldaNia");
        static readonly string FilePath = Path.Combine(DataDir, "settings.json");

        public string Server = "http://localhost:8765";
        public string User = "";
        public bool Remember = true;
        public List<Account> Accounts = new List<Account>();
        public string FlashSha = "", FlashStamp = "";
        public bool SuppressFlashDialogs = true;
        public bool MinimizeOnPlay = true;
        public bool Discord = true;
        public bool HighPriority;
        public string Quality = "";
        public bool AlwaysOnTop;
        public bool ShowRuler;
        public bool AutoFocus = true;
        public bool Muted;

        public static Settings Load()
        {
            Settings s = null;
            try
            {
                if (File.Exists(FilePath)) s = new JavaScriptSerializer().Deserialize<Settings>(File.ReadAllText(FilePath));
            }
            catch (Exception ex) { Log.Write("settings.json ilegivel, usando o padrao: " + ex.Message); }
            if (s == null) s = new Settings();
            // A hand-edited file may hold nulls where the code expects a value.
            if (s.Accounts == null) s.Accounts = new List<Account>();
            if (s.Quality == null) s.Quality = "";
            return s;
        }

        public void Save()
        {
            try
            {
                Directory.CreateDirectory(DataDir);
                File.WriteAllText(FilePath, new JavaScriptSerializer().Serialize(this));
            }
            catch (Exception ex) { Log.Write("Falha ao salvar settings.json: " + ex.Message); }
        }

        public Account Find(string user)
        {
            return Accounts.Find(delegate (Account a) { return string.Equals(a.User, user, StringComparison.OrdinalIgnoreCase); });
        }

        public Account SaveAccount(string user, string password)
        {
            Account a = Find(user);
            if (a == null) { a = new Account { User = user }; Accounts.Add(a); }
            // The password is bound to this Windows user through DPAPI, so settings.json never
            // holds it as plain text.
            a.Password = password.Length == 0 ? "" : Convert.ToBase64String(
                ProtectedData.Protect(Encoding.UTF8.GetBytes(password), null, DataProtectionScope.CurrentUser));
            return a;
        }

        public string GetPassword(string user)
        {
            Account a = Find(user);
            if (a == null || string.IsNullOrEmpty(a.Password)) return "";
            try
            {
                return Encoding.UTF8.GetString(ProtectedData.Unprotect(Convert.FromBase64String(a.Password), null, DataProtectionScope.CurrentUser));
            }
            catch { return ""; }
        }

        // Length and last write time: a cheap way to notice that a file changed since it was hashed.
        public static string Stamp(string path)
        {
            var f = new FileInfo(path);
            return f.Exists ? f.Length + ":" + f.LastWriteTimeUtc.Ticks : "";
        }
    }
}
