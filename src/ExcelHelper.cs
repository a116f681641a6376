/*
 * Converts between the first sheet of a legacy .xls workbook and a DataTable. The sheet layout is
 * fixed: row 0 holds the version in its first cell, row 1 the ChineseNames, row 2 the FieldNames,
 * and rows 3 onward the data. ReadXls sizes every header and data row to the widest sheet row.
 * WriteXls rebuilds a fresh workbook in the same layout and replaces the file at FilePath.
 * GetCellString turns each cell type into the text that the table stores.
 */
using System;
using System.IO;
using NPOI.HSSF.UserModel;
using NPOI.SS.UserModel;

namespace DbEditor
{
    public static class ExcelHelper
    {
        public static DataTable ReadXls(string filePath, DbType dbType)
        {
            DataTable result = new DataTable();
            result.DbType = dbType;
            result.FilePath = filePath;

            using (FileStream fs = new FileStream(filePath, FileMode.Open, FileAccess.Read))
            {
                HSSFWorkbook workbook = new HSSFWorkbook(fs);
                ISheet sheet = workbook.GetSheetAt(0);
                int rowCount = sheet.LastRowNum + 1;
                // With fewer than three rows the table comes back with null FieldNames, so its
                // ColumnCount is 0.
                if (rowCount < 3) return result;

                // Determine max columns
                int maxCols = 0;
                // NPOI's LastCellNum is one past the last cell index, so it already counts
                // columns. The two loops together cover every row from 0 to the last.
                for (int i = 0; i < Math.Min(3, rowCount); i++)
                {
                    IRow row = sheet.GetRow(i);
                    if (row != null && row.LastCellNum > maxCols) maxCols = row.LastCellNum;
                }
                // Also check data rows
                for (int i = 3; i < rowCount; i++)
                {
                    IRow row = sheet.GetRow(i);
                    if (row != null && row.LastCellNum > maxCols) maxCols = row.LastCellNum;
                }

                // Row 0: Version
                IRow versionRow = sheet.GetRow(0);
                if (versionRow != null && versionRow.GetCell(0) != null)
                {
                    result.Version = GetCellString(versionRow.GetCell(0));
                }

                // Row 1: Chinese names
                IRow chineseRow = sheet.GetRow(1);
                // Both header arrays get maxCols entries even when the header row is shorter, and
                // absent cells become "".
                result.ChineseNames = new string[maxCols];
                for (int col = 0; col < maxCols; col++)
                {
                    result.ChineseNames[col] = chineseRow != null ? GetCellString(chineseRow.GetCell(col)) : "";
                }

                // Row 2: Field names
                IRow fieldRow = sheet.GetRow(2);
                result.FieldNames = new string[maxCols];
                for (int col = 0; col < maxCols; col++)
                {
                    result.FieldNames[col] = fieldRow != null ? GetCellString(fieldRow.GetCell(col)) : "";
                }

                // Data rows
                for (int r = 3; r < rowCount; r++)
                {
                    IRow row = sheet.GetRow(r);
                    // Missing rows and all-blank rows are dropped, so an index in Rows does not
                    // match a sheet row once any row is skipped, and a save closes up the gaps.
                    if (row == null) continue;
                    DataRow dataRow = new DataRow();
                    bool hasData = false;
                    for (int col = 0; col < maxCols; col++)
                    {
                        string val = GetCellString(row.GetCell(col));
                        dataRow.Values.Add(val);
                        if (!string.IsNullOrWhiteSpace(val)) hasData = true;
                    }
                    if (hasData) result.Rows.Add(dataRow);
                }
            }

            result.IsModified = false;
            return result;
        }

        public static void WriteXls(DataTable table)
        {
            // The workbook is built from scratch, so sheets and formatting in the old file are not
            // carried over.
            HSSFWorkbook workbook = new HSSFWorkbook();
            ISheet sheet = workbook.CreateSheet("Sheet1");

            // ChineseNames is read at the same indexes as FieldNames, so it must have at least
            // ColumnCount entries.
            int cols = table.ColumnCount;

            // Row 0: Version
            IRow r0 = sheet.CreateRow(0);
            r0.CreateCell(0).SetCellValue(table.Version);
            for (int i = 1; i < cols; i++)
            {
                // Cells after the version get their own column index as text: "1", "2" and so on.
                r0.CreateCell(i).SetCellValue(i.ToString());
            }

            // Row 1: Chinese names
            IRow r1 = sheet.CreateRow(1);
            for (int i = 0; i < cols; i++)
            {
                r1.CreateCell(i).SetCellValue(table.ChineseNames[i] ?? "");
            }

            // Row 2: Field names
            IRow r2 = sheet.CreateRow(2);
            for (int i = 0; i < cols; i++)
            {
                r2.CreateCell(i).SetCellValue(table.FieldNames[i] ?? "");
            }

            // Data rows
            for (int r = 0; r < table.Rows.Count; r++)
            {
                IRow row = sheet.CreateRow(r + 3);
                DataRow dataRow = table.Rows[r];
                for (int c = 0; c < cols; c++)
                {
                    string val = dataRow[c];
                    // An empty value leaves no cell, and GetCellString reads a missing cell back
                    // as "", so empty values survive a round trip.
                    if (string.IsNullOrEmpty(val)) continue;
                    ICell cell = row.CreateCell(c);
                    // Only text that reads back unchanged is stored numerically; "007" or a long
                    // digit string stays text, so no leading zero or digit is lost.
                    if (double.TryParse(val, out double num) && num.ToString() == val)
                    {
                        cell.SetCellValue(num);
                    }
                    else
                    {
                        cell.SetCellValue(val);
                    }
                }
            }

            // FileMode.Create truncates the existing file; to keep the previous content, call
            // BackupFile before this.
            using (FileStream fs = new FileStream(table.FilePath, FileMode.Create, FileAccess.Write))
            {
                workbook.Write(fs);
            }

            table.IsModified = false;
        }

        public static void BackupFile(string filePath)
        {
            string backupPath = filePath + ".bak";
            if (File.Exists(filePath))
            {
                // The copy overwrites any earlier .bak, so only the latest backup is kept. A
                // missing source file is silently skipped.
                File.Copy(filePath, backupPath, true);
            }
        }

        private static string GetCellString(ICell cell)
        {
            if (cell == null) return "";
            switch (cell.CellType)
            {
                case CellType.String:
                    return cell.StringCellValue ?? "";
                case CellType.Numeric:
                    double val = cell.NumericCellValue;
                    // A whole number below 1e15 is printed without a decimal part, so 42.0 gives
                    // "42" while 1.5 gives "1.5". Both this and WriteXls format numbers with the
                    // current culture.
                    if (val == Math.Floor(val) && val < 1e15)
                        return ((long)val).ToString();
                    return val.ToString();
                case CellType.Boolean:
                    // Booleans are read as "1" and "0", and WriteXls then stores them back as
                    // numbers.
                    return cell.BooleanCellValue ? "1" : "0";
                case CellType.Formula:
                    // Reading the string value of a formula with a numeric result throws, so the
                    // numeric value is tried next. Any further failure, such as an error result,
                    // gives "".
                    try { return cell.StringCellValue ?? ""; }
                    catch
                    {
                        try
                        {
                            // This reuses the val declared in the Numeric case, because all cases
                            // of a switch share one scope.
                            val = cell.NumericCellValue;
                            if (val == Math.Floor(val) && val < 1e15)
                                return ((long)val).ToString();
                            return val.ToString();
                        }
                        catch { return ""; }
                    }
                default:
                    return "";
            }
        }
    }
}
