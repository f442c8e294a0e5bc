using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;
using KeePass.Forms;
using KeePassLib;
using PassMan.Client;

namespace PluginTests
{
    /// <summary>
    /// One test's world: the server stand-in on a free loopback port with its own copy of the data file,
    /// and the host stand-in started in this process on its own UI thread, as a user starts it.
    /// </summary>
    public class Session : IDisposable
    {
        public static readonly string RepoRoot = FindRepoRoot();
        public static readonly string AppData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);

        /// <summary>The plug-in's folder for its cache files and ServerInfo.txt, as the plug-in names it.</summary>
        public static readonly string CacheDir = Path.Combine(AppData, (string)typeof(PasswordServerPlugin.PasswordServerPluginExt)
            .GetFields(BindingFlags.NonPublic | BindingFlags.Static).Single(f => f.Name.EndsWith("KeePassFolder")).GetValue(null));
        /// <summary>Folders and an entry of the data file.</summary>
        public static readonly Guid Web = new Guid("f0000000-0000-0000-0000-000000000001"), Servers = new Guid("f0000000-0000-0000-0000-000000000003"),
            Mail = new Guid("e0000000-0000-0000-0000-000000000001");
        public string ServerUrl;
        public string DataFile;
        private Process _server;
        private Control _marshal;

        private static string FindRepoRoot()
        {
            var dir = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
            while (!File.Exists(Path.Combine(dir.FullName, "PassMan.slnx")))
                dir = dir.Parent;
            return dir.FullName;
        }

