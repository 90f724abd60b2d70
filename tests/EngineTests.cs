/*
 * Checks Organizer.Plan, Settings and Rules directly in this process. Each plan test makes files
 * in Dir and looks up each planned item by file name. The store tests write settings.txt or
 * rules.txt under AppInfo.DataDir and read them back.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Xunit;

namespace FolderOrg.Tests
{
    // The rules, settings and plan decisions the sort jobs rest on.
    public class EngineTests : TestBase
    {
        private Dictionary<string, PlanItem> Plan(Settings s, List<Rule> rules = null)
        {
            // ToDictionary throws if two planned items share a name. When no rules are given, the
            // saved or default rules are used.
            return Organizer.Plan(Dir, s, rules ?? Rules.Load()).ToDictionary(i => i.Name);
        }

        [Fact]
        public void ExtensionsMatchWithoutCaseOrDotsAndUnmatchedGoToOther()
        {
            Make("A.PDF"); Make("b.epub"); Make("noext"); Make("c.mp3");
            // The extension list mixes case, leading dots, commas and runs of spaces, and every
            // form must still match. The mp3 rule is switched off, so c.mp3 falls through to the
            // catch-all just like the file with no extension.
            var rules = new List<Rule>
            {
                new Rule { Folder = "책", Exts = ".EPUB,pdf  txt" },
                new Rule { Folder = "음악", Exts = "mp3", On = false },
                new Rule { Folder = "기타", Other = true },
            };
            var p = Plan(new Settings(), rules);
            Assert.Equal("책", p["A.PDF"].DestText);
            Assert.Equal("책", p["b.epub"].DestText);
            Assert.Equal("기타", p["noext"].DestText);
            Assert.Equal("기타", p["c.mp3"].DestText);

            rules.RemoveAt(2);
            // Without an Other rule, an unmatched file is left where it is.
            Assert.Equal("규칙에 없음 · 그대로", Plan(new Settings(), rules)["noext"].StatusText);
        }

        [Fact]
        public void DaySortAndOwnFoldersAndPartialDownloads()
        {
            Make("a.pdf", 3);
            Make("b.crdownload");
            Directory.CreateDirectory(Path.Combine(Dir, "문서"));
            // The default rules send PDFs to 문서, yet that folder is not planned even with
            // subfolders moving. The day destination here is the date three days back.
            var p = Plan(new Settings { Sort = SortMode.Day, MoveSubfolders = true });
            Assert.Equal(System.DateTime.Now.AddDays(-3).ToString("yyyy-MM-dd"), p["a.pdf"].DestText);
            Assert.False(p["b.crdownload"].CanMove);
            Assert.False(p.ContainsKey("문서"));
        }

        [Fact]
        public void SettingsSurviveSaveAndDamagedFileGivesDefaults()
        {
            var s = new Settings { Target = Dir, Sort = SortMode.TypeMonth, MoveSubfolders = true, OldDays = 7,
                OldAction = OldAction.Recycle, AutoStart = true, AutoWatch = true, WatchMinutes = 5, OpenFolder = true };
            s.Save();
            var l = Settings.Load();
            Assert.Equal(new object[] { Dir, SortMode.TypeMonth, true, 7, OldAction.Recycle, true, true, 5, true },
                new object[] { l.Target, l.Sort, l.MoveSubfolders, l.OldDays, l.OldAction, l.AutoStart, l.AutoWatch, l.WatchMinutes, l.OpenFolder });

            // Sort fails to parse first, so the valid AutoWatch line after it is lost too.
            File.WriteAllText(Path.Combine(AppInfo.DataDir, "settings.txt"), "Sort=Sideways\nAutoWatch=True\n");
            var d = Settings.Load();
            Assert.False(d.AutoWatch);
            Assert.Equal(KnownFolders.Downloads, d.TargetOrDefault);
        }

        [Fact]
        public void DamagedRulesGiveDefaultsAndAMissingCatchAllIsAdded()
        {
            File.WriteAllText(Path.Combine(AppInfo.DataDir, "rules.txt"), "garbage\n");
            Assert.Equal(Rules.Defaults().Count, Rules.Load().Count);
            // A rule list saved without a catch-all comes back with 기타 appended as the Other rule.
            Rules.Save(new List<Rule> { new Rule { Folder = "책", Exts = "epub" } });
            var loaded = Rules.Load();
            Assert.Equal(new[] { "책", "기타" }, loaded.Select(r => r.Folder));
            Assert.True(loaded[1].Other);
        }
    }
}
