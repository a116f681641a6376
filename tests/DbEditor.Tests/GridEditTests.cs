/*
 * UI tests that drive the main window through App, GridUser and Dialogs, covering edit jobs shared
 * by every table tab: hiding and freezing columns, adding, inserting, deleting, copying and
 * pasting rows with Idx renumbering, copying, pasting and clearing cells with undo, and TXT export
 * and import. Dialogs.Answer runs an action and answers the dialogs it opens in order with the
 * given handlers, returning their captions. The sample server folder holds four items and two
 * monsters, and the expected Idx lists and row counts depend on that.
 */
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using Xunit;

namespace DbEditor.Tests
{
    /// <summary>The 编辑 menu, toolbar and grid jobs that every tab shares.</summary>
    public class GridEditTests
    {
        private static string Idx(DataTable t)
        {
            // Column 0 is Idx, so a fresh item table gives "1,2,3,4".
            return string.Join(",", t.Rows.Select(r => r[0]));
        }

        [Fact]
        public void HideColumnsByNumbersAndRangesAndFreezeColumns()
        {
            using (var app = new App())
            {
                app.Open(TestData.Server());
                app.Tab(1);
                var grid = app.Get<DataGridView>("_monsterGrid");
                var text = app.Get<TextBox>("_txtHideCols");
                var apply = app.Get<Button>("_btnApplyHide");

                // "2" hides column 2, "3-4" hides columns 3 and 4 (numbering starts at 1), and "x"
                // is ignored, so only the first of the monster grid's four columns stays visible.
                text.Text = "2, 3-4, x";
                apply.PerformClick();
                Assert.Equal(new[] { true, false, false, false }, grid.Columns.Cast<DataGridViewColumn>().Select(c => c.Visible));
                // A reversed range and a number past the last column hide nothing, so applying
                // this shows every column again.
                text.Text = "4-3,9";
                apply.PerformClick();
                Assert.True(grid.Columns.Cast<DataGridViewColumn>().All(c => c.Visible));

                var manager = app.Get<GridManagerBase>("_monsterManager");
                // Freezing to grid column 1 freezes columns 0 and 1.
                manager.FreezeToColumn(1);
                Assert.Equal(new[] { true, true, false, false }, grid.Columns.Cast<DataGridViewColumn>().Select(c => c.Frozen));
                manager.CancelAllFreeze();
                Assert.All(grid.Columns.Cast<DataGridViewColumn>(), c => Assert.False(c.Frozen));
            }
        }

        [Fact]
        public void RowsAddInsertDeleteCopyPasteAndRenumber()
        {
            using (var app = new App())
            {
                app.Open(TestData.Server());
                DataGridView g = app.ItemGrid;
                ItemGridManager m = app.Items;
                DataTable t = m.Table;

                // The new row gets Idx 5, one past the last.
                app.Menu("编辑(&E)", "新增行(&N)").PerformClick();
                Assert.Equal("1,2,3,4,5", Idx(t));
                // Both inserted rows carry Idx 3, and the existing rows keep their Idx values.
                m.InsertRowAbove(1);
                m.InsertRowBelow(2);
                Assert.Equal("1,3,2,3,3,4,5", Idx(t));
                var rows = app.Get<ToolStripStatusLabel>("_rowCountLabel");
                Assert.Equal("行：7 / 7", rows.Text);
                // The row with Idx 2 is now table row 2, and its grid Tag follows that shifted
                // index.
                Assert.Equal(2, (int)g.Rows[2].Tag);

                // Rows 1 to 3 are selected, one 确认删除 prompt is answered Yes, and all three rows
                // go.
                GridUser.Select(g, 1, 0, 3, 0);
                var captions = Dialogs.Answer(app.Tool("删除行").PerformClick, Dialogs.Click("Yes"));
                Assert.Equal(new[] { "确认删除" }, captions);
                Assert.Equal("1,3,4,5", Idx(t));
                Assert.Equal("行：4 / 4", rows.Text);
                // Answering No keeps the row.
                Dialogs.Answer(() => m.DeleteRow(0), Dialogs.Click("No"));
                Assert.Equal(4, t.RowCount);

                m.CopyRow(1);
                // Pasting over row 3 copies every value of row 1, Idx included, and refreshes the
                // grid cells.
                m.PasteRow(3);
                Assert.Equal(t.Rows[1].Values, t.Rows[3].Values);
                Assert.Equal("屠龙", g.Rows[3].Cells[1].Value);

                g.CurrentCell = g.Rows[1].Cells[1];
                // After confirmation, IDX重排 renumbers Idx from 1 in row order and marks the table
                // modified.
                Dialogs.Answer(app.Menu("编辑(&E)", "IDX重排(&R)").PerformClick, Dialogs.Click("Yes"));
                Assert.Equal("1,2,3,4", Idx(t));
                Assert.True(t.IsModified);
                Dialogs.Answer(() => m.DeleteRow(0), Dialogs.Click("Yes"));
                // Ctrl+Z after the delete restores both the table and the grid.
                GridUser.Key(g, Keys.Control | Keys.Z);
                Assert.Equal("1,2,3,4", Idx(t));
                Assert.Equal(4, g.Rows.Count);
            }
        }

