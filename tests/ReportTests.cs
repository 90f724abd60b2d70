/*
 * Starts stubs/server.py with python3 on a free loopback port for each test, handing it the srv
 * folder under Root. Each test sends a report through --test mode, Report.SendAsync or ReportForm,
 * then reads the stored fields back from srv/reports. The constructor blocks until the port
 * accepts TCP, and Dispose kills the server before the base cleanup. The last test reuses the
 * server for the version.json that the update check reads.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Xunit;

namespace FolderOrg.Tests
{
    // Reports go to stubs/server.py, the stand-in for the program's web server, on this machine.
    public class ReportTests : TestBase
    {
        private readonly Process server;
        private readonly string url;
        private readonly string reports;

        public ReportTests()
        {
            int port = FreePort();
            reports = Path.Combine(Root, "srv", "reports");
            server = Process.Start(new ProcessStartInfo("python3", "\"" + Path.Combine(Stubs, "server.py") + "\" " + port + " \"" + Path.Combine(Root, "srv") + "\"")
                                   { UseShellExecute = false });
            url = "http://127.0.0.1:" + port + "/report";
            // Retries every 100 ms, and the assert fails once about ten seconds of refusals have
            // passed.
            for (int i = 0; ; i++)
            {
                try { using (new TcpClient("127.0.0.1", port)) break; }
                catch (SocketException) { Assert.True(i < 100, "server did not start"); Thread.Sleep(100); }
            }
        }

        public override void Dispose()
        {
            // Kill can throw if python has already exited, and the catch keeps base.Dispose
            // running.
            try { server.Kill(); } catch { }
            base.Dispose();
        }

        private static int FreePort()
        {
            // Port 0 lets the system pick a free port, which is read back and then released.
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return port;
        }

        private string Stored(string name)
        {
            // Single throws unless exactly one report directory exists, so each test may store
            // only one report.
            return File.ReadAllText(Path.Combine(Directory.GetDirectories(reports).Single(), name));
        }

        [Fact]
        public void TestModeReportArrivesWithFieldsAndFile()
        {
            string att = Path.Combine(Root, "att.log");
            File.WriteAllText(att, "첨부");
            // The attachment is stored under its own file name, att.log, beside body.txt, mail.txt
            // and info.txt.
            var log = TestMode("report=" + url, "body=안 옮겨져요", "mail=a@b.c", "attach=" + att);
            Assert.Contains("REPORT OK", log);
            Assert.Equal("안 옮겨져요", Stored("body.txt"));
            Assert.Equal("a@b.c", Stored("mail.txt"));
            Assert.StartsWith(AppInfo.Name + " " + AppInfo.VersionText, Stored("info.txt"));
            Assert.Equal("첨부", Stored("att.log"));
        }

        [Fact]
        public void UnreachableServerAndMissingAttachmentFail()
        {
            string log = Path.Combine(Root, "out.txt");
            // Nothing listens on a port just taken from FreePort, so the exit code is 1 and the
            // log gets a tab-separated REPORT FAIL line.
            Assert.Equal(1, RunExe(out string _, "--test", "log=" + log, "report=http://127.0.0.1:" + FreePort() + "/report", "body=x"));
            Assert.Contains("REPORT FAIL\t서버에 연결할 수 없습니다", File.ReadAllLines(log));

            // A missing attachment is refused before anything is sent, so no report directory
            // appears.
            string err = Report.SendAsync(url, "b", "", "", new[] { "nope.txt" }, CancellationToken.None).Result;
            Assert.Equal("첨부 파일이 없습니다: nope.txt", err);
            Assert.False(Directory.Exists(reports));
        }

        [Fact]
        public void ReportWindowSendsWhatIsTyped()
        {
            // The form posts to IZ_REPORT_URL, and the finally clears it so later tests do not
            // send here.
            Environment.SetEnvironmentVariable("IZ_REPORT_URL", url);
            try
            {
                // Each failure line passed to the form lands in info.txt after the 실패: prefix.
                var f = new ReportForm(new Settings(), new[] { "x.pdf: 권한 없음" });
                f.Show();
                Find<System.Windows.Forms.TextBox>(f, t => t.Multiline && !t.ReadOnly).Text = "창에서 보냄";
                Button(f, "보내기").PerformClick();
                Pump(() => Find<System.Windows.Forms.Label>(f, l => l.Text == "보냈습니다. 고맙습니다.") != null);
                Assert.Equal("창에서 보냄", Stored("body.txt"));
                Assert.Contains("실패: x.pdf: 권한 없음", Stored("info.txt"));
            }
            finally { Environment.SetEnvironmentVariable("IZ_REPORT_URL", null); }
        }

        [Fact]
        public void UpdateCheckShowsTheNewerVersion()
        {
            File.WriteAllText(Path.Combine(Root, "srv", "version.json"), "{ \"version\": \"1.0.2.0\" }");
            new TrayApp(Settings.Load(), Dir, false, false);
            var main = System.Windows.Forms.Application.OpenForms.OfType<MainForm>().Single();
            // The first window of a process checks once by itself, against nothing here.
            var until = DateTime.Now.AddSeconds(1);
            Pump(() => DateTime.Now > until);
            Environment.SetEnvironmentVariable("IZ_UPDATE_URL", url.Replace("report", "version.json"));
            string said = null;
            // The handler takes the next window that is not the main one, keeps its label text and
            // dismisses it with 나중에. answered counts how often the handler ran.
            var answered = Answer(f => !(f is MainForm), d =>
            {
                said = Find<System.Windows.Forms.Label>(d).Text;
                Button(d, "나중에").PerformClick();
            });
            Button(main, "새 버전 확인").PerformClick();
            Pump(() => answered() > 0);
            Assert.StartsWith("새 버전 V1.0.2.0이 있습니다.", said);
        }
    }
}
