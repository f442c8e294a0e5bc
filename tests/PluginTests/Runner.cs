/*
 * Runs the plug-in UI tests: with no arguments, or with name filters, the process finds every
 * method marked [Test], runs each one in a fresh child process and prints PASS or FAIL with its
 * time and the failure output. The child is this same assembly started under mono with "--one
 * Type.Method". It runs that single test and ends through libc _exit, and a nonzero exit code or a
 * timeout counts as failure. Each child gets its own temporary HOME, which is removed afterwards
 * along with any server processes whose ids it wrote to servers.pid there.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;

namespace PluginTests
{
    /// <summary>Marks a test. Each test runs in its own process with its own HOME.</summary>
    [AttributeUsage(AttributeTargets.Method)]
    public class TestAttribute : Attribute
    {
    }

    public static class Runner
    {
        /// <summary>
        /// A failure is retried only when its output contains one of these substrings.
        /// </summary>
        private static readonly string[] RuntimeFaults = { "Could not open display", "Mono.Btls.", "System.Drawing.GDIPlus.CheckStatus" };

        public static int Main(string[] args)
        {
            // The child mode: the parent starts this assembly with exactly these two arguments.
            if (args.Length == 2 && args[0] == "--one")
                return RunOne(args[1]);

            // Names have the form TypeName.MethodName. Any argument matches a name by substring,
            // so "P28" selects all three P28 tests. Sorting fixes the run order.
            var names = typeof(Runner).Assembly.GetTypes()
                .SelectMany(t => t.GetMethods().Where(m => m.IsDefined(typeof(TestAttribute))).Select(m => t.Name + "." + m.Name))
                .Where(n => args.Length == 0 || args.Any(n.Contains))
                .OrderBy(n => n).ToList();
            int passed = 0, failed = 0;
            foreach (var name in names)
            {
                var watch = Stopwatch.StartNew();
                var output = RunChild(name);
                // A display the X server refused, or a fault inside Mono's own TLS or GDI+ code, is the runtime's,
                // not the test's: such a failure gets two more tries.
                for (var retry = 0; retry < 2 && output != null && RuntimeFaults.Any(output.Contains); retry++)
                {
                    System.Threading.Thread.Sleep(3000);
                    output = RunChild(name);
                }
                if (output == null) passed++; else failed++;
                Console.WriteLine("{0} {1} ({2:0.0}s)", output == null ? "PASS" : "FAIL", name, watch.Elapsed.TotalSeconds);
                if (output != null)
                    Console.WriteLine(output);
            }
            Console.WriteLine("{0} passed, {1} failed", passed, failed);
            // A nonzero exit code when any test failed lets a script or CI job detect the failure.
            return failed == 0 ? 0 : 1;
        }

        /// <summary>Runs one test in a child process with its own HOME; returns its output when it failed, else null.</summary>
        private static string RunChild(string name)
        {
            // A unique folder under the temp path, so tests never share settings, caches or pid
            // files.
            var home = Path.Combine(Path.GetTempPath(), "plugintests-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(home);
            var psi = new ProcessStartInfo("mono", "--debug \"" + typeof(Runner).Assembly.Location + "\" --one " + name)
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true
            };
            psi.EnvironmentVariables["HOME"] = home;
            psi.EnvironmentVariables["MONO_IOMAP"] = "all";
            // With the XDG variables removed, any path built from them falls back to the new HOME,
            // keeping each child's configuration inside its own folder.
            psi.EnvironmentVariables.Remove("XDG_CONFIG_HOME");
            psi.EnvironmentVariables.Remove("XDG_DATA_HOME");
            var output = new System.Text.StringBuilder();
            using (var p = new Process { StartInfo = psi })
            {
                // Both streams go into one builder under a lock, because the two handlers can run
                // on different threads at once.
                p.OutputDataReceived += (s, e) => { lock (output) output.AppendLine(e.Data); };
                p.ErrorDataReceived += (s, e) => { lock (output) output.AppendLine(e.Data); };
                p.Start();
                p.BeginOutputReadLine();
                p.BeginErrorReadLine();
                // Allows each test 240000 ms, that is four minutes, before killing it.
                var exited = p.WaitForExit(240000);
                if (!exited)
                {
                    p.Kill();
                    output.AppendLine("timed out");
                }
                else
                {
                    // The call without a timeout waits until the redirected output has been fully
                    // read, so nothing is lost from the failure text.
                    p.WaitForExit();
                }
                var pids = Path.Combine(home, "servers.pid");
                // Kills the servers a test started and left running; a process that already exited
                // throws, and that is ignored.
                foreach (var pid in File.Exists(pids) ? File.ReadAllLines(pids) : new string[0])
                {
                    try
                    {
                        Process.GetProcessById(int.Parse(pid)).Kill();
                    }
                    catch (Exception)
                    {
                    }
                }
                try
                {
                    // Deletion is best effort; files still held open by a dying process must not
                    // fail the run.
                    Directory.Delete(home, true);
                }
                catch (Exception)
                {
                }
                lock (output)
                    return exited && p.ExitCode == 0 ? null : output.ToString();
            }
        }

        /// <summary>
        /// Expects Type.Method; the type name must match exactly one type in the assembly, since
        /// Single throws otherwise.
        /// </summary>
        private static int RunOne(string name)
        {
            var parts = name.Split('.');
            var type = typeof(Runner).Assembly.GetTypes().Single(t => t.Name == parts[0]);
            var instance = Activator.CreateInstance(type);
            var code = 0;
            try
            {
                // Reflection wraps a failing test's exception in TargetInvocationException, so the
                // real assertion error is the inner one.
                type.GetMethod(parts[1]).Invoke(instance, null);
            }
            catch (TargetInvocationException e)
            {
                Console.WriteLine(e.InnerException);
                try
                {
                    // A list of the open windows is added when the test is a Session; an exception
                    // while building it is swallowed so the original error still prints.
                    Console.WriteLine("Open windows:\n" + (instance as Session)?.Describe());
                }
                catch (Exception)
                {
                }
                code = 1;
            }
            finally
            {
                (instance as IDisposable)?.Dispose();
            }
            // _exit skips the normal shutdown, so output is flushed by hand or the parent would
            // not see it.
            Console.Out.Flush();
            // Ends at once: at a normal exit Mono finalizes the windows still open, off their thread, and may crash.
            _exit(code);
            return code;
        }

        [DllImport("libc")]
        private static extern void _exit(int status);
    }
}
