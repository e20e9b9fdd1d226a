using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;

namespace PeldaNia
{
    // "Playing" status in Discord through its local RPC pipe. All pipe work runs on one background
    // thread in call order, so the UI never waits for Discord.
    internal class DiscordPresence : IDisposable
    {
        readonly BlockingCollection<Action> work = new BlockingCollection<Action>();
        readonly int pid = Process.GetCurrentProcess().Id;
        NamedPipeClientStream pipe;
        string connectedAppId;

        public DiscordPresence()
        {
            new Thread(delegate () { foreach (Action a in work.GetConsumingEnumerable()) a(); Close(); }) { IsBackground = true, Name = "Discord" }.Start();
        }

        public void Set(string appId, string state, string details, long startUnix, string url)
        {
            var activity = new Dictionary<string, object>
            {
                { "state", state },
                { "timestamps", new Dictionary<string, object> { { "start", startUnix } } }
            };
            if (!string.IsNullOrEmpty(details)) activity["details"] = details;
            if (url != null) activity["buttons"] = new object[] { new Dictionary<string, object> { { "label", "Jogar também" }, { "url", url } } };
            Post(delegate { SetActivity(appId, activity); });
        }

        // Without a connection there is nothing shown, so there is nothing to clear.
        public void Clear()
        {
            Post(delegate { if (pipe != null) SetActivity(connectedAppId, null); });
        }

        public void Dispose()
        {
            work.CompleteAdding();
        }

        void Post(Action a)
        {
            try { work.Add(a); } catch (InvalidOperationException) { }
        }

        void SetActivity(string appId, Dictionary<string, object> activity)
        {
            try
            {
                if (pipe == null || appId != connectedAppId) Connect(appId);
                if (pipe == null) return;
                var args = new Dictionary<string, object> { { "pid", pid }, { "activity", activity } };
                Write(1, new Dictionary<string, object> { { "cmd", "SET_ACTIVITY" }, { "args", args }, { "nonce", Guid.NewGuid().ToString() } });
            }
            catch (Exception ex)
            {
                // Discord closed: the next Set connects again.
                Log.Write("Discord: " + ex.Message);
                Close();
            }
        }

        // Discord listens on the first free pipe of discord-ipc-0 to 9.
        void Connect(string appId)
        {
            Close();
            for (int i = 0; i < 10 && pipe == null; i++)
            {
                var p = new NamedPipeClientStream(".", "discord-ipc-" + i, PipeDirection.InOut);
                try { p.Connect(200); pipe = p; }
                catch (Exception) { p.Dispose(); }
            }
            if (pipe == null) { Log.Write("Discord nao encontrado: presenca desligada ate a proxima tentativa"); return; }
            connectedAppId = appId;
            Write(0, new Dictionary<string, object> { { "v", 1 }, { "client_id", appId } });
            // Discord answers every frame; the answers are read off so its side of the pipe never
            // fills up.
            NamedPipeClientStream mine = pipe;
            new Thread(delegate () { try { var buf = new byte[4096]; while (mine.Read(buf, 0, buf.Length) > 0) { } } catch { } }) { IsBackground = true }.Start();
        }

        // A frame: opcode and length as little-endian int32, then the UTF-8 JSON.
        void Write(int opcode, object payload)
        {
            byte[] json = Encoding.UTF8.GetBytes(new JavaScriptSerializer().Serialize(payload));
            var frame = new byte[8 + json.Length];
            BitConverter.GetBytes(opcode).CopyTo(frame, 0);
            BitConverter.GetBytes(json.Length).CopyTo(frame, 4);
            json.CopyTo(frame, 8);
            pipe.Write(frame, 0, frame.Length);
            pipe.Flush();
        }

        void Close()
        {
            if (pipe != null) { try { pipe.Dispose(); } catch { } }
            pipe = null;
            connectedAppId = null;
        }
    }
}
