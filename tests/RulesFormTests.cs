/*
 * Drives RulesForm as a user would: it adds a grid row, fills in a folder name and extensions, and
 * presses save. It then checks the effect in test mode, or checks that a refused name blocks
 * saving.
 */
using System.IO;
using System.Windows.Forms;
using Xunit;

namespace FolderOrg.Tests
{
    public class RulesFormTests : TestBase
    {
        private static RulesForm AddRow(string name, string exts)
        {
            var f = new RulesForm();
            f.Show();
            var grid = Find<DataGridView>(f);
            Button(f, "추가").PerformClick();
            // EndEdit commits the added row so it is the last one. Cells 1 and 2 take the name and
            // the extensions.
            grid.EndEdit();
            var row = grid.Rows[grid.Rows.Count - 1];
            row.Cells[1].Value = name;
            row.Cells[2].Value = exts;
            Button(f, "저장").PerformClick();
            return f;
        }

        [Fact]
        public void AddedRuleIsSavedAndSortsItsFiles()
        {
            Make("book.epub");
            using (var f = AddRow("전자책", "epub"))
                Assert.Equal(DialogResult.OK, f.DialogResult);
            Assert.Contains("PLAN\tbook.epub\tfile\tmove\t전자책\t옮김 예정", TestMode("dir=D", "plan"));
        }

        [Fact]
        public void RefusedNamesKeepTheWindowOpenAndSaveNothing()
        {
            foreach (string name in new[] { "", "폴더" })
                using (var f = AddRow(name, "x"))
                {
                    Assert.NotNull(Find<Label>(f, l => l.Text == Rules.CheckName(name)));
                    Assert.True(f.Visible);
                }
            // Neither refused attempt wrote rules.txt.
            Assert.False(File.Exists(Path.Combine(AppInfo.DataDir, "rules.txt")));
        }
    }
}
