/*
 * Maps a loaded Table one-to-one onto the grid. OnLoadData builds one text column per field, then
 * one grid row per table row. The base class calls the other overrides to fill rows, write edits
 * back, copy cells and find the Idx column. Each grid row's Tag keeps its table row number, so
 * edits still reach the right table row once filtering hides grid rows.
 */
using System.Windows.Forms;

namespace DbEditor
{
    /// <summary>
    /// 普通表格管理器：每个表字段一列，按字段顺序排列，没有虚拟列。grid 列号即 Table 列号。
    /// </summary>
    public class SimpleGridManager : GridManagerBase
    {
        #region 字段

        private int _idxColIndex = -1;

        #endregion

        #region 构造函数

        /// <summary>
        /// dbType names the table this manager shows; the loaded table carries its own DbType,
        /// which saving reads.
        /// </summary>
        public SimpleGridManager(DataGridView grid, DbType dbType) : base(grid)
        {
        }

        #endregion

        #region OnLoadData — 加载时构建列和行

        protected override void OnLoadData()
        {
            // This is -1 when the table has no Idx field; it reaches the base class through
            // GetIdxColIndex.
            _idxColIndex = Table.GetFieldIndex("Idx");

            for (int c = 0; c < Table.ColumnCount; c++)
            {
                string fieldName = Table.FieldNames[c];
                string cnName = Table.ChineseNames[c];
                string subHeader = string.IsNullOrEmpty(cnName) ? "-" : cnName;
                // Header numbers start at 1, so field 0 is headed "1".
                string number = (c + 1).ToString();

                // 表头三行：列号、字段名、中文名（由 GridManagerBase 绘制）
                var gridCol = new DataGridViewTextBoxColumn();
                gridCol.Name = "COL_" + c;
                gridCol.HeaderText = string.Format("{0}\n{1}\n{2}", number, fieldName, subHeader);
                // Without a Chinese name the tooltip repeats the field name, e.g. a field Name
                // gives "Name (Name)".
                gridCol.ToolTipText = string.Format("{0} ({1})", string.IsNullOrEmpty(cnName) ? fieldName : cnName, fieldName);
                gridCol.Width = CalcHeaderWidth(number, fieldName, subHeader, 60);
                gridCol.SortMode = DataGridViewColumnSortMode.NotSortable;
                Grid.Columns.Add(gridCol);
            }

            for (int r = 0; r < Table.RowCount; r++)
            {
                // Tag 保存原始行号，过滤隐藏行后仍能找到 Table 中的行
                int gridIdx = Grid.Rows.Add();
                // The table index goes into Tag before FillGridRow runs, so the row is mapped from
                // the start.
                Grid.Rows[gridIdx].Tag = r;
                FillGridRow(gridIdx, r);
            }
        }

        protected override void FillGridRow(int gridRowIndex, int origRowIndex)
        {
            var gridRow = Grid.Rows[gridRowIndex];
            // Grid column c is written from table column c; this holds because no virtual columns
            // are added.
            for (int c = 0; c < Table.ColumnCount; c++)
                gridRow.Cells[c].Value = Table.Rows[origRowIndex][c];
        }

        #endregion

        #region 数据写回

        protected override void OnCellEndEdit(int rowIndex, int colIndex)
        {
            int origRow = GetOrigRow(rowIndex);
            // A negative origRow means the grid row is tied to no table row, so nothing is
            // written.
            if (origRow < 0) return;
            object value = Grid.Rows[rowIndex].Cells[colIndex].Value;
            // A cleared cell (null value) is stored in the table as an empty string.
            WriteCellValueToTable(origRow, colIndex, value != null ? value.ToString() : "");
        }

        protected override void WriteCellValueToTable(int origRow, int gridCol, string value)
        {
            // Grid columns past the table's width have no field to write to.
            if (gridCol >= Table.ColumnCount) return;
            Table.Rows[origRow][gridCol] = value;
        }

        protected override string GetCellCopyValue(int origRow, int gridCol)
        {
            return Table.Rows[origRow][gridCol];
        }

        protected override int GetIdxColIndex() { return _idxColIndex; }

        #endregion
    }
}
