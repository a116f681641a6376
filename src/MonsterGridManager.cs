using System.Windows.Forms;

namespace DbEditor
{
    /// <summary>怪物表格管理器：普通列，另提供怪物名称给暴率编辑使用</summary>
    public class MonsterGridManager : SimpleGridManager
    {
        public MonsterGridManager(DataGridView grid) : base(grid, DbType.Monster)
        {
        }

        /// <summary>
        /// The row's Name value, which is also the name of its drop-list file; "" when the table
        /// has no Name field or the row is out of range.
        /// </summary>
        public string GetMonsterName(int origRow)
        {
            if (Table == null || origRow < 0 || origRow >= Table.RowCount) return "";
            int nameIdx = Table.GetFieldIndex("Name");
            return nameIdx >= 0 ? Table.Rows[origRow][nameIdx] : "";
        }
    }
}
