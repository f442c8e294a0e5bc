// Stand-in: host program — the start program: main window, plug-in loading, the in-process -e: hand-over.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;

using KeePass.App;
using KeePass.App.Configuration;
using KeePass.Ecas;
using KeePass.Forms;
using KeePass.Plugins;
using KeePass.Util;
using KeePassLib;

namespace KeePass.Plugins
{
    /// <summary>
    /// Runs a host main window with plug-ins in a loop: it loads the config, creates the window,
    /// loads and initializes every assembly in the program folder that holds a Plugin type named
    /// N.NExt, raises the start events, runs the message loop and terminates the plug-ins
    /// afterwards. A restart request starts a new process, or loops again on the same thread when
    /// the entry assembly is another one. A second Main call with -e arguments raises an IPC event
    /// on the running window instead of starting anything.
    /// </summary>
    public interface IPluginHost
    {
        /// <summary>
        /// This stub's host offers only the main window, while KeePass's own IPluginHost also gives
        /// plug-ins the database, the configuration and other services.
        /// </summary>
        MainForm MainWindow { get; }
    }

    public abstract class Plugin
    {
        public abstract bool Initialize(IPluginHost host);

        public virtual void Terminate() { }
    }

    internal sealed class PluginHost : IPluginHost
    {
        public MainForm MainWindow { get { return Program.MainForm; } }
    }
}

namespace KeePass
{
    public static class Program
    {
        private static AppConfigEx s_cfg;
        private static readonly List<Plugin> s_lPlugins = new List<Plugin>();
        private static readonly List<string> s_lPluginDirs = new List<string>();
        private static bool s_bRestart;

        public static MainForm MainForm { get; private set; }
        public static EcasTriggerSystem TriggerSystem { get; private set; }

        public static AppConfigEx Config
        {
            get { return s_cfg ?? AppConfigSerializer.Load(); }
            internal set { s_cfg = value; }
        }

        /// <summary>
        /// Starts the host and returns when its main window has closed (after a restart requested
        /// in-process, the host starts again first). Called while a host runs in
        /// this process with -e:NAME -KEY:VALUE arguments, it raises IpcUtilEx.IpcEvent on the UI
        /// thread instead and returns at once.
        /// </summary>
        [STAThread]
        public static void Main(string[] args)
        {
            var cl = new CommandLineArgs(args);
            var mfRunning = MainForm;
            if (mfRunning != null && cl["e"] != null)
            {
                mfRunning.BeginInvoke(new Action(() => IpcUtilEx.RaiseIpcEvent(new IpcEventArgs(cl["e"], cl))));
                return;
            }

            Application.EnableVisualStyles();
            Application.ThreadException -= OnThreadException;
            Application.ThreadException += OnThreadException;
            while (true)
            {
                RunHost();
                if (!s_bRestart) return;
                if (Assembly.GetEntryAssembly() == typeof(Program).Assembly)
                {
                    StartNewInstance(args);
                    return;
                }
                // Called in-process (by a test): start again on this thread, with the static
                // events as fresh as a new process would have them.
                PwEntry.ClearEvents();
                PwGroup.ClearEvents();
                PwEntryForm.ClearEvents();
                IconPickerForm.ClearEvents();
                IpcUtilEx.ClearEvents();
            }
        }

        private static void RunHost()
        {
            AppConfigSerializer.Load();
            TriggerSystem = new EcasTriggerSystem();
            s_bRestart = false;
            var mf = new MainForm();
            MainForm = mf;
            try
            {
                _ = mf.Handle; // the hand-over may come before the window is shown
                LoadPlugins();

                var eStarted = new ApplicationStartedEventArgs();
                mf.RaiseApplicationStarted(eStarted);
                if (!mf.IsExiting && !eStarted.Handled) mf.OpenEmptyDatabase();
                if (!mf.IsExiting)
                {
                    mf.Show();
                    mf.RaiseApplicationShown();
                }
                if (!mf.IsExiting) Application.Run(mf);
            }
            finally
            {
                TerminatePlugins();
                if (!mf.IsDisposed) mf.Dispose();
                MainForm = null;
            }
        }

        private static void OnThreadException(object sender, System.Threading.ThreadExceptionEventArgs e)
        {
            MessageBox.Show(e.Exception.Message, "KeePass", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }

        internal static void RequestRestart()
        {
            s_bRestart = true;
        }

        /// <summary>
        /// Loads every assembly N under the program's folder that holds a type N.NExt deriving from
        /// Plugin (an assembly already in the process is used as it is) and initializes it.
        /// </summary>
        private static void LoadPlugins()
        {
            var strDir = Path.GetDirectoryName(typeof(Program).Assembly.Location);
            var dLoaded = AppDomain.CurrentDomain.GetAssemblies().GroupBy(a => a.GetName().Name).ToDictionary(g => g.Key, g => g.First());
            AppDomain.CurrentDomain.AssemblyResolve -= ResolveFromPluginFolders;
            AppDomain.CurrentDomain.AssemblyResolve += ResolveFromPluginFolders;
            foreach (var strFile in Directory.GetFiles(strDir, "*.dll", SearchOption.AllDirectories))
            {
                try
                {
                    var strName = AssemblyName.GetAssemblyName(strFile).Name;
                    if (!s_lPluginDirs.Contains(Path.GetDirectoryName(strFile))) s_lPluginDirs.Add(Path.GetDirectoryName(strFile));
                    Assembly asm;
                    if (!dLoaded.TryGetValue(strName, out asm)) asm = dLoaded[strName] = Assembly.LoadFrom(strFile);
                    var t = asm.GetType(strName + "." + strName + "Ext", false);
                    if (t == null || !typeof(Plugin).IsAssignableFrom(t) || s_lPlugins.Any(p => p.GetType() == t)) continue;
                    var plugin = (Plugin)Activator.CreateInstance(t);
                    try
                    {
                        if (plugin.Initialize(new PluginHost())) s_lPlugins.Add(plugin);
                    }
                    catch (Exception ex)
                    {
                        MessageBox.Show("The plug-in " + strName + " failed to initialize: " + ex.Message, "KeePass");
                    }
                }
                catch (Exception ex)
                {
                    Trace.WriteLine("Not a plug-in: " + strFile + " (" + ex.Message + ")");
                }
            }
        }

        private static Assembly ResolveFromPluginFolders(object sender, ResolveEventArgs e)
        {
            var strFile = s_lPluginDirs.Select(d => Path.Combine(d, new AssemblyName(e.Name).Name + ".dll")).FirstOrDefault(File.Exists);
            return strFile != null ? Assembly.LoadFrom(strFile) : null;
        }

        /// <summary>Calls each plug-in's Terminate once, while the main window still exists.</summary>
        internal static void TerminatePlugins()
        {
            foreach (var p in s_lPlugins)
            {
                try { p.Terminate(); }
                catch (Exception ex) { Trace.WriteLine("Plug-in termination failed: " + ex.Message); }
            }
            s_lPlugins.Clear();
        }

        private static void StartNewInstance(string[] args)
        {
            var strExe = typeof(Program).Assembly.Location;
            var strArgs = string.Join(" ", args.Select(a => "\"" + a + "\""));
            var strHost = Process.GetCurrentProcess().MainModule.FileName;
            if (string.Equals(strHost, strExe, StringComparison.OrdinalIgnoreCase)) Process.Start(strExe, strArgs);
            else Process.Start(strHost, "\"" + strExe + "\" " + strArgs);
        }
    }
}
