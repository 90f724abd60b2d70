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

            using (var k = Registry.CurrentUser.CreateSubKey(@"Software\Classes\Directory\shell\WelvirelFolderOrg\command"))
                k.SetValue("", "\"/old/place/FolderOrg.exe\" --folder \"%1\"");
            Assert.Contains("menu=" + Exe, TestMode("menu=fix"));
            TestMode("menu=unregister");
        }
    }
}
