/*
 * Drives the editor's monster and skill tabs end to end, and checks SimpleGridManager on a table
 * without Idx. EditAndSave runs one script for both tabs. It builds a temp server with
 * TestData.Server and opens it in App. It then edits through GridUser and the toolbar, and reads
 * the saved xls back with ExcelHelper. The drop-list test creates the MonItems folder and file
 * before App opens the server.
 */
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using Xunit;

namespace DbEditor.Tests
{
    public class MonsterAndSkillTests
    {
        /// <summary>Edit, add a row, copy and paste a cell, undo, save and export on one plain tab.</summary>
        private static void EditAndSave(int tab, string gridField, string managerField, string file, DbType type)
        {
            string root = TestData.Server();
            string path = Path.Combine(TestData.DataDir(root), file);
            using (var app = new App())
            {
                app.Open(root);
                app.Tab(tab);
                var g = app.Get<DataGridView>(gridField);
                var m = app.Get<GridManagerBase>(managerField);
                DataTable t = m.Table;
                // The header's last two lines are the field name and the Chinese name that
                // TestData.Table makes by prefixing 名.
                Assert.Equal("2\nName\n名Name", g.Columns[1].HeaderText);
                Assert.Equal(t.Rows[1][1], g.Rows[1].Cells[1].Value);

                GridUser.Edit(g, 0, 1, "新名");
                app.Tool("新增行").PerformClick();
                Assert.Equal("3", t.Rows[2][0]);
                g.CurrentCell = g.Rows[0].Cells[1];
                GridUser.Key(g, Keys.Control | Keys.C);
                g.CurrentCell = g.Rows[2].Cells[1];
                GridUser.Key(g, Keys.Control | Keys.V);
                Assert.Equal("新名", t.Rows[2][1]);
                app.Tool("撤销").PerformClick();
                // Undo reverts only the paste, so the row added by 新增行 stays, with an empty name.
                Assert.Equal("", t.Rows[2][1]);
                app.Tool("保存").PerformClick();

                DataTable saved = ExcelHelper.ReadXls(path, type);
                Assert.Equal(new[] { "新名", "3" }, new[] { saved.Rows[0][1], saved.Rows[2][0] });
                // The .bak file holds the table as it was before saving: the two rows TestData
                // wrote.
                Assert.Equal(2, ExcelHelper.ReadXls(path + ".bak", type).RowCount);
                string txt = Path.Combine(TestData.NewDir(), "out.txt");
                // Three rows are exported after the add. Importing them back appends the first as
                // row 3 with the next Idx, 4, and keeps its edited name.
                Assert.Equal(3, m.ExportTxt(txt));
                m.ImportTxt(txt);
                Assert.Equal(new[] { "4", "新名" }, new[] { t.Rows[3][0], t.Rows[3][1] });
            }
        }

        [Fact]
        public void MonsterTabEditsSavesAndExports()
        {
            EditAndSave(1, "_monsterGrid", "_monsterManager", "cfg_monster.xls", DbType.Monster);
        }

        [Fact]
        public void SkillTabEditsSavesAndExports()
        {
            EditAndSave(2, "_magicGrid", "_magicManager", "cfg_magic.xls", DbType.Magic);
        }

        [Fact]
        public void TableWithoutIdxLeavesIdxAlone()
        {
            var grid = new FastDataGridView();
            var m = new SimpleGridManager(grid, DbType.Magic);
            // The table has no Idx field, so Name is column 0 and nothing renumbers the rows.
            m.LoadData(TestData.Table(DbType.Magic, null, new[] { "Name", "Job" }, new[] { "火球术", "1" }));
            string txt = Path.Combine(TestData.NewDir(), "in.txt");
            File.WriteAllText(txt, "雷电术;2\r\n");

            // AddRow leaves a blank row between the loaded row and the imported one. The imported
            // line is split on ';' and stored as given.
            m.AddRow();
            m.ImportTxt(txt);

            Assert.Equal(new[] { "火球术", "", "雷电术" }, m.Table.Rows.Select(r => r[0]));
            Assert.Equal(new[] { "1", "", "2" }, m.Table.Rows.Select(r => r[1]));
        }

        [Fact]
        public void SelectedMonsterShowsItsDropListAndSaveWritesIt()
        {
            string root = TestData.Server();
            string dir = Path.Combine(root, "Mir200", "Envir", "MonItems");
            Directory.CreateDirectory(dir);
            string skeleton = Path.Combine(dir, "骷髅.txt");
            // The drop file is named after the monster and written in Encoding.Default, the
            // encoding the save is expected to write back.
            File.WriteAllBytes(skeleton, Encoding.Default.GetBytes(";骷髅\r\n1/10 金创药(小量)\r\n1/2 金币 30\r\n"));
            using (var app = new App())
            {
                app.Open(root);
                app.Tab(1);
                var g = app.Get<DataGridView>("_monsterGrid");
                var group = app.Get<GroupBox>("_monItemsGroup");
                var text = Dialogs.Find<TextBox>(group, t => true);
                var save = Dialogs.Find<Button>(group, b => b.Text == "保存");

                g.CurrentCell = g.Rows[0].Cells[1];
                Assert.Equal(";骷髅\r\n1/10 金创药(小量)\r\n1/2 金币 30\r\n", text.Text);
                text.Text = text.Text.Replace("1/10", "1/5");
                save.PerformClick();
                Assert.Equal(Encoding.Default.GetBytes(";骷髅\r\n1/5 金创药(小量)\r\n1/2 金币 30\r\n"), File.ReadAllBytes(skeleton));

                // 僵尸 has no drop file yet. The box starts empty, and saving creates 僵尸.txt with
                // exactly the typed text and no line ending added.
                g.CurrentCell = g.Rows[1].Cells[1];
                Assert.Equal("", text.Text);
                text.Text = "1/3 金币 10";
                save.PerformClick();
                Assert.Equal("1/3 金币 10", Encoding.Default.GetString(File.ReadAllBytes(Path.Combine(dir, "僵尸.txt"))));

                // Leaving the monster tab hides the group, clears its text and disables save.
                app.Tab(0);
                Assert.False(group.Visible);
                Assert.Equal("", text.Text);
                Assert.False(save.Enabled);
            }
        }
    }
}