        [Fact]
        public void CellsCopyPasteClearAndUndo()
        {
            using (var app = new App())
            {
                app.Open(TestData.Server());
                DataGridView g = app.ItemGrid;
                DataTable t = app.Items.Table;
                // ATTR_3 is a split-out attribute column; the grid column right after it is
                // ATTR_4.
                int name = g.Columns["COL_1"].Index, hp = g.Columns["ATTR_3"].Index;

                // Copying row 2's two attribute cells and pasting them at row 0 re-encodes row 0's
                // Attribute as "3#3#5|3#4#40".
                GridUser.Select(g, 2, hp, 2, hp + 1);
                GridUser.Key(g, Keys.Control | Keys.C);
                g.CurrentCell = g.Rows[0].Cells[hp];
                GridUser.Key(g, Keys.Control | Keys.V);
                Assert.Equal("3#3#5|3#4#40", t.Rows[0][7]);
                GridUser.Key(g, Keys.Control | Keys.C);
                // Undo restores row 0. Its ATTR_3 cell, copied onto row 1, then leaves row 1's
                // Attribute empty.
                GridUser.Key(g, Keys.Control | Keys.Z);
                g.CurrentCell = g.Rows[0].Cells[hp];
                GridUser.Key(g, Keys.Control | Keys.C);
                g.CurrentCell = g.Rows[1].Cells[hp];
                GridUser.Key(g, Keys.Control | Keys.V);
                Assert.Equal("", t.Rows[1][7]);

                g.CurrentCell = g.Rows[3].Cells[name];
                app.Menu("编辑(&E)", "复制(&C)").PerformClick();
                // A single copied cell pasted over a two-by-two selection fills every selected
                // cell, the Idx column included.
                GridUser.Select(g, 0, name - 1, 1, name);
                app.Menu("编辑(&E)", "粘贴(&P)").PerformClick();
                Assert.Equal(new[] { "怪石", "怪石" }, new[] { t.Rows[0][0], t.Rows[1][0] });
                Assert.Equal(new[] { "怪石", "怪石" }, new[] { t.Rows[0][1], t.Rows[1][1] });
                // Pasting into the read-only CATEGORY column changes nothing, so row 0 still shows
                // 药品.
                g.CurrentCell = g.Rows[0].Cells["CATEGORY"];
                GridUser.Key(g, Keys.Control | Keys.V);
                Assert.Equal("药品", GridUser.Cell(g, 0, "CATEGORY"));

                // Delete clears the selected cells, and one undo brings both back in the table and
                // the grid.
                GridUser.Select(g, 0, name, 1, name);
                GridUser.Key(g, Keys.Delete);
                Assert.Equal(new[] { "", "" }, new[] { t.Rows[0][1], t.Rows[1][1] });
                GridUser.Key(g, Keys.Control | Keys.Z);
                Assert.Equal(new[] { "怪石", "怪石" }, new[] { t.Rows[0][1], t.Rows[1][1] });
                Assert.Equal("怪石", g.Rows[1].Cells[name].Value);
            }
        }

