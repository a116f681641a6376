/*
 * Declares three enumerations for database kind, search mode and column type, with explicit
 * column-type values.
 */
namespace DbEditor
{
    public enum DbType { Item, Monster, Magic }

    /// <summary>
    /// 搜索模式
    /// </summary>
    public enum SearchMode { ShowOnly, JumpTo }

    internal enum ColumnType
    {
        Normal = 0,

        Attribute = 1,

        Article = 2,

        Category = 3,
    }
}
