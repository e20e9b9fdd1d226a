// Stand-in for the Discord client's local RPC pipe (discord-ipc-0): it answers the handshake
// and writes every frame it receives, opcode and JSON, to standard output and to the log file
// named as its first argument.
using System;
using System.IO;
using System.IO.Pipes;
using System.Text;
using System.Threading;

class Discord
{
    static string logPath;
    static readonly object Gate = new object();

    static void Main(string[] args)
    {
        logPath = args.Length > 0 ? args[0] : null;
        while (true)
        {
            var pipe = new NamedPipeServerStream("discord-ipc-0", PipeDirection.InOut, NamedPipeServerStream.MaxAllowedServerInstances);
            pipe.WaitForConnection();
            new Thread(delegate () { Serve(pipe); }) { IsBackground = true }.Start();
        }
    }

    static void Serve(NamedPipeServerStream pipe)
    {
        try
        {
            using (pipe)
            {
                var head = new byte[8];
                while (ReadFull(pipe, head))
                {
                    int op = BitConverter.ToInt32(head, 0);
                    var body = new byte[BitConverter.ToInt32(head, 4)];
                    if (!ReadFull(pipe, body)) break;
                    Write("op=" + op + " " + Encoding.UTF8.GetString(body));
                    // Only opcode 0 gets an answer here, and its READY data carries just the
                    // version; the Discord client also sends its config and user, answers commands
                    // such as SET_ACTIVITY and replies to pings.
                    if (op == 0) Send(pipe, 1, "{\"cmd\":\"DISPATCH\",\"evt\":\"READY\",\"data\":{\"v\":1}}");
                }
            }
        }
        catch (IOException) { }
        Write("desconectado");
    }

    static bool ReadFull(Stream s, byte[] buf)
    {
        for (int got = 0, n; got < buf.Length; got += n)
            if ((n = s.Read(buf, got, buf.Length - got)) <= 0) return false;
        return true;
    }

    static void Send(Stream s, int op, string json)
    {
        byte[] body = Encoding.UTF8.GetBytes(json);
        s.Write(BitConverter.GetBytes(op), 0, 4);
        s.Write(BitConverter.GetBytes(body.Length), 0, 4);
        s.Write(body, 0, body.Length);
        s.Flush();
    }

    static void Write(string line)
    {
        lock (Gate)
        {
            Console.WriteLine(line);
            if (logPath != null) File.AppendAllText(logPath, line + Environment.NewLine);
        }
    }
}
