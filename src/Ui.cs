/*
 * Shared UI helpers: fonts scaled by the factor from Shot.ReadScale, DPI setup for forms, a logo
 * link, RoundButton factories, opening Explorer or the browser, and byte-size text. UpdateCheck
 * runs Check on a pool thread: it fetches AppInfo.UpdateUrl and returns the version found there
 * only when it is newer than AppInfo.Version. The daily entry point records the date of its last
 * successful check in the data folder, so the network is hit at most once a day unless
 * IZ_UPDATE_URL is set.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Net;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace FolderOrg
{
    // 화면 공용 — 글꼴·버튼·폴더 열기.
    internal static class Ui
    {
        /// <summary>
        /// Read once when the class initializes; every font below multiplies its point size by it.
        /// </summary>
        public static readonly float Scale = Shot.ReadScale();
        public static readonly Font Font = new Font("맑은 고딕", 9f * Scale);
        public static readonly Font Bold = new Font("맑은 고딕", 9f * Scale, FontStyle.Bold);
        public static readonly Font BigBold = new Font("맑은 고딕", 11f * Scale, FontStyle.Bold);
        public static readonly Font Small = new Font("맑은 고딕", 8.25f * Scale);

        public static void AutoScale(Form f)
        {
            f.AutoScaleDimensions = new SizeF(96f, 96f);
            // With Shot.On, WinForms scaling is turned off and forms keep their coded sizes.
            // Otherwise they scale from a 96 DPI base.
            f.AutoScaleMode = Shot.On ? AutoScaleMode.None : AutoScaleMode.Dpi;
        }

        /// <summary>
        /// Example: on a 144 DPI display with Scale 1, this returns 1.5.
        /// </summary>
        public static float K(Control c) { return c.DeviceDpi / 96f * Scale; }

        public static PictureBox LogoBox(ToolTip tip, int height)
        {
            Image l = AppInfo.Logo;
            // The width keeps the logo's aspect ratio: a 200x50 image at height 40 becomes 160x40,
            // using integer arithmetic.
            var p = new PictureBox { Image = l, SizeMode = PictureBoxSizeMode.Zoom,
                Size = new Size(height * l.Width / l.Height, height),
                Cursor = Cursors.Hand, Margin = new Padding(0, 0, 12, 0), Anchor = AnchorStyles.Left };
            tip.SetToolTip(p, "홈페이지 연결");
            // Clicking opens the home page in the default browser through OpenUrl.
            p.Click += delegate { OpenUrl("https://app-home.example"); };
            return p;
        }

        // ------------------------------------------------------------ 버튼

        public static RoundButton AccentButton(string text)
        {
            RoundButton b = new RoundButton();
            b.Text = text;
            b.Font = BigBold;
            b.Size = new Size(150, 42);
            // Anchored to the right edge only.
            b.Anchor = AnchorStyles.Right;
            b.Look = ButtonLook.Accent;
            return b;
        }

        // 테두리 버튼
        public static RoundButton OutlineButton(string text, int w)
        {
            RoundButton b = new RoundButton();
            b.Text = text;
            b.Size = new Size(w, 28);
            b.Margin = new Padding(0, 0, 6, 0);
            b.Look = ButtonLook.Outline;
            return b;
        }

        /// <summary>
        /// Switches one button between its running state (Outline, stop label) and its idle state
        /// (Accent, sort label).
        /// </summary>
        public static void SetStopLook(RoundButton b, bool stop)
        {
            b.Text = stop ? "멈춤" : "정리";
            b.Look = stop ? ButtonLook.Outline : ButtonLook.Accent;
        }

        public static void OpenFolder(string dir)
        {
            // Quotes the path so spaces survive. A failure to start Explorer is ignored.
            try { Process.Start("explorer.exe", "\"" + dir + "\""); }
            catch { }
        }

        public static string SizeText(long n)
        {
            // Examples: 1536 gives 1KB (integer division), 5000000 gives 4.8MB, and a negative
            // value gives "-".
            if (n < 0) return "-";
            if (n < 1024) return n + "B";
            if (n < 1024L * 1024) return string.Format("{0}KB", n / 1024);
            if (n < 1024L * 1024 * 1024) return string.Format("{0:0.#}MB", n / 1048576.0);
            return string.Format("{0:0.##}GB", n / 1073741824.0);
        }

        // 기본 브라우저로 연다
        public static void OpenUrl(string url)
        {
            // UseShellExecute makes the shell open the URL with its registered handler, which is
            // the default browser for web links.
            try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); }
            catch { }
        }

        // 최대 10개까지만 연다
        public static void OpenFolders(IEnumerable<string> dirs)
        {
            int n = 0;
            foreach (string d in dirs)
            {
                // n is incremented before the check, so ten folders open and the eleventh stops
                // the loop.
                if (++n > 10) break;
                try { Process.Start("explorer.exe", "\"" + d + "\""); }
                catch { }
            }
        }

        public static void ShowNewVersion(IWin32Window owner, string version)
        {
            using (Icon icon = AppInfo.AppIcon)   // AppIcon은 부른 쪽이 치운다
            using (Form f = new Form { Text = "I'z Folder Organizer", Font = Font,
                FormBorderStyle = FormBorderStyle.FixedDialog, StartPosition = FormStartPosition.CenterParent,
                MinimizeBox = false, MaximizeBox = false, ShowInTaskbar = false,
                AutoScaleDimensions = new SizeF(96f, 96f), AutoScaleMode = AutoScaleMode.Dpi,
                ClientSize = new Size(380, 130), Icon = icon })
            {
                Label m = new Label { Text = "새 버전 V" + version + "이 있습니다.\n"
                    + "홈페이지에서 내려받을 수 있습니다. (지금 버전 " + AppInfo.VersionText + ")",
                    Location = new Point(18, 18), Size = new Size(350, 48) };
                Button go = new Button { Text = "홈페이지 열기", Size = new Size(110, 30),
                    Location = new Point(144, 82), DialogResult = DialogResult.OK };
                Button no = new Button { Text = "나중에", Size = new Size(100, 30),
                    Location = new Point(262, 82), DialogResult = DialogResult.Cancel };
                f.Controls.AddRange(new Control[] { m, go, no });
                f.AcceptButton = go; f.CancelButton = no;
                // Only OK, from the button or Enter, opens the download page; Escape or the later
                // button returns Cancel.
                if (f.ShowDialog(owner) == DialogResult.OK)
                    OpenUrl("https://app-home.example/apps/folderorg/");
            }
        }
    }

    internal static class UpdateCheck
    {
        public static Task<string> NewerVersionAsync()
        {
            // The success flag is discarded, so a manual check never touches the daily record.
            return Task.Run(delegate { bool ok; return Check(out ok); });
        }

        // 하루 한 번만 확인한다. IZ_UPDATE_URL이 있으면 매번 확인한다
        public static Task<string> DailyAsync()
        {
            return Task.Run(delegate
            {
                // Only the variable's presence matters; its value is not read here.
                bool dev = Environment.GetEnvironmentVariable("IZ_UPDATE_URL") != null;
                // Uses the local date; the file holds the date of the last successful check.
                string today = DateTime.Now.ToString("yyyy-MM-dd");
                string path = System.IO.Path.Combine(AppInfo.DataDir, "update_check.txt");
                // A matching date returns null without any network call. Read errors fall through
                // to a real check.
                try { if (!dev && System.IO.File.Exists(path)
                            && System.IO.File.ReadAllText(path).Trim() == today) return null; }
                catch { }
                bool ok;
                string v = Check(out ok);
                // The date is written only after a version was parsed, so a failed check is
                // retried the same day.
                if (ok && !dev)
                {
                    try { System.IO.File.WriteAllText(path, today); }
                    catch { }
                }
                return v;
            });
        }

        private static string Check(out bool ok)
        {
            ok = false;
            try
            {
                // OR-ing keeps the protocols already enabled and adds TLS 1.2.
                ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
                // Only http or https addresses get the time query, which keeps caches from serving
                // an old copy. Other addresses are used as they are.
                string u = AppInfo.UpdateUrl;
                // 캐시를 피하려고 시각 값을 붙인다
                if (u.StartsWith("http", StringComparison.OrdinalIgnoreCase))
                    u += "?t=" + DateTime.UtcNow.Ticks.ToString();
                WebRequest r = WebRequest.Create(u);
                r.Timeout = 4000;
                HttpWebRequest h = r as HttpWebRequest;
                // Both the connect and read timeouts are 4 s.
                if (h != null) { h.ReadWriteTimeout = 4000; h.UserAgent = "IzFolderOrganizer/" + AppInfo.Version; }
                using (WebResponse resp = r.GetResponse())
                using (System.IO.StreamReader sr = new System.IO.StreamReader(resp.GetResponseStream()))
                {
                    // "version" 필드만 읽는다
                    Match m = Regex.Match(sr.ReadToEnd(), "\"version\"\\s*:\\s*\"([0-9.]+)\"");
                    // With no version field, ok stays false and nothing is reported.
                    if (!m.Success) return null;
                    // ok becomes true once a version is found, even if it is not newer.
                    ok = true;
                    // Version compares numerically, so a remote "1.10" beats a local "1.9" and
                    // "1.10" is returned. Any exception makes the method return null.
                    return new Version(m.Groups[1].Value) > new Version(AppInfo.Version) ? m.Groups[1].Value : null;
                }
            }
            catch { return null; }
        }
    }
}
