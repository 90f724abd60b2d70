/*
 * Main picks one mode from the command line. --test runs the organizing engine without UI through
 * TestMode and returns its failure count as the exit code. --report-ui, --rules-ui and --toast-ui
 * each open one window with sample data. Otherwise it reads --folder, --tray and --startup, keeps
 * a single running instance, re-points the shell and Start menu entries, and runs the tray app.
 * TestMode applies its key=value arguments strictly in order, so settings and dir must come before
 * the steps that use them.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Windows.Forms;

namespace FolderOrg
{
    static class Program
    {
        [STAThread]
        static int Main(string[] args)
        {
            // Both calls must run before any form is created; WinForms rejects the text-rendering
            // setting once a window exists.
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);

            // 테스트 모드 — UI 없이 엔진만 돌린다
            if (args.Length >= 1 && args[0] == "--test")
                return TestMode(args.Skip(1).ToArray());

            var st = Settings.Load();

            // 보고서 화면
            if (args.Length >= 1 && args[0] == "--report-ui")
            {
                Application.Run(new ReportForm(st, new[] { "견적서_1029.pdf: 다른 프로그램이 쓰는 중" }));
                return 0;
            }
            // 규칙 편집기
            if (args.Length >= 1 && args[0] == "--rules-ui")
            {
                Application.Run(new RulesForm());
                return 0;
            }
            // 토스트
            if (args.Length >= 1 && args[0] == "--toast-ui")
            {
                var t = new Toast("새 파일 3개를 정리했습니다",
                                  "견적서_1029.pdf → 문서 외 2개", () => { }, () => { });
                // The toast has no owning main form, so the message loop is started without one
                // and closing the toast is what ends it.
                t.FormClosed += (s, e) => Application.ExitThread();
                t.Show();
                Application.Run();
                return 0;
            }

            string folder = null;
            // The folder is the argument after --folder, with quotes trimmed; if --folder is the
            // last argument, folder stays null.
            int i = Array.IndexOf(args, "--folder");
            if (i >= 0 && i + 1 < args.Length) folder = args[i + 1].Trim('"');

            bool tray = args.Contains("--tray");
            bool startup = args.Contains("--startup");

            // When another instance already runs, this one exits after forwarding "show", a tab
            // and the folder (empty when null); tray launches forward nothing.
            if (!SingleInstance.TryBecomePrimary())
            {
                if (!tray) SingleInstance.SendToPrimary("show\t" + folder);
                return 0;
            }

            // 우클릭 메뉴가 exe를 가리키고 있으면 새 위치로 따라간다
            ShellMenu.FixIfMoved();
            StartMenu.FixIfMoved();

            Application.Run(new TrayApp(st, folder, tray, startup));
            return 0;
        }

        /// <summary>
        /// Runs each argument as a setting or an action, appends tab-separated result lines to one
        /// log, and returns how many steps failed.
        /// </summary>
        static int TestMode(string[] args)
        {
            var st = new Settings();
            string outFile = null;
            string scanDir = null;
            string rUrl = null, rBody = "", rMail = "";
            var rAttach = new List<string>();
            // Full paths given by uncheck, compared case-insensitively, which Plan receives so it
            // can hold those items back.
            var locked = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var sb = new StringBuilder();
            sb.AppendLine("Welvirel Folder Organizer " + AppInfo.VersionText + " test");

            List<PlanItem> last = null;
            int fail = 0;
            foreach (var a in args)
            {
                // Splits on the first '=': "old=30" gives key "old" and value "30", while "plan"
                // gives key "plan" and an empty value. A leading '=' makes the whole argument the
                // key.
                int eq = a.IndexOf('=');
                string key = (eq > 0 ? a.Substring(0, eq) : a).ToLowerInvariant();
                string val = eq > 0 ? a.Substring(eq + 1) : "";

                // Any exception becomes an ERROR line and counts as a failure; processing goes on
                // with the next argument.
                try
                {
                    switch (key)
                    {
                        case "log": outFile = val; break;
                        case "dir": scanDir = val; break;
                        case "sort": st.Sort = (SortMode)Enum.Parse(typeof(SortMode), val, true); break;
                        case "sub": st.MoveSubfolders = val == "1"; break;
                        case "old": st.OldDays = int.Parse(val); break;
                        case "oldaction": st.OldAction = (OldAction)Enum.Parse(typeof(OldAction), val, true); break;
                        // Resolved against scanDir, so dir must be given first; otherwise
                        // Path.Combine throws and the step is logged as an error.
                        case "uncheck": locked.Add(Path.GetFullPath(Path.Combine(scanDir, val))); break;

                        case "plan":
                            // Each plan uses the settings set so far and freshly loaded rules; the
                            // result is kept in last so a later report can list failures.
                            last = Organizer.Plan(scanDir, st, Rules.Load(), locked);
                            foreach (var it in last)
                                sb.AppendLine("PLAN\t" + it.Name + "\t" + (it.IsDir ? "dir" : "file")
                                              + "\t" + (it.CanMove && it.Checked ? "move" : "keep")
                                              + "\t" + it.DestText + "\t" + it.StatusText);
                            break;
                        case "run":
                            // run builds a new plan instead of reusing an earlier plan step, so
                            // settings changed in between take effect.
                            last = Organizer.Plan(scanDir, st, Rules.Load(), locked);
                            var rr = Organizer.Run(scanDir, last);
                            sb.AppendLine($"RUN\tmoved={rr.Moved}\trecycled={rr.Recycled}\tfailed={rr.Failed}\tskipped={rr.Skipped}");
                            // Items neither done nor failed are left out; the counts line already
                            // totals them.
                            foreach (var it in last.Where(x => x.Done || x.Failed))
                                sb.AppendLine((it.Done ? "DONE" : "FAIL") + "\t" + it.Name + "\t" + it.DestText + "\t" + it.Error);
                            break;
                        case "undo":
                            var ur = Organizer.Undo();
                            sb.AppendLine($"UNDO\trestored={ur.Restored}\tmissing={ur.Missing}\tfailed={ur.Failed}");
                            foreach (var e in ur.Errors) sb.AppendLine("UNDOERR\t" + e);
                            break;
                        case "last":
                            var l = Organizer.Last();
                            sb.AppendLine(l == null ? "LAST\t(none)" : $"LAST\t{l.Count}\t{l.Target}");
                            break;

                        case "check": sb.AppendLine("CHECK\t" + val + "\t" + (Organizer.CheckTarget(val) ?? "OK")); break;
                        case "downloads": sb.AppendLine("DOWNLOADS\t" + KnownFolders.Downloads); break;
                        case "menu":
                            if (val == "register") ShellMenu.Register();
                            else if (val == "unregister") ShellMenu.Unregister();
                            else if (val == "fix") ShellMenu.FixIfMoved();
                            sb.AppendLine("menu=" + (ShellMenu.RegisteredExe() ?? "(none)"));
                            break;
                        case "start":
                            if (val == "register") StartMenu.Register();
                            else if (val == "unregister") StartMenu.Unregister();
                            else if (val == "fix") StartMenu.FixIfMoved();
                            sb.AppendLine("start=" + (StartMenu.RegisteredExe() ?? "(none)") + "\tlink=" + StartMenu.LinkPath);
                            break;
                        case "autorun":
                            // Builds a throwaway Settings with only AutoWatch set: "on" enables it
                            // and any other value disables it.
                            AutoRun.Sync(new Settings { AutoWatch = val == "on" });
                            sb.AppendLine("autorun=" + (AutoRun.RegisteredCommand() ?? "(none)"));
                            break;
                        case "edition":
                            sb.AppendLine("edition=" + AppInfo.Edition + "\tversion=" + AppInfo.Version
                                          + "\texe=" + AppInfo.ExePath + "\tdata=" + AppInfo.DataDir);
                            break;
                        case "defaults":
                            var d = new Settings();
                            sb.AppendLine($"defaults sort={d.Sort} sub={d.MoveSubfolders} autostart={d.AutoStart} autowatch={d.AutoWatch} " +
                                          $"watch={d.WatchMinutes} old={d.OldDays} oldaction={d.OldAction} open={d.OpenFolder}");
                            // Disabled rules are prefixed with the (끔) marker in the rule list.
                            sb.AppendLine("rules " + string.Join(" / ", Rules.Defaults().Select(x => (x.On ? "" : "(끔)") + x.Folder + ":" + x.Exts)));
                            break;

                        case "report": rUrl = val; break;
                        case "body": rBody = val; break;
                        case "mail": rMail = val; break;
                        case "attach": rAttach.Add(val); break;
                        // An unrecognized key is logged and counted as a failure.
                        default: sb.AppendLine("UNKNOWN\t" + a); fail++; break;
                    }
                }
                catch (Exception ex) { sb.AppendLine("ERROR\t" + a + "\t" + ex.GetType().Name + ": " + ex.Message); fail++; }
            }
            // The report is sent once, after every argument, wherever report= appeared; failed
            // items come from the last plan or run, if any.
            if (rUrl != null)
            {
                var info = Report.Info(st, last == null ? null : last.Where(x => x.Failed).Select(x => x.Name + ": " + x.Error));
                // The async send starts on the thread pool and this thread blocks for its result,
                // so its continuations never need this STA thread.
                string err = System.Threading.Tasks.Task.Run(
                    () => Report.SendAsync(rUrl, rBody, rMail, info, rAttach, CancellationToken.None)).GetAwaiter().GetResult();
                // A null error string means the send succeeded.
                sb.AppendLine(err == null ? "REPORT OK" : "REPORT FAIL\t" + err);
                if (err != null) fail++;
            }

            // The log is written as UTF-8 without a byte-order mark, and only when log= was given.
            if (outFile != null) File.WriteAllText(outFile, sb.ToString(), new UTF8Encoding(false));
            // The failure count becomes the exit code, so 0 means every step succeeded.
            return fail;
        }
    }
}
