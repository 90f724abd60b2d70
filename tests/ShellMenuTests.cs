/*
 * Checks the Explorer context-menu entries under HKCU in two ways. First it uses test-mode menu
 * steps that print the registered exe or (none), then it uses the MainForm checkbox and its notice
 * window.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;

namespace FolderOrg.Tests
{
    public class ShellMenuTests : TestBase
    {
        [Fact]
        public void MenuRegistersUnregistersAndFollowsAMovedExe()
        {
            Assert.Contains("menu=" + Exe, TestMode("menu=register"));
            using (var k = Registry.CurrentUser.OpenSubKey(@"Software\Classes\Directory\Background\shell\WelvirelFolderOrg\command"))
                Assert.Equal("\"" + Exe + "\" --folder \"%V\"", k.GetValue(""));
            Assert.Contains("menu=(none)", TestMode("menu=unregister"));

            // Only the Directory\shell command is planted, since that is the one RegisteredExe
            // reads. Its path differs from Exe, so menu=fix registers again.
            using (var k = Registry.CurrentUser.CreateSubKey(@"Software\Classes\Directory\shell\WelvirelFolderOrg\command"))
                k.SetValue("", "\"/old/place/FolderOrg.exe\" --folder \"%1\"");
            Assert.Contains("menu=" + Exe, TestMode("menu=fix"));
            // Removes the entries so later tests start with no menu.
            TestMode("menu=unregister");
        }

        [Fact]
        public void MenuCheckboxShowsTheNoticeWhoseRestartReachesExplorer()
        {
            string path = Environment.GetEnvironmentVariable("PATH");
            // Stubs goes first on the colon-separated PATH, so the Explorer restart finds its
            // program there.
            Environment.SetEnvironmentVariable("PATH", Stubs + ":" + path);
            try
            {
                new TrayApp(Settings.Load(), Dir, false, false);
                var main = Application.OpenForms.OfType<MainForm>().Single();
                // The handler is set before the box is ticked, and answered() is already 1 right
                // after, so the notice appears while Checked is being set.
                var answered = Answer(f => f is MenuNoticeForm, n => Button(n, "탐색기 다시 시작").PerformClick());
                Find<CheckBox>(main, c => c.Text == "탐색기 우클릭 메뉴").Checked = true;
                Assert.Equal(1, answered());
                Assert.Equal(AppInfo.ExePath, ShellMenu.RegisteredExe());
                Pump(() => File.Exists(Path.Combine(Root, "explorer.txt")));
                Assert.Equal(new[] { "(start)" }, File.ReadAllLines(Path.Combine(Root, "explorer.txt")));
            }
            finally
            {
                Environment.SetEnvironmentVariable("PATH", path);
                ShellMenu.Unregister();
            }
        }
    }
}
