/*
 * Test helpers that drive the real MainForm the way a user would. TestData writes small item,
 * monster and skill tables with the program's own ExcelHelper into fresh temp folders, laid out as
 * a server root. App shows the form and reaches its private fields and methods through Priv's
 * reflection. GridUser feeds a grid clicks, edits and keys by invoking its protected handlers.
 * Dialogs answers modal dialogs from a timer while an action runs. A test builds a root with
 * TestData.Server and calls App.Open before using tabs or tools.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Windows.Forms;
using Xunit;

namespace DbEditor.Tests
{
    /// <summary>Small tables written with the program's own ExcelHelper, in temp folders.</summary>
    internal static class TestData
    {
        /// <summary>
        /// Twelve item fields; each row in Items gives one value per field, in this order.
        /// </summary>
        public static readonly string[] ItemFields =
            { "Idx", "Name", "StdMode", "Shape", "AniCount", "DuraMax", "Article", "Attribute", "Need", "NeedLevel", "Price", "effectparam" };

        public static string NewDir()
        {
            // A GUID in N format makes each call's folder unique, so tests do not share files;
            // nothing here deletes it.
            string dir = Path.Combine(Path.GetTempPath(), "DbEditorTests", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            return dir;
        }

        public static DataTable Table(DbType type, string path, string[] fields, params string[][] rows)
        {
            // Version is fixed at 2.0 for every test table, and FilePath stays null for tables
            // that are never written.
            var table = new DataTable { DbType = type, FilePath = path, FieldNames = fields, Version = "2.0" };
            // Chinese names are the field names prefixed with 名, so Name gives 名Name, which is
            // what the grid headers are asserted to show.
            table.ChineseNames = Array.ConvertAll(fields, f => "名" + f);
            foreach (string[] values in rows)
            {
                var row = new DataRow();
                row.Values.AddRange(values);
                table.Rows.Add(row);
            }
            return table;
        }

        public static DataTable Items(string path = null)
        {
            return Table(DbType.Item, path, ItemFields,
                new[] { "1", "金创药(小量)", "0", "0", "0", "0", "", "", "0", "0", "5", "20#10" },
                new[] { "2", "回城卷", "3", "0", "5", "5000", "", "", "0", "0", "100", "" },
                new[] { "3", "屠龙", "5", "0", "0", "32000", "2|5", "3#3#5|3#4#40|3#13#2|3#14#3|3#39#1|3#21#5", "0", "34", "100000", "" },
                new[] { "4", "怪石", "99", "0", "0", "0", "", "", "0", "0", "1", "" });
        }

        public static DataTable Monsters(string path = null)
        {
            return Table(DbType.Monster, path, new[] { "Idx", "Name", "Level", "HP" },
                new[] { "1", "骷髅", "5", "50" },
                new[] { "2", "僵尸", "8", "80" });
        }

        public static DataTable Magics(string path = null)
        {
            return Table(DbType.Magic, path, new[] { "Idx", "Name", "Job" },
                new[] { "1", "火球术", "1" },
                new[] { "2", "治愈术", "2" });
        }

        /// <summary>A server root holding Mir200/Envir/data with all three tables.</summary>
        public static string Server()
        {
            string root = NewDir();
            string data = Path.Combine(root, "Mir200", "Envir", "data");
            Directory.CreateDirectory(data);
            // Each table carries its own FilePath, and that path is where WriteXls puts the file.
            ExcelHelper.WriteXls(Items(Path.Combine(data, "cfg_item.xls")));
            ExcelHelper.WriteXls(Monsters(Path.Combine(data, "cfg_monster.xls")));
            ExcelHelper.WriteXls(Magics(Path.Combine(data, "cfg_magic.xls")));
            return root;
        }

        public static string DataDir(string root)
        {
            // Must match the folder that Server writes into.
            return Path.Combine(root, "Mir200", "Envir", "data");
        }
    }

    /// <summary>Private members, reached the way the form's own handlers reach them.</summary>
    internal static class Priv
    {
        /// <summary>
        /// Covers public and non-public, instance and static members, so both the form's fields and
        /// the grid's handler methods can be reached.
        /// </summary>
        private const BindingFlags Flags = BindingFlags.Instance | BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public;

        public static T Get<T>(object obj, string field)
        {
            return (T)obj.GetType().GetField(field, Flags).GetValue(obj);
        }

        public static object Call(object obj, string method, params object[] args)
        {
            try
            {
                return obj.GetType().GetMethod(method, Flags).Invoke(obj, args);
            }
            catch (TargetInvocationException ex)
            {
                // Rethrows the handler's own exception so a test sees it instead of the reflection
                // wrapper.
                throw ex.InnerException;
            }
        }
    }

    /// <summary>Answers modal dialogs (message boxes, the program's own forms) as a user does.</summary>
    internal static class Dialogs
    {
        /// <summary>
        /// Runs action; each modal dialog it opens gets the next answer. Returns the dialogs'
        /// captions. A dialog with no answer left is closed and fails the test.
        /// </summary>
        public static List<string> Answer(Action action, params Action<Form>[] answers)
        {
            // Answers are used first to last; handled keeps a dialog that is still open from being
            // answered twice.
            var pending = new Queue<Action<Form>>(answers);
            var handled = new HashSet<Form>();
            var captions = new List<string>();
            Exception failure = null;
            // A Windows Forms timer ticks on the UI thread, and ticks keep arriving while a modal
            // dialog runs its own message loop. That is how an answer reaches a dialog that blocks
            // action.
            using (var timer = new Timer { Interval = 30 })
            {
                timer.Tick += (s, e) =>
                {
                    foreach (Form f in Application.OpenForms)
                    {
                        if (!f.Modal || !f.Visible || handled.Contains(f)) continue;
                        handled.Add(f);
                        captions.Add(f.Text);
                        try
                        {
                            if (pending.Count == 0) throw new InvalidOperationException("unexpected dialog: " + f.Text);
                            pending.Dequeue()(f);
                        }
                        catch (Exception ex)
                        {
                            // Only the first failure is kept. Closing the dialog lets action
                            // return, so the failure is rethrown afterwards on the test's own
                            // path.
                            failure = failure ?? ex;
                            f.Close();
                        }
                        // At most one dialog is handled per tick; another waits for the next tick,
                        // 30 ms later.
                        return;
                    }
                };
                timer.Start();
                action();
            }
            if (failure != null) throw failure;
            // Every answer must have been used, so an expected dialog that never opened also fails
            // the test.
            Assert.Empty(pending);
            return captions;
        }

        /// <summary>Clicks the button with this text ("Yes", "No", "Cancel", "OK" in a message box).</summary>
        public static Action<Form> Click(string text)
        {
            return f => Find<Button>(f, b => b.Text == text).PerformClick();
        }

        /// <summary>Picks a folder in the folder dialog and presses OK.</summary>
        public static Action<Form> ChooseFolder(string path)
        {
            // Sets the path on the FolderBrowserDialog read from the form's owner field, then
            // presses OK.
            return f =>
            {
                ((FolderBrowserDialog)Priv.Get<CommonDialog>(f, "owner")).SelectedPath = path;
                Click("OK")(f);
            };
        }

        /// <summary>Types a file name in an open or save dialog and presses its button.</summary>
        public static Action<Form> ChooseFile(string path, string button)
        {
            return f =>
            {
                // Only a control of exactly type ComboBox in DropDown style is taken, so derived
                // combo types and drop-down lists are passed over.
                Find<ComboBox>(f, c => c.GetType() == typeof(ComboBox) && c.DropDownStyle == ComboBoxStyle.DropDown).Text = path;
                Click(button)(f);
            };
        }

        public static T Find<T>(Control parent, Func<T, bool> match) where T : Control
        {
            foreach (Control c in parent.Controls)
            {
                // Depth-first: a control is checked before its children, the first match wins, and
                // null comes back if none matches.
                if (c is T t && match(t)) return t;
                T inner = Find(c, match);
                if (inner != null) return inner;
            }
            return null;
        }
    }

    /// <summary>What a user does to a grid: select, type into a cell, press keys.</summary>
    internal static class GridUser
    {
        /// <summary>Presses on the first cell and drags to the second.</summary>
        public static void Select(DataGridView grid, int row0, int col0, int row1, int col1)
        {
            // CurrentCell is set before each mouse handler, so each handler runs with its own cell
            // as the current cell.
            grid.CurrentCell = grid.Rows[row0].Cells[col0];
            var press = new MouseEventArgs(MouseButtons.Left, 1, 0, 0, 0);
            Priv.Call(grid, "OnCellMouseDown", new DataGridViewCellMouseEventArgs(col0, row0, 0, 0, press));
            grid.CurrentCell = grid.Rows[row1].Cells[col1];
            Priv.Call(grid, "OnCellMouseUp", new DataGridViewCellMouseEventArgs(col1, row1, 0, 0, press));
        }

        public static void Edit(DataGridView grid, int row, int col, string text)
        {
            grid.CurrentCell = grid.Rows[row].Cells[col];
            // BeginEdit(true) opens the editing control, and EndEdit commits its text to the
            // cell's Value.
            grid.BeginEdit(true);
            grid.EditingControl.Text = text;
            grid.EndEdit();
        }

        /// <summary>Ctrl+C, Ctrl+V, Ctrl+Z as the grid receives them; other keys as a key press.</summary>
        public static void Key(Control control, Keys keys)
        {
            // Control combinations go through ProcessCmdKey with an empty Message, where the grid
            // takes shortcut keys; other keys go to OnKeyDown.
            if ((keys & Keys.Control) != 0)
                Priv.Call(control, "ProcessCmdKey", new Message(), keys);
            else
                Priv.Call(control, "OnKeyDown", new KeyEventArgs(keys));
        }

        public static void DoubleClick(DataGridView grid, int row, int col)
        {
            Priv.Call(grid, "OnCellDoubleClick", new DataGridViewCellEventArgs(col, row));
        }

        public static string Cell(DataGridView grid, int row, string column)
        {
            // Casts the cell value to string, so a non-string value throws.
            return (string)grid.Rows[row].Cells[column].Value;
        }
    }

    /// <summary>The main window, shown, as Program.Main builds it.</summary>
    internal sealed class App : IDisposable
    {
        public readonly MainForm Form = new MainForm();

        public App()
        {
            // Shows the form and pumps pending messages, so work started on show finishes before a
            // test touches the controls.
            Form.Show();
            Application.DoEvents();
        }

        public T Get<T>(string field) { return Priv.Get<T>(Form, field); }

        public ItemGridManager Items { get { return Get<ItemGridManager>("_itemManager"); } }
        public DataGridView ItemGrid { get { return Get<DataGridView>("_itemGrid"); } }

        public void Open(string dir) { Priv.Call(Form, "OpenFromDirectory", dir); }

        public void Tab(int index)
        {
            Get<TabControl>("_tabControl").SelectedIndex = index;
            // Pumps messages so handlers that react to the tab change finish before the test goes
            // on.
            Application.DoEvents();
        }

        /// <summary>A menu item by its path of texts, e.g. "文件(&amp;F)", "保存(&amp;S)".</summary>
        public ToolStripMenuItem Menu(string top, string item)
        {
            // Searches only the direct items under a top-level menu; no match throws with the path
            // in the message.
            foreach (ToolStripMenuItem m in Form.MainMenuStrip.Items)
                if (m.Text == top)
                    foreach (ToolStripItem i in m.DropDownItems)
                        if (i.Text == item) return (ToolStripMenuItem)i;
            throw new ArgumentException(top + " > " + item);
        }

        public ToolStripButton Tool(string text)
        {
            foreach (ToolStripItem i in Get<ToolStrip>("_toolStrip").Items)
                if (i.Text == text) return (ToolStripButton)i;
            throw new ArgumentException(text);
        }

        public void Dispose()
        {
            Form.Dispose();
        }
    }
}
