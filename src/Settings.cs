/*
 * Holds the user's preferences as public fields whose initializers are the defaults, and stores
 * them in settings.txt under AppInfo.DataDir as one Name=Value line per field. Save writes every
 * field in a fixed order, with bools and enums by name and ints in invariant culture, and Load
 * parses those same forms back. Load ignores unknown names, but any read or parse failure discards
 * everything read so far and returns plain defaults.
 */
using System;
using System.Globalization;
using System.IO;
using System.Text;

namespace FolderOrg
{
    // 사용자 설정 — rules.txt처럼 DataDir의 settings.txt에 "이름=값" 줄로 남긴다.
    internal class Settings
    {
        public string Target = "";                      // 비어 있으면 다운로드 폴더
        public SortMode Sort = SortMode.Type;
        public bool MoveSubfolders;                     // 하위 폴더도 폴더째 옮김
        public int OldDays = 30;                        // 이 날수가 지나면 오래된 파일
        public OldAction OldAction = OldAction.Keep;
        public bool AutoStart;                          // 로그인할 때 한 번 정리
        public bool AutoWatch;                          // 새 파일이 생기면 정리
        public int WatchMinutes = 2;                    // 새 파일을 모아서 몇 분 뒤에 정리할지
        public bool OpenFolder;                         // 정리한 뒤 옮긴 폴더 열기

        public string TargetOrDefault
        {
            // Null and empty both fall back. Load turns a saved "Target=" line into an empty
            // string, so a saved empty target still means the downloads folder.
            get { return string.IsNullOrEmpty(Target) ? KnownFolders.Downloads : Target; }
        }

        /// <summary>
        /// Every field is a value type or a string, so the shallow copy can be changed without
        /// touching the original.
        /// </summary>
        public Settings Clone() { return (Settings)MemberwiseClone(); }

        static string FilePath { get { return Path.Combine(AppInfo.DataDir, "settings.txt"); } }

        /// <summary>저장된 설정. 없거나 망가졌으면 기본값.</summary>
        public static Settings Load()
        {
            var s = new Settings();
            try
            {
                if (!File.Exists(FilePath)) return s;
                foreach (var raw in File.ReadAllLines(FilePath, Encoding.UTF8))
                {
                    // Splitting at the first '=' lets values such as paths contain '='. The eq <=
                    // 0 check drops lines with no '=' or with an empty name.
                    int eq = raw.IndexOf('=');
                    if (eq <= 0) continue;
                    string v = raw.Substring(eq + 1);
                    switch (raw.Substring(0, eq))
                    {
                        case "Target": s.Target = v; break;
                        // An unknown name throws. For "Sort=Sideways", Load returns all defaults,
                        // even for lines after it such as "AutoWatch=True".
                        case "Sort": s.Sort = (SortMode)Enum.Parse(typeof(SortMode), v); break;
                        case "MoveSubfolders": s.MoveSubfolders = bool.Parse(v); break;
                        case "OldDays": s.OldDays = int.Parse(v, CultureInfo.InvariantCulture); break;
                        case "OldAction": s.OldAction = (OldAction)Enum.Parse(typeof(OldAction), v); break;
                        case "AutoStart": s.AutoStart = bool.Parse(v); break;
                        case "AutoWatch": s.AutoWatch = bool.Parse(v); break;
                        case "WatchMinutes": s.WatchMinutes = int.Parse(v, CultureInfo.InvariantCulture); break;
                        case "OpenFolder": s.OpenFolder = bool.Parse(v); break;
                    }
                }
                return s;
            }
            catch { return new Settings(); }
        }

        public void Save()
        {
            var sb = new StringBuilder();
            sb.AppendLine("Target=" + Target);
            sb.AppendLine("Sort=" + Sort);
            sb.AppendLine("MoveSubfolders=" + MoveSubfolders);
            sb.AppendLine("OldDays=" + OldDays.ToString(CultureInfo.InvariantCulture));
            sb.AppendLine("OldAction=" + OldAction);
            sb.AppendLine("AutoStart=" + AutoStart);
            sb.AppendLine("AutoWatch=" + AutoWatch);
            sb.AppendLine("WatchMinutes=" + WatchMinutes.ToString(CultureInfo.InvariantCulture));
            sb.AppendLine("OpenFolder=" + OpenFolder);
            // No byte-order mark is written, and a missing DataDir or a failed write throws to the
            // caller.
            File.WriteAllText(FilePath, sb.ToString(), new UTF8Encoding(false));
        }
    }
}
