/*
 * Sets up xUnit tests of FolderOrg with a separate temp folder per test, and helpers to make aged
 * files, run FolderOrg.exe under mono, read its --test log, run this thread's message loop, answer
 * dialogs and find controls. The constructor sets process-wide environment variables, which is why
 * parallel test runs are turned off. Dispose stops the answering timers, closes open forms and
 * deletes the folder.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace FolderOrg.Tests
{
    // Each test gets its own folder, with IZ_DATA_DIR pointing into it, and the program's own
    // environment variables set for this process and for the processes it starts.
    public abstract class TestBase : IDisposable
    {
        /// <summary>
        /// The GUID in "N" format is 32 hex digits with no dashes, so each test instance gets a
        /// folder no other test uses.
        /// </summary>
        protected readonly string Root = Path.Combine(Path.GetTempPath(), "fo-test-" + Guid.NewGuid().ToString("N"));
        protected readonly string Dir;
        private readonly List<Timer> answering = new List<Timer>();
        protected static readonly string Exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "FolderOrg.exe");
        /// <summary>
        /// This goes four levels up from the exe's folder to "stubs". RunExe puts it first on PATH
        /// and sets it as LD_LIBRARY_PATH, so programs and libraries there are found before the
        /// system ones.
        /// </summary>
        protected static readonly string Stubs = Path.GetFullPath(Path.Combine(Path.GetDirectoryName(Exe), "..", "..", "..", "..", "stubs"));

        static TestBase()
        {
            // A handler keeps Mono from showing its error dialog for an exception in a posted call.
            Application.ThreadException += delegate { };
        }

        protected TestBase()
        {
            Dir = Path.Combine(Root, "D");
            Directory.CreateDirectory(Dir);
            Environment.SetEnvironmentVariable("IZ_DATA_DIR", Path.Combine(Root, "data"));
            Environment.SetEnvironmentVariable("IZ_RECENT_SEC", "0");
            Environment.SetEnvironmentVariable("IZ_UPDATE_URL", "http://127.0.0.1:9/version.json");
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(Root, "xdg"));
            Environment.SetEnvironmentVariable("IZ_EXPLORER_LOG", Path.Combine(Root, "explorer.txt"));
            // Setting a variable to null removes it, so a value set by an earlier test does not
            // carry over.
            Environment.SetEnvironmentVariable("IZ_WATCH_SEC", null);
            Environment.SetEnvironmentVariable("IZ_STARTUP_SEC", null);
            // The forms' awaits come back through this thread's message loop, which Pump runs.
            System.Threading.SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
        }

        public virtual void Dispose()
        {
            // The answering timers are disposed before the forms are closed, so their Tick
            // handlers stop before the forms go away.
            answering.ForEach(t => t.Dispose());
            // ToList copies OpenForms first, because closing a form removes it from that
            // collection while the loop is still going through it.
            foreach (Form f in Application.OpenForms.Cast<Form>().ToList())
            {
                f.Close();
                f.Dispose();
            }
            // A failed delete is ignored and leaves the folder behind.
            try { Directory.Delete(Root, true); } catch { }
        }

        protected string Make(string name, int daysOld = 0)
        {
            string p = Path.Combine(Dir, name);
            File.WriteAllText(p, name);
            // Make("a.txt", 3) writes "a.txt" as the file's text and sets both of its times three
            // days back. A daysOld of 0 or less keeps the current times.
            if (daysOld > 0) File.SetLastWriteTime(p, DateTime.Now.AddDays(-daysOld));
            if (daysOld > 0) File.SetCreationTime(p, DateTime.Now.AddDays(-daysOld));
            return p;
        }

        /// <summary>Starts FolderOrg.exe with mono as the README does and waits for it.</summary>
        protected int RunExe(out string output, params string[] args)
        {
            // Each argument is put in double quotes: args {"--test", "x"} become mono "<Exe>"
            // "--test" "x".
            var psi = new ProcessStartInfo("mono", "\"" + Exe + "\" " + string.Join(" ", Array.ConvertAll(args, a => "\"" + a + "\"")))
            { UseShellExecute = false, WorkingDirectory = Root, RedirectStandardOutput = true, RedirectStandardError = true };
            psi.EnvironmentVariables["PATH"] = Stubs + ":" + Environment.GetEnvironmentVariable("PATH");
            psi.EnvironmentVariables["LD_LIBRARY_PATH"] = Stubs;
            using (var p = Process.Start(psi))
            {
                output = p.StandardOutput.ReadToEnd() + p.StandardError.ReadToEnd();
                // The test fails if the process is still running after 60 seconds.
                Assert.True(p.WaitForExit(60000), "FolderOrg.exe did not end");
                return p.ExitCode;
            }
        }

        /// <summary>Runs --test with a log file and returns the log's lines.</summary>
        protected string[] TestMode(params string[] args)
        {
            string log = Path.Combine(Root, "out.txt");
            var all = new List<string> { "--test", "log=" + log };
            all.AddRange(args);
            int rc = RunExe(out string output, all.ToArray());
            // The log is read before the exit code is checked, so a failure message shows both the
            // log lines and the process output.
            string[] lines = File.ReadAllLines(log, Encoding.UTF8);
            Assert.True(rc == 0, "exit " + rc + "\n" + string.Join("\n", lines) + output);
            return lines;
        }

        /// <summary>Runs the message loop of this thread until done() is true.</summary>
        protected static void Pump(Func<bool> done, int seconds = 20)
        {
            var until = DateTime.Now.AddSeconds(seconds);
            while (!done())
            {
                Assert.True(DateTime.Now < until, "timed out");
                // DoEvents runs the continuations posted to the WindowsFormsSynchronizationContext
                // that the constructor installed.
                Application.DoEvents();
                System.Threading.Thread.Sleep(20);
            }
        }

        /// <summary>Hands each shown form that match finds (a modal dialog) to answer; returns how many were.</summary>
        protected Func<int> Answer(Func<Form, bool> match, Action<Form> answer)
        {
            int count = 0;
            // This Windows Forms timer ticks only while a message loop runs, such as Pump or a
            // modal dialog's own loop, which lets it answer a dialog while ShowDialog is waiting.
            var t = new Timer { Interval = 200 };
            answering.Add(t);
            t.Tick += delegate
            {
                // Each tick handles only the first visible match. If answer does not close or hide
                // that form, it is counted and answered again 200 ms later.
                var f = Application.OpenForms.Cast<Form>().FirstOrDefault(x => x.Visible && match(x));
                if (f == null) return;
                count++;
                answer(f);
            };
            t.Start();
            return () => count;
        }

        protected static T Find<T>(Control root, Func<T, bool> match = null) where T : Control
        {
            foreach (Control c in root.Controls)
            {
                // The search goes depth-first and returns the first match, or null if none is
                // found.
                if (c is T t && (match == null || match(t))) return t;
                var inner = Find(c, match);
                if (inner != null) return inner;
            }
            return null;
        }

        protected static Button Button(Control root, string text) { return Find<Button>(root, b => b.Text == text); }
    }
}
