/*
 * Keeps the process alive in the notification area and sorts the target folder when new items
 * appear. FileSystemWatcher events are posted to the UI thread through a hidden control, then
 * debounced by watchTimer so that one AutoSort runs per burst; startTimer delays the first sort
 * after a startup launch. AutoSort plans and moves on a worker thread, guarded by the shared Busy
 * flag, and reports through a single Toast whose undo adds restored paths to keepHere. CheckExit
 * ends the process only when no window, watch setting, pending startup sort, notice or running job
 * is left.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace FolderOrg
{
    // 알림 영역 상주 + 새 파일이 떨어질 때마다 자동 정리.
    internal class TrayApp : ApplicationContext
    {
        /// <summary>
        /// Hidden control whose handle is forced in the constructor, so BeginInvoke from watcher
        /// and listener threads lands on the UI thread.
        /// </summary>
        private readonly Control invoker = new Control();
        private readonly Settings settings;
        private readonly NotifyIcon icon;
        private readonly Timer watchTimer = new Timer();        // 폴더 변화를 묶어서
        /// <summary>
        /// One-shot delay before the first sort of a startup launch; its length comes from
        /// IZ_STARTUP_SEC.
        /// </summary>
        private readonly Timer startTimer = new Timer();
        private FileSystemWatcher watcher;
        private string watchDir;
        /// <summary>
        /// Case-insensitive set of paths from undo results, passed into every Organizer.Plan call.
        /// Entries are only ever added, never removed.
        /// </summary>
        private readonly HashSet<string> keepHere = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        private MainForm main;
        private Toast toast;
        /// <summary>
        /// True from scheduling the startup sort until its tick fires; meanwhile it stops CheckExit
        /// from quitting.
        /// </summary>
        private bool startupPending;
        /// <summary>
        /// Makes the tray balloon on main-window close appear at most once per run.
        /// </summary>
        private bool toldTray;
        /// <summary>
        /// Set to three seconds after each sort or undo, so OnFsEvent drops the events caused by
        /// the app's own moves.
        /// </summary>
        private DateTime ignoreUntil;
        /// <summary>
        /// Public so other code can mark work in progress. While it is true, sorts and undos here
        /// skip, and CheckExit will not quit.
        /// </summary>
        public bool Busy { get; set; }

        public TrayApp(Settings s, string folder, bool tray, bool startup)
        {
            settings = s;
            // Creating the control and reading Handle makes the window exist now; without it,
            // BeginInvoke throws and Post silently drops the work.
            invoker.CreateControl();
            _ = invoker.Handle;
            var menu = new ContextMenuStrip { Font = Ui.Font };
            menu.Items.Add("열기", null, delegate { ShowMain(null); });
            menu.Items.Add("지금 정리", null, async delegate { await AutoSort(false); });
            menu.Items.Add("마지막 정리 되돌리기", null, delegate { UndoFromTray(); });
            menu.Items.Add(new ToolStripSeparator());
            menu.Items.Add("끝내기", null, delegate { Quit(); });
            // The undo item is re-checked every time the menu opens and is enabled only when
            // Organizer.Last() returns a run.
            menu.Opening += delegate { menu.Items[2].Enabled = Organizer.Last() != null; };
            icon = new NotifyIcon { Icon = AppInfo.SmallIcon, Text = "I'z Folder Organizer",
                ContextMenuStrip = menu };
            icon.MouseClick += delegate(object o, MouseEventArgs e)
            {
                if (e.Button == MouseButtons.Left) ShowMain(null);
            };
            // Stopping the timer first makes each tick a one-shot, so a burst of changes yields
            // one sort.
            watchTimer.Tick += async delegate { watchTimer.Stop(); await AutoSort(true); };
            startTimer.Tick += async delegate
            {
                // startupPending is cleared before sorting, so the CheckExit after it can quit if
                // nothing else keeps the process alive.
                startTimer.Stop(); startupPending = false;
                await AutoSort(false);
                CheckExit();
            };
            // 다른 프로세스가 "이 폴더에서 열어"로 부르면 그 메인창을 띄운다
            SingleInstance.Listen(delegate(string line) { Post(delegate { OnLine(line); }); });
            Apply();
            // A tray launch shows no window. Only a startup launch with AutoStart schedules the
            // delayed sort.
            if (!tray) ShowMain(folder);
            else if (startup && s.AutoStart)
            {
                startupPending = true;
                // Example: an unset or non-numeric variable gives 30 s, so 30000 ms. A value of 0
                // or less is raised to 1 s.
                startTimer.Interval = Math.Max(1, EnvInt("IZ_STARTUP_SEC", 30)) * 1000;
                startTimer.Start();
            }
            // Queued rather than called, so a tray launch with nothing to do exits once messages
            // start being processed.
            Post(delegate { CheckExit(); });
        }

        private static int EnvInt(string name, int def)
        {
            // int.TryParse returns false on a null or non-numeric value, so a missing variable
            // yields def.
            int v; return int.TryParse(Environment.GetEnvironmentVariable(name), out v) ? v : def;
        }

        private void Post(Action a)
        {
            // If the handle is gone (for example, during exit), BeginInvoke throws and the action
            // is dropped.
            try { invoker.BeginInvoke(a); } catch { }
        }

        private void OnLine(string line)
        {
            // Expects a command, a tab, then an optional folder. "show" with no folder or an empty
            // one opens the window without a folder. Other commands are ignored.
            string[] p = line.Split('\t');
            if (p[0] == "show") ShowMain(p.Length > 1 && p[1].Length > 0 ? p[1] : null);
        }

        // ----------------------------------------------------------- 메인창 & 종료

        public void ShowMain(string folder)
        {
            if (main == null || main.IsDisposed)
            {
                // The close handler clears main first, so UpdateIcon and CheckExit both see no
                // window.
                main = new MainForm(settings, this, folder);
                main.FormClosed += delegate { main = null; UpdateIcon(); OnMainClosed(); };
                main.Show();
            }
            else
            {
                // An existing window is reused: it gets the folder, is restored if minimized and
                // is brought forward.
                if (folder != null) main.OpenFolderFromMenu(folder);
                if (main.WindowState == FormWindowState.Minimized)
                    main.WindowState = FormWindowState.Normal;
                main.Activate();
            }
            // While the window is open, the icon stays hidden unless AutoWatch is on.
            UpdateIcon();
        }

        private void OnMainClosed()
        {
            // X로 끝내도 자동 정리는 계속 — 다만 처음엔 알림 한 번
            if (settings.AutoWatch && !toldTray)
            {
                // Shows the balloon for 4000 ms.
                toldTray = true;
                icon.ShowBalloonTip(4000, "I'z Folder Organizer",
                    "자동 정리가 켜져 있어 알림 영역(시계 옆)에서 계속 정리합니다.", ToolTipIcon.Info);
            }
            CheckExit();
        }

        private void CheckExit()
        {
            // Every condition must hold; any one of them keeps the process running.
            if (main == null && !settings.AutoWatch && !startupPending
                && (toast == null || toast.IsDisposed) && !Busy)
                Quit();
        }

        private void Quit()
        {
            try { if (main != null) main.Close(); } catch { }
            // The form can cancel its own close. The watcher and icon are then left untouched.
            if (main != null && !main.IsDisposed) return;   // 사용자가 "계속"을 누름
            StopWatch();
            // Hiding before Dispose removes the icon from the notification area at once.
            icon.Visible = false;
            icon.Dispose();
            ExitThread();
        }

        private void UpdateIcon()
        {
            // The icon shows while watching, or whenever there is no window, so the app stays
            // reachable.
            icon.Visible = settings.AutoWatch || main == null;
        }

        // ----------------------------------------------------------------- 감시

        public void Apply()
        {
            // Re-applies settings: watching runs only with AutoWatch on and a target for which
            // CheckTarget returns null. The watcher restarts only when the target differs,
            // ignoring case.
            AutoRun.Sync(settings);
            string target = settings.TargetOrDefault;
            bool okTarget = settings.AutoWatch && Organizer.CheckTarget(target) == null;
            if (!okTarget) StopWatch();
            else if (watcher == null || !string.Equals(watchDir, target, StringComparison.OrdinalIgnoreCase))
                StartWatch(target);
            int ev = EnvInt("IZ_WATCH_SEC", 0);
            // Example: WatchMinutes 1 gives 65 s, so 65000 ms. IZ_WATCH_SEC=5 gives 5000 ms. The
            // interval is set even when watching is off.
            watchTimer.Interval = (ev > 0 ? ev : settings.WatchMinutes * 60 + 5) * 1000;
            UpdateIcon();
        }

        private void StartWatch(string dir)
        {
            // StopWatch first, so at most one watcher exists and any pending debounce tick is
            // cancelled.
            StopWatch();
            try
            {
                // Watches only the top level of the folder, for name, size and write changes.
                watcher = new FileSystemWatcher(dir)
                {
                    IncludeSubdirectories = false,
                    NotifyFilter = NotifyFilters.FileName | NotifyFilters.DirectoryName
                                 | NotifyFilters.Size | NotifyFilters.LastWrite
                };
                // Watcher events arrive on pool threads. Posting moves them to the UI thread, so
                // Busy and the timers are only touched there.
                FileSystemEventHandler onChange = delegate(object o, FileSystemEventArgs e)
                { Post(delegate { OnFsEvent(e.Name); }); };
                watcher.Created += onChange;
                watcher.Changed += onChange;
                watcher.Renamed += delegate(object o, RenamedEventArgs e)
                { Post(delegate { OnFsEvent(e.Name); }); };
                // After a watcher error, watching stays off until Apply runs again.
                watcher.Error += delegate { Post(delegate { StopWatch(); }); };
                watcher.EnableRaisingEvents = true;
                // watchDir is set only after enabling succeeds. On failure, both fields end up
                // null, so the next Apply tries again.
                watchDir = dir;
            }
            catch { StopWatch(); }
        }

        private void StopWatch()
        {
            watchTimer.Stop();
            if (watcher != null)
            {
                try { watcher.EnableRaisingEvents = false; watcher.Dispose(); } catch { }
            }
            watcher = null; watchDir = null;
        }

        private void OnFsEvent(string name)
        {
            // Drops events during work, inside the three-second quiet window, or after watching
            // stopped, since queued posts can arrive late.
            if (Busy || DateTime.Now < ignoreUntil || watcher == null) return;
            if (string.IsNullOrEmpty(name) || name == Organizer.Marker) return;
            if (Organizer.OwnNames(Rules.Load()).Contains(name)) return;   // 방금 내가 만든 폴더
            // Starts only when not already running, so the sort fires one interval after the first
            // event of a burst; later events do not push it back.
            if (!watchTimer.Enabled) watchTimer.Start();
        }

        private async Task AutoSort(bool byWatch)
        {
            if (Busy)
            {
                if (byWatch) watchTimer.Start();        // 끝난 다음 다시 보도록
                return;
            }
            string target = settings.TargetOrDefault;
            // An unusable target skips the sort without any message.
            if (Organizer.CheckTarget(target) != null) return;
            Busy = true;
            List<PlanItem> items = null;
            RunResult r = null;
            try
            {
                // Settings and rules are read on the UI thread. The worker only sees the clone,
                // not the live settings.
                Settings snap = settings.Clone();
                List<Rule> rules = Rules.Load();
                // Planning and moving run on a pool thread; the await resumes on the UI thread.
                await Task.Run(delegate
                {
                    items = Organizer.Plan(target, snap, rules, keepHere);
                    r = Organizer.Run(target, items);
                });
            }
            catch { return; }
            finally
            {
                // Runs even when planning or moving throws, so Busy is always cleared and the
                // quiet window always starts.
                Busy = false;
                ignoreUntil = DateTime.Now.AddSeconds(3);
            }
            if (r == null) return;
            if (r.Total > 0)
            {
                string head = (byWatch ? "새 파일 " : "파일 ") + r.Total + "개를 정리했습니다";
                // Example: Total 3, Failed 1, first file a.txt into Docs gives "a.txt → Docs 외 2개
                // · 실패 1".
                string body = r.FirstName + " → " + r.FirstDest
                    + (r.Total > 1 ? string.Format(" 외 {0}개", r.Total - 1) : "")
                    + (r.Failed > 0 ? string.Format(" · 실패 {0}", r.Failed) : "");
                ShowToast(head, body, target);
            }
            // 잠가서 못 읽은 파일이 있으면 잠깐 뒤에 한 번 더 본다
            if (settings.AutoWatch && items.Exists(delegate(PlanItem i)
                    { return !i.CanMove && i.Note.EndsWith("건너뜀"); }))
            {
                // Counts only items that could not move and whose Note ends with the skip text.
                // The restart gives one more try after one interval.
                watchTimer.Start();
            }
            if (main != null) main.AfterAutoSort();
        }

        public void ShowToast(string head, string body, string folder)
        {
            // Only one notice exists at a time; the older one is closed before the new one is
            // made. It is let go first, so its close neither clears the new one nor quits.
            Toast old = toast;
            // The old notice is closed after the field is cleared. Its close handler then finds a
            // different toast and returns early.
            toast = null;
            try { if (old != null) old.Close(); } catch { }
            Toast t = toast = new Toast(head, body, delegate { UndoFromToast(); },
                                        delegate { Ui.OpenFolder(folder); });
            // Once the current notice closes, CheckExit may end the process.
            toast.FormClosed += delegate { if (toast != t) return; toast = null; CheckExit(); };
            toast.Show();
        }

        private void UndoFromToast()
        {
            if (Busy) return;
            Busy = true;
            UndoResult u;
            // Undo runs synchronously on the UI thread. If it throws, finally still clears Busy
            // and the exception leaves the method.
            try { u = Organizer.Undo(); }
            finally { Busy = false; ignoreUntil = DateTime.Now.AddSeconds(3); }
            // Recording the restored paths means later Plan calls receive them through keepHere.
            Keep(u);
            // Missing and failed items are reported as one combined count.
            string body = string.Format("{0}개를 원래 자리로", u.Restored)
                + (u.Missing + u.Failed > 0 ? string.Format(" · 못 찾음 {0}", u.Missing + u.Failed) : "");
            // The notice may already have closed, so the result is then only reflected in the main
            // window.
            if (toast != null) toast.ShowDone("되돌렸습니다", body);
            if (main != null) main.AfterAutoSort();
        }

        public void Keep(UndoResult u)
        {
            // The set ignores duplicate paths.
            foreach (string s in u.Paths) keepHere.Add(s);
        }

        // -------------------------------------------------------------- 트레이

        private void UndoFromTray()
        {
            if (Busy) return;
            Organizer.LastRun last = Organizer.Last();
            if (last == null) return;
            // The prompt shows the last run's time and item count. Any answer other than Yes
            // cancels.
            if (MessageBox.Show(string.Format("마지막 정리({0:MM-dd HH:mm} · {1}개)를 원래 자리로 돌려놓을까요?"
                        , last.When, last.Count), "I'z Folder Organizer",
                    MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
            Busy = true;
            UndoResult u;
            try { u = Organizer.Undo(); }
            finally { Busy = false; ignoreUntil = DateTime.Now.AddSeconds(3); }
            Keep(u);
            // Shows the balloon for 3000 ms.
            icon.ShowBalloonTip(3000, "I'z Folder Organizer",
                string.Format("{0}개를 원래 자리로 돌려놓았습니다.", u.Restored)
                + (u.Missing + u.Failed > 0 ? string.Format(" 못 찾음 {0}개", u.Missing + u.Failed) : ""),
                ToolTipIcon.Info);
            if (main != null) main.AfterAutoSort();
        }
    }
}
