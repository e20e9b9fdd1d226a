using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;

namespace PeldaNia
{
    // HTTP and JSON for the launcher's talk with the game's web server.
    internal static class Net
    {
        public static Dictionary<string, object> GetJson(string url, int timeoutMs)
        {
            var req = (HttpWebRequest)WebRequest.Create(url);
            req.Timeout = timeoutMs;
            req.ReadWriteTimeout = timeoutMs;
            using (var res = (HttpWebResponse)req.GetResponse())
                return Parse(ReadAll(res));
        }

        // The JSON body of an HTTP error answer (401, 429) is returned too, with its status, because
        // the server explains the refusal there. Only a failure without an answer throws.
        public static Dictionary<string, object> PostJson(string url, Dictionary<string, string> body, out int status)
        {
            var req = (HttpWebRequest)WebRequest.Create(url);
            req.Method = "POST";
            req.ContentType = "application/json; charset=utf-8";
            req.Timeout = 15000;
            byte[] data = Encoding.UTF8.GetBytes(new JavaScriptSerializer().Serialize(body));
            HttpWebResponse res;
            try
            {
                using (Stream s = req.GetRequestStream()) s.Write(data, 0, data.Length);
                res = (HttpWebResponse)req.GetResponse();
            }
            catch (WebException ex)
            {
                res = ex.Response as HttpWebResponse;
                if (res == null) throw;
            }
            using (res)
            {
                status = (int)res.StatusCode;
                try { return Parse(ReadAll(res)); }
                catch (InvalidDataException) { return new Dictionary<string, object>(); }
            }
        }

        public static Dictionary<string, object> GetManifest(string server)
        {
            return GetJson(server.TrimEnd('/') + "/api/launcher/manifest", 10000);
        }

        public static Dictionary<string, object> Obj(Dictionary<string, object> d, string key)
        {
            object v;
            return d != null && d.TryGetValue(key, out v) ? v as Dictionary<string, object> : null;
        }

        public static string Str(Dictionary<string, object> d, string key)
        {
            object v;
            if (d == null || !d.TryGetValue(key, out v) || v == null) return "";
            return Convert.ToString(v, CultureInfo.InvariantCulture);
        }

        public static ArrayList List(Dictionary<string, object> d, string key)
        {
            object v;
            if (d == null || !d.TryGetValue(key, out v) || v is IDictionary || !(v is ICollection)) return new ArrayList();
            return new ArrayList((ICollection)v);
        }

        // The file is written beside its place and moved in only after its hash checks out, so a
        // broken or tampered download never replaces a good file.
        public static void Download(string url, string path, string sha256, Action<int, long, long> progress)
        {
            string temp = path + ".part";
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path)));
            var req = (HttpWebRequest)WebRequest.Create(url);
            req.Timeout = 30000;
            req.ReadWriteTimeout = 30000;
            using (var res = (HttpWebResponse)req.GetResponse())
            using (Stream input = res.GetResponseStream())
            using (var output = File.Create(temp))
            {
                long total = res.ContentLength, done = 0;
                int last = -1;
                var buf = new byte[81920];
                int n;
                while ((n = input.Read(buf, 0, buf.Length)) > 0)
                {
                    output.Write(buf, 0, n);
                    done += n;
                    int pct = total > 0 ? (int)(done * 100 / total) : 0;
                    // Only whole-percent steps are reported, so the UI is not flooded with calls.
                    if (pct != last && progress != null) { last = pct; progress(pct, done, total); }
                }
            }
            if (!string.Equals(Sha256(temp), sha256, StringComparison.OrdinalIgnoreCase))
            {
                File.Delete(temp);
                throw new InvalidDataException("o arquivo baixado não confere com o SHA-256 do servidor.");
            }
            if (File.Exists(path)) File.Delete(path);
            File.Move(temp, path);
        }

        public static string Sha256(string path)
        {
            using (var sha = SHA256.Create())
            using (var f = File.OpenRead(path))
                return BitConverter.ToString(sha.ComputeHash(f)).Replace("-", "").ToLowerInvariant();
        }

        public static string Absolute(string server, string url)
        {
            return new Uri(new Uri(server.TrimEnd('/') + "/"), url).ToString();
        }

        public static string Friendly(Exception ex)
        {
            var we = ex as WebException;
            if (we == null) return ex.Message;
            switch (we.Status)
            {
                case WebExceptionStatus.Timeout: return "o servidor demorou demais para responder.";
                case WebExceptionStatus.ConnectFailure:
                case WebExceptionStatus.NameResolutionFailure:
                case WebExceptionStatus.ConnectionClosed:
                    return "sem conexão com o servidor.";
                case WebExceptionStatus.ProtocolError:
                    var res = we.Response as HttpWebResponse;
                    if (res != null) return "o servidor respondeu HTTP " + (int)res.StatusCode + ".";
                    break;
            }
            return ex.Message;
        }

        public static bool IsLocal(string server)
        {
            Uri u;
            return Uri.TryCreate(server, UriKind.Absolute, out u) && u.IsLoopback;
        }

        public static bool IsSecure(string server)
        {
            Uri u;
            return Uri.TryCreate(server, UriKind.Absolute, out u) && u.Scheme == Uri.UriSchemeHttps;
        }

        static string ReadAll(HttpWebResponse res)
        {
            using (var r = new StreamReader(res.GetResponseStream(), Encoding.UTF8)) return r.ReadToEnd();
        }

        // The launcher can do nothing with an answer that is not a JSON object, so it counts as
        // invalid data rather than a network failure.
        static Dictionary<string, object> Parse(string json)
        {
            object o;
            try { o = new JavaScriptSerializer().DeserializeObject(json); }
            catch (ArgumentException) { o = null; }
            var d = o as Dictionary<string, object>;
            if (d == null) throw new InvalidDataException("resposta inválida do servidor.");
            return d;
        }
    }
}
