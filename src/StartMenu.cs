using System;
using System.IO;

namespace FolderOrg
{
    /// <summary>
    /// 시작 메뉴에 “Welvirel Works” 그룹으로 바로가기를 등록/삭제/감지한다.
    /// (WScript.Shell COM 을 late-binding 으로 사용해 IWshRuntimeLibrary 참조 불필요)
    /// </summary>
    static class StartMenu
    {
        public const string Group = "Welvirel Works";

        static string Dir => Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.Programs), Group);

        /// <summary>그룹 폴더 안의 이 프로그램의 바로가기 파일</summary>
        public static string LinkPath => Path.Combine(Dir, "Welvirel Folder Organizer.lnk");

        /// <summary>
        /// Uses late binding on the WScript.Shell ProgID, so no interop reference is needed;
        /// CreateShortcut opens an existing .lnk or starts a new one in memory.
        /// </summary>
        static object Shortcut(string path)
        {
            var t = Type.GetTypeFromProgID("WScript.Shell");
            object shell = Activator.CreateInstance(t);
            return t.InvokeMember("CreateShortcut", System.Reflection.BindingFlags.InvokeMethod, null, shell, new object[] { path });
        }
        static void Set(object o, string name, object v) =>
            o.GetType().InvokeMember(name, System.Reflection.BindingFlags.SetProperty, null, o, new[] { v });
        static object Get(object o, string name) =>
            o.GetType().InvokeMember(name, System.Reflection.BindingFlags.GetProperty, null, o, null);

        /// <summary>등록된 바로가기가 가리키는 실행파일 경로(없으면 null)</summary>
        public static string RegisteredExe()
        {
            try
            {
                if (!File.Exists(LinkPath)) return null;
                var target = Get(Shortcut(LinkPath), "TargetPath") as string;
                return string.IsNullOrEmpty(target) ? null : target;
            }
            catch { return null; }
        }

        public static bool IsRegistered => File.Exists(LinkPath);

        public static void Register()
        {
            string target = AppInfo.ExePath;
            // The group folder may not exist yet; creating it is a no-op when it does.
            Directory.CreateDirectory(Dir);
            object lnk = Shortcut(LinkPath);
            Set(lnk, "TargetPath", target);
            Set(lnk, "WorkingDirectory", Path.GetDirectoryName(target));
            // ",0" selects the first icon embedded in the executable.
            Set(lnk, "IconLocation", target + ",0");
            Set(lnk, "Description", "폴더를 종류별로 자동 정리");
            // Nothing is written to disk until Save is called.
            lnk.GetType().InvokeMember("Save", System.Reflection.BindingFlags.InvokeMethod, null, lnk, null);
        }

        /// <summary>그룹 안의 이 앱 바로가기 + 그룹 폴더(비어 있으면) 삭제</summary>
        public static void Unregister()
        {
            if (File.Exists(LinkPath)) File.Delete(LinkPath);
            try
            {
                // Removes the group folder only when it is empty, so other entries in the group
                // survive; failures are ignored.
                if (Directory.Exists(Dir) && Directory.GetFileSystemEntries(Dir).Length == 0)
                    Directory.Delete(Dir);
            }
            catch { }
        }

        /// <summary>등록돼 있는데 바로가기가 옛 경로를 가리키면 지금 exe 로 갱신(시작 시 1회)</summary>
        public static void FixIfMoved()
        {
            try
            {
                // Re-creates the link when the target path differs ignoring case, or when the
                // stored file name's casing differs from the expected name exactly; deleting first
                // is what corrects the casing.
                if (IsRegistered &&
                    (!string.Equals(RegisteredExe(), AppInfo.ExePath, StringComparison.OrdinalIgnoreCase) ||
                     !string.Equals(Path.GetFileName(ActualLinkName()), "Welvirel Folder Organizer.lnk", StringComparison.Ordinal)))
                {
                    // 바로가기 파일명도 새 이름으로 맞춘다(파일 삭제 후 재생성).
                    File.Delete(LinkPath);
                    Register();
                }
            }
            catch { }
        }

        /// <summary>그룹 안에 실제로 저장된 대소문자 그대로의 바로가기 경로(못 찾으면 LinkPath)</summary>
        static string ActualLinkName()
        {
            // File names come back with their on-disk casing, so an ordinal check against the
            // expected name detects a link that differs only by case; falls back to LinkPath when
            // no match is found.
            foreach (var f in Directory.GetFiles(Dir, "*.lnk"))
                if (string.Equals(f, LinkPath, StringComparison.OrdinalIgnoreCase)) return f;
            return LinkPath;
        }
    }
}