        public static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        /// <summary>Starts the server stand-in; <paramref name="edit"/> may change its data first.</summary>
        public void StartServer(Action<JsonNode> edit = null, string scheme = "http", int port = 0)
        {
            if (DataFile == null)
            {
                var data = JsonNode.Parse(File.ReadAllText(Path.Combine(RepoRoot, "stubs/PasswordServer/data.json")));
                edit?.Invoke(data);
                DataFile = Path.Combine(Path.GetTempPath(), "data-" + Guid.NewGuid().ToString("N") + ".json");
                File.WriteAllText(DataFile, data.ToJsonString());
            }
            port = port == 0 ? FreePort() : port;
            ServerUrl = scheme + "://127.0.0.1:" + port + "/";
            var dll = Path.Combine(RepoRoot, "stubs/PasswordServer/bin/Debug/net10.0/PasswordServer.dll");
            var psi = new ProcessStartInfo("dotnet", "\"" + dll + "\" --urls " + ServerUrl.TrimEnd('/') + " --data \"" + DataFile + "\"")
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true
            };
            _server = Process.Start(psi);
            // The runner stops what a crashed test leaves running.
            File.AppendAllText(Path.Combine(Environment.GetEnvironmentVariable("HOME"), "servers.pid"), _server.Id + "\n");
            _server.OutputDataReceived += (s, e) => { };
            _server.ErrorDataReceived += (s, e) => { if (e.Data != null) Console.WriteLine("server: " + e.Data); };
            _server.BeginOutputReadLine();
            _server.BeginErrorReadLine();
            WaitUntil(() =>
            {
                try
                {
                    using (var c = new TcpClient("127.0.0.1", port)) return true;
                }
                catch (SocketException)
                {
                    return false;
                }
            }, "the server to listen", 30000);
        }

        public void StopServer()
        {
            if (_server != null && !_server.HasExited)
            {
                _server.Kill();
                _server.WaitForExit();
            }
        }

        /// <summary>Starts the host's start program on an STA thread, as the user starts it.</summary>
        public void StartHost(params string[] args)
        {
            File.Delete(KeePass.App.Configuration.AppConfigSerializer.EnforcedConfigFile);
            var ready = new ManualResetEvent(false);
            var ui = new Thread(() =>
            {
                _marshal = new Control();
                _marshal.CreateControl();
                ready.Set();
                KeePass.Program.Main(args);
            });
            ui.SetApartmentState(ApartmentState.STA);
            ui.IsBackground = true;
            ui.Start();
            ready.WaitOne();
        }

        public static MainForm Main => KeePass.Program.MainForm;

        /// <summary>The plug-in instance the host loaded.</summary>
        public static object Plugin => ((System.Collections.IList)typeof(KeePass.Program).GetField("s_lPlugins", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null))[0];

        /// <summary>Runs on the UI thread and waits for the result.</summary>
        public T Ui<T>(Func<T> f) => (T)_marshal.Invoke(f);

        public void Ui(Action a) => _marshal.Invoke(a);

        /// <summary>Queues on the UI thread without waiting, for actions that open modal dialogs.</summary>
        public void Post(Action a) => _marshal.BeginInvoke(a);

        public static void WaitUntil(Func<bool> condition, string what, int timeoutMs = 30000)
        {
            var watch = Stopwatch.StartNew();
            while (!condition())
            {
                if (watch.ElapsedMilliseconds > timeoutMs)
                    throw new TimeoutException("Waited in vain for " + what);
                Thread.Sleep(100);
            }
        }

        /// <summary>Waits for a visible form whose type name (or Name) is given.</summary>
        public Form WaitForm(string name, int timeoutMs = 30000)
        {
            Form found = null;
            WaitUntil(() => (found = Ui(() => Application.OpenForms.Cast<Form>()
                .LastOrDefault(f => f.Visible && (f.GetType().Name == name || f.Name == name)))) != null, name, timeoutMs);
            return found;
        }

        public bool IsOpen(string name) => Ui(() => Application.OpenForms.Cast<Form>()
            .Any(f => f.Visible && (f.GetType().Name == name || f.Name == name)));

        public static Control Find(Control parent, string name) =>
            parent.Controls.Find(name, true).FirstOrDefault() ?? throw new InvalidOperationException("No control " + name + " in " + parent.Name);

        public void SetText(Form form, string control, string text) => Ui(() => Find(form, control).Text = text);

        public void Click(Form form, string button) => Post(() => ((Button)Find(form, button)).PerformClick());

        /// <summary>Waits for a message box and returns its text.</summary>
        public string WaitMessageBox(int timeoutMs = 30000)
        {
            var box = WaitForm("MessageBoxForm", timeoutMs);
            return Ui(() => (string)box.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(box));
        }

        /// <summary>Answers the open message box with the button of the given result.</summary>
        public string AnswerMessageBox(DialogResult answer = DialogResult.OK, int timeoutMs = 30000)
        {
            var text = WaitMessageBox(timeoutMs);
            var box = WaitForm("MessageBoxForm");
            Post(() =>
            {
                var buttons = (Button[])box.GetType().GetField("buttons", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(box);
                // Mono's message box buttons carry no DialogResult: they are told apart by their text.
                buttons.First(b => b != null && b.Text.Replace("&", "") == answer.ToString()).PerformClick();
            });
            WaitClosed(box);
            return text;
        }

        /// <summary>Waits until the form has closed.</summary>
        public void WaitClosed(Form form) => WaitUntil(() => Ui(() => form.IsDisposed || !form.Visible), form.GetType().Name + " to close");

        /// <summary>Clicks the form's button and waits until the form has closed.</summary>
        public void Close(Form form, string button)
        {
            Click(form, button);
            WaitClosed(form);
        }

        /// <summary>Answers the usage comment form: OK with the text, or Cancel when it is null.</summary>
        public void Comment(string text)
        {
            var form = WaitForm("UsageCommentForm");
            if (text != null) SetText(form, "UsageCommentText", text);
            Close(form, text != null ? "OkButton" : "CancelButton");
        }

        /// <summary>Types the server on the login form and presses Continue; returns the login form.</summary>
        public Form ContinueToServer()
        {
            var login = WaitForm("PasswordServerBrowserLoginForm");
            SetText(login, "txtServer", ServerUrl);
            Click(login, "btnContinue");
            return login;
        }

        /// <summary>Signs in on the login form through the browser's Basic prompt.</summary>
        public void SignIn(string user, string password, bool typeServer = true)
        {
            if (typeServer)
                ContinueToServer();
            var prompt = WaitForm("BasicAuthPrompt");
            SetText(prompt, "txtUserName", user);
            SetText(prompt, "txtPassword", password);
            Click(prompt, "btnOK");
        }

        /// <summary>Starts the server (its data changed by <paramref name="edit"/>) and the host, signs the user in and waits for the tree.</summary>
        public PwGroup Start(string user = "admin", Action<JsonNode> edit = null)
        {
            StartServer(edit);
            StartHost();
            SignIn(user, user + "123");
            return WaitForTree();
        }

        /// <summary>A client of the test's own, signed in to the server as the browser would, to read and change what the server holds.</summary>
        public PassManClient Api(string user, string password = null)
        {
            var client = new PassManClient("{00000000-0000-0000-0000-000000000000}", "T", "Test", "kp4pps://callback", () => false) { ServerUrl = ServerUrl };
            var verifier = Guid.NewGuid().ToString("N");
            var request = (HttpWebRequest)WebRequest.Create(client.GetAuthorizeUrl(Convert.ToBase64String(SHA256.Create().ComputeHash(Encoding.UTF8.GetBytes(verifier))), "s"));
            request.AllowAutoRedirect = false;
            request.Headers[HttpRequestHeader.Authorization] = "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes(user + ":" + (password ?? user + "123")));
            using (var response = request.GetResponse())
                client.GetAccessToken(Uri.UnescapeDataString(Regex.Match(response.Headers["Location"], "code=([^&]+)").Groups[1].Value), verifier);
            return client;
        }

        public PwDatabase Db => Ui(() => Main.DocumentManager.ActiveDocument?.Database);

        /// <summary>Waits until the main window shows the server's tree.</summary>
        public PwGroup WaitForTree()
        {
            WaitUntil(() => Ui(() => Main.Visible && Db != null && Db.RootGroup.Groups.UCount > 0), "the server tree");
            return Db.RootGroup;
        }

        public PwGroup Group(string name) => Ui(() => Db.RootGroup.GetGroups(true).First(g => g.Name == name));

        public PwEntry Entry(string title) => Ui(() => Db.RootGroup.GetEntries(true).First(e => e.Strings.Get(PwDefs.TitleField).ReadString() == title));

        public static ToolStripItem Item(ToolStripItemCollection items, string text) => items.Cast<ToolStripItem>().First(i => i.Text == text);

        /// <summary>The items of the main menu's Password Server menu (read on the UI thread).</summary>
        public static ToolStripItemCollection ServerMenu => ((ToolStripMenuItem)Item(Main.MainMenu.Items, "Password Server")).DropDownItems;

        /// <summary>Whether the main menu shows the item.</summary>
        public bool ItemShown(string text) => Ui(() => Item(Main.MainMenu.Items, text).Available);

        /// <summary>The plug-in's client configuration file.</summary>
        public static string ClientConfig() => File.ReadAllText(Directory.GetFiles(AppData, "PasswordServerClientConfiguration.xml", SearchOption.AllDirectories).Single());

        /// <summary>The open windows, for a failed test's output.</summary>
        public string Describe() => _marshal == null ? "" : string.Join("\n", Ui(() => Application.OpenForms.Cast<Form>()
            .Select(f => f.GetType().Name + " '" + f.Text + "' " + (f.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance)?.GetValue(f) ?? "")).ToList()));

        public virtual void Dispose()
        {
            StopServer();
        }
    }
}
