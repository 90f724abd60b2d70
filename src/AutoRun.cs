/*
 * Keeps a per-user login Run entry in step with the settings, so the program starts in the tray
 * when the user logs in. Sync compares the stored command with Command and writes or removes the
 * value only when they differ.
 */
using System;
using Microsoft.Win32;

namespace FolderOrg
{
    // 윈도우 로그인 시 자동 실행 — 현재 사용자 계정의 Run 레지스트리에 등록한다.
    static class AutoRun
    {
        const string Key = @"Software\Microsoft\Windows\CurrentVersion\Run";
        const string Name = "EldeVexOrganizer";
        public const string TaskId = "EldeVexOrgStartup";

        public static bool BlockedByUser { get; private set; }

        /// <summary>
        /// Returns null when the key or value is missing, when the value is not a string, or when
        /// reading the registry throws.
        /// </summary>
        public static string RegisteredCommand()
        {
            try
            {
                using (var k = Registry.CurrentUser.OpenSubKey(Key))
                    return k != null ? k.GetValue(Name) as string : null;
            }
            catch { return null; }
        }

        public static string Command
        {
            // The path is quoted so that spaces in it survive command-line parsing.
            get { return "\"" + AppInfo.ExePath + "\" --tray --startup"; }
        }

        public static void Set(bool on)
        {
            // CreateSubKey creates the key if it is missing, and any exception goes up to the
            // caller.
            using (var k = Registry.CurrentUser.CreateSubKey(Key))
            {
                if (on) k.SetValue(Name, Command);
                else if (k.GetValue(Name) != null) k.DeleteValue(Name, false);
            }
        }

        public static void Sync(Settings s)
        {
            try
            {
                // Either setting needs the entry; for example, AutoStart false with AutoWatch true
                // still registers it.
                bool should = s.AutoStart || s.AutoWatch;
                string reg = RegisteredCommand();
                if (should)
                {
                    // Rewrites the value only on a mismatch, such as after the program file has
                    // moved.
                    if (!string.Equals(reg, Command, StringComparison.OrdinalIgnoreCase))
                        Set(true);
                }
                else if (reg != null)
                    Set(false);
            }
            catch { }
        }

        public static string StoreState()
        {
            return null;
        }
        static void StoreSet(bool on) { }

        public static bool LaunchedAsStartupTask()
        {
            return false;
        }
    }
}
