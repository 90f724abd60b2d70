/*
 * Passes steps to the program's --test mode and checks both the tab-separated lines it logs and
 * the files on disk. Steps apply in order, so a setting given after plan affects only the later
 * run. The tests cover rule sorting with an unchecked file and undo, month folders with moved
 * subfolders, the three old-file actions, target checks, defaults, the login entry and the
 * counting of bad steps.
 */
using System.IO;
using System.Linq;
using Xunit;

namespace FolderOrg.Tests
{
    public class TestModeTests : TestBase
    {
        [Fact]
        public void RunSortsByRuleKeepsUncheckedAndUndoPutsAllBack()
        {
            Make("a.pdf"); Make("b.JPG"); Make("c.xyz"); Make("keep.txt");
            // keep.txt is unchecked and counted as skipped. The other three follow the default
            // rules, the upper-case JPG included.
            var log = TestMode("dir=D", "uncheck=keep.txt", "run", "last");
            Assert.Contains("RUN\tmoved=3\trecycled=0\tfailed=0\tskipped=1", log);
            Assert.True(File.Exists(Path.Combine(Dir, "문서", "a.pdf")));
            Assert.True(File.Exists(Path.Combine(Dir, "사진", "b.JPG")));
            Assert.True(File.Exists(Path.Combine(Dir, "기타", "c.xyz")));
            Assert.True(File.Exists(Path.Combine(Dir, "keep.txt")));
            Assert.Contains("LAST\t3\t" + Dir, log);
            Assert.False(File.Exists(Path.Combine(Root, Organizer.Marker)));

            // Undo is a separate TestMode call yet still finds the last run. The listing includes
            // folders, so it also shows that the created folders are gone.
            log = TestMode("undo", "last");
            Assert.Contains("UNDO\trestored=3\tmissing=0\tfailed=0", log);
            Assert.Contains("LAST\t(none)", log);
            Assert.Equal(new[] { "a.pdf", "b.JPG", "c.xyz", "keep.txt" },
                         Directory.GetFileSystemEntries(Dir).Select(Path.GetFileName).OrderBy(n => n, System.StringComparer.Ordinal));
        }

        [Fact]
        public void DateSortMovesSubfoldersByMonth()
        {
            Make("old.pdf", 40);
            Directory.CreateDirectory(Path.Combine(Dir, "sub"));
            File.WriteAllText(Path.Combine(Dir, "sub", "x.txt"), "x");
            string month = System.DateTime.Now.AddDays(-40).ToString("yyyy-MM");
            // Files go under the month of their own date, while the moved subfolder lands under 폴더
            // and the current month.
            string now = System.DateTime.Now.ToString("yyyy-MM");
            TestMode("dir=D", "sort=typemonth", "sub=1", "run");
            Assert.True(File.Exists(Path.Combine(Dir, "문서", month, "old.pdf")));
            Assert.True(File.Exists(Path.Combine(Dir, "폴더", now, "sub", "x.txt")));
        }

        [Fact]
        public void OldFilesAreRecycledThroughTheShellOrMovedOrKept()
        {
            Make("old.pdf", 5);
            Make("new.pdf");
            // With old=1 the five-day file counts as old. Under keep it is still planned like any
            // PDF, and under recycle it goes to the trash while new.pdf is moved.
            var log = TestMode("dir=D", "old=1", "oldaction=keep", "plan", "oldaction=recycle", "run");
            Assert.Contains("PLAN\told.pdf\tfile\tmove\t문서\t옮김 예정", log);
            Assert.True(log.Contains("RUN\tmoved=1\trecycled=1\tfailed=0\tskipped=0"), string.Join("\n", log));
            Assert.False(File.Exists(Path.Combine(Dir, "old.pdf")));
            Assert.True(File.Exists(Path.Combine(Root, "xdg", "Trash", "files", "old.pdf")));

            Make("older.doc", 5);
            TestMode("dir=D", "old=1", "oldaction=move", "run");
            Assert.True(File.Exists(Path.Combine(Dir, "오래된 파일", "older.doc")));
        }

        [Fact]
        public void ChecksDefaultsAndLoginStart()
        {
            var log = TestMode("check=D", "check=/", "check=missing", "downloads", "defaults", "autorun=on");
            Assert.Contains("CHECK\tD\tOK", log);
            Assert.DoesNotContain(log, l => l.StartsWith("CHECK\t/\tOK"));
            Assert.Contains(log, l => l.StartsWith("CHECK\tmissing\t폴더가 없습니다"));
            Assert.Contains(log, l => l.StartsWith("DOWNLOADS\t") && l.EndsWith("Downloads"));
            // These values match the Settings field defaults.
            Assert.Contains("defaults sort=Type sub=False autostart=False autowatch=False watch=2 old=30 oldaction=Keep open=False", log);
            Assert.Contains("autorun=\"" + Exe + "\" --tray --startup", log);
            Assert.Contains("autorun=(none)", TestMode("autorun=off"));
        }

        [Fact]
        public void UnknownStepsAndStepsBeforeDirAreCounted()
        {
            // Exit code 2 means two problems were counted: uncheck comes before any dir=, and
            // bogus is not a step.
            int rc = RunExe(out string _, "--test", "log=" + Path.Combine(Root, "out.txt"), "uncheck=a", "bogus");
            Assert.Equal(2, rc);
        }
    }
}
