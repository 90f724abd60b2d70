using System;
using System.IO;
using System.Runtime.InteropServices;

namespace FolderOrg
{
    // 셸이 아는 폴더 — 다운로드 폴더는 Environment.SpecialFolder에 없어 셸에 직접 묻는다.
    internal static class KnownFolders
    {
        private static readonly Guid DownloadsId = new Guid("374DE290-123F-4565-9164-39C4925E467B");

        [DllImport("shell32.dll")]
        private static extern int SHGetKnownFolderPath([MarshalAs(UnmanagedType.LPStruct)] Guid id, uint flags, IntPtr token, out IntPtr path);

        /// <summary>사용자의 다운로드 폴더. 셸에 물을 수 없으면 사용자 폴더 아래 Downloads.</summary>
        public static string Downloads
        {
            get
            {
                try
                {
                    IntPtr p;
                    if (SHGetKnownFolderPath(DownloadsId, 0, IntPtr.Zero, out p) == 0)
                    {
                        try { return Marshal.PtrToStringUni(p); }
                        finally { Marshal.FreeCoTaskMem(p); }
                    }
                }
                catch { }
                return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads");
            }
        }
    }
}
