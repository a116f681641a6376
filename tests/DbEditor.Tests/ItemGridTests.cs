/*
 * UI tests for the item tab. They cover the Attribute field split into one column per
 * MappingConfig.AttributeMaps entry, the read-only CATEGORY and ARTICLE columns, edits written
 * back into the table, the article dialog with save and undo, the info panel for the selected
 * item, and search and category filtering. OpenItems opens a fresh copy of the sample server
 * folder and returns its root so a test can find the saved files.
 */
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace DbEditor.Tests
{
    public class ItemGridTests
    {
        private static App OpenItems(out string root)
        {
            root = TestData.Server();
            var app = new App();
            app.Open(root);
            return app;
        }

        [Fact]
        public void AttributeIsSplitAndCategoryAndArticleAreReadOnly()
        {
            string root;
            using (var app = OpenItems(out root))
            {
                DataGridView g = app.ItemGrid;
                Assert.Equal(TestData.ItemFields.Length + MappingConfig.AttributeMaps.Count, g.Columns.Count);
                Assert.Equal("1\nIdx\n名Idx", g.Columns[0].HeaderText);
                int stdMode = g.Columns["COL_2"].Index;
                // CATEGORY follows the StdMode column, and its header number is its own grid
                // position plus one.
                Assert.Equal((stdMode + 2) + "\nCategory\n部位", g.Columns[stdMode + 1].HeaderText);
                Assert.EndsWith("\nHP\n生命值", g.Columns["ATTR_1"].HeaderText);
                Assert.True(g.Columns["CATEGORY"].ReadOnly);
                Assert.True(g.Columns["ARTICLE"].ReadOnly);
                // Row 2 (屠龙) shows its Attribute values split out: ATTR_3 is 5, ATTR_4 is 40, and
                // ids it lacks are empty.
                Assert.Equal("5", GridUser.Cell(g, 2, "ATTR_3"));
                Assert.Equal("40", GridUser.Cell(g, 2, "ATTR_4"));
                Assert.Equal("", GridUser.Cell(g, 2, "ATTR_1"));
                // CATEGORY is derived from StdMode: 武器 for row 2, and the 杂物 fallback for row 3.
                Assert.Equal("武器", GridUser.Cell(g, 2, "CATEGORY"));
                Assert.Equal("杂物", GridUser.Cell(g, 3, "CATEGORY"));
                Assert.Equal("2|5", GridUser.Cell(g, 2, "ARTICLE"));
            }
        }

        [Fact]
        public void EditsWritePlainCellsReencodeAttributeAndRefreshCategory()
        {
            string root;
            using (var app = OpenItems(out root))
            {
                DataGridView g = app.ItemGrid;
                DataTable t = app.Items.Table;

                GridUser.Edit(g, 0, g.Columns["COL_1"].Index, "金创药(大量)");
                GridUser.Edit(g, 2, g.Columns["ATTR_4"].Index, "45");
                // Clearing ATTR_3 and setting ATTR_13 to "0" both drop their entries from the
                // encoded string, and the rest stays sorted by id.
                GridUser.Edit(g, 2, g.Columns["ATTR_3"].Index, "");
                GridUser.Edit(g, 2, g.Columns["ATTR_13"].Index, "0");
                // Changing StdMode to 0 refreshes the derived CATEGORY cell to 药品.
                GridUser.Edit(g, 2, g.Columns["COL_2"].Index, "0");

                Assert.Equal("金创药(大量)", t.Rows[0][1]);
                Assert.Equal("3#4#45|3#14#3|3#21#5|3#39#1", t.Rows[2][7]);
                Assert.Equal("0", t.Rows[2][2]);
                Assert.Equal("药品", GridUser.Cell(g, 2, "CATEGORY"));
                Assert.True(t.IsModified);
            }
        }

        [Fact]
        public void ArticleDialogWritesTheTickedRulesAndUndoBringsThemBack()
        {
            string root;
            using (var app = OpenItems(out root))
            {
                DataGridView g = app.ItemGrid;
                int article = g.Columns["ARTICLE"].Index;
                string[] ticked = null;

                // The handler records which boxes start ticked, ticks 死亡必爆 and presses 确定.
                Dialogs.Answer(() => GridUser.DoubleClick(g, 2, article), f =>
                {
                    var boxes = f.Controls.OfType<CheckBox>().ToList();
                    ticked = boxes.Where(c => c.Checked).Select(c => c.Text).ToArray();
                    boxes.Single(c => c.Text == "死亡必爆").Checked = true;
                    Dialogs.Click("确定")(f);
                });

                Assert.Equal(new[] { "禁止交易", "禁止出售" }, ticked);
                // The existing "2|5" gains the new rule 7, encoded in ascending order.
                Assert.Equal("2|5|7", GridUser.Cell(g, 2, "ARTICLE"));
                Assert.True(app.Items.Table.IsModified);
                app.Menu("文件(&F)", "保存(&S)").PerformClick();
                string path = Path.Combine(TestData.DataDir(root), "cfg_item.xls");
                // Article is field 6 in the saved file.
                Assert.Equal("2|5|7", ExcelHelper.ReadXls(path, DbType.Item).Rows[2][6]);

                // Undo still works after saving and restores the old mask.
                app.Menu("编辑(&E)", "撤销(&U)").PerformClick();
                Assert.Equal("2|5", GridUser.Cell(g, 2, "ARTICLE"));

                // Cancel leaves the table value as it was, even with a box ticked.
                Dialogs.Answer(() => GridUser.DoubleClick(g, 2, article), f =>
                {
                    f.Controls.OfType<CheckBox>().First().Checked = true;
                    Dialogs.Click("取消")(f);
                });
                Assert.Equal("2|5", app.Items.Table.Rows[2][6]);
            }
        }

        [Fact]
        public void SelectedItemShowsItsLinesByCategoryAndThePanelGrows()
        {
            string root;
            using (var app = OpenItems(out root))
            {
                DataGridView g = app.ItemGrid;
                var panel = app.Get<Panel>("_infoScrollPanel");
                System.Func<int, string[]> show = row =>
                {
                    g.CurrentCell = g.Rows[row].Cells[1];
                    return panel.Controls.Cast<Control>().Select(c => c.Text).ToArray();
                };

                Assert.Equal(new[] { "物品编号：1", "物品名称：金创药(小量)", "物品类型：药品", "恢复类型：缓慢恢复",
                    "恢复生命：20", "恢复蓝量：10", "出售价格：5" }, show(0));
                // The first label of item 1 is kept so the test can show that selecting another
                // item disposes the old labels.
                Control shown = panel.Controls[0];
                Assert.Equal(new[] { "物品编号：2", "物品名称：回城卷", "物品类型：自定义计次物品", "触发脚本：[@QFunction5]",
                    "可用次数：5", "出售价格：100" }, show(1));
                Assert.True(shown.IsDisposed);
                Assert.Equal(new[] { "物品编号：3", "物品名称：屠龙", "物品类型：武器", "准确：2", "敏捷：3", "幸运：1",
                    "攻　　击：5-40", "暴击几率：5", "佩戴条件：需要等级 34", "出售价格：100000" }, show(2));
                // Ten lines at 20 pixels each, plus 2 and 30 of padding, make the group 232 pixels
                // tall.
                Assert.Equal(2 + 10 * 20 + 30, app.Get<GroupBox>("_itemInfoGroup").Height);
                Assert.True(panel.Visible);
                Assert.Equal(new[] { "物品编号：4", "物品名称：怪石", "物品类型：杂物", "出售价格：1" }, show(3));
                // Four lines would need only 112 pixels, yet the group stays at 200, so 200 acts
                // as its smallest height.
                Assert.Equal(200, app.Get<GroupBox>("_itemInfoGroup").Height);
            }
        }

        [Fact]
        public void SearchFiltersOrJumpsAndCategoryBoxesFilter()
        {
            string root;
            using (var app = OpenItems(out root))
            {
                DataGridView g = app.ItemGrid;
                var search = app.Get<TextBox>("_txtSearch");
                var type = app.Get<ComboBox>("_cboSearchType");
                var mode = app.Get<ComboBox>("_cboSearchMode");
                var boxes = app.Get<System.Collections.Generic.List<CheckBox>>("_categoryCheckboxes");
                System.Func<int[]> visible = () => Enumerable.Range(0, g.Rows.Count).Where(r => g.Rows[r].Visible).ToArray();
                System.Action<string> enter = text => { search.Text = text; GridUser.Key(search, Keys.Return); };

                // In filter mode only the row containing 龙 stays visible, and the count shows
                // visible / total.
                enter("龙");
                Assert.Equal(new[] { 2 }, visible());
                Assert.Equal("行：1 / 4", app.Get<ToolStripStatusLabel>("_rowCountLabel").Text);
                // With the second search type, "4" leaves only row 3, whose Idx is 4.
                type.SelectedIndex = 1;
                enter("4");
                Assert.Equal(new[] { 3 }, visible());
                type.SelectedIndex = 0;
                enter("");
                // The second mode jumps instead of filtering: all rows stay visible and row 3's
                // name cell, the match, is selected.
                mode.SelectedIndex = 1;
                enter("怪");
                Assert.Equal(new[] { 0, 1, 2, 3 }, visible());
                Assert.True(g.Rows[3].Cells[1].Selected);
                mode.SelectedIndex = 0;
                enter("");

                // Ticking one category shows only its rows, and 反选 inverts every box, so 武器 alone
                // becomes hidden.
                boxes.Single(c => c.Text == "武器").Checked = true;
                Assert.Equal(new[] { 2 }, visible());
                Dialogs.Find<Button>(app.Get<GroupBox>("_catGroup"), b => b.Text == "反选").PerformClick();
                Assert.Equal(new[] { 0, 1, 3 }, visible());
                boxes.Single(c => c.Text == "杂物").Checked = false;
                Assert.Equal(new[] { 0, 1 }, visible());
                // Select-all ticks every box and shows every row.
                app.Get<CheckBox>("_chkSelectAll").Checked = true;
                Assert.Equal(new[] { 0, 1, 2, 3 }, visible());
                Assert.True(boxes.All(c => c.Checked));
                // With 武器 unticked from the full set, inverting leaves only 武器 ticked.
                boxes.Single(c => c.Text == "武器").Checked = false;
                Dialogs.Find<Button>(app.Get<GroupBox>("_catGroup"), b => b.Text == "反选").PerformClick();
                Assert.Equal(new[] { 2 }, visible());
            }
        }
    }
}
