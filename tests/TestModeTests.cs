using System.IO;
using System.Linq;
using Xunit;

namespace FolderOrg.Tests
{
    public class TestModeTests : TestBase
    {
        [Fact]
        public void RunSortsByRuleKeepsUncheckedAndUndoPutsAllBack()
        {
            Make("a.pdf"); Make("b.JPG"); Make("c.xyz"); Make("keep.txt");
            var log = TestMode("dir=D", "uncheck=keep.txt", "run", "last");
            Assert.Contains("RUN\tmoved=3\trecycled=0\tfailed=0\tskipped=1", log);
            Assert.True(File.Exists(Path.Combine(Dir, "문서", "a.pdf")));
            Assert.True(File.Exists(Path.Combine(Dir, "사진", "b.JPG")));
            Assert.True(File.Exists(Path.Combine(Dir, "기타", "c.xyz")));
            Assert.True(File.Exists(Path.Combine(Dir, "keep.txt")));
            Assert.Contains("LAST\t3\t" + Dir, log);
            Assert.False(File.Exists(Path.Combine(Root, Organizer.Marker)));

            log = TestMode("undo", "last");
            Assert.Contains("UNDO\trestored=3\tmissing=0\tfailed=0", log);
            Assert.Contains("LAST\t(none)", log);
            Assert.Equal(new[] { "a.pdf", "b.JPG", "c.xyz", "keep.txt" },
                         Directory.GetFileSystemEntries(Dir).Select(Path.GetFileName).OrderBy(n => n, System.StringComparer.Ordinal));
        }
    }
}
