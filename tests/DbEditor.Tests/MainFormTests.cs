/*
 * UI tests for the main window and the quick-folder dialog. They cover the starting layout, packed
 * libraries loaded from the executable, finding the data folder, opening, saving, save-as, closing
 * with unsaved changes, and the status bar and title. Private members are reached by name through
 * App.Get and Priv.Call. QuickDirTests records the shared quickdirs.dat under the common
 * application data folder before each test and puts it back afterwards, because the dialog writes
 * to that file.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Xunit;

namespace DbEditor.Tests
{
    public class MainFormTests
    {
        [Fact]
        public void StartShowsMenusToolbarTabsAndLeftPanel()
        {
            using (var app = new App())
            {
                Assert.Equal(new[] { "文件(&F)", "编辑(&E)", "帮助(&H)" },
                    app.Form.MainMenuStrip.Items.Cast<ToolStripItem>().Select(i => i.Text));
                Assert.Equal(new[] { "物品", "怪物", "技能" },
                    app.Get<TabControl>("_tabControl").TabPages.Cast<TabPage>().Select(p => p.Text));
                Assert.NotNull(app.Tool("快速目录"));
                Assert.True(app.Get<GroupBox>("_catGroup").Visible);
                Assert.False(app.Get<GroupBox>("_monItemsGroup").Visible);
                // With nothing open, the title begins with 未打开.
                Assert.StartsWith("未打开 - ", app.Form.Text);
            }
        }

        [Fact]
        public void PackedLibrariesLoadFromTheExe()
        {
            // The private static resolver is called through reflection with a null sender, the
            // same way the AppDomain would call it.
            MethodInfo resolve = typeof(MainForm).Assembly.GetType("DbEditor.Program")
                .GetMethod("CurrentDomain_AssemblyResolve", BindingFlags.NonPublic | BindingFlags.Static);
            foreach (string name in new[] { "NPOI", "ICSharpCode.SharpZipLib" })
            {
                // For each of the two library names it must hand back an assembly with that simple
                // name; any other name gives null.
                var asm = (Assembly)resolve.Invoke(null, new object[] { null, new ResolveEventArgs(name + ", Version=1.0.0.0") });
                Assert.Equal(name, asm.GetName().Name);
            }
            Assert.Null(resolve.Invoke(null, new object[] { null, new ResolveEventArgs("Other, Version=1.0.0.0") }));
        }

        [Fact]
        public void FindDataDirAcceptsEachLayoutUpToThreeLevelsAbove()
        {
            string root = TestData.Server();
            string data = TestData.DataDir(root);
            string deep = TestData.NewDir();
            string nested = Path.Combine(deep, "a", "b", "c", "d");
            Directory.CreateDirectory(nested);
            File.Copy(Path.Combine(data, "cfg_item.xls"), Path.Combine(nested, "cfg_item.xls"));
            using (var app = new App())
            {
                Func<string, object> find = dir => Priv.Call(app.Form, "FindDataDir", dir);
                // Searching from the server root, from Mir200, from Envir or from the data folder
                // itself finds the same folder.
                Assert.Equal(data, find(root));
                Assert.Equal(data, find(Path.Combine(root, "Mir200")));
                Assert.Equal(data, find(Path.Combine(root, "Mir200", "Envir")));
                Assert.Equal(data, find(data));
                // d lies three levels below a, so searching from a finds it; from deep it is four
                // levels down, and the result is null.
                Assert.Equal(nested, find(Path.Combine(deep, "a")));
                Assert.Null(find(deep));
            }
        }

        [Fact]
        public void OpenLoadsAllThreeTablesOrReportsWhyNot()
        {
            string root = TestData.Server();
            using (var app = new App())
            {
                // A missing folder reports 错误, and an empty folder without tables reports 提示 and
                // loads nothing.
                var captions = Dialogs.Answer(() => app.Open(Path.Combine(root, "missing")), Dialogs.Click("OK"));
                Assert.Equal(new[] { "错误" }, captions);
                captions = Dialogs.Answer(() => app.Open(TestData.NewDir()), Dialogs.Click("OK"));
                Assert.Equal(new[] { "提示" }, captions);
                Assert.Null(app.Items.Table);

                app.Open(root);

                Assert.Equal(4, app.ItemGrid.Rows.Count);
                Assert.Equal(2, app.Get<DataGridView>("_monsterGrid").Rows.Count);
                Assert.Equal(2, app.Get<DataGridView>("_magicGrid").Rows.Count);
                Assert.Equal(TestData.DataDir(root), app.Get<string>("_currentDataDir"));

                GridUser.Edit(app.ItemGrid, 0, 1, "改");
                // With unsaved edits, opening another folder asks first; Cancel keeps both the
                // edit and the current folder.
                Dialogs.Answer(() => app.Open(TestData.Server()), Dialogs.Click("Cancel"));
                Assert.Equal("改", app.Items.Table.Rows[0][1]);
                Assert.Equal(TestData.DataDir(root), app.Get<string>("_currentDataDir"));
            }
        }

        [Fact]
        public void SaveWritesTheCurrentTableAndKeepsTheOldFileAsBak()
        {
            string root = TestData.Server();
            string itemPath = Path.Combine(TestData.DataDir(root), "cfg_item.xls");
            using (var app = new App())
            {
                app.Open(root);
                GridUser.Edit(app.ItemGrid, 0, 1, "金创药(大量)");

                // Saving the item tab writes cfg_item.xls, keeps the previous file as .bak and
                // clears the modified flag.
                app.Menu("文件(&F)", "保存(&S)").PerformClick();

                Assert.Equal("金创药(大量)", ExcelHelper.ReadXls(itemPath, DbType.Item).Rows[0][1]);
                Assert.Equal("金创药(小量)", ExcelHelper.ReadXls(itemPath + ".bak", DbType.Item).Rows[0][1]);
                Assert.False(app.Items.Table.IsModified);
                Assert.Equal("物品表保存成功（cfg_item.xls）", app.Get<ToolStripStatusLabel>("_statusLabel").Text);
            }
        }

        [Fact]
        public void SaveAsWritesIntoANewDataFolderOfTheChosenFolder()
        {
            string root = TestData.Server();
            string target = TestData.NewDir();
            using (var app = new App())
            {
                app.Open(root);
                app.Tab(2);

                // On the skill tab (tab 2), save-as writes cfg_magic.xls into the chosen folder's
                // data folder, which then becomes the current one; cfg_item.xls is not written.
                Dialogs.Answer(() => app.Menu("文件(&F)", "另存到目录(&A)...").PerformClick(), Dialogs.ChooseFolder(target));

                string data = TestData.DataDir(target);
                Assert.Equal(2, ExcelHelper.ReadXls(Path.Combine(data, "cfg_magic.xls"), DbType.Magic).RowCount);
                Assert.False(File.Exists(Path.Combine(data, "cfg_item.xls")));
                Assert.Equal(data, app.Get<string>("_currentDataDir"));
                Assert.StartsWith(Path.GetFileName(target) + " - ", app.Form.Text);
            }
        }

        [Fact]
        public void CloseAndExitAskAboutUnsavedChanges()
        {
            string root = TestData.Server();
            using (var app = new App())
            {
                app.Open(root);
                GridUser.Edit(app.ItemGrid, 0, 1, "改");
                var close = app.Menu("文件(&F)", "关闭(&C)");

                // Cancel on the unsaved-changes prompt keeps the rows when closing the tables and
                // keeps the window when closing the form.
                Dialogs.Answer(close.PerformClick, Dialogs.Click("Cancel"));
                Assert.Equal(4, app.ItemGrid.Rows.Count);
                Dialogs.Answer(app.Form.Close, Dialogs.Click("Cancel"));
                Assert.True(app.Form.Visible);

                // No discards the edits, closes the tables and resets the title and row count.
                var captions = Dialogs.Answer(close.PerformClick, Dialogs.Click("No"));
                Assert.Equal(new[] { "提示" }, captions);
                Assert.Equal(0, app.ItemGrid.Rows.Count);
                Assert.StartsWith("未打开 - ", app.Form.Text);
                Assert.Equal("行：0", app.Get<ToolStripStatusLabel>("_rowCountLabel").Text);
                // Clicking 新增行 with no table open must not stop the form from closing afterwards.
                app.Tool("新增行").PerformClick();
                app.Form.Close();
                Assert.False(app.Form.Visible);
            }
        }

        [Fact]
        public void ExitWithYesSavesBeforeClosing()
        {
            string root = TestData.Server();
            using (var app = new App())
            {
                app.Open(root);
                GridUser.Edit(app.ItemGrid, 1, 1, "回城神卷");
                app.Tab(1);
                GridUser.Edit(app.Get<DataGridView>("_monsterGrid"), 0, 1, "骷髅王");
                var exit = app.Menu("文件(&F)", "退出(&X)");
                string data = TestData.DataDir(root);
                // Moving the data folder away makes the save fail: 提示 is followed by 错误, and the
                // window stays open.
                Directory.Move(data, data + ".moved");

                var captions = Dialogs.Answer(exit.PerformClick, Dialogs.Click("Yes"), Dialogs.Click("OK"));
                Assert.Equal(new[] { "提示", "错误" }, captions);
                Assert.True(app.Form.Visible);

                Directory.Move(data + ".moved", data);
                // With the folder back, Yes saves both modified tables, items and monsters, before
                // the window closes.
                Dialogs.Answer(exit.PerformClick, Dialogs.Click("Yes"));

                Assert.False(app.Form.Visible);
                var saved = ExcelHelper.ReadXls(Path.Combine(data, "cfg_item.xls"), DbType.Item);
                Assert.Equal("回城神卷", saved.Rows[1][1]);
                Assert.Equal("骷髅王", ExcelHelper.ReadXls(Path.Combine(data, "cfg_monster.xls"), DbType.Monster).Rows[0][1]);
            }
        }

        [Fact]
        public void StatusBarAndTitleFollowTheCurrentTable()
        {
            string root = TestData.Server();
            using (var app = new App())
            {
                app.Open(root);
                var status = app.Get<ToolStripStatusLabel>("_statusLabel");
                var rows = app.Get<ToolStripStatusLabel>("_rowCountLabel");
                string name = Path.GetFileName(root);
                Assert.Equal("加载完成：" + name, status.Text);
                Assert.Equal("行：4 / 4", rows.Text);
                Assert.StartsWith(name + " - ", app.Form.Text);

                // An edit adds * to the title and 已修改 to the status text.
                GridUser.Edit(app.ItemGrid, 0, 1, "改");
                Assert.StartsWith(name + " * - ", app.Form.Text);
                Assert.Equal("版本：2.0（已修改）", status.Text);
                // The row counter follows adding a row and undoing it.
                app.Tool("新增行").PerformClick();
                Assert.Equal("行：5 / 5", rows.Text);
                app.Tool("撤销").PerformClick();
                Assert.Equal("行：4 / 4", rows.Text);

                // Switching tab shows the monster table's own counts and its unmodified status.
                app.Tab(1);
                Assert.Equal("行：2 / 2", rows.Text);
                Assert.Equal("版本：2.0", status.Text);

                var captions = Dialogs.Answer(app.Menu("帮助(&H)", "关于(&A)...").PerformClick, Dialogs.Click("OK"));
                Assert.Equal(new[] { "关于" }, captions);
            }
        }
    }

    public class QuickDirTests : IDisposable
    {
        private static readonly string DataFile = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "DbEditor", "quickdirs.dat");
        private static readonly string DataDir = Path.GetDirectoryName(DataFile);
        /// <summary>
        /// This is recorded when the test class is constructed, before any test can create the
        /// folder.
        /// </summary>
        private readonly bool _dirExisted = Directory.Exists(DataDir);
        private readonly string _saved;

        public QuickDirTests()
        {
            _saved = File.Exists(DataFile) ? File.ReadAllText(DataFile) : null;
        }

        // A machine where the program never ran has no folder: take it away again
        public void Dispose()
        {
            if (!_dirExisted) { if (Directory.Exists(DataDir)) Directory.Delete(DataDir, true); }
            else if (_saved != null) File.WriteAllText(DataFile, _saved);
            else File.Delete(DataFile);
        }

        [Fact]
        public void AddRefusesEmptyMissingAndDuplicateAndDeleteAsksFirst()
        {
            string root = TestData.Server();
            using (var form = new QuickDirForm())
            {
                form.Show();
                var path = Dialogs.Find<TextBox>(form, t => true);
                var add = Dialogs.Find<Button>(form, b => b.Text == "添加");
                var list = Dialogs.Find<ListBox>(form, l => true);
                Action<string> addPath = p => { path.Text = p; add.PerformClick(); };

                // Blank text gives 提示, a missing folder gives 错误, and adding the same folder twice
                // gives 提示, so the file keeps one copy.
                Assert.Equal(new[] { "提示" }, Dialogs.Answer(() => addPath("  "), Dialogs.Click("OK")));
                Assert.Equal(new[] { "错误" }, Dialogs.Answer(() => addPath(root + "x"), Dialogs.Click("OK")));
                addPath(root);
                Assert.Equal(new[] { "提示" }, Dialogs.Answer(() => addPath(root), Dialogs.Click("OK")));
                Assert.Equal(1, File.ReadAllLines(DataFile).Count(l => l == root));

                list.SelectedIndex = list.Items.IndexOf(root);
                // Delete on the list asks first: No keeps the entry, and Yes removes it from both
                // the file and the list.
                Dialogs.Answer(() => GridUser.Key(list, Keys.Delete), Dialogs.Click("No"));
                Assert.Contains(root, File.ReadAllLines(DataFile));
                Dialogs.Answer(() => GridUser.Key(list, Keys.Delete), Dialogs.Click("Yes"));
                Assert.DoesNotContain(root, File.ReadAllLines(DataFile));
                Assert.DoesNotContain(root, list.Items.Cast<string>());
            }
        }

        [Fact]
        public void DoubleClickedFolderOpensInTheMainWindow()
        {
            string root = TestData.Server();
            // The list is seeded with one folder before the main window opens.
            Directory.CreateDirectory(DataDir);
            File.WriteAllLines(DataFile, new[] { root });
            using (var app = new App())
            {
                Dialogs.Answer(app.Tool("快速目录").PerformClick, f =>
                {
                    var list = Dialogs.Find<ListBox>(f, l => true);
                    list.SelectedIndex = list.Items.IndexOf(root);
                    // OnDoubleClick is protected, so it is raised through Priv.Call to act as a
                    // double-click.
                    Priv.Call(list, "OnDoubleClick", EventArgs.Empty);
                });

                // The chosen folder opens in the main window and is recorded as the current
                // directory.
                Assert.Equal(4, app.ItemGrid.Rows.Count);
                Assert.Equal(root, app.Get<string>("_currentDirectory"));
            }
        }
    }
}
