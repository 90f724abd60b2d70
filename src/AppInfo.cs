/*
 * Holds the application's fixed name, version, links, colours and embedded resources, plus a
 * per-user data folder. Environment variables IZ_UPDATE_URL, IZ_REPORT_URL and IZ_DATA_DIR can
 * override the update link, the report link and the data location. The icon, logo and data-folder
 * properties do fresh work on every read instead of caching.
 */
using System;
using System.Drawing;
using System.IO;
using System.Reflection;

namespace FolderOrg
{
    static class AppInfo
    {
        public const string Name = "Welvirel Folder Organizer";
        public const string Version = "1.0.1.1";
        public const bool Store = false;
        public const string HomeUrl = "https://apps.example";
        public const string VersionUrl = "https://apps.example/folderorg/version.json";
        public const string ReportPostUrl = HomeUrl + "/folderorg/report";
        public const string PageUrl = "https://apps.example/apps/folderorg/";
        public const string HowtoUrl = "https://apps.example/apps/folderorg/#howto";
        public const string QnaUrl = "https://apps.example/qna/?cat=folderorg";

        public static string VersionText { get { return "V" + Version; } }
        /// <summary>
        /// Store is the constant false, so this always returns the second literal.
        /// </summary>
        public static string Edition { get { return Store ? "<부제>" : "베타판"; } }
        public static string UpdateUrl
        {
            // The ?? operator falls back to VersionUrl only when the variable is not set at all.
            get { return Environment.GetEnvironmentVariable("IZ_UPDATE_URL") ?? VersionUrl; }
        }
        public static string ReportUrl
        {
            // An IZ_REPORT_URL environment variable overrides the built-in report URL when set.
            get { return Environment.GetEnvironmentVariable("IZ_REPORT_URL") ?? ReportPostUrl; }
        }

        public static readonly Color Accent = Color.FromArgb(196, 86, 18);
        public static readonly Color AccentDark = Color.FromArgb(156, 68, 14);
        public static readonly Color Ok = Color.FromArgb(29, 122, 51);
        public static readonly Color Bad = Color.FromArgb(179, 38, 30);
        public static readonly Color Dim = Color.FromArgb(120, 120, 120);
        public static readonly Color Gray = Color.FromArgb(160, 160, 160);

        public const string MenuText = "Welvirel 폴더 자동 정리";
        /// <summary>
        /// AutoRun.Command builds the login startup command line from this path.
        /// </summary>
        public static string ExePath { get { return Assembly.GetExecutingAssembly().Location; } }

        public static Icon AppIcon
        {
            // Each read opens the embedded resource again and returns a new Icon object that the
            // caller then owns.
            get { using (var s = Assembly.GetExecutingAssembly().GetManifestResourceStream("FolderOrg.app.ico")) return new Icon(s); }
        }
        public static Icon SmallIcon
        {
            // Asks the same icon resource for its 16x16 size.
            get { using (var s = Assembly.GetExecutingAssembly().GetManifestResourceStream("FolderOrg.app.ico")) return new Icon(s, 16, 16); }
        }
        public static Image Logo
        {
            get
            {
                // Copying into a new Bitmap lets both the stream and the decoded image be
                // disposed, because Image.FromStream needs its stream kept open for the image's
                // lifetime.
                using (var s = Assembly.GetExecutingAssembly().GetManifestResourceStream("FolderOrg.logo.png"))
                using (var im = Image.FromStream(s)) return new Bitmap(im);
            }
        }

        public static string DataDir
        {
            get
            {
                string a = Environment.GetEnvironmentVariable("IZ_DATA_DIR")
                    ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "TalleTo", "folderorg");
                // CreateDirectory does nothing if the folder already exists, so every read makes
                // sure the folder is there and throws if it cannot be created.
                Directory.CreateDirectory(a);
                return a;
            }
        }
    }
}
