/*
 * Binds a WinForms DataGridView to an in-memory table of string rows and adds cell-range
 * selection, clipboard copy and paste, row insert and delete, one-step undo, semicolon TXT import
 * and export, and a three-line column header. Each grid row's Tag holds the index of its table
 * row, so operations map displayed rows back to Table.Rows through GetOrigRow; inserts either
 * shift those tags or rebuild the grid through Refresh. The selection range comes from an anchor
 * cell plus CurrentCell, or from a one-shot override set by a right click, not from the grid's
 * SelectedCells. Most edits snapshot the whole table into _undoRows, write through the abstract
 * hooks, set Table.IsModified and raise Modified. Clipboard access calls Win32 directly with
 * retries and falls back to the WinForms Clipboard class.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Windows.Forms;

namespace DbEditor
{
    /// <summary>
    /// Subclasses supply the column layout and the per-cell conversions through the abstract hooks.
    /// This base owns the event wiring, selection tracking, undo snapshot and clipboard I/O. The
    /// constructor subscribes its handlers to the grid it is given, so each instance drives that
    /// one grid.
    /// </summary>
    public abstract class GridManagerBase
    {
        // Windows unicode clipboard formats
        private const uint CF_UNICODETEXT = 13;
        /// <summary>
        /// CF_TEXT is the ANSI text format, read only when no Unicode text is on the clipboard.
        /// GMEM_MOVEABLE is the allocation flag Win32 requires for memory handed to
        /// SetClipboardData.
        /// </summary>
        private const uint CF_TEXT = 1;
        private const uint GMEM_MOVEABLE = 0x0002;

        #region fields

        /// <summary>
        /// The grid is set once in the constructor. The private setter lets subclasses read it but
        /// not replace it, since every event handler stays attached to the original control.
        /// </summary>
        protected DataGridView Grid { get; private set; }
        /// <summary>
        /// Null until LoadData is called, and again once MainForm closes the folder. Public
        /// operations and key handlers return early while it is null.
        /// </summary>
        public DataTable Table { get; set; }

        // 行选中（右键点击行）
        private int _anchorRow = -1;
        /// <summary>
        /// Anchor of a range selection in grid coordinates, -1 when unset. A plain click or a plain
        /// keyboard move sets it, and Shift or Ctrl leaves it alone. GetSelectionRange then spans
        /// the rectangle between it and CurrentCell.
        /// </summary>
        private int _anchorCol = -1;

        // 右键菜单复制时的强制选区（绕过WinForms的右键选区清除）
        private int _copyOverrideRow = -1;
        /// <summary>
        /// _copyOverrideRow &gt;= 0 means a right click has forced a single-cell selection. It
        /// takes priority in GetSelectionRange. A left press, any CurrentCell change, and the end
        /// of clear, copy and paste all reset it.
        /// </summary>
        private int _copyOverrideCol = -1;

        // 跟踪鼠标按下状态，区分程序性 CurrentCell 变更 vs 用户拖拽
        private bool _mouseDown = false;

        // 上一次弹出的右键菜单，弹出下一个前释放
        private ContextMenuStrip _contextMenu;

        // 撤销数据
        private List<List<string>> _undoRows;
        /// <summary>
        /// While this is true SaveUndoState does nothing, so the snapshot taken before a batch
        /// outlives the batch's individual edits. _undoRows holds a copy of every table row's
        /// values, and null means there is nothing to undo.
        /// </summary>
        private bool _undoSuppress;

        #endregion

        #region abstract

        /// <summary>
        /// LoadData calls this after clearing the grid's rows and columns and while layout is
        /// suspended, so the grid is empty when it runs.
        /// </summary>
        protected abstract void OnLoadData();
        /// <summary>
        /// Runs after a cell edit commits and after the undo snapshot is taken. It receives grid
        /// row and column indexes, not table indexes.
        /// </summary>
        protected abstract void OnCellEndEdit(int rowIndex, int colIndex);
        /// <summary>
        /// Fills the cells of grid row gridRowIndex from table row origRowIndex. AddRow,
        /// InsertRowAt, PasteRow and ImportTxt call it after they change the table.
        /// </summary>
        protected abstract void FillGridRow(int gridRowIndex, int origRowIndex);
        /// <summary>
        /// Clear and paste call this next to setting the grid cell, so the table receives the same
        /// value the cell now shows.
        /// </summary>
        protected abstract void WriteCellValueToTable(int origRow, int gridCol, string value);
        /// <summary>
        /// CopySelectedCells calls this for each cell instead of reading grid cells, passing the
        /// table row and the grid column.
        /// </summary>
        protected abstract string GetCellCopyValue(int origRow, int gridCol);

        #endregion

        /// <summary>
        /// All grid behaviour comes from the handlers attached here and from the public methods;
        /// the appearance settings are fixed for every grid.
        /// </summary>
        protected GridManagerBase(DataGridView grid)
        {
            Grid = grid;
            Grid.CellEndEdit += Grid_CellEndEdit;
            Grid.CellDoubleClick += Grid_CellDoubleClick;
            Grid.CellMouseClick += Grid_CellMouseClick;
            Grid.RowsAdded += Grid_RowsAdded;
            Grid.CellMouseDown += Grid_CellMouseDown;
            Grid.CellMouseUp += Grid_CellMouseUp;
            Grid.MouseCaptureChanged += Grid_MouseCaptureChanged;
            Grid.CurrentCellChanged += Grid_CurrentCellChanged;

            // Process Ctrl+C / Ctrl+V / Ctrl+Z via FastDataGridView's ProcessCmdKey
            var fast = grid as FastDataGridView;
            // The shortcut handler exists only on FastDataGridView. On any other grid type,
            // Ctrl+C, Ctrl+V and Ctrl+Z are not bound by this class.
            if (fast != null)
            {
                fast.ShortcutHandler = keyData =>
                {
                    // All three shortcuts are ignored until a table is loaded, because the
                    // selection and clipboard code read Table.
                    if (Table == null) return;
                    if (keyData == (Keys.C | Keys.Control))
                        CopySelectedCells();
                    else if (keyData == (Keys.V | Keys.Control))
                        PasteFromClipboard();
                    else if (keyData == (Keys.Z | Keys.Control))
                        Undo();
                };
            }

            // Delete is handled through KeyDown, not the shortcut handler, so it works on a plain
            // DataGridView as well.
            Grid.KeyDown += (s, e) =>
            {
                if (Table == null) return;
                if (e.KeyCode == Keys.Delete)
                {
                    // Marks the key handled and suppresses its KeyPress, so nothing else acts on
                    // it after the cells are cleared.
                    e.SuppressKeyPress = true;
                    ClearSelectedCells();
                }
            };

            // 双行表头绘制
            Grid.EnableHeadersVisualStyles = false;
            // Column header cells are drawn entirely by Grid_CellPainting. Header visual styles
            // are off so the grid's own header theme does not apply.
            Grid.CellPainting += Grid_CellPainting;

            // 表格外观（物品/怪物/技能共用）
            Grid.AllowUserToResizeColumns = true;
            Grid.ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.DisableResizing;
            // At 126 px the header splits into three 42 px bands in Grid_CellPainting.
            Grid.ColumnHeadersHeight = 126;
            Grid.RowTemplate.Height = 24;
            Grid.RowHeadersVisible = false;
            // Cell selection with MultiSelect lets the grid highlight ranges. The operations below
            // still compute their range from GetSelectionRange, not from SelectedCells.
            Grid.SelectionMode = DataGridViewSelectionMode.CellSelect;
            Grid.MultiSelect = true;
            Grid.BackgroundColor = Color.White;
            Grid.BorderStyle = BorderStyle.None;
            Grid.GridColor = Color.FromArgb(220, 220, 220);

            // 冻结列 / 取消冻结（右键表头）
            Grid.ColumnHeaderMouseClick += Grid_ColumnHeaderMouseClick;
        }

        /// <summary>
        /// Makes every column visible, then hides the listed 1-based column positions. "5,7-10,12"
        /// hides grid columns 4, 6, 7, 8, 9 and 11 (0-based). Entries that do not parse, and
        /// positions outside 1..Columns.Count, are skipped silently. A null or blank string leaves
        /// every column shown.
        /// </summary>
        public void ApplyHideColumns(string hideColsStr)
        {
            if (Table == null) return;
            for (int i = 0; i < Grid.Columns.Count; i++)
                Grid.Columns[i].Visible = true;

            if (string.IsNullOrWhiteSpace(hideColsStr)) return;

            // 格式: "5,7-10,12"
            foreach (string entry in hideColsStr.Split(','))
            {
                string trimmed = entry.Trim();
                if (string.IsNullOrEmpty(trimmed)) continue;
                if (trimmed.Contains("-"))
                {
                    // Only the first two pieces of a range are read: "3-4-9" hides 3 and 4, while
                    // "7-" or "-3" fails to parse and is ignored. A reversed range such as "10-7"
                    // hides nothing, because the loop starts past its end.
                    string[] range = trimmed.Split('-');
                    int start, end;
                    if (int.TryParse(range[0], out start) && int.TryParse(range[1], out end))
                    {
                        for (int i = start; i <= end; i++)
                        {
                            // Converts the 1-based position to a grid column index.
                            int idx = i - 1;
                            if (idx >= 0 && idx < Grid.Columns.Count)
                                Grid.Columns[idx].Visible = false;
                        }
                    }
                }
                else
                {
                    int col;
                    if (int.TryParse(trimmed, out col))
                    {
                        int idx = col - 1;
                        if (idx >= 0 && idx < Grid.Columns.Count)
                            Grid.Columns[idx].Visible = false;
                    }
                }
            }
        }

        #region freeze columns

        /// <summary>
        /// Frozen columns stay in place while the rest scroll horizontally. All columns are
        /// unfrozen first, then columns 0..gridColIndex are frozen. An index past the last column
        /// freezes them all, and a negative index freezes none.
        /// </summary>
        public void FreezeToColumn(int gridColIndex)
        {
            for (int i = 0; i < Grid.Columns.Count; i++)
                Grid.Columns[i].Frozen = false;

            for (int i = 0; i <= gridColIndex && i < Grid.Columns.Count; i++)
                Grid.Columns[i].Frozen = true;
        }

        public void CancelAllFreeze()
        {
            for (int i = 0; i < Grid.Columns.Count; i++)
                Grid.Columns[i].Frozen = false;
        }

        private void Grid_ColumnHeaderMouseClick(object sender, DataGridViewCellMouseEventArgs e)
        {
            // Only right clicks on a real column header open the freeze menu; the corner cell's
            // ColumnIndex of -1 is excluded.
            if (e.Button == MouseButtons.Right && e.ColumnIndex >= 0)
            {
                // A new menu is built on each right click on a column header, and the previous one
                // is disposed. The lambdas capture e.ColumnIndex from this click.
                _contextMenu?.Dispose();
                var menu = _contextMenu = new ContextMenuStrip();
                var miFreeze = new ToolStripMenuItem("冻结到该列（左边固定）");
                miFreeze.Click += (s, ev) => FreezeToColumn(e.ColumnIndex);
                menu.Items.Add(miFreeze);
                var miUnfreeze = new ToolStripMenuItem("取消所有冻结");
                miUnfreeze.Click += (s, ev) => CancelAllFreeze();
                menu.Items.Add(miUnfreeze);
                // The menu opens at the mouse position, converted to grid client coordinates.
                menu.Show(Grid, Grid.PointToClient(Cursor.Position));
            }
        }

        #endregion

        #region header painting

        /// <summary>
        /// Paints column header cells only. The header text is split on '\n', and each line is
        /// centred in its own third of the cell. Two grey separators and the normal border are
        /// added. Setting e.Handled stops the default header drawing from painting over the result.
        /// </summary>
        private void Grid_CellPainting(object sender, DataGridViewCellPaintingEventArgs e)
        {
            // 只处理列标题行 (RowIndex == -1)
            if (e.RowIndex != -1 || e.ColumnIndex < 0) return;

            // The background goes first, with the text and lines drawn on top of it.
            e.PaintBackground(e.CellBounds, true);

            // 获取表头文字，按换行拆分成三行
            string headerText = Grid.Columns[e.ColumnIndex].HeaderText;
            string[] lines = headerText.Split('\n');
            // Headers with fewer than three lines are padded with empty strings, and lines after
            // the third are never drawn. For example, "Name\nType" draws "Name", "Type" and a
            // blank third band.
            var h = new List<string>(lines);
            while (h.Count < 3) h.Add("");

            // 计算每行区域（均匀三等分）
            float lineH = e.CellBounds.Height / 3f;

            // 用 Font 画三行文字，所有参数走局部变量立即释放
            using (var font = new Font("微软雅黑", 8.5f))
            using (var sf   = new StringFormat())
            {
                sf.Alignment     = StringAlignment.Center;
                sf.LineAlignment = StringAlignment.Center;
                sf.FormatFlags   = StringFormatFlags.NoWrap;
                sf.Trimming      = StringTrimming.EllipsisCharacter;
                for (int i = 0; i < 3; i++)
                {
                    // Each band is inset 2 px on both sides. With a cell height of 126, lineH is
                    // 42, so band i starts at Y + 42·i.
                    var rect = new RectangleF(e.CellBounds.X + 2, e.CellBounds.Y + i * lineH,
                                             e.CellBounds.Width - 4, lineH);
                    e.Graphics.DrawString(h[i], font, SystemBrushes.ControlText, rect, sf);
                }
            }

            // 画两条淡灰色分隔线
            using (var pen = new Pen(Color.FromArgb(180, 180, 180), 1f))
            {
                // The separator positions are truncated to whole pixels; at height 126 they fall
                // at Y+42 and Y+84.
                int sep1 = e.CellBounds.Y + (int)lineH;
                int sep2 = e.CellBounds.Y + (int)(2 * lineH);
                e.Graphics.DrawLine(pen, e.CellBounds.Left, sep1, e.CellBounds.Right, sep1);
                e.Graphics.DrawLine(pen, e.CellBounds.Left, sep2, e.CellBounds.Right, sep2);
            }

            // 画边框线
            e.Paint(e.CellBounds, DataGridViewPaintParts.Border);
            e.Handled = true;
        }

        #endregion

        /// <summary>
        /// 粗略估算文字显示宽度（像素）。中文字符按2倍计算。
        /// </summary>
        protected static int CalcTextWidth(string text)
        {
            // Rough width estimate: 12 px of padding, plus 7 px for each character up to 127 and
            // 14 px for each character above it. "Ab中" gives 12 + 7 + 7 + 14 = 40. Null or empty
            // text gives 0, not the padding.
            if (string.IsNullOrEmpty(text)) return 0;
            int w = 12; // left + right padding
            foreach (char c in text)
                w += (c > 127) ? 14 : 7;
            return w;
        }

        /// <summary>
        /// 计算双行表头显示的最大宽度（三行中最长的一行）。
        /// </summary>
        protected static int CalcHeaderWidth(string line1, string line2, string line3, int baseWidth)
        {
            // baseWidth acts as a minimum. Lines "ID", "", "" with baseWidth 60 give 60, since
            // "ID" estimates to only 26.
            int maxW = baseWidth;
            int w1 = CalcTextWidth(line1);
            int w2 = CalcTextWidth(line2);
            int w3 = CalcTextWidth(line3);
            if (w1 > maxW) maxW = w1;
            if (w2 > maxW) maxW = w2;
            if (w3 > maxW) maxW = w3;
            return maxW;
        }

        /// <summary>
        /// The mouse-down flag tells Grid_CurrentCellChanged to leave the anchor alone while the
        /// grid moves CurrentCell during a drag. A plain press on a data cell becomes the new
        /// anchor. A Shift press keeps the old anchor, so the range stretches from it to the
        /// clicked cell.
        /// </summary>
        private void Grid_CellMouseDown(object sender, DataGridViewCellMouseEventArgs e)
        {
            _mouseDown = true;
            if (e.RowIndex >= 0 && e.ColumnIndex >= 0)
            {
                // 左键点击清除临时复制选区（右键选区保留直到复制完成）
                if (e.Button == MouseButtons.Left)
                    _copyOverrideRow = -1;

                // 无修饰键时记录行/范围选中起点（Shift/Ctrl 用于多选）
                Keys mods = Control.ModifierKeys;
                if ((mods & Keys.Shift) == 0 && (mods & Keys.Control) == 0)
                {
                    _anchorRow = e.RowIndex;
                    _anchorCol = e.ColumnIndex;
                }
            }
        }

        private void Grid_CellMouseUp(object sender, DataGridViewCellMouseEventArgs e)
        {
            _mouseDown = false;
        }

        /// <summary>
        /// Losing mouse capture also clears the flag, so it is reset even when no CellMouseUp
        /// reaches a cell.
        /// </summary>
        private void Grid_MouseCaptureChanged(object sender, EventArgs e)
        {
            _mouseDown = false;
        }

        /// <summary>
        /// Keeps the anchor in step with keyboard navigation. A plain arrow-key move makes the new
        /// current cell the anchor, so the range is that single cell. A Shift move leaves the
        /// anchor in place so the range grows from it.
        /// </summary>
        private void Grid_CurrentCellChanged(object sender, EventArgs e)
        {
            if (Grid.CurrentCell == null) return;
            // RowIndex/ColumnIndex 为 -1 表示 currency manager 被重置（如 DataSource=null），
            // 不将此 -1 当作锚点，否则会导致切换表时选区计算出负索引
            if (Grid.CurrentCell.RowIndex < 0 || Grid.CurrentCell.ColumnIndex < 0) return;

            // CurrentCell 发生了变化（无论是键盘还是鼠标导致），清除临时复制选区
            _copyOverrideRow = -1;

            // 只有在默认选区模式下（mouseDown 后自动更新 CurrentCell）才记录锚点。
            // 如果跟随 CurrentCell 更新锚点，锚点永远等于 CurrentCell，选区退化为单格，
            // 导致后续复制/粘贴操作永远只处理单个单元格。
            if (_mouseDown) return;
            // With Shift or Ctrl held the anchor stays where it was, which lets the range extend.
            Keys mods = Control.ModifierKeys;
            if ((mods & Keys.Shift) == 0 && (mods & Keys.Control) == 0)
            {
                _anchorRow = Grid.CurrentCell.RowIndex;
                _anchorCol = Grid.CurrentCell.ColumnIndex;
            }
        }

        /// <summary>
        /// 计算选区范围。返回 true 表示有效选区。
        /// 优先使用右键点击设置的行级选区，其次使用 CurrentCell 与锚点。
        /// </summary>
        private bool GetSelectionRange(out int minRow, out int maxRow, out int minCol, out int maxCol)
        {
            // The outputs start at -1 and are only meaningful when the method returns true. The
            // right-click override, a single cell, takes priority. Next comes the rectangle
            // between the anchor and CurrentCell, then CurrentCell alone when there is no anchor.
            // An anchor at (2,5) with the current cell at (7,1) gives rows 2..7 and columns 1..5.
            maxCol = minCol = maxRow = minRow = -1;

            // 右键菜单复制：使用强制设置的选区（优先级最高）
            if (_copyOverrideRow >= 0)
            {
                maxRow = minRow = _copyOverrideRow;
                maxCol = minCol = _copyOverrideCol;
                return true;
            }

            // 优先使用 CurrentCell + 锚点（行/范围选中）
            if (Grid.CurrentCell == null) return false;

            int curRow = Grid.CurrentCell.RowIndex;
            int curCol = Grid.CurrentCell.ColumnIndex;

            // Min and Max make the order of anchor and current cell irrelevant, so dragging up or
            // left gives the same rectangle.
            if (_anchorRow >= 0 && _anchorCol >= 0)
            {
                minRow = Math.Min(_anchorRow, curRow);
                maxRow = Math.Max(_anchorRow, curRow);
                minCol = Math.Min(_anchorCol, curCol);
                maxCol = Math.Max(_anchorCol, curCol);
            }
            else
            {
                maxRow = minRow = curRow;
                maxCol = minCol = curCol;
            }
            return true;
        }

        #region 刷新数据

        /// <summary>
        /// Replaces the bound table and rebuilds the grid from scratch. The undo snapshot is
        /// dropped here, and Refresh restores it when reloading the same table. Suspending layout
        /// around the clear and rebuild means the grid lays itself out only once.
        /// </summary>
        public void LoadData(DataTable table)
        {
            Table = table;
            _undoRows = null;
            Grid.SuspendLayout();
            Grid.Rows.Clear();
            Grid.Columns.Clear();
            OnLoadData();
            Grid.ResumeLayout();

            // Row numbers are assigned after OnLoadData has created every row.
            SetRowHeadersNumber();
        }

        /// <summary>
        /// Rebuilds the whole grid from Table. Row, column and delete operations use this after
        /// they change Table.Rows; the undo snapshot they took stays, since the table is the same.
        /// </summary>
        public void Refresh()
        {
            // Saves and restores _undoRows around LoadData, because LoadData clears the snapshot.
            if (Table == null) return;
            var undoRows = _undoRows;
            LoadData(Table);
            _undoRows = undoRows;
        }

        #endregion

        #region events

        /// <summary>
        /// Order matters here. The snapshot is taken before OnCellEndEdit copies the edited value
        /// into the table, so it still holds the pre-edit value that Undo restores.
        /// </summary>
        private void Grid_CellEndEdit(object sender, DataGridViewCellEventArgs e)
        {
            if (Table == null) return;
            if (e.RowIndex < 0 || e.ColumnIndex < 0) return;
            SaveUndoState();
            OnCellEndEdit(e.RowIndex, e.ColumnIndex);
            Table.IsModified = true;
            OnModified();
        }

        private void Grid_CellDoubleClick(object sender, DataGridViewCellEventArgs e)
        {
            if (Table == null) return;
            if (e.RowIndex < 0 || e.ColumnIndex < 0) return;
            // Header double clicks (index -1) are filtered out. The default OnCellDoubleClick does
            // nothing, and subclasses override it to react.
            OnCellDoubleClick(e.RowIndex, e.ColumnIndex);
        }

        protected virtual void OnCellDoubleClick(int rowIndex, int colIndex) { }

        private void Grid_CellMouseClick(object sender, DataGridViewCellMouseEventArgs e)
        {
            // A right click on a data row records the clicked cell as the forced selection before
            // the menu opens. Menu commands that go through GetSelectionRange then act on exactly
            // that cell.
            if (e.Button == MouseButtons.Right && e.RowIndex >= 0)
            {
                // 设置强制选区（绕过WinForms右键清除选区的逻辑）
                _copyOverrideRow = e.RowIndex;
                _copyOverrideCol = e.ColumnIndex;
                ShowCellContextMenu(e.RowIndex, e.ColumnIndex);
            }
        }

        /// <summary>
        /// Builds a fresh menu on each call and disposes the previous one. Each row command
        /// captures rowIndex, so it acts on the right-clicked grid row rather than on CurrentCell.
        /// </summary>
        protected virtual void ShowCellContextMenu(int rowIndex, int colIndex)
        {
            _contextMenu?.Dispose();
            var menu = _contextMenu = new ContextMenuStrip();

            // 获取当前行的 Idx 值用于显示
            string idxStr = GetRowIdx(rowIndex);
            // Row labels show "IDX-<value>" only when the table has an Idx column and this row's
            // value is non-empty.
            string idxLabel = string.IsNullOrEmpty(idxStr) ? "行" : $"IDX-{idxStr}行";

            var miInsertAbove = new ToolStripMenuItem("在上方插入行");
            miInsertAbove.Click += (s, ev) =>
            {
                InsertRowAbove(rowIndex);
            };
            menu.Items.Add(miInsertAbove);

            var miInsertBelow = new ToolStripMenuItem("在下方插入行");
            miInsertBelow.Click += (s, ev) =>
            {
                InsertRowBelow(rowIndex);
            };
            menu.Items.Add(miInsertBelow);

            var miDeleteRow = new ToolStripMenuItem($"删除此行({idxLabel})");
            miDeleteRow.Click += (s, ev) =>
            {
                DeleteRow(rowIndex);
            };
            menu.Items.Add(miDeleteRow);

            menu.Items.Add(new ToolStripSeparator());

            var miCopyRow = new ToolStripMenuItem($"复制整行({idxLabel})");
            miCopyRow.Click += (s, ev) =>
            {
                CopyRow(rowIndex);
            };
            menu.Items.Add(miCopyRow);

            var miPasteRow = new ToolStripMenuItem($"粘贴整行({idxLabel})");
            miPasteRow.Click += (s, ev) =>
            {
                PasteRow(rowIndex);
            };
            menu.Items.Add(miPasteRow);

            menu.Items.Add(new ToolStripSeparator());

            var miCopyCell = new ToolStripMenuItem("复制 (Ctrl+C)");
            miCopyCell.Click += (s, ev) =>
            {
                // DEBUG: 诊断复制卡顿
                long t0 = System.Diagnostics.Stopwatch.GetTimestamp();
                CopySelectedCells();
                long t1 = System.Diagnostics.Stopwatch.GetTimestamp();
                double totalMs = (t1 - t0) * 1000.0 / System.Diagnostics.Stopwatch.Frequency;
                if (totalMs > 100)
                {
                    try { string lp = Path.Combine(Path.GetTempPath(), "dbeditor_copy_debug.log");
                        File.AppendAllText(lp, $"  [RightClickMenu] CopySelectedCells took {totalMs:F1}ms\r\n");
                    } catch { }
                }
            };
            menu.Items.Add(miCopyCell);

            var miPasteCell = new ToolStripMenuItem("粘贴 (Ctrl+V)");
            miPasteCell.Click += (s, ev) => PasteFromClipboard();
            menu.Items.Add(miPasteCell);

            var miClearCell = new ToolStripMenuItem("清空 (Delete)");
            miClearCell.Click += (s, ev) => ClearSelectedCells();
            menu.Items.Add(miClearCell);

            menu.Show(Grid, Grid.PointToClient(Cursor.Position));
        }

        #endregion

        #region 增删改查

        /// <summary>
        /// Appends one empty table row and one matching grid row without rebuilding. When an Idx
        /// column exists, it gets the last row's Idx plus one: "41" gives "42", and a non-numeric
        /// value parses as 0 and gives "1". On an empty table the Idx cell stays "".
        /// </summary>
        public virtual void AddRow()
        {
            if (Table == null) return;
            SaveUndoState();
            var newRow = new DataRow();
            // 初始化每列的值为空字符串
            for (int i = 0; i < Table.ColumnCount; i++)
                newRow.Values.Add("");
            // 自动填充 Idx：在最后一行 Idx 基础上 +1
            int idIdx = GetIdxColIndex();
            if (idIdx >= 0 && Table.RowCount > 0)
            {
                int lastIdx = 0;
                int.TryParse(Table.Rows[Table.RowCount - 1][idIdx], out lastIdx);
                newRow[idIdx] = (lastIdx + 1).ToString();
            }
            Table.Rows.Add(newRow);
            Table.IsModified = true;

            // 增量添加 - 只添加1行到 grid
            int gridIdx = Grid.Rows.Add();
            var gridRow = Grid.Rows[gridIdx];
            // The Tag is the new row's table index, the last one, which is how GetOrigRow maps it
            // back.
            gridRow.Tag = Table.RowCount - 1;
            FillGridRow(gridIdx, Table.RowCount - 1);

            // 更新行号
            SetRowHeadersNumber();

            // 将新行滚动到可见区域
            Grid.FirstDisplayedScrollingRowIndex = gridIdx;
            Grid.Rows[gridIdx].Selected = true;
            OnModified();
        }

        /// <summary>
        /// The parameterless form uses CurrentCell's row. The int overloads, used by the context
        /// menu, pass their row straight to InsertRowAt, which checks the bounds.
        /// </summary>
        public void InsertRowAbove()
        {
            if (Table == null || Grid.CurrentCell == null) return;
            InsertRowAt(Grid.CurrentCell.RowIndex, above: true);
        }

        /// <summary>在指定 grid 行上方插入一行</summary>
        public void InsertRowAbove(int gridRow)
        {
            InsertRowAt(gridRow, above: true);
        }

        public void InsertRowBelow()
        {
            if (Table == null || Grid.CurrentCell == null) return;
            InsertRowAt(Grid.CurrentCell.RowIndex, above: false);
        }

        /// <summary>在指定 grid 行下方插入一行</summary>
        public void InsertRowBelow(int gridRow)
        {
            InsertRowAt(gridRow, above: false);
        }

        /// <summary>
        /// Inserts an empty table row next to the row behind gridRow and inserts a single grid row
        /// to match. Grid order can differ from table order, so every other grid row whose Tag is
        /// at or after the insert position is shifted by one. Example: grid row 2 has Tag 5 and the
        /// insert goes below it. The table row goes in at 6, the grid row at 3 with Tag 6, and old
        /// Tags 6, 7 become 7, 8.
        /// </summary>
        private void InsertRowAt(int gridRow, bool above)
        {
            if (Table == null || gridRow < 0 || gridRow >= Grid.Rows.Count) return;
            SaveUndoState();
            int origRow = GetOrigRow(gridRow);
            if (origRow < 0) return;
            int originalInsertPos = above ? origRow : origRow + 1;
            var newRow = new DataRow();
            for (int i = 0; i < Table.ColumnCount; i++)
                newRow.Values.Add("");
            int idIdx = GetIdxColIndex();
            // The new Idx is the neighbour's Idx plus one, whether the row goes above or below it.
            // Every other row keeps its Idx value.
            if (idIdx >= 0)
            {
                int curIdx = 0;
                int.TryParse(Table.Rows[origRow][idIdx], out curIdx);
                newRow[idIdx] = (curIdx + 1).ToString();
            }
            Table.Rows.Insert(originalInsertPos, newRow);
            Table.IsModified = true;

            // 增量添加：只在 grid 对应位置插入 1 行，避免 Clear()+重建的白屏闪烁
            int insertAt = above ? gridRow : gridRow + 1;

            // 保存选中单元格和滚动位置（Rows.Insert 会清空选中状态）
            int savedCurRow = -1, savedCurCol = -1;
            // Grid.Rows.Insert clears the selection, so the current cell and the top visible row
            // are captured first and restored afterwards.
            int savedTopRow = Grid.FirstDisplayedScrollingRowIndex;
            if (Grid.CurrentCell != null)
            {
                savedCurRow = Grid.CurrentCell.RowIndex;
                savedCurCol = Grid.CurrentCell.ColumnIndex;
            }

            // 在指定位置插入 1 行
            Grid.Rows.Insert(insertAt, 1);

            // Tag 设置为插入后的原始行号（与 Table.Rows 同步）
            var newGridRow = Grid.Rows[insertAt];
            newGridRow.Tag = originalInsertPos;

            // 其余行的 Tag 原始行号 >= originalInsertPos 的全部后移（grid 顺序可与 Table 不同）
            for (int i = 0; i < Grid.Rows.Count; i++)
            {
                if (i == insertAt) continue;
                int origBefore = GetOrigRow(i);
                if (origBefore >= originalInsertPos)
                    Grid.Rows[i].Tag = origBefore + 1;
            }

            // 填充新行
            FillGridRow(insertAt, originalInsertPos);

            // 更新行号
            SetRowHeadersNumber();

            // 恢复选区到原单元格（新行将出现在 origRow 的原上下方）
            if (savedCurRow >= insertAt) savedCurRow++;  // 如果原选区在新行之后，行索引+1
            // The saved row was moved down past the insert point beforehand, and it is
            // bounds-checked before being restored. Scrolling is restored by index, so the same
            // row number stays on top.
            if (savedCurRow >= 0 && savedCurCol >= 0 && savedCurRow < Grid.Rows.Count && savedCurCol < Grid.Columns.Count)
            {
                Grid.CurrentCell = Grid.Rows[savedCurRow].Cells[savedCurCol];
                Grid.Rows[savedCurRow].Selected = true;
            }
            // 恢复滚动位置
            if (savedTopRow >= 0 && savedTopRow < Grid.Rows.Count)
                Grid.FirstDisplayedScrollingRowIndex = savedTopRow;
            OnModified();
        }

        /// <summary>
        /// Returns "" when the row has no table index, when there is no Idx column, or when the
        /// value is null or empty. Only the menu labels and the delete prompt use it.
        /// </summary>
        private string GetRowIdx(int gridRow)
        {
            int origRow = GetOrigRow(gridRow);
            if (origRow < 0) return "";
            int idIdx = GetIdxColIndex();
            if (idIdx < 0) return "";
            string val = Table.Rows[origRow][idIdx];
            return string.IsNullOrEmpty(val) ? "" : val;
        }

        public void CopyRow()
        {
            if (Table == null || Grid.CurrentCell == null) return;
            CopyRow(Grid.CurrentCell.RowIndex);
        }

        /// <summary>复制指定 grid 行的整行数据到剪贴板（Tab 分隔）</summary>
        public void CopyRow(int gridRow)
        {
            // Copies every table column of the row, hidden or not, as one tab-separated line
            // ending in a newline, reading from the table rather than the grid. Null values become
            // empty fields.
            if (Table == null || gridRow < 0 || gridRow >= Grid.Rows.Count) return;
            int origRow = GetOrigRow(gridRow);
            if (origRow < 0) return;
            var sb = new System.Text.StringBuilder();
            for (int j = 0; j < Table.ColumnCount; j++)
            {
                if (j > 0) sb.Append("\t");
                string val = Table.Rows[origRow][j];
                if (val != null) sb.Append(val);
            }
            sb.AppendLine();
            Clipboard_SetText(sb.ToString());
        }

        public void PasteRow()
        {
            if (Table == null || Grid.CurrentCell == null) return;
            PasteRow(Grid.CurrentCell.RowIndex);
        }

        /// <summary>将剪贴板内容粘贴到指定 grid 行（第一行数据，按列顺序填充）</summary>
        public void PasteRow(int gridRow)
        {
            // Uses only the first non-empty clipboard line. Its tab-separated fields overwrite
            // table columns 0..n-1, where n is the smaller of the field count and ColumnCount, so
            // a short line leaves later columns unchanged. Values go straight into the table
            // without WriteCellValueToTable or read-only checks, and FillGridRow then redraws the
            // row.
            if (Table == null || gridRow < 0 || gridRow >= Grid.Rows.Count) return;
            int origRow = GetOrigRow(gridRow);
            if (origRow < 0) return;
            string text = Clipboard_GetText();
            if (string.IsNullOrEmpty(text)) return;
            string[] lines = text.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
            if (lines.Length == 0) return;
            string[] cells = lines[0].Split('\t');
            if (cells.Length == 0) return;
            SaveUndoState();
            int count = Math.Min(cells.Length, Table.ColumnCount);
            for (int j = 0; j < count; j++)
            {
                Table.Rows[origRow][j] = cells[j];
            }
            FillGridRow(gridRow, origRow);
            Table.IsModified = true;
            OnModified();
        }

        /// <summary>
        /// Confirms, snapshots, removes the one table row behind gridRow, then rebuilds through
        /// Refresh, which keeps the snapshot. The top visible row is restored afterwards, clamped
        /// to the new count: if the top row was 40 and 40 rows remain, the view scrolls to row 39.
        /// </summary>
        public void DeleteRow(int gridRow)
        {
            if (Table == null || gridRow < 0 || gridRow >= Grid.Rows.Count) return;
            int origRow = GetOrigRow(gridRow);
            if (origRow < 0) return;
            string idxStr = GetRowIdx(gridRow);
            string msg = string.IsNullOrEmpty(idxStr) ? "确定删除该行？" : $"确定删除 IDX-{idxStr} 行？";
            if (MessageBox.Show(msg, "确认删除", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
            SaveUndoState();
            // 记录删除前滚动位置
            int topRow = Grid.FirstDisplayedScrollingRowIndex;
            if (topRow < 0) topRow = 0;
            if (origRow >= 0 && origRow < Table.RowCount)
                Table.Rows.RemoveAt(origRow);
            Table.IsModified = true;
            Refresh();
            OnModified();
            // 恢复滚动位置
            if (Grid.RowCount > 0)
            {
                int restoreRow = topRow;
                if (restoreRow >= Grid.RowCount) restoreRow = Grid.RowCount - 1;
                if (restoreRow < 0) restoreRow = 0;
                Grid.FirstDisplayedScrollingRowIndex = restoreRow;
            }
        }

        /// <summary>
        /// Deletes each distinct table row behind the grid rows of the selection, whatever its
        /// columns. Rows are removed from the highest index down so that earlier removals do not
        /// shift those still to go. For rows {3, 7}, row 7 goes first, then row 3.
        /// </summary>
        public virtual void DeleteSelectedRows()
        {
            if (Table == null) return;
            int minRow, maxRow, minCol, maxCol;
            if (!GetSelectionRange(out minRow, out maxRow, out minCol, out maxCol)) return;
            // 收集选区内去重的原始行号
            var origSet = new HashSet<int>();
            for (int i = minRow; i <= maxRow; i++)
            {
                int origRow = GetOrigRow(i);
                if (origRow >= 0) origSet.Add(origRow);
            }
            if (origSet.Count == 0) return;
            string msg = $"确定删除选中的 {origSet.Count} 行？";
            if (MessageBox.Show(msg, "确认删除", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
            SaveUndoState();
            // 记录删除前滚动位置
            int topRow = Grid.FirstDisplayedScrollingRowIndex;
            if (topRow < 0) topRow = 0;
            // 从后往前删除，避免索引偏移
            var list = new List<int>(origSet);
            list.Sort();
            list.Reverse();
            foreach (int origRow in list)
            {
                if (origRow >= 0 && origRow < Table.RowCount)
                    Table.Rows.RemoveAt(origRow);
            }
            Table.IsModified = true;
            Refresh();
            OnModified();
            // 恢复滚动位置
            if (Grid.RowCount > 0)
            {
                int restoreRow = topRow;
                if (restoreRow >= Grid.RowCount) restoreRow = Grid.RowCount - 1;
                if (restoreRow < 0) restoreRow = 0;
                Grid.FirstDisplayedScrollingRowIndex = restoreRow;
            }
        }

        /// <summary>
        /// Renumbers the Idx column from the lowest selected table row through the end of the
        /// table, continuing from the row just above it. If that row 9 holds "100", rows 10, 11, …
        /// become 101, 102, …. When the first row is table row 0, or the row above is not numeric,
        /// numbering starts at 1.
        /// </summary>
        public virtual void IdxReorder()
        {
            if (Table == null) return;
            int minRow, maxRow, minCol, maxCol;
            if (!GetSelectionRange(out minRow, out maxRow, out minCol, out maxCol)) return;
            int idIdx = GetIdxColIndex();
            if (idIdx < 0) return;

            // 选区最小行的原始行号及其值
            int minOrig = -1;
            for (int i = minRow; i <= maxRow; i++)
            {
                int orig = GetOrigRow(i);
                if (orig >= 0 && (minOrig < 0 || orig < minOrig))
                    minOrig = orig;
            }
            if (minOrig < 0) return;
            // 确认重排序
            string confirm = $"从第 {minOrig + 1} 行开始重新编号 Idx？";
            if (MessageBox.Show(confirm, "IDX重排序", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
                return;
            int baseIdx = 0;
            if (minOrig > 0) int.TryParse(Table.Rows[minOrig - 1][idIdx], out baseIdx);
            SaveUndoState();
            for (int r = minOrig; r < Table.RowCount; r++)
            {
                baseIdx++;
                Table.Rows[r][idIdx] = baseIdx.ToString();
            }
            Table.IsModified = true;
            OnModified();
            Refresh();
        }

        #endregion

        #region 撤销

        /// <summary>保存当前数据用于撤销</summary>
        public void SaveUndoState()
        {
            // Overwrites any earlier snapshot, so only one level of undo exists. Each row's values
            // are copied into a new list, so later changes to a row's Values do not reach the
            // snapshot.
            if (Table == null || _undoSuppress) return;
            _undoRows = new List<List<string>>();
            for (int r = 0; r < Table.RowCount; r++)
            {
                var row = new List<string>(Table.Rows[r].Values);
                _undoRows.Add(row);
            }
        }

        /// <summary>批量修改前调用：暂停 SaveUndoState 直到 EndUndoBatch</summary>
        protected void BeginUndoBatch() { _undoSuppress = true; }
        /// <summary>
        /// Between BeginUndoBatch and EndUndoBatch, calls to SaveUndoState are ignored, so Undo
        /// returns to the snapshot taken before the batch in one step. Nothing resets the flag if
        /// the batch throws; only EndUndoBatch clears it.
        /// </summary>
        protected void EndUndoBatch() { _undoSuppress = false; }

        /// <summary>撤销上一次对数据的修改</summary>
        public void Undo()
        {
            // Rebuilds Table.Rows from the snapshot, one DataRow per saved row, then clears the
            // snapshot, so a second Undo does nothing until another change is saved. Refresh then
            // rebuilds the grid, and selection and scroll position are not restored here.
            if (Table == null || _undoRows == null || _undoRows.Count == 0) return;
            Table.Rows.Clear();
            for (int r = 0; r < _undoRows.Count; r++)
            {
                var row = new DataRow();
                for (int c = 0; c < _undoRows[r].Count; c++)
                    row.Values.Add(_undoRows[r][c]);
                Table.Rows.Add(row);
            }
            _undoRows = null;
            Table.IsModified = true;
            Refresh();
            OnModified();
        }

        /// <summary>是否可以撤销</summary>
        public bool CanUndo { get { return _undoRows != null && _undoRows.Count > 0; } }

        #endregion

        #region 选中

        /// <summary>清空选中单元格内容</summary>
        public virtual void ClearSelectedCells()
        {
            // Writes "" to each non-read-only cell of the selection rectangle, both on the grid
            // cell and through WriteCellValueToTable. Rows without a table index are skipped.
            // Setting the grid cell directly shows the change without a reload.
            if (Table == null) return;
            int minRow, maxRow, minCol, maxCol;
            if (!GetSelectionRange(out minRow, out maxRow, out minCol, out maxCol)) return;

            SaveUndoState();

            for (int i = minRow; i <= maxRow; i++)
            {
                int origRow = GetOrigRow(i);
                if (origRow < 0) continue;
                for (int j = minCol; j <= maxCol; j++)
                {
                    if (Grid.Columns[j].ReadOnly) continue;
                    Grid.Rows[i].Cells[j].Value = "";
                    WriteCellValueToTable(origRow, j, "");
                }
            }
            Table.IsModified = true;
            OnModified();
            // Consumes the right-click override, so the next action uses the normal anchor-based
            // range again.
            _copyOverrideRow = -1;
        }

        /// <summary>复制选中单元格（多行多列用Tab分隔，使用原始Table数据而非grid显示值）</summary>
        public void CopySelectedCells()
        {
            // Builds tab-separated text from the selection rectangle, one line per row, with
            // values from GetCellCopyValue rather than from grid cells. Grid rows without a table
            // index become empty lines, so the line count still matches the selection.
            if (Table == null) return;

            var sw = System.Diagnostics.Stopwatch.StartNew();

            int minRow, maxRow, minCol, maxCol;
            if (!GetSelectionRange(out minRow, out maxRow, out minCol, out maxCol)) return;

            int rowCount = maxRow - minRow + 1;
            int colCount = maxCol - minCol + 1;

            long tGetRange = sw.ElapsedMilliseconds;

            // 选区超过 5 万格时弹窗确认
            if (rowCount * colCount > 50000)
            {
                // A range over 50,000 cells asks first: 1,000 rows by 60 columns is 60,000 cells
                // and prompts. Declining also drops the right-click override.
                var confirm = MessageBox.Show($"选区包含 {rowCount} 行 x {colCount} 列 = {rowCount * colCount} 个单元格，复制可能较慢。是否继续？",
                    "确认复制", MessageBoxButtons.YesNo, MessageBoxIcon.Warning);
                if (confirm != DialogResult.Yes)
                { _copyOverrideRow = -1; return; }
            }

            // 收集每行的原始行号（用于直接读 Table，绕过 DataGridView 行虚拟化）
            int[] origRows = new int[rowCount];
            // Grid rows are mapped to table rows once up front; the loop below then reads only the
            // table.
            for (int i = 0; i < rowCount; i++)
            {
                origRows[i] = GetOrigRow(minRow + i);
            }

            // 构建剪贴板文本：直接读 Table 数据
            var sb = new StringBuilder(rowCount * colCount * 8);
            for (int i = 0; i < rowCount; i++)
            {
                int origRow = origRows[i];
                if (origRow < 0)
                {
                    sb.AppendLine();
                    continue;
                }
                for (int j = 0; j < colCount; j++)
                {
                    if (j > 0) sb.Append("\t");
                    string val = GetCellCopyValue(origRow, minCol + j);
                    if (val != null) sb.Append(val);
                }
                sb.AppendLine();
            }

            long tCollectData = sw.ElapsedMilliseconds;

            // 以 Unicode 文本写入剪贴板
            Clipboard_SetText(sb.ToString());

            long tClipboard = sw.ElapsedMilliseconds;
            sw.Stop();

            // DEBUG 日志
            try
            {
                // Each copy appends one line to a log in the temp folder. The line holds the range
                // size, the override, anchor and current-cell state, and the time spent on range,
                // collection and clipboard. Any failure while logging is ignored.
                string logPath = System.IO.Path.Combine(
                    System.IO.Path.GetTempPath(), "dbeditor_copy_debug.log");
                int selCount = 0;
                try { selCount = Grid.SelectedCells.Count; } catch { }
                string logLine = $"[{DateTime.Now:HH:mm:ss.fff}] range={rowCount}x{colCount}, override={(_copyOverrideRow>=0?"YES":"no")}, anchor=({_anchorRow},{_anchorCol}), curCell=({Grid.CurrentCell?.RowIndex??-1},{Grid.CurrentCell?.ColumnIndex??-1}), gridRows={Grid.RowCount}, selCells={selCount}, getRange={tGetRange}ms, collectData={tCollectData - tGetRange}ms, clipboard={tClipboard - tCollectData}ms, total={tClipboard}ms, textLen={sb.Length}\r\n";
                System.IO.File.AppendAllText(logPath, logLine);
            }
            catch { }

            _copyOverrideRow = -1;
        }

        /// <summary>从剪贴板粘贴到选区（单格内容填充整个选区，多格内容从左上角起粘贴）</summary>
        public virtual void PasteFromClipboard()
        {
            // Lines are split on CR and LF with empty entries removed, so blank lines in the
            // copied text disappear and later rows move up. Each line is then split on tabs.
            if (Table == null) return;
            int minRow, maxRow, minCol, maxCol;
            if (!GetSelectionRange(out minRow, out maxRow, out minCol, out maxCol)) return;

            string text = Clipboard_GetText();
            if (string.IsNullOrEmpty(text)) return;

            string[] lines = text.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
            if (lines.Length == 0) return;

            var clipboard = new string[lines.Length][];
            for (int i = 0; i < lines.Length; i++)
                clipboard[i] = lines[i].Split('\t');

            // 粘贴前保存撤销状态
            SaveUndoState();

            // A single value, meaning one line with no tab, fills every editable cell of the
            // selection. A selection of rows 2..4 and columns 1..2 gets six copies.
            bool singleCell = clipboard.Length == 1 && clipboard[0].Length == 1;

            if (singleCell)
            {
                // 单格复制：填充到选区内所有单元格，直接操作 DataGridViewRow.Cells 绕过虚拟化缓存问题
                string colVal = clipboard[0][0];
                for (int i = minRow; i <= maxRow; i++)
                {
                    int origRow = GetOrigRow(i);
                    if (origRow < 0) continue;
                    for (int j = minCol; j <= maxCol; j++)
                    {
                        if (Grid.Columns[j].ReadOnly) continue;
                        Grid.Rows[i].Cells[j].Value = colVal;
                        WriteCellValueToTable(origRow, j, colVal);
                    }
                }
            }
            else
            {
                // 从选区左上角连续粘贴，使用 row.Cells[colIdx].Value 直接写入绕过虚拟化缓存问题
                for (int r = 0; r < clipboard.Length; r++)
                {
                    // Several values paste as a block whose top-left is the selection's top-left,
                    // whatever the selection's size. Rows past the grid's end and columns past its
                    // right edge are cut off. A read-only column keeps its value but still uses up
                    // its field, so later fields stay aligned with their columns.
                    int gridRow = minRow + r;
                    if (gridRow >= Grid.Rows.Count) break;
                    int origRow = GetOrigRow(gridRow);
                    if (origRow < 0) continue;
                    for (int c = 0; c < clipboard[r].Length; c++)
                    {
                        int gridCol = minCol + c;
                        if (gridCol >= Grid.Columns.Count) break;
                        if (Grid.Columns[gridCol].ReadOnly) continue;
                        string colVal = clipboard[r][c];
                        Grid.Rows[gridRow].Cells[gridCol].Value = colVal;
                        WriteCellValueToTable(origRow, gridCol, colVal);
                    }
                }
            }

            Table.IsModified = true;
            OnModified();
            _copyOverrideRow = -1;
        }

        #endregion
        #region 导出/导入（TXT）

        /// <summary>
        /// Writes the visible data rows in grid order, one line each, with all table columns joined
        /// by ';' even if hidden. Rows hidden by a search and the new-row placeholder are left out.
        /// Returns the number of rows written.
        /// </summary>
        public int ExportTxt(string filePath)
        {
            if (Table == null) return 0;
            var sb = new StringBuilder();
            int exported = 0;
            for (int i = 0; i < Grid.Rows.Count; i++)
            {
                if (Grid.Rows[i].IsNewRow) continue;  // 跳过隐藏的新增行
                if (!Grid.Rows[i].Visible) continue;  // 跳过被搜索隐藏的行
                int origRow = GetOrigRow(i);
                if (origRow < 0) continue;
                for (int j = 0; j < Table.ColumnCount; j++)
                {
                    if (j > 0) sb.Append(";");
                    string val = Table.Rows[origRow][j];
                    if (val != null) sb.Append(val);
                }
                sb.AppendLine();
                exported++;
            }
            // Encoding.UTF8 makes WriteAllText put a byte order mark at the start of the file.
            File.WriteAllText(filePath, sb.ToString(), Encoding.UTF8);
            return exported;
        }

        /// <summary>预览导入TXT文件，返回错误信息和行数统计。若字段数超限则返回错误；否则返回空字符串表示通过，rowCount 为有效数据行数，startIdx 为预估起始Idx。</summary>
        public string PreviewImportTxt(string filePath, out int rowCount, out int startIdx)
        {
            // Dry run for ImportTxt that counts non-blank lines and the largest ';' field count
            // without changing anything. An empty return means the import can go ahead, and any
            // other return is a message to show. startIdx is the first Idx ImportTxt would assign:
            // the last row's Idx plus 1, or 1 when the table is empty, has no Idx column or holds
            // a non-numeric value.
            rowCount = 0;
            startIdx = 0;
            if (Table == null) return "数据表为空";
            if (!File.Exists(filePath)) return "文件不存在：" + filePath;
            var lines = File.ReadAllLines(filePath, Encoding.UTF8);
            if (lines == null || lines.Length == 0) return "文件为空";

            int maxFields = 0;
            int validRows = 0;
            foreach (string line in lines)
            {
                if (string.IsNullOrWhiteSpace(line)) continue;
                string[] parts = line.Split(';');
                validRows++;
                if (parts.Length > maxFields) maxFields = parts.Length;
            }

            if (validRows == 0) return "没有有效的数据行";

            // More fields than table columns rejects the file here, though ImportTxt on its own
            // just drops the extra fields.
            if (maxFields > Table.ColumnCount)
                return $"字段数量超出！\n当前表有 {Table.ColumnCount} 个字段，TXT 文件最多有 {maxFields} 个字段。\n请修复字段头后再导入。";

            // 计算起始 Idx
            int idIdx = GetIdxColIndex();
            int lastIdx = 0;
            if (idIdx >= 0 && Table.RowCount > 0)
                int.TryParse(Table.Rows[Table.RowCount - 1][idIdx], out lastIdx);
            startIdx = lastIdx + 1;
            rowCount = validRows;
            return "";
        }

        /// <summary>
        /// Appends one table row per non-blank line, mapping fields to columns 0, 1, … and dropping
        /// extras; missing fields stay "". Any value in the Idx column is replaced by numbers
        /// counting up from the last Idx, so after 41, three lines get 42, 43 and 44. Each row is
        /// added to the grid with its Tag set, with no full reload. An empty file returns before
        /// any undo snapshot is taken.
        /// </summary>
        public void ImportTxt(string filePath)
        {
            if (Table == null) return;
            if (!File.Exists(filePath)) return;
            var lines = File.ReadAllLines(filePath, Encoding.UTF8);
            if (lines == null || lines.Length == 0) return;

            SaveUndoState();
            int idIdx = GetIdxColIndex();
            int lastIdx = 0;
            if (idIdx >= 0 && Table.RowCount > 0)
                int.TryParse(Table.Rows[Table.RowCount - 1][idIdx], out lastIdx);

            int curIdx = lastIdx;
            int imported = 0;
            foreach (string line in lines)
            {
                if (string.IsNullOrWhiteSpace(line)) continue;
                string[] parts = line.Split(';');
                var newRow = new DataRow();
                for (int i = 0; i < Table.ColumnCount; i++)
                    newRow.Values.Add("");

                int count = Math.Min(parts.Length, Table.ColumnCount);
                for (int i = 0; i < count; i++)
                {
                    newRow[i] = parts[i];
                }
                // 自动填充 Idx
                curIdx++;
                if (idIdx >= 0)
                    newRow[idIdx] = curIdx.ToString();

                Table.Rows.Add(newRow);

                // 增量添加 - 不用Refresh
                int gridIdx = Grid.Rows.Add();
                var gridRow = Grid.Rows[gridIdx];
                gridRow.Tag = Table.RowCount - 1;
                FillGridRow(gridIdx, Table.RowCount - 1);
                imported++;
            }
            Table.IsModified = true;
            OnModified();

            // 更新行号
            SetRowHeadersNumber();

            // 将第一条新行滚动到可见区域
            if (Grid.RowCount > imported)
            {
                // The first imported row sits at RowCount - imported. The surrounding check skips
                // scrolling when the grid held no rows before the import.
                int firstNewGridRow = Grid.RowCount - imported;
                if (firstNewGridRow >= 0 && firstNewGridRow < Grid.RowCount)
                    Grid.FirstDisplayedScrollingRowIndex = firstNewGridRow;
            }
        }

        #endregion

        #region clipboard helpers

        // Win32 Unicode 剪贴板（写）—— CF_UNICODETEXT = 13
        protected static void Clipboard_SetText(string text)
        {
            // Puts text on the clipboard as CF_UNICODETEXT through Win32. Allocating, locking or
            // opening the clipboard can fail, for instance while another window holds it open, so
            // it makes up to five attempts 30 ms apart. The text is UTF-16 LE with a NUL
            // terminator, so "ab" becomes 6 bytes. Null text counts as empty.
            if (text == null) text = "";
            // 编码为 UTF-16 LE + NUL 结尾
            byte[] bytes = Encoding.Unicode.GetBytes(text + "\0");
            IntPtr hGlobal = IntPtr.Zero;
            IntPtr ptrLock = IntPtr.Zero;

            for (int attempt = 0; attempt < 5; attempt++)
            {
                hGlobal = GlobalAlloc(GMEM_MOVEABLE, (UIntPtr)bytes.Length);
                if (hGlobal == IntPtr.Zero) { Thread.Sleep(30); continue; }

                ptrLock = GlobalLock(hGlobal);
                if (ptrLock == IntPtr.Zero) { GlobalFree(hGlobal); Thread.Sleep(30); continue; }

                Marshal.Copy(bytes, 0, ptrLock, bytes.Length);
                // The block is unlocked before it is handed to SetClipboardData.
                GlobalUnlock(hGlobal);

                bool opened = OpenClipboard(IntPtr.Zero);
                if (!opened) { GlobalFree(hGlobal); Thread.Sleep(30); continue; }

                try
                {
                    EmptyClipboard();
                    // EmptyClipboard removes the formats already on the clipboard before the new
                    // text is placed there.
                    IntPtr handle = SetClipboardData(CF_UNICODETEXT, hGlobal);
                    // 若返回 0 则释放内存后重试
                    if (handle != IntPtr.Zero)
                    {
                        // After a successful SetClipboardData the system owns hGlobal, so it is
                        // not freed. The finally block still closes the clipboard.
                        return;
                    }
                }
                finally
                {
                    CloseClipboard();
                }

                // After a failure the block is still owned here, so it is freed before the next
                // attempt.
                GlobalFree(hGlobal);
                hGlobal = IntPtr.Zero;
                Thread.Sleep(30);
            }

            // Win32 方式失败 → 降级方案
            try { Clipboard.SetDataObject(text, false); }
            catch (Exception ex) { MessageBox.Show("复制到剪贴板失败：" + ex.Message, "错误", MessageBoxButtons.OK, MessageBoxIcon.Error); }
            // DEBUG: 记录 Win32 方式失败
            try
            {
                // Reached only after all five Win32 attempts fail. The WinForms clipboard was then
                // tried with copy set to false, and a failure there was shown in a message box.
                // This line records the fallback in the temp-folder log.
                string logPath = Path.Combine(Path.GetTempPath(), "dbeditor_copy_debug.log");
                File.AppendAllText(logPath, $"  [Clipboard] Win32 method also failed, fell back to .NET\r\n");
            }
            catch { }
        }

        // Win32 Unicode 剪贴板（读）—— 优先 CF_UNICODETEXT，回退 CF_TEXT
        protected static string Clipboard_GetText()
        {
            // Reads clipboard text with up to five attempts 30 ms apart. It uses CF_UNICODETEXT
            // when present, decoded as UTF-16 LE, and otherwise CF_TEXT decoded with
            // Encoding.Default. The string is cut at the first NUL, because the memory block can
            // be larger than the text. After five failures the WinForms clipboard is asked for
            // Text, and "" is returned when nothing is found.
            for (int attempt = 0; attempt < 5; attempt++)
            {
                // 优先 Unicode
                if (IsClipboardFormatAvailable(CF_UNICODETEXT))
                {
                    if (OpenClipboard(IntPtr.Zero))
                    {
                        try
                        {
                            IntPtr hData = GetClipboardData(CF_UNICODETEXT);
                            if (hData != IntPtr.Zero)
                            {
                                // GlobalSize is the block size in bytes, and a zero size is
                                // treated as no data for this attempt.
                                UIntPtr size = GlobalSize(hData);
                                if (size != UIntPtr.Zero)
                                {
                                    IntPtr ptr = GlobalLock(hData);
                                    if (ptr != IntPtr.Zero)
                                    {
                                        try
                                        {
                                            // The buffer is sized in bytes; GetString turns each
                                            // pair of bytes into one UTF-16 character.
                                            int byteCount = (int)(uint)size;
                                            byte[] buf = new byte[byteCount];
                                            Marshal.Copy(ptr, buf, 0, byteCount);
                                            // 直接用 UTF-16 LE 解码
                                            string result = Encoding.Unicode.GetString(buf);
                                            // 去掉末尾的 \0
                                            int zeroIdx = result.IndexOf('\0');
                                            if (zeroIdx >= 0) result = result.Substring(0, zeroIdx);
                                            return result;
                                        }
                                        finally { GlobalUnlock(hData); }
                                    }
                                }
                            }
                        }
                        finally { CloseClipboard(); }
                    }
                }
                // 回退 CF_TEXT（ANSI）
                else if (IsClipboardFormatAvailable(CF_TEXT))
                {
                    if (OpenClipboard(IntPtr.Zero))
                    {
                        try
                        {
                            IntPtr hData = GetClipboardData(CF_TEXT);
                            if (hData != IntPtr.Zero)
                            {
                                IntPtr ptr = GlobalLock(hData);
                                if (ptr != IntPtr.Zero)
                                {
                                    try
                                    {
                                        UIntPtr size = GlobalSize(hData);
                                        int byteCount = (int)(uint)size;
                                        byte[] buf = new byte[byteCount];
                                        Marshal.Copy(ptr, buf, 0, byteCount);
                                        string result = Encoding.Default.GetString(buf);
                                        int zeroIdx = result.IndexOf('\0');
                                        if (zeroIdx >= 0) result = result.Substring(0, zeroIdx);
                                        return result;
                                    }
                                    finally { GlobalUnlock(hData); }
                                }
                            }
                        }
                        finally { CloseClipboard(); }
                    }
                }
                // Reached when the format was missing or any step failed, and the loop pauses
                // before trying again.
                Thread.Sleep(30);
            }

            // 尝试 WinForms 剪贴板
            try
            {
                IDataObject obj = Clipboard.GetDataObject();
                if (obj != null && obj.GetDataPresent(DataFormats.Text))
                    return (string)obj.GetData(DataFormats.Text);
            }
            catch { }

            return "";
        }

        // Win32 API - 使用 IntPtr 避免64位溢出
        [DllImport("user32.dll", SetLastError = true)]
        private static extern bool OpenClipboard(IntPtr hWndNewOwner);

        [DllImport("user32.dll", SetLastError = true)]
        private static extern bool CloseClipboard();

        [DllImport("user32.dll", SetLastError = true)]
        private static extern bool EmptyClipboard();

        [DllImport("user32.dll", SetLastError = true)]
        private static extern IntPtr SetClipboardData(uint uFormat, IntPtr hMem);

        [DllImport("user32.dll", SetLastError = true)]
        private static extern IntPtr GetClipboardData(uint uFormat);

        [DllImport("user32.dll", SetLastError = true)]
        private static extern bool IsClipboardFormatAvailable(uint uFormat);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern IntPtr GlobalAlloc(uint uFlags, UIntPtr dwBytes);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern IntPtr GlobalLock(IntPtr hMem);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool GlobalUnlock(IntPtr hMem);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern IntPtr GlobalFree(IntPtr hMem);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern UIntPtr GlobalSize(IntPtr hMem);

        #endregion

        #region helpers
        /// <summary>
        /// Returns the table column index of the Idx column, or a negative value when there is
        /// none. Every Idx step in this class checks for &lt; 0 and skips itself.
        /// </summary>
        protected abstract int GetIdxColIndex();

        /// <summary>从行的Tag获取原始Table行索引</summary>
        protected int GetOrigRow(int displayRow)
        {
            // Grid rows carry their table row index in Tag. An out-of-range display row, or a Tag
            // that is not an int, gives -1, and callers treat that as no table row and skip it.
            if (displayRow < 0 || displayRow >= Grid.Rows.Count) return -1;
            object tag = Grid.Rows[displayRow].Tag;
            if (tag is int) return (int)tag;
            return -1;
        }

        /// <summary>设置行标题（始终从1连续编号）</summary>
        protected void SetRowHeadersNumber()
        {
            // Numbers only the visible rows, starting at 1, so rows hidden by filtering leave no
            // gaps. Hidden rows keep whatever header value they had before.
            int rowNum = 0;
            for (int i = 0; i < Grid.Rows.Count; i++)
            {
                if (!Grid.Rows[i].Visible) continue;
                rowNum++;
                Grid.Rows[i].HeaderCell.Value = rowNum.ToString();
            }
        }

        /// <summary>获取选中行的原始Table行号集合（去重）</summary>
        public List<int> GetSelectedOrigRows()
        {
            // Returns the distinct table row indexes behind the selection's grid rows, sorted
            // ascending, or an empty list when there is no selection.
            var set = new HashSet<int>();
            int minRow, maxRow, minCol, maxCol;
            if (GetSelectionRange(out minRow, out maxRow, out minCol, out maxCol))
            {
                for (int i = minRow; i <= maxRow; i++)
                {
                    int orig = GetOrigRow(i);
                    if (orig >= 0) set.Add(orig);
                }
            }
            var list = new List<int>(set);
            list.Sort();
            return list;
        }
        #endregion

        #region event

        /// <summary>
        /// Raised after each change to Table data, once IsModified is set and the grid shows the
        /// change, so handlers can count the grid's rows.
        /// </summary>
        public event EventHandler Modified;

        /// <summary>
        /// Raises Modified on the calling thread and does nothing when there are no subscribers.
        /// </summary>
        protected void OnModified()
        {
            if (Modified != null) Modified(this, EventArgs.Empty);
        }

        #endregion

        #region rows added

        private void Grid_RowsAdded(object sender, DataGridViewRowsAddedEventArgs e)
        {
        }

        #endregion
    }
}
