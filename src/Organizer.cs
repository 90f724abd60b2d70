/*
 * Scans the top level of one folder into a list of planned actions, carries out the checked ones,
 * and can reverse the most recent run. Plan sorts each entry into one of three outcomes: moved to
 * a subfolder under the target, sent to the recycle bin, or left alone with a reason in Note. The
 * decision uses skip rules, the age settings and the extension rules, and Plan stamps the shared
 * Now. Run acts on that list, creating destination folders that carry a hidden marker file. It
 * then overwrites undo.txt in the app data folder with a T header, C lines for folders it created,
 * and one M or R line per moved or recycled item. Undo and Last read that log. Undo replays it
 * newest first, pulls recycled items back out of the per-user recycle bin, and removes created
 * folders that hold only the marker.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Text;

namespace FolderOrg
{
    // plan = 가능 목록 만들기(파일·폴더는 무엇이 있나 조사만, 아무것도 옮기지 않음)
    // Run  = 만든 목록을 옮기기 + 되돌리기 기록
    internal class PlanItem
    {
        public string Path;
        public bool IsDir;
        public long Size = -1;          // -1 = 아직 모름
        public DateTime Date;
        public int Days;                // 이 항목 기준으로 며칠째인가
        public int Count;               // 폴더일 때 들어 있는 파일 수(셀 수 있을 때까지만)
        public bool CountMore;          // Count가 멈춘 자리까지만 센 것 → "N개 넘음"으로 보여 준다
        public string Dest;             // null이면 이 폴더 그대로 둠
        public string DestText = "-";
        public bool CanMove;            // false면 목록에는 보이지만 건드리지 않음
        public bool Checked = true;
        public bool Old;                // 오래된 파일이라 분류 규칙 대신 이쪽으로 감
        public bool Recycle;            // 이 파일은 폴더로 옮기지 않고 휴지통으로 보냄
        public bool Done;
        public bool Failed;
        public string Note = "";        // CanMove=false일 때 왜 건드리지 않는지
        public string Error = "";       // Failed일 때 어떤 일이 일어났는지(보고 창에 그대로 보여 줌)
        /// <summary>
        /// Derived from Path on every read, so it matches whatever Path holds; Run and Undo use it
        /// both for the destination file name and for report lines.
        /// </summary>
        public string Name { get { return System.IO.Path.GetFileName(Path); } }
        // 목록 칸에 무엇이라고 표시할지. Note는 "어느 규칙에도 맞지 않음"처럼 운영 중 상태도 담는데,
        // 움직인 뒤에도 그 글을 보여 주면 안 옮겨진 것으로 오해하게 된다. 사는 곳(Note)과 보여 줄 글(여기)을 분리한다.
        public string StatusText
        {
            get
            {
                // The order decides which text wins: an item Plan refused always shows its Note,
                // and a failure is checked before Done, so an item that threw during Run shows its
                // error rather than a planned-move text.
                if (!CanMove) return Note;
                if (Failed)   return "실패: " + Error;
                if (Done)     return Recycle ? "휴지통으로 보냄" : "옮김";
                if (!Checked) return "뺌(체크 해제)";
                string kind = IsDir ? "폴더째 · " : "";
                if (Recycle) return kind + string.Format("휴지통으로 · {0}일 지남", Days);
                if (Old)     return kind + string.Format("{0}일 지남", Days);
                // With CountMore set the count reads as the clamped limit plus "+", for example
                // "20000+".
                if (IsDir)   return string.Format("폴더째 옮김({0}{1}개)", Count, CountMore ? "+" : "");
                return "옮김 예정";
            }
        }
    }

    internal class RunResult
    {
        /// <summary>
        /// Skipped counts only movable items whose check box was cleared; entries Plan marked as
        /// not movable are counted in none of these fields.
        /// </summary>
        public int Moved, Recycled, Failed, Skipped;     // 폴더로 옮김 / 휴지통으로 보냄 / 실패 / 체크를 뺌
        /// <summary>
        /// Failures and skipped items are left out of Total, so a run with only failures has Total
        /// 0.
        /// </summary>
        public int Total { get { return Moved + Recycled; } }
        public string FirstName;                          // 대표 한 줄(알림용)
        public string FirstDest;
        public List<string> Errors = new List<string>();  // 보고 창에 그대로 보여 줌 — "N개 실패"만으로는 뭘 만지지 말아야 하는지 모른다
    }

    internal class UndoResult
    {
        public int Restored;              // 정상으로 되돌린 항목
        public int Missing;              // 원래 있던 자리에 더는 없어 못 되돌림
        public int Failed;               // 되돌리다가 실패
        public List<string> Paths = new List<string>();   // 되돌린 항목이 놓인 자리
        public List<string> Errors = new List<string>();   // 실패 사유
    }

    /// <summary>
    /// Holds no state besides Now and the on-disk undo log, which ties Run, Last and Undo together:
    /// only the most recent run that logged anything can be undone.
    /// </summary>
    internal static class Organizer
    {
        /// <summary>
        /// The hidden file EnsureDir drops into every folder it touches; IsOwnFolder treats any
        /// folder holding it as the program's own, and Undo only deletes created folders whose sole
        /// content is this file.
        /// </summary>
        public const string Marker = ".izclean";

        // 파일이 이 시간(초)보다 최근에 바뀌었으면 건드리지 않는다. 복사·저장이 아직 끝나지 않았을 수 있기 때문이다.
        // 테스트는 환경변수로 짧게 줄인다.
        private static int RecentSec
        {
            // An unset, non-numeric or negative variable falls back to 60 seconds; "0" leaves only
            // entries dated in the future to be caught by the recent-change skip.
            get { int v; return int.TryParse(Environment.GetEnvironmentVariable("IZ_RECENT_SEC"), out v) && v >= 0 ? v : 60; }
        }
        /// <summary>
        /// Plan overwrites this on each call, so code reading it after Plan sees the same instant
        /// that Plan used for every Days value.
        /// </summary>
        public static DateTime Now = DateTime.Now;  // Plan()에서 한 번 찍어 두는 기준 시각

        // 받는 중인 파일 — 건드리지 않는다.
        // Chrome .crdownload, Firefox/Edge .part, qBittorrent .!qB, aria2 .aria2
        private static readonly HashSet<string> Downloading = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        { ".crdownload", ".part", ".partial", ".download", ".opdownload", ".tmp", ".!ut", ".!qb", ".aria2" };

        /// <summary>
        /// Returns null when the folder may be organized, otherwise a message ready to show the
        /// user; nothing on disk is changed.
        /// </summary>
        public static string CheckTarget(string dir)
        {
            if (string.IsNullOrWhiteSpace(dir)) return "정리할 폴더를 고르세요.";
            string full;
            try { full = Norm(Path.GetFullPath(dir)); }
            catch { return "폴더 경로가 올바르지 않습니다."; }
            if (!Directory.Exists(full)) return "폴더가 없습니다: " + full;
            // Both sides go through Norm, so a drive root such as "D:\" becomes "D:" on each side
            // and compares equal, while "D:\Work" does not.
            string root = Norm(Path.GetPathRoot(full) ?? "");
            if (string.Equals(full, root, StringComparison.OrdinalIgnoreCase))
                return "드라이브 맨 위(" + full + "\\)는 정리할 수 없습니다.";

            var guard = new List<string>();
            foreach (var sf in new[] {
                Environment.SpecialFolder.Windows, Environment.SpecialFolder.ProgramFiles,
                Environment.SpecialFolder.ProgramFilesX86, Environment.SpecialFolder.CommonApplicationData,
                Environment.SpecialFolder.ApplicationData, Environment.SpecialFolder.LocalApplicationData })
            {
                try { string p = Environment.GetFolderPath(sf); if (!string.IsNullOrEmpty(p)) guard.Add(Norm(p)); }
                catch { }
            }
            // Matching the guard path plus a backslash refuses folders inside it without also
            // refusing a sibling that merely shares the prefix, such as a folder named Windows2
            // next to Windows.
            foreach (string p in guard)
                if (string.Equals(full, p, StringComparison.OrdinalIgnoreCase)
                    || full.StartsWith(p + "\\", StringComparison.OrdinalIgnoreCase))
                    return "윈도우·프로그램 폴더는 정리할 수 없습니다: " + full;

            string home = Norm(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile));
            if (string.Equals(full, home, StringComparison.OrdinalIgnoreCase))
                return "사용자 폴더 맨 위는 정리할 수 없습니다. 다운로드·바탕 화면처럼 그 안의 폴더를 고르세요.";
            // The parent of the profile folder is the folder that lists all users' profiles,
            // refused the same way as the profile itself.
            if (string.Equals(full, Path.GetDirectoryName(home) ?? "", StringComparison.OrdinalIgnoreCase))
                return "사용자 폴더 목록은 정리할 수 없습니다.";
            return null;
        }
        private static string Norm(string p) { return p.TrimEnd('\\', '/'); }

        // 규칙의 폴더 이름 + 프로그램이 이미 만들어 둔 폴더. 이 이름의 폴더는 다시 옮기지 않는다 —
        // 안 그러면 '오래된 파일' 폴더를 한 번 더 '기타'로 밀어 넣어 폴더가 한 겹 깊어진다.
        // '기타'는 규칙과 무관하게 항상 붙는다: 규칙을 직접 고쳐 이름을 바꿔도 마찬가지.
        public static HashSet<string> OwnNames(List<Rule> rules)
        {
            // The collection initializer adds the three fixed names after the trimmed rule folder
            // names; the set ignores case, so "Docs" and "docs" count as one name.
            return new HashSet<string>(rules.Select(r => r.Folder.Trim()), StringComparer.OrdinalIgnoreCase)
                   { Rules.SubfolderName, Rules.OldName, Rules.OtherName };
        }
        public static bool IsOwnFolder(string dir, HashSet<string> own)
        {
            // A folder counts as the program's own either by name or by containing the marker
            // file, so a renamed output folder is still recognized.
            return own.Contains(Path.GetFileName(dir)) || File.Exists(Path.Combine(dir, Marker));
        }

        public static List<PlanItem> Plan(string target, Settings s, List<Rule> rules, ISet<string> excluded = null)
        {
            // Normalizing here matches Run and CheckTarget, so destination paths built below share
            // the exact prefix that EnsureDir later compares lengths against.
            target = Norm(Path.GetFullPath(target));
            HashSet<string> own = OwnNames(rules);
            // Disabled rules, the catch-all rule and rules with a blank folder name are dropped
            // here; each kept rule is paired with its extension set so it is built only once per
            // Plan.
            var mapping = rules.Where(r => r.On && !r.Other && r.Folder.Trim().Length > 0)
                               .Select(r => (r, ext: r.ExtSet())).ToList();
            // The first enabled catch-all rule receives files no extension rule claims; without
            // one, such files are left in place.
            var catchAll = rules.FirstOrDefault(r => r.Other && r.On);
            DateTime now = Now = DateTime.Now;
            var list = new List<PlanItem>();

            // Only direct children are listed; contents of subfolders are never planned as
            // separate items.
            foreach (string p in Directory.EnumerateFileSystemEntries(target))
            {
                FileAttributes a;
                // An entry whose attributes cannot be read is left out of the list entirely rather
                // than shown as unreadable.
                try { a = File.GetAttributes(p); } catch { continue; }
                if ((a & (FileAttributes.Hidden | FileAttributes.System)) != 0) continue;   // 숨김·시스템 파일은 보이지도 않음
                bool isDir = (a & FileAttributes.Directory) != 0;
                // Folders the program made are dropped before an item exists, so they never appear
                // in the list and are never moved again.
                if (isDir && IsOwnFolder(p, own)) continue;

                var it = new PlanItem { Path = p, IsDir = isDir };
                // The item is added before its details are read, so an entry that throws below
                // still appears, marked unreadable and not movable.
                list.Add(it);
                try
                {
                    if (isDir) FolderInfo(it);
                    else
                    {
                        var fi = new FileInfo(p);
                        it.Size = fi.Length;
                        it.Date = Later(fi.CreationTime, fi.LastWriteTime);
                    }
                }
                catch { it.CanMove = false; it.Note = "읽을 수 없음 · 건너뜀"; continue; }
                // Whole days are floored: an entry dated two and a half days before now gets Days
                // = 2.
                it.Days = (int)Math.Floor((now - it.Date).TotalDays);
                // The caller's excluded set keeps a user's unchecked choice when the list is
                // rebuilt, matched on the full path string.
                if (excluded != null && excluded.Contains(p)) it.Checked = false;
                string ext = Path.GetExtension(p);

                // Skip checks run in this order and the first match wins, so a
                // download-in-progress file that is also recent reports the download reason.
                if (!isDir && (Downloading.Contains(ext) || it.Name.StartsWith("~$"))) { Skip(it, "받는 중 · 건너뜀"); continue; }
                if (!isDir && ext.Equals(".lnk", StringComparison.OrdinalIgnoreCase)) { Skip(it, "바로 가기 · 그대로"); continue; }
                // Applies to folders too, whose Date includes the newest file write found inside
                // them.
                if ((now - it.Date).TotalSeconds < RecentSec) { Skip(it, "방금 바뀜 · 건너뜀"); continue; }
                if (isDir && s.MoveSubfolders == false) { Skip(it, "하위 폴더 · 그대로 둠"); continue; }
                // Only files are tested for locks; folders are never opened this way.
                if (!isDir && IsLocked(p)) { Skip(it, "열려 있음 · 건너뜀"); continue; }

                // Strictly greater: with OldDays 30, an item 31 days old goes to the old-file
                // handling while one exactly 30 days old falls through to the normal rules.
                if (s.OldAction != OldAction.Keep && it.Days > s.OldDays)
                {
                    it.CanMove = true; it.Old = true;
                    // When recycling is chosen but the drive does not qualify, the item is moved
                    // into the old-files folder instead of being skipped.
                    if (s.OldAction == OldAction.Recycle && CanRecycle(p))
                    { it.Recycle = true; it.DestText = "휴지통"; }
                    else
                    {
                        it.Dest = Path.Combine(target, Rules.OldName);
                        it.DestText = Rules.OldName;
                    }
                    continue;
                }

                // Invariant culture keeps these folder names as digit-and-dash dates whatever the
                // user's regional settings are.
                string ymd = it.Date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
                string ym = it.Date.ToString("yyyy-MM", CultureInfo.InvariantCulture);
                string rel;
                // Day and Month sorting apply to folders and files alike; only the other modes
                // route folders to the subfolder name, either alone or with a month layer under
                // it.
                if (s.Sort == SortMode.Day) rel = ymd;
                else if (s.Sort == SortMode.Month) rel = ym;
                else if (isDir) rel = s.Sort == SortMode.Type ? Rules.SubfolderName : Path.Combine(Rules.SubfolderName, ym);
                else
                {
                    // FirstOrDefault on the tuple list yields a default tuple whose r is null when
                    // no rule matches, which lets ?? fall through to the catch-all rule.
                    var r = mapping.FirstOrDefault(m => m.ext.Contains(ext.TrimStart('.'))).r ?? catchAll;
                    if (r == null) { Skip(it, "규칙에 없음 · 그대로"); continue; }
                    rel = s.Sort == SortMode.Type ? r.Folder.Trim() : Path.Combine(r.Folder.Trim(), ym);
                }
                it.CanMove = true;
                it.Dest = Path.Combine(target, rel);
                it.DestText = rel;
            }
            // Movable items come first, then within each group the newest Date comes first.
            return list.OrderBy(i => i.CanMove ? 0 : 1).ThenByDescending(i => i.Date).ToList();
        }

        private static void Skip(PlanItem it, string why)
        {
            // Clearing Dest and unchecking keeps Run from acting on the item even if a caller
            // flips Checked back on, since Run also requires CanMove.
            it.CanMove = false; it.Checked = false; it.Note = why; it.Dest = null; it.DestText = "-";
        }
        // 만든 날짜와 마지막 쓰기 시각 중 늦은 쪽
        private static DateTime Later(DateTime a, DateTime b) { return a > b ? a : b; }
        /// <summary>
        /// Walks every file under the folder, recursively, to total the size and to take the latest
        /// write time into Date.
        /// </summary>
        private static void FolderInfo(PlanItem it)
        {
            var d = new DirectoryInfo(it.Path);
            DateTime date = Later(d.CreationTime, d.LastWriteTime);
            long size = 0; int count = 0;
            try
            {
                foreach (var f in d.EnumerateFiles("*", SearchOption.AllDirectories))
                {
                    // On the 20001st file the count is clamped back to 20000 and the walk stops,
                    // so Size also covers only the first 20000 files seen.
                    if (++count > CountLimit) { it.CountMore = true; count = CountLimit; break; }
                    try { size += f.Length; if (f.LastWriteTime > date) date = f.LastWriteTime; }
                    catch { }
                }
            }
            catch { }
            // Errors during enumeration end the walk early but still keep whatever size, count and
            // date were gathered up to that point.
            it.Size = size; it.Count = count; it.Date = date;
        }
        private const int CountLimit = 20000;  // 폴더 안 파일은 이만큼까지만 센다 — 넘으면 CountMore로 표시한다.
        // 옮길 때 파일을 연 프로그램이 아직 쓰고 있는지
        private static bool IsLocked(string path)
        {
            // Opening with no sharing fails with an IOException when another handle is open; any
            // other exception, such as UnauthorizedAccessException, is reported as not locked.
            try { using (var f = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.None)) return false; }
            catch (IOException) { return true; }
            catch { return false; }
        }

        // ---------------- 옮기기 ----------------
        private static string LogPath { get { return Path.Combine(AppInfo.DataDir, "undo.txt"); } }

        /// <summary>
        /// Only items that are movable, checked and not yet done are acted on; each failure is
        /// recorded on its item and in the result without stopping the loop.
        /// </summary>
        public static RunResult Run(string target, List<PlanItem> items)
        {
            // Normalized as Plan does, so EnsureDir stops at target and never marks its parents.
            target = Norm(Path.GetFullPath(target));
            var res = new RunResult();
            var log = new List<string>();
            var createdDirs = new List<string>();   // 되돌릴 때 이 기록으로 세운 폴더만 치우기 위해
            foreach (var it in items)
            {
                // A movable but unchecked item is counted as Skipped; an item Plan marked
                // unmovable is passed over without counting.
                if (!it.CanMove || !it.Checked) { if (it.CanMove && !it.Checked) res.Skipped++; continue; }
                if (it.Done) continue;                           // 이번 정리 때 이미 옮김(다시 계산한 목록을 한 번 더 돌릴 때)
                try
                {
                    // The disk is rechecked because the list may be stale; a vanished or newly
                    // locked entry becomes a failure instead of a move.
                    if (!(it.IsDir ? Directory.Exists(it.Path) : File.Exists(it.Path)))
                        throw new IOException("파일이 없어짐");                 // 계획을 세운 뒤 사라짐
                    if (!it.IsDir && IsLocked(it.Path)) throw new IOException("다른 프로그램이 열고 있음");
                    if (it.Recycle)
                    {
                        // 휴지통으로 보낸 시각을 남겨 두어, 되돌릴 때 휴지통 기록에서 찾는다.
                        DateTime at = DateTime.Now;
                        // The timestamp is taken before the delete so that the deletion time
                        // stored in the bin is at or after it, which Restore relies on when
                        // matching.
                        Recycle(it.Path);
                        log.Add("R\t" + it.Path + "\t" + at.ToString("o", CultureInfo.InvariantCulture));
                        res.Recycled++;
                    }
                    else
                    {
                        EnsureDir(target, it.Dest, createdDirs);
                        // If the destination name is taken, a numbered name is used, so the logged
                        // dst can differ from Dest plus Name.
                        string dst = UniquePath(Path.Combine(it.Dest, it.Name), it.IsDir);
                        if (it.IsDir) Directory.Move(it.Path, dst);
                        else File.Move(it.Path, dst);
                        // Each M line stores the original path and the final destination, the two
                        // values Undo needs to move the item back.
                        log.Add("M\t" + it.Path + "\t" + dst);
                        res.Moved++;
                    }
                    it.Done = true;
                    // The first successful item becomes the single-line summary, with its
                    // destination as shown in the list.
                    if (res.FirstName == null) { res.FirstName = it.Name; res.FirstDest = it.DestText; }
                }
                catch (Exception e)
                {
                    it.Failed = true;
                    it.Error = ErrorText(e);
                    res.Failed++;
                    // 보고 창에서 "이름: 사유"로 보여 준다. 실패가 어떤 것인지 빠지면 "3개 실패"만으로는 뭘 만지지 말아야 하는지 모른다
                    res.Errors.Add(it.Name + ": " + it.Error);
                }
            }
            // When nothing was moved or recycled the previous log is left untouched, so the
            // earlier run stays undoable.
            if (log.Count > 0)
            {
                var head = new StringBuilder();
                // The header line holds the normalized target and the run time in round-trip
                // format, which Last parses back.
                head.Append("T\t").Append(target).Append('\t').AppendLine(DateTime.Now.ToString("o", CultureInfo.InvariantCulture));
                foreach (string d in createdDirs) head.AppendLine("C\t" + d);
                foreach (string l in log) head.AppendLine(l);
                File.WriteAllText(LogPath, head.ToString(), new UTF8Encoding(false));  // 이번 기록만 남김(되돌리기는 마지막 정리 기준)
            }
            return res;
        }

        // 흔한 오류(권한/경로 길이/쓰는 중)는 짧은 글로 풀어 준다.
        public static string ErrorText(Exception ex)
        {
            // Only the three common cases get short texts; everything else passes the framework
            // message through.
            if (ex is UnauthorizedAccessException) return "권한 없음";
            if (ex is PathTooLongException) return "경로가 너무 김";
            // The low 16 bits of HResult carry the Windows error code; code 32 is reported as the
            // file being in use by another program.
            if (ex is IOException && (ex.HResult & 0xFFFF) == 32) return "다른 프로그램이 쓰는 중";
            return ex.Message;
        }

        /// <summary>
        /// Builds the chain from the first level under target down to dir, outermost first, then
        /// creates each missing one; with target "D:\Down" and dir "D:\Down\Docs\Sub", it handles
        /// "D:\Down\Docs" and then "D:\Down\Docs\Sub".
        /// </summary>
        private static void EnsureDir(string target, string dir, List<string> created)
        {
            var parts = new List<string>();
            for (string d = dir; d != null && d.Length > target.Length; d = Path.GetDirectoryName(d))
                parts.Insert(0, d);
            foreach (string d in parts)
            {
                if (!Directory.Exists(d))
                {
                    Directory.CreateDirectory(d);
                    created.Add(d);
                }
                string marker = Path.Combine(d, Marker);            // 우리가 만든 폴더임을 표시(숨김·시스템 속성)
                // Folders that already existed also receive a marker, which makes IsOwnFolder skip
                // them in later plans; writing it is best-effort.
                if (!File.Exists(marker))
                {
                    try { File.WriteAllText(marker, "I'z Folder Organizer\r\n", Encoding.ASCII);
                          File.SetAttributes(marker, FileAttributes.Hidden | FileAttributes.System); }
                    catch { }
                }
            }
        }

        // 안 겹치는 이름: a.txt → a (2).txt
        public static string UniquePath(string path, bool isDir)
        {
            // Counts up from 2 until neither a file nor a folder has the name: if a.txt and a
            // (2).txt exist, the result is a (3).txt; for folders the whole name is kept, so "x.y"
            // becomes "x.y (2)".
            if (!File.Exists(path) && !Directory.Exists(path)) return path;
            string dir = Path.GetDirectoryName(path);
            string name = isDir ? Path.GetFileName(path) : Path.GetFileNameWithoutExtension(path);
            string ext = isDir ? "" : Path.GetExtension(path);
            for (int n = 2; ; n++)
            {
                string c = Path.Combine(dir, string.Format("{0} ({1}){2}", name, n, ext));
                if (!File.Exists(c) && !Directory.Exists(c)) return c;
            }
        }

        public class LastRun
        {
            public string Target;
            public DateTime When;
            public int Count;
        }
        /// <summary>
        /// Summarizes the current undo log for display; returns null when there is no log, no valid
        /// header, or anything fails to read or parse.
        /// </summary>
        public static LastRun Last()
        {
            try
            {
                if (!File.Exists(LogPath)) return null;
                var lines = File.ReadAllLines(LogPath, Encoding.UTF8);
                // Only the first T line is used; the count covers M and R lines, so created-folder
                // lines do not add to it.
                var head = lines.FirstOrDefault(l => l.StartsWith("T\t"))?.Split('\t');
                if (head == null || head.Length < 3) return null;
                // M=폴더로 옮김, R=휴지통으로 보냄 — 둘 다 되돌릴 기록
                return new LastRun { Target = head[1], When = DateTime.Parse(head[2], CultureInfo.InvariantCulture,
                                          DateTimeStyles.RoundtripKind), Count = lines.Count(l => l.StartsWith("M\t") || l.StartsWith("R\t")) };
            }
            catch { return null; }
        }

        // 되돌리기는 best-effort로, 되돌리지 못한 항목이 있어도 전체를 중단하지 않는다.
        // 되돌리다가 실패한 항목은 기록에 남겨 다시 시도할 수 있게 한다.
        public static UndoResult Undo()
        {
            // With no log file, returns an empty result rather than failing.
            var res = new UndoResult();
            if (!File.Exists(LogPath)) return res;
            var lines = File.ReadAllLines(LogPath, Encoding.UTF8);
            var keep = new List<string>();
            // 나중에 한 일부터 거꾸로 되돌린다.
            foreach (string line in Enumerable.Reverse(lines))
            {
                // Lines are processed newest first, so later moves are reversed before earlier
                // ones; T, C and short lines match neither branch and are passed over here.
                string[] f = line.Split('\t');
                try
                {
                    if (f[0] == "M" && f.Length >= 3)
                    {
                        string src = f[1], dst = f[2];
                        // The item type is read from what now exists at the destination, since M
                        // lines do not record whether it was a folder.
                        bool isDir = Directory.Exists(dst);
                        // Missing items are reported but not kept in the log, so a later Undo does
                        // not try them again.
                        if (!isDir && !File.Exists(dst)) { res.Missing++; res.Errors.Add(Path.GetFileName(src) + ": 옮긴 자리에 없음"); continue; }
                        // If something now occupies the original spot, the item comes back under a
                        // numbered name instead of overwriting it.
                        string back = UniquePath(src, isDir);
                        if (isDir) Directory.Move(dst, back);
                        else File.Move(dst, back);
                        res.Restored++;
                        res.Paths.Add(back);    // 되돌린 자리
                    }
                    else if (f[0] == "R" && f.Length >= 3)
                    {
                        // The stored run-time stamp bounds the search, so an older deletion of a
                        // file with the same path is not restored instead.
                        DateTime at = DateTime.Parse(f[2], CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind);
                        string back = Restore(f[1], at);
                        if (back != null) { res.Restored++; res.Paths.Add(back); }
                        else { res.Missing++; res.Errors.Add(Path.GetFileName(f[1]) + ": 휴지통에 없음"); }
                    }
                }
                catch (Exception ex)
                {
                    res.Failed++;
                    // Inserting at the front while walking in reverse keeps the kept lines in
                    // their original file order.
                    keep.Insert(0, line);
                    res.Errors.Add(Path.GetFileName(f.Length > 1 ? f[1] : "") + ": " + ErrorText(ex));
                }
            }
            // 우리가 만든 폴더 정리 — 안에 Marker뿐일 때만(사용자가 파일을 넣어 뒀으면 건드리지 않음)
            foreach (string line in Enumerable.Reverse(lines.Where(l => l.StartsWith("C\t"))))
            {
                // Drops the two-character "C" and tab prefix to get the folder path.
                string d = line.Substring(2);
                try
                {
                    if (!Directory.Exists(d)) continue;
                    var inside = Directory.EnumerateFileSystemEntries(d).ToList();
                    // Also true for an empty folder, which is then deleted as well; any other
                    // entry inside leaves the folder untouched.
                    if (inside.All(x => Path.GetFileName(x) == Marker))
                    {
                        // Clears the hidden and system attributes EnsureDir set on the marker
                        // before deleting it.
                        foreach (string x in inside) { File.SetAttributes(x, FileAttributes.Normal); File.Delete(x); }
                        Directory.Delete(d);
                    }
                }
                catch { }
            }
            // When every line succeeded or was reported missing, the log is removed, so Last
            // returns null afterwards.
            if (keep.Count == 0) File.Delete(LogPath);
            else File.WriteAllLines(LogPath, lines.Where(l => l.StartsWith("T\t") || l.StartsWith("C\t")).Concat(keep), new UTF8Encoding(false));
            return res;
        }

        // ---------------- 휴지통 ----------------
        // 고정 디스크의 파일만 휴지통으로 보낸다(네트워크 경로·이동식 디스크는 제외).
        public static bool CanRecycle(string path)
        {
            // Paths whose root is empty or that start with a double backslash, and drives that
            // cannot be queried, all count as not recyclable.
            try
            {
                string root = Path.GetPathRoot(path);
                if (string.IsNullOrEmpty(root) || root.StartsWith(@"\\")) return false;
                return new DriveInfo(root).DriveType == DriveType.Fixed;
            }
            catch { return false; }
        }

        private const uint FO_DELETE = 3;
        private const ushort FOF_SILENT = 0x0004;
        private const ushort FOF_NOCONFIRMATION = 0x0010;
        /// <summary>
        /// FO_DELETE together with FOF_ALLOWUNDO is what sends an item to the recycle bin instead
        /// of deleting it; the other flags keep the shell from showing prompts or error dialogs.
        /// </summary>
        private const ushort FOF_ALLOWUNDO = 0x0040;
        private const ushort FOF_NOERRORUI = 0x0400;
        private const ushort FOF_WANTNUKEWARNING = 0x4000;

        /// <summary>
        /// With CharSet.Unicode this binding resolves to the wide-character export, the same
        /// function the second binding names directly; they differ only in the struct layout
        /// passed.
        /// </summary>
        [DllImport("shell32.dll", EntryPoint = "SHFileOperation", CharSet = CharSet.Unicode)]
        private static extern int SHFileOperation(ref SHFILEOPSTRUCT op);

        [DllImport("shell32.dll", EntryPoint = "SHFileOperationW", CharSet = CharSet.Unicode)]
        private static extern int SHFileOperation32(ref SHFILEOPSTRUCT32 op);

        /// <summary>
        /// Default sequential layout, used only when the process is 64-bit.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct SHFILEOPSTRUCT
        {
            public IntPtr hwnd;
            public uint wFunc;
            public string pFrom;
            public string pTo;
            public ushort fFlags;
            public bool fAnyOperationsAborted;
            public IntPtr hNameMappings;
            public string lpszProgressTitle;
        }

        // 32비트에서는 이 구조체가 1바이트 단위로 채워진다.
        [StructLayout(LayoutKind.Sequential, Pack = 1, CharSet = CharSet.Unicode)]
        private struct SHFILEOPSTRUCT32
        {
            public IntPtr hwnd;
            public uint wFunc;
            public string pFrom;
            public string pTo;
            public ushort fFlags;
            public bool fAnyOperationsAborted;
            public IntPtr hNameMappings;
            public string lpszProgressTitle;
        }

        // SHFileOperation은 개별 항목의 성공 여부를 돌려주지 않으므로, 끝난 뒤 원본이 남아 있는지 확인한다.
        private static void Recycle(string path)
        {
            // pFrom is a list of null-terminated paths ending in an extra null, so a single path
            // needs the trailing "\0\0".
            var op = new SHFILEOPSTRUCT
            {
                wFunc = FO_DELETE,
                pFrom = path + "\0\0",
                fFlags = (ushort)(FOF_SILENT | FOF_NOCONFIRMATION | FOF_ALLOWUNDO | FOF_NOERRORUI | FOF_WANTNUKEWARNING)
            };
            int rc;
            // An 8-byte IntPtr means a 64-bit process; otherwise the packed 32-bit struct is
            // filled from the same values.
            if (IntPtr.Size == 8) rc = SHFileOperation(ref op);
            else
            {
                var op32 = new SHFILEOPSTRUCT32 { wFunc = op.wFunc, pFrom = op.pFrom, fFlags = op.fFlags };
                rc = SHFileOperation32(ref op32);
                // Only the abort flag is read back, so the check below works the same for both
                // layouts.
                op.fAnyOperationsAborted = op32.fAnyOperationsAborted;
            }
            // A nonzero return code and a cancelled operation get separate messages; both become
            // an IOException that Run records as a failure.
            if (rc != 0 || op.fAnyOperationsAborted)
                throw new IOException(rc == 0 ? "휴지통으로 보내지 않음(취소)" : string.Format("휴지통으로 보내지 못함(코드 {0})", rc));
            if (File.Exists(path) || Directory.Exists(path))
                throw new IOException("휴지통으로 보내지 못함");
        }

        // 휴지통에서 원래 자리로 내보내기 — 윈도우 휴지통 폴더의 $I(기록)·$R(보관본) 쌍으로 찾는다.
        // 같은 이름이 여러 번 지워졌으면 휴지통에 보낸 때(1분 여유) 이후의 가장 늦은 기록.
        private static string Restore(string original, DateTime deletedAfter)
        {
            // Looks in the current user's folder under the drive's recycle bin, named by that
            // user's SID; without a root, a SID or that folder, nothing is restored.
            string root = Path.GetPathRoot(original);
            string sid = WindowsIdentity.GetCurrent().User?.Value;
            if (root == null || sid == null) return null;
            string bin = Path.Combine(root, "$Recycle.Bin", sid);
            if (!Directory.Exists(bin)) return null;

            string iFile = null;
            DateTime best = DateTime.MinValue;
            foreach (string candidate in Directory.EnumerateFiles(bin, "$I*"))
            {
                // Unreadable or malformed record files are skipped rather than ending the search.
                if (!ReadInfo(candidate, out string path, out DateTime when)) continue;
                // The one-minute margin allows for clock gaps: with a logged time T, a record
                // deleted at T minus 30 seconds still matches, while one deleted at T minus 2
                // minutes does not.
                if (string.Equals(path, original, StringComparison.OrdinalIgnoreCase)
                    && when >= deletedAfter.AddMinutes(-1) && when > best)
                { best = when; iFile = candidate; }
            }
            if (iFile == null) return null;

            // The stored copy shares the record's name after its first two characters: a record
            // named "$IXYZ.txt" pairs with "$RXYZ.txt".
            string data = Path.Combine(bin, "$R" + Path.GetFileName(iFile).Substring(2));
            bool isDir = Directory.Exists(data);
            if (!isDir && !File.Exists(data)) return null;            // 비우기 등으로 이미 사라짐

            // The original parent folder is recreated first, since it may have been removed after
            // the recycle.
            Directory.CreateDirectory(Path.GetDirectoryName(original));
            string back = UniquePath(original, isDir);
            if (isDir) Directory.Move(data, back);
            else File.Move(data, back);
            // The record file is deleted after the move, on a best-effort basis.
            try { File.Delete(iFile); } catch { }
            return back;
        }

        // $I 형식: 버전(8)·크기(8)·삭제 시각(FILETIME, 16~24)·경로. 버전별로 경로가 시작하는 자리가 다르다.
        private static bool ReadInfo(string iFile, out string path, out DateTime when)
        {
            // Returns false for files under 24 bytes or any read error; the out values are set
            // before the try, so the caller always gets defined values.
            path = null; when = DateTime.MinValue;
            try
            {
                byte[] b = File.ReadAllBytes(iFile);
                if (b.Length < 24) return false;
                long version = BitConverter.ToInt64(b, 0);
                // The eight bytes at offset 16 are read as a FILETIME and converted to local time.
                when = DateTime.FromFileTime(BitConverter.ToInt64(b, 16));
                if (version == 2 && b.Length >= 28)
                {
                    // Version 2 stores a character count at offset 24; with a count of 10, twenty
                    // bytes starting at offset 28 are decoded, capped at the file's end.
                    int chars = BitConverter.ToInt32(b, 24);
                    // Other versions decode at most 520 bytes from offset 24; both branches trim
                    // trailing null characters from the path.
                    path = Encoding.Unicode.GetString(b, 28, Math.Min(chars * 2, b.Length - 28)).TrimEnd('\0');
                }
                else
                    path = Encoding.Unicode.GetString(b, 24, Math.Min(520, b.Length - 24)).TrimEnd('\0');
                return true;
            }
            catch { return false; }
        }
    }
}
