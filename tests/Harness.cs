using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace PeldaNia.Tests
{
    // One UI thread with its message loop for every test, as WinForms wants its windows on one
    // thread; the tests drive the forms from outside through it.
    static class Ui
    {
        /// <summary>
        /// Never shown; its handle is created on the UI thread, so Invoke and BeginInvoke on it run
        /// there.
        /// </summary>
        static Form host;

        static Ui()
        {
            // The thread must not touch this class's statics while this constructor waits for it.
            var ready = new ManualResetEventSlim();
            Form made = null;
            Exception failed = null;
            var t = new Thread(delegate ()
            {
                // Reading Handle forces the window to be created on this thread; a form without a
                // handle could not marshal calls.
                try { made = new Form(); IntPtr h = made.Handle; }
                catch (Exception e) { failed = e; }
                ready.Set();
                // Application.Run with no form keeps pumping messages until the process ends, and
                // IsBackground lets the process exit while it does.
                if (failed == null) Application.Run();
            }) { IsBackground = true };
            // WinForms windows and modal dialogs need a single-threaded apartment.
            t.SetApartmentState(ApartmentState.STA);
            t.Start();
            ready.Wait();
            // Throwing here makes the type initializer fail, so every later use of Ui throws as
            // well.
            if (failed != null) throw new InvalidOperationException("Sem a thread da interface", failed);
            host = made;
        }

        /// <summary>
        /// Invoke runs f synchronously on the UI thread and rethrows an exception raised there in
        /// the caller.
        /// </summary>
        public static T Get<T>(Func<T> f) { return (T)host.Invoke(f); }
        public static void Do(Action a) { host.Invoke(a); }
        // For a click that opens a modal dialog: the UI thread stays inside it until the test answers.
        public static void Post(Action a) { host.BeginInvoke(a); }

        /// <summary>
        /// The check runs on the UI thread before each wait, so a condition that already holds
        /// returns at once; otherwise it polls every 50 ms and throws TimeoutException after ms
        /// milliseconds, 20 s by default.
        /// </summary>
        public static void WaitFor(Func<bool> done, string what, int ms = 20000)
        {
            var sw = Stopwatch.StartNew();
            while (!Get(done))
            {
                if (sw.ElapsedMilliseconds > ms) throw new TimeoutException("Esperando: " + what);
                Thread.Sleep(50);
            }
        }

        public static Form WaitForm(Func<Form, bool> match, string what)
        {
            Form found = null;
            // Only visible forms count, so a form that is closing or still hidden is not returned.
            WaitFor(() => (found = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.Visible && match(f))) != null, what);
            return found;
        }

        // Answers the open message box and gives its text back.
        public static string Answer(DialogResult answer)
        {
            // Relies on the runtime showing MessageBox as a form whose type is named
            // MessageBoxForm and whose text is kept in a private msgbox_text field.
            Form box = WaitForm(f => f.GetType().Name == "MessageBoxForm", "caixa de mensagem");
            // Setting DialogResult on a modal form closes it, and its ShowDialog returns that
            // value to the code that opened it.
            string text = Get(() => { box.DialogResult = answer; return Field<string>(box, "msgbox_text"); });
            // The next box must not be mistaken for this one while it closes.
            WaitFor(() => box.IsDisposed || !box.Visible, "caixa fechada");
            return text;
        }

        public static T Field<T>(object o, string name)
        {
            // Walks the base types because GetField does not return private fields declared in a
            // base class.
            for (Type t = o.GetType(); t != null; t = t.BaseType)
            {
                FieldInfo f = t.GetField(name, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
                // The cast throws InvalidCastException when the field has another type.
                if (f != null) return (T)f.GetValue(o);
            }
            throw new MissingFieldException(o.GetType().Name, name);
        }

        public static object Call(object o, string method, params object[] args)
        {
            for (Type t = o.GetType(); t != null; t = t.BaseType)
            {
                // Matches by name and parameter count only, so among overloads with the same count
                // the first one found wins.
                MethodInfo m = t.GetMethods(BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public)
                    .FirstOrDefault(x => x.Name == method && x.GetParameters().Length == args.Length);
                if (m != null) return m.Invoke(o, args);
            }
            throw new MissingMethodException(o.GetType().Name, method);
        }

        // A click as the user gives it: the control's own click handling, dialog results included.
        public static void Click(Control c)
        {
            var link = c as LinkLabel;
            // A LinkLabel is clicked through its first link; any other control gets OnClick.
            if (link != null) Call(link, "OnLinkClicked", new LinkLabelLinkClickedEventArgs(link.Links[0]));
            else Call(c, "OnClick", EventArgs.Empty);
        }

        /// <summary>
        /// Depth first, each parent before its children; root itself is not included.
        /// </summary>
        public static IEnumerable<Control> All(Control root)
        {
            foreach (Control c in root.Controls)
            {
                yield return c;
                foreach (Control d in All(c)) yield return d;
            }
        }

        public static T Find<T>(Control root, string text) where T : Control
        {
            // First throws InvalidOperationException when no control of that type has the text.
            return All(root).OfType<T>().First(c => c.Text == text);
        }

        // The launcher keeps its title-bar menu only in the Menu button's click handler.
        public static ContextMenuStrip TitleMenu(Control form)
        {
            Control button = Find<ToolButton>(form, "Menu");
            // The static key under which Control stores click handlers in its Events list.
            object key = typeof(Control).GetField("ClickEvent", BindingFlags.Static | BindingFlags.NonPublic).GetValue(null);
            var events = (System.ComponentModel.EventHandlerList)typeof(System.ComponentModel.Component)
                .GetProperty("Events", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(button);
            // When several handlers are attached, Target is that of the last one added; it is the
            // object holding the lambda's captured variables.
            object closure = events[key].Target;
            return (ContextMenuStrip)closure.GetType().GetFields().First(x => x.FieldType == typeof(ContextMenuStrip)).GetValue(closure);
        }

        public static ToolStripMenuItem MenuItem(ContextMenuStrip menu, string text)
        {
            // Searches only the top-level items, not those inside drop-downs, and throws when none
            // matches.
            return menu.Items.OfType<ToolStripMenuItem>().First(i => i.Text == text);
        }
    }

    // Every test class shares this collection, so the stand-ins stop once when the last test ends.
    [CollectionDefinition("launcher")]
    public class LauncherCollection : ICollectionFixture<StandIns> { }

    /// <summary>
    /// Created once for the collection and disposed after its last test.
    /// </summary>
    public class StandIns : IDisposable
    {
        public void Dispose()
        {
            Env.CloseAll();
            // Errors are ignored, for a process that has already exited.
            foreach (Process p in Env.Started) try { p.Kill(); } catch { }
        }
    }

    // The game server's stand-in, run from stubs/ on a free port with its own copy of the data,
    // and the launcher's forms started against it.
    static class Env
    {
        public static readonly string Root = FindRoot();
        /// <summary>
        /// Both temporary files get a new GUID name for each run.
        /// </summary>
        public static readonly string DataFile = Path.Combine(Path.GetTempPath(), "peldania-server-" + Guid.NewGuid().ToString("N") + ".json");
        public static readonly string StubsLog = Path.Combine(Path.GetTempPath(), "peldania-stubs-" + Guid.NewGuid().ToString("N") + ".log");
        public static string Url;
        /// <summary>
        /// Lines the server prints to standard output, which Requests searches.
        /// </summary>
        static readonly List<string> requests = new List<string>();
        public static readonly List<Process> Started = new List<Process>();

        /// <summary>
        /// STUBS_LOG is set before any process starts so that processes started afterwards inherit
        /// it, and the data file is copied before the server is started with its path.
        /// </summary>
        static Env()
        {
            Environment.SetEnvironmentVariable("STUBS_LOG", StubsLog);
            ResetData();
            Url = StartServer(DataFile, requests);
        }

        static string FindRoot()
        {
            string d = AppDomain.CurrentDomain.BaseDirectory;
            while (!File.Exists(Path.Combine(d, "stubs", "server.py"))) d = Path.GetDirectoryName(d.TrimEnd(Path.DirectorySeparatorChar));
            return d;
        }

        public static string StartServer(string data, List<string> log)
        {
            int port;
            // Binding to port 0 lets the system pick a free port, which is read and released for
            // the server to take.
            var probe = new System.Net.Sockets.TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            var p = Process.Start(new ProcessStartInfo("python3", "\"" + Path.Combine(Root, "stubs", "server.py") + "\" --port " + port + " --data \"" + data + "\"")
            { UseShellExecute = false, RedirectStandardOutput = true });
            // OutputDataReceived fires on another thread, so the list is locked here and in
            // Requests.
            p.OutputDataReceived += (s, e) => { if (e.Data != null) lock (log) log.Add(e.Data); };
            p.BeginOutputReadLine();
            Started.Add(p);
            string url = "http://localhost:" + port;
            // Up to 100 tries, each with a 1 s timeout and a 100 ms pause after a failure; only
            // WebException is retried.
            for (int i = 0; i < 100; i++)
            {
                try { Net.GetJson(url + "/api/launcher/status", 1000); return url; }
                catch (WebException) { Thread.Sleep(100); }
            }
            throw new TimeoutException("servidor de teste");
        }

        public static int Requests(string path)
        {
            // The spaces on both sides make " /api/launcher/status " match a line while a longer
            // path that begins with it does not.
            lock (requests) return requests.Count(l => l.Contains(" " + path + " "));
        }

        public static void ResetData() { File.Copy(Path.Combine(Root, "stubs", "server.json"), DataFile, true); }

        public static void EditData(Action<Dictionary<string, object>> edit)
        {
            var js = new JavaScriptSerializer();
            // DeserializeObject gives JSON objects as Dictionary<string, object> and arrays as
            // object[], the shapes the edit callbacks cast to.
            var d = (Dictionary<string, object>)js.DeserializeObject(File.ReadAllText(DataFile));
            edit(d);
            File.WriteAllText(DataFile, js.Serialize(d));
        }

        public static string LogText()
        {
            string f = Path.Combine(Log.Dir, "launcher.log");
            return File.Exists(f) ? File.ReadAllText(f) : "";
        }

        public static string StubsText() { return File.Exists(StubsLog) ? File.ReadAllText(StubsLog) : ""; }

        // The Flash Player as an earlier start leaves it, so a test can start without the download.
        public static void FlashInPlace()
        {
            Directory.CreateDirectory(Settings.DataDir);
            File.Copy(Path.Combine(Root, "stubs", "build", "flashplayer.exe"), Settings.FlashPath, true);
        }

        // Fresh settings aimed at the test server; a Flash Player in place stays recorded as checked,
        // as it would on a second start.
        public static Settings Fresh(Action<Settings> setup = null)
        {
            bool flash = File.Exists(Settings.FlashPath);
            // Without a player the recorded hash is empty; MinimizeOnPlay is off unless setup
            // turns it on before Save.
            var s = new Settings { Server = Url, FlashSha = flash ? Net.Sha256(Settings.FlashPath) : "", FlashStamp = Settings.Stamp(Settings.FlashPath), MinimizeOnPlay = false };
            if (setup != null) setup(s);
            s.Save();
            return s;
        }

        // The launcher, shown, once its start-up checks are over.
        public static MainForm Start(string autoUser = null, bool justUpdated = false)
        {
            // Built and shown on the UI thread, which owns the form from then on.
            MainForm f = Ui.Get(() => { var m = new MainForm(justUpdated, autoUser); m.Show(); return m; });
            // Start-up is over when no update is running, the login button is enabled and the
            // progress bar reads 100.
            Ui.WaitFor(() => !Ui.Field<bool>(f, "updating") && Ui.Field<Button>(f, "btnLogin").Enabled &&
                Ui.Field<ProgressBar>(f, "progress").Value == 100, "verificações iniciais");
            return f;
        }

        public static string Status(MainForm f) { return Ui.Get(() => Ui.Field<Label>(f, "lblStatus").Text); }

        public static void Login(MainForm f, string user, string pass)
        {
            Ui.Do(() =>
            {
                Ui.Field<ComboBox>(f, "cmbUser").Text = user;
                Ui.Field<TextBox>(f, "txtPass").Text = pass;
                Ui.Click(Ui.Field<Button>(f, "btnLogin"));
            });
            // Login has finished when the button is enabled again and either the play panel shows
            // (success) or the error label has text (failure).
            Ui.WaitFor(() => Ui.Field<Button>(f, "btnLogin").Enabled && (Ui.Field<Panel>(f, "pnlPlay").Visible || Ui.Field<Label>(f, "lblError").Text.Length > 0), "login");
        }

        /// <summary>
        /// The copy is made on the UI thread, so the caller's list does not change while the
        /// launcher edits its own.
        /// </summary>
        public static List<GameWindow> Games(MainForm f) { return Ui.Get(() => Ui.Field<List<GameWindow>>(f, "games").ToList()); }

        // Logs in and presses JOGAR, then gives the game window that opened.
        public static GameWindow Play(MainForm f, string user = "ana", string pass = "ana123")
        {
            // Logs in only when the play panel is hidden, so a second Play on the same launcher
            // reuses the session.
            if (!Ui.Get(() => Ui.Field<Panel>(f, "pnlPlay").Visible)) Login(f, user, pass);
            int before = Games(f).Count;
            Ui.Do(() => Ui.Click(Ui.Field<Button>(f, "btnPlay")));
            // Waits for the list to grow and then takes its last entry as the new window.
            Ui.WaitFor(() => Ui.Field<List<GameWindow>>(f, "games").Count > before, "janela do jogo");
            return Games(f).Last();
        }

        public static void CloseAll()
        {
            Ui.Do(() =>
            {
                // Game windows are closed first, so their own close handling runs; then every
                // launcher and game window still open is disposed.
                foreach (GameWindow g in Application.OpenForms.OfType<GameWindow>().ToList()) g.Close();
                foreach (Form f in Application.OpenForms.Cast<Form>().ToList())
                    if (f is MainForm || f is GameWindow) f.Dispose();
            });
        }
    }
}
