/*
 * Turns a flat item table into a DataGridView where the single Attribute field is split into one
 * column per configured attribute, StdMode is followed by a read-only category column derived from
 * it, and Article is shown read-only and changed through a dialog. BuildColumns records one
 * ColumnInfo per grid column in _itemColumns, in the order the grid columns are added, so a grid
 * column index is also an index into that list. Edits flow back to the table: normal cells are
 * written directly, attribute cells are re-collected from the whole grid row and re-encoded, and a
 * StdMode edit refreshes the category cell. Filtering hides rows by StdMode selection and a
 * keyword, or jumps to the first match.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace DbEditor
{
    /// <summary>列元数据</summary>
    class ColumnInfo
    {
        /// <summary>
        /// Decides how a cell maps to the table: Normal and Article map to one field, Attribute to
        /// one entry inside the Attribute field, Category is computed from StdMode.
        /// </summary>
        public ColumnType ColumnType { get; set; }
        /// <summary>
        /// Table field index; for attribute columns it is the Attribute field, for the category
        /// column the StdMode field.
        /// </summary>
        public int OrigColIndex { get; set; }
        /// <summary>
        /// Only set for Attribute columns; it is the key looked up in the dictionary returned by
        /// ParseAttribute.
        /// </summary>
        public int AttrId { get; set; }
        public string HeaderText { get; set; }
        public string FieldName { get; set; }
        public string Tooltip { get; set; }
        public int Width { get; set; }
    }

    /// <summary>Item.db 表格管理器</summary>
    public class ItemGridManager : GridManagerBase
    {
        #region 字段

        /// <summary>
        /// Entry gc describes grid column gc. User reordering changes only DisplayIndex, so
        /// Cells[gc] and _itemColumns[gc] still match.
        /// </summary>
        private List<ColumnInfo> _itemColumns;
        /// <summary>
        /// Parsed Attribute cache used only by GetCellCopyValue; _cachedAttrRow of -1 means nothing
        /// is cached.
        /// </summary>
        private Dictionary<int, string> _cachedAttrs;
        /// <summary>
        /// Table field indexes found by name; -1 means the field is absent, and every use checks
        /// for it.
        /// </summary>
        private int _attrColIndex = -1;
        private int _cachedAttrRow = -1;
        private string _cachedAttrText;
        private int _stdModeColIndex = -1;
        private int _articleColIndex = -1;
        private int _nameColIndex = -1;
        private int _idxColIndex = -1;
        /// <summary>
        /// Position of the category column in _itemColumns and the grid; stays -1 when the table
        /// has no StdMode field.
        /// </summary>
        private int _categoryColGridIndex = -1;

        #endregion

        #region 构造函数

        public ItemGridManager(DataGridView grid) : base(grid)
        {
            EnableDoubleBuffering();
            // Reordering is safe because code addresses cells by column index, not by display
            // position.
            Grid.AllowUserToOrderColumns = true;
            // Headers are three lines joined with \n (number, field name, Chinese name), so
            // wrapping is needed to show them all.
            Grid.ColumnHeadersDefaultCellStyle.WrapMode = DataGridViewTriState.True;
        }

        #endregion

        #region OnLoadData — 加载时构建列和行

        protected override void OnLoadData()
        {
            // Columns must exist first, because FillRowFromTable writes cells by _itemColumns
            // index.
            BuildColumns();
            BuildRows();
        }

        private void BuildColumns()
        {
            _itemColumns = new List<ColumnInfo>();

            // Reset here so a table without StdMode leaves no index from a previous load.
            _categoryColGridIndex = -1;

            // Lookups are by field name; any of these can be -1 and the matching feature is then
            // skipped.
            _attrColIndex = Table.GetFieldIndex("Attribute");
            _stdModeColIndex = Table.GetFieldIndex("StdMode");
            _articleColIndex = Table.GetFieldIndex("Article");
            _nameColIndex = Table.GetFieldIndex("Name");
            _idxColIndex = Table.GetFieldIndex("Idx");

            // Counts grid columns added, starting at 1, and is shown as the first header line.
            // Virtual columns advance it too: with fields Idx, Name, Attribute and three attribute
            // maps, the headers are numbered 1 to 5 and the next field gets 6.
            int displayIndex = 0;
            for (int c = 0; c < Table.ColumnCount; c++)
            {
                string fieldName = Table.FieldNames[c];
                string cnName = Table.ChineseNames[c];
                string lower = fieldName.ToLower();

                // Used only by the StdMode and plain branches; attribute and Article columns set
                // their own widths.
                int calcWidth = GetColumnWidth(fieldName, cnName);

                // Matching is case-insensitive because the field name is lowered first.
                if (lower == "attribute")
                {
                    // 将 Attribute 拆分为虚拟属性列
                    foreach (var attrMap in MappingConfig.AttributeMaps)
                    {
                        var info = new ColumnInfo();
                        info.ColumnType = ColumnType.Attribute;
                        info.OrigColIndex = c;
                        info.AttrId = attrMap.Id;
                        info.HeaderText = attrMap.Name;
                        // ?? only replaces null, so an empty ShortName stays empty here while the
                        // header below falls back to Name.
                        info.FieldName = attrMap.ShortName ?? attrMap.Name;
                        info.Tooltip = string.Format("属性 {0} ({1})", attrMap.Name, attrMap.Id);
                        // Incremented before use so the first column is numbered 1.
                        displayIndex++;
                        // The width is sized from the same three header lines that the header text
                        // shows.
                        info.Width = CalcHeaderWidth(displayIndex.ToString(),
                            string.IsNullOrEmpty(attrMap.ShortName) ? attrMap.Name : attrMap.ShortName,
                            attrMap.Name, 65);

                        _itemColumns.Add(info);

                        var gridCol = new DataGridViewTextBoxColumn();
                        // Grid column names stay distinct only as long as attribute ids are
                        // distinct.
                        gridCol.Name = "ATTR_" + attrMap.Id;
                        gridCol.HeaderText = string.Format("{0}\n{1}\n{2}",
                            displayIndex,
                            string.IsNullOrEmpty(attrMap.ShortName) ? attrMap.Name : attrMap.ShortName,
                            attrMap.Name);
                        gridCol.ToolTipText = info.Tooltip;
                        // Tag carries the ColumnInfo so grid columns can be traced back to their
                        // metadata.
                        gridCol.Tag = info;
                        gridCol.Width = info.Width;
                        gridCol.SortMode = DataGridViewColumnSortMode.NotSortable;
                        Grid.Columns.Add(gridCol);
                    }
                }
                else if (lower == "article")
                {
                    // Article 列 — 只读，显示掩码值，双击弹出编辑器
                    var info = new ColumnInfo();
                    info.ColumnType = ColumnType.Article;
                    info.OrigColIndex = c;
                    info.HeaderText = string.IsNullOrEmpty(cnName) ? fieldName : cnName;
                    info.FieldName = fieldName;
                    info.Tooltip = "物品规则（双击编辑）";
                    // Fixed width; calcWidth is not used for Article.
                    info.Width = 120;
                    _itemColumns.Add(info);

                    var gridCol = new DataGridViewTextBoxColumn();
                    gridCol.Name = "ARTICLE";
                    displayIndex++;
                    gridCol.HeaderText = string.Format("{0}\n{1}\n{2}",
                        displayIndex,
                        fieldName,
                        string.IsNullOrEmpty(cnName) ? "-" : cnName);
                    gridCol.ToolTipText = info.Tooltip;
                    gridCol.Tag = info;
                    gridCol.Width = info.Width;
                    // Read-only so the mask changes only through the double-click dialog in
                    // OnCellDoubleClick.
                    gridCol.ReadOnly = true;
                    gridCol.DefaultCellStyle.BackColor = Color.FromArgb(255, 255, 220);
                    gridCol.SortMode = DataGridViewColumnSortMode.NotSortable;
                    Grid.Columns.Add(gridCol);
                }
                else if (lower == "stdmode")
                {
                    // StdMode 列 — 普通列
                    var info = new ColumnInfo();
                    info.ColumnType = ColumnType.Normal;
                    info.OrigColIndex = c;
                    info.HeaderText = string.IsNullOrEmpty(cnName) ? fieldName : cnName;
                    info.FieldName = fieldName;
                    info.Tooltip = info.HeaderText;
                    // GetColumnWidth gives 60 for StdMode; the grid width below is recalculated
                    // from the header text.
                    info.Width = calcWidth;
                    _itemColumns.Add(info);

                    var gridCol = new DataGridViewTextBoxColumn();
                    gridCol.Name = "COL_" + c;
                    displayIndex++;
                    string subHeader = string.IsNullOrEmpty(cnName) ? "-" : cnName;
                    gridCol.HeaderText = string.Format("{0}\n{1}\n{2}", displayIndex, fieldName, subHeader);
                    gridCol.ToolTipText = info.Tooltip;
                    gridCol.Tag = info;
                    gridCol.Width = CalcHeaderWidth(displayIndex.ToString(), fieldName, subHeader, info.Width);
                    gridCol.SortMode = DataGridViewColumnSortMode.NotSortable;
                    Grid.Columns.Add(gridCol);

                    // 紧跟 StdMode 后面插入虚拟 Category 列
                    var catInfo = new ColumnInfo();
                    catInfo.ColumnType = ColumnType.Category;
                    // Values are still read through _stdModeColIndex, not through this index.
                    catInfo.OrigColIndex = c; // 关联到 StdMode 列
                    catInfo.HeaderText = "部位";
                    catInfo.FieldName = "Category";
                    catInfo.Tooltip = "根据 StdMode 自动判断分类";
                    catInfo.Width = 80;
                    _itemColumns.Add(catInfo);
                    // Taken right after Add, when list and grid have grown together, so it is also
                    // the grid column index.
                    _categoryColGridIndex = _itemColumns.Count - 1;

                    var catGridCol = new DataGridViewTextBoxColumn();
                    catGridCol.Name = "CATEGORY";
                    displayIndex++;
                    catGridCol.HeaderText = string.Format("{0}\n{1}\n{2}",
                        displayIndex, "Category", "部位");
                    catGridCol.ToolTipText = catInfo.Tooltip;
                    catGridCol.Tag = catInfo;
                    catGridCol.Width = 80;
                    catGridCol.ReadOnly = true;
                    catGridCol.DefaultCellStyle.BackColor = Color.FromArgb(230, 240, 255);
                    catGridCol.SortMode = DataGridViewColumnSortMode.NotSortable;
                    Grid.Columns.Add(catGridCol);
                }
                else
                {
                    // 普通列
                    var info = new ColumnInfo();
                    info.ColumnType = ColumnType.Normal;
                    info.OrigColIndex = c;
                    info.HeaderText = string.IsNullOrEmpty(cnName) ? fieldName : cnName;
                    info.FieldName = fieldName;
                    // For a field Name with Chinese name 名称 this gives "名称 (Name)".
                    info.Tooltip = string.Format("{0} ({1})", info.HeaderText, fieldName);
                    info.Width = calcWidth;
                    _itemColumns.Add(info);

                    var gridCol = new DataGridViewTextBoxColumn();
                    gridCol.Name = "COL_" + c;
                    displayIndex++;
                    string subHeader = string.IsNullOrEmpty(cnName) ? "-" : cnName;
                    gridCol.HeaderText = string.Format("{0}\n{1}\n{2}", displayIndex, fieldName, subHeader);
                    gridCol.ToolTipText = info.Tooltip;
                    gridCol.Tag = info;
                    gridCol.Width = CalcHeaderWidth(displayIndex.ToString(), fieldName, subHeader, info.Width);
                    gridCol.SortMode = DataGridViewColumnSortMode.NotSortable;
                    Grid.Columns.Add(gridCol);
                }
            }
        }

        private void BuildRows()
        {
            for (int r = 0; r < Table.RowCount; r++)
            {
                // Each table row r gets exactly one grid row, and Tag keeps r so edits can find
                // their table row.
                int gridIdx = Grid.Rows.Add();
                var gridRow = Grid.Rows[gridIdx];
                gridRow.Tag = r;
                FillRowFromTable(gridRow, r);
            }
        }

        /// <summary>从原始表数据填充一行（考虑虚拟列）</summary>
        private void FillRowFromTable(DataGridViewRow gridRow, int origRow)
        {
            // Parsed once per row and shared by all attribute columns; it stays null when there is
            // no Attribute field.
            Dictionary<int, string> attrDict = null;
            if (_attrColIndex >= 0)
                attrDict = MappingConfig.ParseAttribute(Table.Rows[origRow][_attrColIndex]);

            // gc is used both as the list index and as the cell index.
            for (int gc = 0; gc < _itemColumns.Count; gc++)
            {
                var info = _itemColumns[gc];
                // Default blank, so a missing attribute id or a StdMode that is not an integer
                // shows an empty cell.
                string value = "";

                switch (info.ColumnType)
                {
                    case ColumnType.Normal:
                        value = Table.Rows[origRow][info.OrigColIndex];
                        break;
                    case ColumnType.Attribute:
                        if (attrDict != null && attrDict.ContainsKey(info.AttrId))
                            value = attrDict[info.AttrId];
                        break;
                    case ColumnType.Article:
                        value = Table.Rows[origRow][info.OrigColIndex];
                        break;
                    case ColumnType.Category:
                        if (_stdModeColIndex >= 0)
                        {
                            int sm;
                            // A StdMode of "5" shows the category name for 5; "abc" fails TryParse
                            // and leaves the cell blank.
                            if (int.TryParse(Table.Rows[origRow][_stdModeColIndex], out sm))
                                value = MappingConfig.GetCategoryName(sm);
                        }
                        break;
                }
                gridRow.Cells[gc].Value = value;
            }
        }

        protected override void FillGridRow(int gridRowIndex, int origRowIndex)
        {
            // Refreshes one grid row through the same code that filled it on load.
            FillRowFromTable(Grid.Rows[gridRowIndex], origRowIndex);
        }

        /// <summary>根据字段名和中文名判断列宽</summary>
        private int GetColumnWidth(string fieldName, string cnName)
        {
            // Widths: idx 50, name 150, stdmode 60, the four long text fields 120, a Chinese name
            // over 8 characters 100, everything else 60.
            if (string.IsNullOrEmpty(fieldName)) return 60;
            string fn = fieldName.ToLower();
            if (fn == "idx") return 50;
            if (fn == "name") return 150;
            if (fn == "stdmode") return 60;
            if (fn == "attribute" || fn == "effectparam" || fn == "desc" || fn == "expand1")
                return 120;
            // A 9-character Chinese name gives 100; an 8-character one falls through to 60.
            if (cnName != null && cnName.Length > 8) return 100;
            return 60;
        }

        #endregion

        #region 数据写回和联动

        protected override void OnCellEndEdit(int rowIndex, int colIndex)
        {
            // Grid columns beyond the list have no metadata and are ignored.
            if (_itemColumns == null || colIndex >= _itemColumns.Count) return;
            int origRow = GetOrigRow(rowIndex);
            if (origRow < 0) return;

            var info = _itemColumns[colIndex];
            // A null cell is stored as an empty string.
            string val = Grid.Rows[rowIndex].Cells[colIndex].Value != null
                ? Grid.Rows[rowIndex].Cells[colIndex].Value.ToString() : "";

            switch (info.ColumnType)
            {
                case ColumnType.Normal:
                    Table.Rows[origRow][info.OrigColIndex] = val;
                    // The category is read back from the table, so it must be refreshed after the
                    // write above.
                    if (_stdModeColIndex >= 0 && info.OrigColIndex == _stdModeColIndex)
                    {
                        UpdateCategoryCell(rowIndex, origRow);
                    }
                    break;
                case ColumnType.Attribute:
                    // The whole Attribute string is rebuilt from every attribute cell of the row,
                    // not just the edited one.
                    if (_attrColIndex >= 0)
                    {
                        ReencodeAttribute(rowIndex, origRow);
                    }
                    break;
                case ColumnType.Article:
                    // 只读，不应进入编辑模式
                    break;
                case ColumnType.Category:
                    // 只读虚拟列，不处理编辑
                    break;
            }
        }

        /// <summary>
        /// For attribute columns the value argument is not used; the Attribute string is rebuilt
        /// from the grid row's current cells, so the value takes effect only if it is already in
        /// the grid cell.
        /// </summary>
        protected override void WriteCellValueToTable(int origRow, int gridCol, string value)
        {
            if (_itemColumns == null || gridCol >= _itemColumns.Count) return;
            var info = _itemColumns[gridCol];

            switch (info.ColumnType)
            {
                case ColumnType.Normal:
                    Table.Rows[origRow][info.OrigColIndex] = value;
                    break;
                case ColumnType.Attribute:
                    if (_attrColIndex >= 0)
                    {
                        // 收集该行所有属性列的当前值，重新编码
                        ReencodeAttributeFromGrid(origRow);
                    }
                    break;
                case ColumnType.Article:
                    break;
                case ColumnType.Category:
                    break;
            }
        }

        /// <summary>从 DataGridView 当前值重新编码 Attribute</summary>
        private void ReencodeAttribute(int gridRowIndex, int origRow)
        {
            if (_attrColIndex < 0 || _itemColumns == null) return;

            // Built from scratch, so only ids that have an attribute column can appear in the
            // encoded result.
            var attrDict = new Dictionary<int, string>();
            for (int gc = 0; gc < _itemColumns.Count; gc++)
            {
                var info = _itemColumns[gc];
                if (info.ColumnType == ColumnType.Attribute)
                {
                    string val = Grid.Rows[gridRowIndex].Cells[gc].Value != null
                        ? Grid.Rows[gridRowIndex].Cells[gc].Value.ToString() : "";
                    // Blank, whitespace or "0" leaves the id out: clearing a cell or typing 0
                    // removes that attribute from the string.
                    if (!string.IsNullOrWhiteSpace(val) && val != "0")
                        attrDict[info.AttrId] = val;
                }
            }

            string encoded = MappingConfig.EncodeAttribute(attrDict);
            Table.Rows[origRow][_attrColIndex] = encoded;
            // Forces GetCellCopyValue to parse the new string on its next call.
            _cachedAttrRow = -1;
        }

        /// <summary>从 DataGridView 当前值重新编码 Attribute（基于原始行号）</summary>
        private void ReencodeAttributeFromGrid(int origRow)
        {
            // 找到对应的 grid 行
            for (int r = 0; r < Grid.Rows.Count; r++)
            {
                // Linear search for the grid row holding this table row; the first match is used,
                // and no match writes nothing.
                int orig = GetOrigRow(r);
                if (orig == origRow)
                {
                    ReencodeAttribute(r, origRow);
                    return;
                }
            }
        }

        /// <summary>更新 Category 列显示值（根据 StdMode 原始值）</summary>
        private void UpdateCategoryCell(int gridRowIndex, int origRow)
        {
            // Without a category column there is nothing to refresh.
            if (_categoryColGridIndex < 0) return;
            string newValue = "";
            if (_stdModeColIndex >= 0)
            {
                int sm;
                if (int.TryParse(Table.Rows[origRow][_stdModeColIndex], out sm))
                    newValue = MappingConfig.GetCategoryName(sm);
            }
            // The cell becomes blank when StdMode is not an integer.
            Grid.Rows[gridRowIndex].Cells[_categoryColGridIndex].Value = newValue;
        }

        #endregion

        #region 双击弹出物品规则编辑器

        protected override void OnCellDoubleClick(int rowIndex, int colIndex)
        {
            if (_itemColumns == null || colIndex >= _itemColumns.Count) return;

            var info = _itemColumns[colIndex];
            // Only Article cells open the editor; every other column keeps the normal double-click
            // behaviour.
            if (info.ColumnType != ColumnType.Article)
                return; // 非 Article 列不弹出对话框

            int origRow = GetOrigRow(rowIndex);
            if (origRow < 0) return;

            // 读取当前 Article 掩码值
            string currentMask = Table.Rows[origRow][info.OrigColIndex];

            // The dialog starts from the table value rather than the grid cell.
            using (var dlg = new ArticleEditorForm(currentMask))
            {
                // Cancel leaves table and grid unchanged, and no undo state is saved.
                if (dlg.ShowDialog(Grid) == DialogResult.OK)
                {
                    string newMask = dlg.ResultValue;
                    // Undo state is taken before the table is changed so it holds the old mask.
                    SaveUndoState();
                    Table.Rows[origRow][info.OrigColIndex] = newMask;

                    // 更新 grid 显示
                    Grid.Rows[rowIndex].Cells[colIndex].Value = newMask;
                    // Marked modified only after both the table and the grid hold the new mask.
                    Table.IsModified = true;
                    OnModified();
                }
            }
        }

        #endregion

        #region 筛选和搜索（ItemEditor 专用）

        /// <summary>
        /// JumpTo selects the first matching visible row; any other mode sets the visibility of
        /// every row.
        /// </summary>
        public void ApplyFilter(string keyword, bool searchByName, SearchMode mode,
            HashSet<int> selectedStdModes, bool miscSelected)
        {
            if (Table == null || _itemColumns == null) return;

            // 找到搜索内容列的 grid 索引
            int searchGridCol = -1;
            // The keyword column is the first Normal column whose field name is Name (or Idx when
            // searching by number), compared case-insensitively; if none exists it stays -1 and
            // the keyword is ignored.
            if (searchByName)
            {
                for (int i = 0; i < _itemColumns.Count; i++)
                {
                    var info = _itemColumns[i];
                    if (info.ColumnType == ColumnType.Normal && info.FieldName.ToLower() == "name")
                    { searchGridCol = i; break; }
                }
            }
            else
            {
                for (int i = 0; i < _itemColumns.Count; i++)
                {
                    var info = _itemColumns[i];
                    if (info.ColumnType == ColumnType.Normal && info.FieldName.ToLower() == "idx")
                    { searchGridCol = i; break; }
                }
            }

            if (mode == SearchMode.JumpTo)
            {
                for (int gr = 0; gr < Grid.Rows.Count; gr++)
                {
                    // Hidden rows are skipped, so a jump stays inside the current filter.
                    if (!Grid.Rows[gr].Visible) continue;
                    if (PassesFilter(gr, keyword, searchGridCol, selectedStdModes, miscSelected))
                    {
                        Grid.ClearSelection();
                        // Without a search column the first cell of the row is selected instead.
                        if (searchGridCol >= 0)
                            Grid.Rows[gr].Cells[searchGridCol].Selected = true;
                        else
                            Grid.Rows[gr].Cells[0].Selected = true;
                        // Scrolls so the match becomes the top visible row.
                        Grid.FirstDisplayedScrollingRowIndex = gr;
                        break;
                    }
                }
            }
            else
            {
                Grid.SuspendLayout();
                for (int gr = 0; gr < Grid.Rows.Count; gr++)
                {
                    // The new-row placeholder is left as it is.
                    if (Grid.Rows[gr].IsNewRow) continue;
                    Grid.Rows[gr].Visible = PassesFilter(gr, keyword, searchGridCol, selectedStdModes, miscSelected);
                }
                Grid.ResumeLayout();
                // Row header numbers are refreshed after visibility changes.
                SetRowHeadersNumber();
            }
        }

        private bool PassesFilter(int gridRow, string keyword, int searchGridCol,
            HashSet<int> selectedStdModes, bool miscSelected)
        {
            // A null selectedStdModes turns the StdMode filter off; the keyword test still
            // applies.
            if (selectedStdModes != null && _stdModeColIndex >= 0)
            {
                int origRow = GetOrigRow(gridRow);
                if (origRow < 0) return false;
                int stdMode;
                // With the StdMode filter on, rows whose StdMode is not an integer are hidden.
                if (!int.TryParse(Table.Rows[origRow][_stdModeColIndex], out stdMode)) return false;

                // A StdMode is known when any non-misc category lists it. Known values must be in
                // selectedStdModes; unknown ones pass only when miscSelected is true. A StdMode of
                // 99 listed nowhere is shown only with misc selected.
                bool isKnown = false;
                foreach (var cat in MappingConfig.StdModeCategories)
                {
                    if (cat.IsMisc) continue;
                    if (cat.StdModes != null && cat.StdModes.Contains(stdMode))
                    { isKnown = true; break; }
                }

                if (isKnown)
                {
                    if (!selectedStdModes.Contains(stdMode)) return false;
                }
                else
                {
                    if (!miscSelected) return false;
                }
            }

            // Case-insensitive substring test on the displayed cell: "sword" matches "Long Sword".
            // An empty keyword passes every row.
            if (!string.IsNullOrEmpty(keyword) && searchGridCol >= 0)
            {
                string val = Grid.Rows[gridRow].Cells[searchGridCol].Value != null
                    ? Grid.Rows[gridRow].Cells[searchGridCol].Value.ToString() : "";
                if (val.IndexOf(keyword, StringComparison.OrdinalIgnoreCase) < 0)
                    return false;
            }
            return true;
        }

        #endregion

        #region 辅助

        /// <summary>
        /// -1 when the table has no Idx field.
        /// </summary>
        protected override int GetIdxColIndex() { return _idxColIndex; }

        /// <summary>复制时获取单元格值（处理虚拟列）</summary>
        protected override string GetCellCopyValue(int origRow, int gridCol)
        {
            // Values come from the table rather than the grid, so hidden rows and read-only
            // columns copy correctly.
            if (_itemColumns == null || gridCol >= _itemColumns.Count) return "";
            var info = _itemColumns[gridCol];
            switch (info.ColumnType)
            {
                case ColumnType.Normal:
                case ColumnType.Article:
                    // Normal and Article copy the raw field text, so Article yields the mask
                    // value.
                    return Table.Rows[origRow][info.OrigColIndex];
                case ColumnType.Attribute:
                    if (_attrColIndex >= 0)
                    {
                        // Copying a block walks many attribute columns of the same row, so the
                        // row's Attribute string is parsed once and reused until the row or its
                        // Attribute string changes (an edit, undo, paste or another table).
                        string attrText = Table.Rows[origRow][_attrColIndex];
                        if (origRow != _cachedAttrRow || attrText != _cachedAttrText)
                        {
                            _cachedAttrRow = origRow;
                            _cachedAttrText = attrText;
                            _cachedAttrs = MappingConfig.ParseAttribute(attrText);
                        }
                        // An id not present in the row's Attribute string copies as an empty
                        // string.
                        if (_cachedAttrs.ContainsKey(info.AttrId))
                            return _cachedAttrs[info.AttrId];
                    }
                    return "";
                case ColumnType.Category:
                    // Computed the same way as in FillRowFromTable, so the copied text matches the
                    // displayed one.
                    if (_stdModeColIndex >= 0)
                    {
                        int sm;
                        if (int.TryParse(Table.Rows[origRow][_stdModeColIndex], out sm))
                            return MappingConfig.GetCategoryName(sm);
                    }
                    return "";
            }
            return "";
        }

        /// <summary>
        /// Returns the same list instance, not a copy, so callers see changes made by a later
        /// BuildColumns.
        /// </summary>
        internal List<ColumnInfo> Columns { get { return _itemColumns; } }

        /// <summary>
        /// Both are table field indexes and are -1 when the field is absent.
        /// </summary>
        public int AttributeColIndex { get { return _attrColIndex; } }
        public int StdModeColIndex { get { return _stdModeColIndex; } }

        /// <summary>启用 DoubleBuffered 防止加载大表时界面卡顿</summary>
        private void EnableDoubleBuffering()
        {
            // DoubleBuffered is a non-public instance property of Control, hence the reflection;
            // any failure is swallowed and the grid just works without double buffering.
            try
            {
                Type dataGridType = typeof(DataGridView);
                System.Reflection.PropertyInfo pi = dataGridType.GetProperty("DoubleBuffered",
                    System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic);
                pi.SetValue(Grid, true, null);
            }
            catch { }
        }

        #endregion
    }
}
