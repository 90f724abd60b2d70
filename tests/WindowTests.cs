/*
 * Drives the real WinForms windows inside the test process. Each test starts a TrayApp, finds its
 * MainForm or Toast through Application.OpenForms, and clicks buttons or ticks boxes. It then uses
 * Pump to wait until labels, list rows or files show the result of work that finishes later. Other
 * cases run the exe a second time to reach the running instance, or read private tray state by
 * reflection.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Xunit;

namespace FolderOrg.Tests
{
    // The main window and the tray, started as Program starts them: through TrayApp.
    public class WindowTests : TestBase
    {
        private MainForm Open(string folder)
        {
            new TrayApp(Settings.Load(), folder, false, false);
            // Single assumes the TrayApp just made owns the only open MainForm.
            return Application.OpenForms.OfType<MainForm>().Single();
        }

        private static bool HasLabel(Control f, string start)
        {
            return Find<Label>(f, l => l.Text.StartsWith(start)) != null;
        }

        [Fact]
        public void WindowPreviewsSortsKeepsUncheckedAndUndoes()
        {
            Make("a.pdf"); Make("b.png"); Make("keep.txt");
            var main = Open(Dir);
            var list = Find<ListView>(main);
            Pump(() => list.Items.Count == 3);
            var keep = list.Items.Cast<ListViewItem>().Single(i => i.Text == "keep.txt");
            // SubItems[3] is the destination column. Unchecking keep.txt makes it the 1 counted
            // after 뺌.
            Assert.Equal("문서", keep.SubItems[3].Text);
            keep.Checked = false;

            Button(main, "정리").PerformClick();
            Pump(() => HasLabel(main, "옮김 2 · 휴지통 0 · 실패 0 · 뺌 1"));
            Assert.True(File.Exists(Path.Combine(Dir, "문서", "a.pdf")));
            Assert.True(File.Exists(Path.Combine(Dir, "사진", "b.png")));
            Assert.True(File.Exists(Path.Combine(Dir, "keep.txt")));

            Button(main, "되돌리기").PerformClick();
            Pump(() => HasLabel(main, "2개를 원래 자리로"));
            Assert.Equal(new[] { "a.pdf", "b.png", "keep.txt" }, Directory.GetFileSystemEntries(Dir).Select(Path.GetFileName).OrderBy(n => n));
            // With the run undone there is nothing left to undo, so the button is disabled.
            Assert.False(Button(main, "되돌리기").Enabled);
        }

        [Fact]
        public void RefusedFolderShowsWhyAndCannotBeSorted()
        {
            string missing = Path.Combine(Root, "missing");
            var main = Open(missing);
            Assert.True(HasLabel(main, Organizer.CheckTarget(missing)));
            // The refusal text comes from Organizer.CheckTarget, and the sort button stays
            // disabled.
            Assert.False(Button(main, "정리").Enabled);
        }

        [Fact]
        public void ChangedSettingIsSavedAndPreviewMadeAgain()
        {
            Directory.CreateDirectory(Path.Combine(Dir, "sub"));
            var main = Open(Dir);
            var list = Find<ListView>(main);
            Pump(() => list.Items.Count == 1 && list.Items[0].SubItems[4].Text == "하위 폴더 · 그대로 둠");
            // Ticking the box saves at once, as Settings.Load shows. It also rebuilds the preview
            // with the subfolder now headed for 폴더.
            Find<CheckBox>(main, c => c.Text == "하위 폴더도 옮기기").Checked = true;
            Assert.True(Settings.Load().MoveSubfolders);
            Pump(() => list.Items.Count == 1 && list.Items[0].SubItems[3].Text == "폴더");
        }

        [Fact]
        public void SecondStartHandsItsFolderToTheFirstAndEnds()
        {
            string d2 = Path.Combine(Root, "D2");
            Directory.CreateDirectory(d2);
            var main = Open(Dir);
            Pump(() => false == string.IsNullOrEmpty(Find<TextBox>(main).Text));
            // Gives the first instance time to listen before the second exe probes for it.
            System.Threading.Thread.Sleep(300);
            // Exit code 0 means the second process handed d2 over and ended, after which a window
            // here shows d2.
            Assert.Equal(0, RunExe(out string _, "--folder", d2));
            // Earlier tests' TrayApps listen in this process too, so any of its windows may take it.
            Pump(() => Application.OpenForms.OfType<MainForm>().Any(f => Find<TextBox>(f).Text == d2));
            var watch = System.Diagnostics.Stopwatch.StartNew();
            // A bare --tray start must also end quickly instead of running as a second tray.
            Assert.Equal(0, RunExe(out string _, "--tray"));
            Assert.True(watch.Elapsed.TotalSeconds < 5);
        }

        [Fact]
        public void WatchedFolderSortsANewFileAndTheToastUndoes()
        {
            Environment.SetEnvironmentVariable("IZ_WATCH_SEC", "1");
            new TrayApp(new Settings { AutoWatch = true, Target = Dir }, null, true, false);
            // One pump round with a short sleep lets the tray start before the new file appears.
            Pump(() => { System.Threading.Thread.Sleep(50); return true; });
            Make("new.pdf");
            Pump(() => File.Exists(Path.Combine(Dir, "문서", "new.pdf")) && Application.OpenForms.OfType<Toast>().Any());
            Button(Application.OpenForms.OfType<Toast>().Single(), "되돌리기").PerformClick();
            // No Pump is needed, because the toast's undo has put the file back by the time the
            // click returns.
            Assert.True(File.Exists(Path.Combine(Dir, "new.pdf")));
        }

        [Fact]
        public void StartupSortsOnceShowsTheToastAndEnds()
        {
            Environment.SetEnvironmentVariable("IZ_STARTUP_SEC", "1");
            Make("a.pdf");
            var tray = new TrayApp(new Settings { AutoStart = true, Target = Dir }, null, true, true);
            bool ended = false;
            tray.ThreadExit += delegate { ended = true; };
            Pump(() => Application.OpenForms.OfType<Toast>().Any());
            var first = Application.OpenForms.OfType<Toast>().Single();
            Assert.True(File.Exists(Path.Combine(Dir, "문서", "a.pdf")));
            Assert.False(ended);
            // 지금 정리 from the tray while the notice shows: the new notice replaces it and keeps the app.
            Make("b.png");
            // The tray icon is a private field, read by reflection to reach its menu.
            var icon = (NotifyIcon)typeof(TrayApp).GetField("icon", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(tray);
            icon.ContextMenuStrip.Items[1].PerformClick();
            Pump(() => Application.OpenForms.OfType<Toast>().Any(t => t != first));
            Assert.False(ended);
            // The app still ends by itself after the replacing notice.
            Pump(() => ended, 30);
        }

        [Fact]
        public void ClosingWhileBusyAsksAndNoKeepsTheWindow()
        {
            var tray = new TrayApp(Settings.Load(), Dir, false, false);
            var main = Application.OpenForms.OfType<MainForm>().Single();
            // Busy makes closing ask first. The finally clears it so that later closing does not
            // ask.
            tray.Busy = true;
            string asked = null;
            Answer(f => f != main, box =>
            {
                asked = box.Text;
                box.Controls.OfType<Button>().Last().PerformClick();     // [아니요]: 계속
            });
            try
            {
                main.Close();
                Assert.Equal(AppInfo.Name, asked);
                Assert.False(main.IsDisposed);
                Assert.True(main.Visible);
            }
            finally { tray.Busy = false; }
        }

        [Fact]
        public void StopDropsTheScanBeforeAnythingMoves()
        {
            // Plan waits on a named pipe while nothing holds it open for writing, which holds the
            // scan there; a read-write handle (which never waits) lets it go on.
            Make("a.pdf");
            string fifo = Path.Combine(Dir, "pipe.pdf");
            // The FIFO named .pdf is planned like a file. Holding a read-write handle on it lets
            // the first preview list both entries.
            System.Diagnostics.Process.Start("mkfifo", "\"" + fifo + "\"").WaitForExit();
            Func<FileStream> release = () => new FileStream(fifo, FileMode.Open, FileAccess.ReadWrite);
            var main = Open(Dir);
            var list = Find<ListView>(main);
            using (release())
                Pump(() => list.Items.Count == 2);

            Button(main, "정리").PerformClick();
            // Stop is pressed while the new scan is held at the FIFO. Releasing the FIFO
            // afterwards shows that nothing moved and that no last run was recorded.
            Button(main, "멈춤").PerformClick();
            using (release())
            {
                Pump(() => HasLabel(main, "멈췄습니다. 아무것도 옮기지 않았습니다."));
                Assert.True(File.Exists(Path.Combine(Dir, "a.pdf")));
                Assert.Null(Organizer.Last());
            }
        }
    }
}
