using System;
using Microsoft.Win32;

namespace FolderOrg
{
    // 탐색기 우클릭 메뉴 — 현재 사용자(HKCU\Software\Classes)에 폴더 위와 폴더 빈 곳, 두 군데에 등록한다.
    static class ShellMenu
    {
        const string Verb = "WelvirelFolderOrg";
        static readonly string[] Keys =
        {
            @"Software\Classes\Directory\shell\" + Verb,              // 폴더를 우클릭
            @"Software\Classes\Directory\Background\shell\" + Verb,   // 폴더 안 빈 곳을 우클릭
        };

        public static void Register()
        {
            // 폴더 위에서는 %1, 빈 곳에서는 %V가 그 폴더 경로다.
            string[] args = { "%1", "%V" };
            for (int i = 0; i < Keys.Length; i++)
            {
                using (var k = Registry.CurrentUser.CreateSubKey(Keys[i]))
                {
                    k.SetValue("", AppInfo.MenuText);
                    k.SetValue("Icon", "\"" + AppInfo.ExePath + "\",0");
                    using (var c = k.CreateSubKey("command"))
                        c.SetValue("", "\"" + AppInfo.ExePath + "\" --folder \"" + args[i] + "\"");
                }
            }
        }

        public static void Unregister()
        {
            foreach (string key in Keys) Registry.CurrentUser.DeleteSubKeyTree(key, false);
        }

        /// <summary>등록된 명령이 가리키는 exe 경로(없으면 null)</summary>
        public static string RegisteredExe()
        {
            try
            {
                using (var k = Registry.CurrentUser.OpenSubKey(Keys[0] + @"\command"))
                {
                    string cmd = k == null ? null : k.GetValue("") as string;
                    if (string.IsNullOrEmpty(cmd)) return null;
                    // "C:\...\FolderOrg.exe" --folder "%1" → 첫 따옴표 안
                    if (cmd.StartsWith("\""))
                    {
                        int end = cmd.IndexOf('"', 1);
                        return end > 1 ? cmd.Substring(1, end - 1) : null;
                    }
                    int sp = cmd.IndexOf(' ');
                    return sp > 0 ? cmd.Substring(0, sp) : cmd;
                }
            }
            catch { return null; }
        }

        /// <summary>등록돼 있는데 옛 exe를 가리키면 지금 exe로 다시 등록(시작 시 1회)</summary>
        public static void FixIfMoved()
        {
            try
            {
                string reg = RegisteredExe();
                if (reg != null && !string.Equals(reg, AppInfo.ExePath, StringComparison.OrdinalIgnoreCase))
                    Register();
            }
            catch { }
        }
    }
}
