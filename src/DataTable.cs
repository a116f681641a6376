/*
 * Holds one spreadsheet table in memory: a version string, two header rows (FieldNames and
 * ChineseNames) and data rows of string cells. The DataRow indexer grows a row on demand, so rows
 * of uneven length behave as if padded with empty strings.
 */
using System;
using System.Collections.Generic;

namespace DbEditor
{
    public class DataRow
    {
        public List<string> Values { get; set; }

        public DataRow()
        {
            Values = new List<string>();
        }

        public string this[int index]
        {
            // Reading past the end of a short row returns "" instead of throwing, but a negative
            // index still throws.
            get { return index < Values.Count ? Values[index] : ""; }
            set
            {
                while (Values.Count <= index) Values.Add("");
                Values[index] = value;
            }
        }
    }

    public class DataTable
    {
        public DbType DbType { get; set; }
        public string FilePath { get; set; }
        public string[] FieldNames { get; set; }
        public string[] ChineseNames { get; set; }
        public string Version { get; set; }
        public List<DataRow> Rows { get; set; }
        public bool IsModified { get; set; }

        public DataTable()
        {
            Rows = new List<DataRow>();
        }

        public int ColumnCount
        {
            get { return FieldNames != null ? FieldNames.Length : 0; }
        }

        public int RowCount
        {
            get { return Rows.Count; }
        }

        public int GetFieldIndex(string fieldName)
        {
            if (FieldNames == null) return -1;
            for (int i = 0; i < FieldNames.Length; i++)
            {
                // Matching is exact and case-sensitive, and the first of any repeated names wins;
                // the result is -1 when the name is absent or no headers are loaded.
                if (FieldNames[i] == fieldName) return i;
            }
            return -1;
        }
    }
}