        [Fact]
        public void ExportWritesVisibleRowsAndImportAppendsThemWithNewIdx()
        {
            string file = Path.Combine(TestData.NewDir(), "out.txt");
            using (var app = new App())
            {
                app.Open(TestData.Server());
                var search = app.Get<TextBox>("_txtSearch");
                // Enter with search text filters the grid down to the one row containing 龙.
                search.Text = "龙";
                GridUser.Key(search, Keys.Return);

                // Export writes only visible rows, as UTF-8 with a byte-order mark, with fields
                // joined by ';' and one line per row.
                Dialogs.Answer(app.Tool("导出TXT").PerformClick, Dialogs.ChooseFile(file, "Save"), Dialogs.Click("OK"));
                byte[] bytes = File.ReadAllBytes(file);
                Assert.Equal(Encoding.UTF8.GetPreamble(), bytes.Take(3));
                Assert.Equal(string.Join(";", app.Items.Table.Rows[2].Values) + "\n", Encoding.UTF8.GetString(bytes, 3, bytes.Length - 3).Replace("\r\n", "\n"));

                // The first caption belongs to the file dialog. Import appends the row with the
                // next Idx, 5, instead of keeping the Idx stored in the file.
                var captions = Dialogs.Answer(app.Tool("导入TXT").PerformClick, Dialogs.ChooseFile(file, "Open"),
                    Dialogs.Click("Yes"), Dialogs.Click("OK"));
                Assert.Equal(new[] { "确认导入", "导入成功" }, captions.Skip(1));
                DataTable t = app.Items.Table;
                Assert.Equal(5, t.RowCount);
                Assert.Equal(new[] { "5", "屠龙" }, new[] { t.Rows[4][0], t.Rows[4][1] });
                Assert.Equal(5, app.ItemGrid.Rows.Count);
            }
        }

        [Fact]
        public void ImportRefusesMissingEmptyAndTooWideFiles()
        {
            string dir = TestData.NewDir();
            string empty = Path.Combine(dir, "empty.txt"), blank = Path.Combine(dir, "blank.txt"), wide = Path.Combine(dir, "wide.txt");
            File.WriteAllText(empty, "");
            File.WriteAllText(blank, "\r\n  \r\n");
            // The monster table has four columns, so a five-field line is too wide.
            File.WriteAllText(wide, "1;a;b;c;d\r\n");
            using (var app = new App())
            {
                app.Open(TestData.Server());
                app.Tab(1);
                var m = app.Get<GridManagerBase>("_monsterManager");
                int rows, start;

                // A missing file, an empty file and a file with only blank lines are each refused
                // with their own message.
                Assert.StartsWith("文件不存在", m.PreviewImportTxt(Path.Combine(dir, "none.txt"), out rows, out start));
                Assert.Equal("文件为空", m.PreviewImportTxt(empty, out rows, out start));
                Assert.Equal("没有有效的数据行", m.PreviewImportTxt(blank, out rows, out start));
                // The too-wide file fails with 导入失败 and leaves the two rows and the modified flag
                // untouched.
                var captions = Dialogs.Answer(app.Tool("导入TXT").PerformClick, Dialogs.ChooseFile(wide, "Open"), Dialogs.Click("OK"));
                Assert.Equal("导入失败", captions[1]);
                Assert.Equal(2, m.Table.RowCount);
                Assert.False(m.Table.IsModified);
            }
        }
    }
}
