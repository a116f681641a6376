/*
 * Unit tests for ExcelHelper's .xls round trip and backup, and for MappingConfig's parsing and
 * encoding of Attribute and Article strings and its category names. TestData supplies the sample
 * item table and a fresh temporary folder for each test.
 */
using System.Collections.Generic;
using System.IO;
using NPOI.HSSF.UserModel;
using Xunit;

namespace DbEditor.Tests
{
    public class ExcelHelperTests
    {
        [Fact]
        public void WriteThenReadKeepsHeadersAndValuesAndDropsBlankRows()
        {
            string path = Path.Combine(TestData.NewDir(), "cfg_item.xls");
            DataTable table = TestData.Items(path);
            // The empty row at index 1 must not survive the round trip, so the read table has 4
            // rows and the old rows 2 and 3 come back as rows 1 and 2.
            table.Rows.Insert(1, new DataRow());
            // A leading zero and a 20-digit number must come back exactly as written text.
            table.Rows[0][5] = "007";
            table.Rows[0][10] = "12345678901234567890";
            ExcelHelper.WriteXls(table);

            DataTable read = ExcelHelper.ReadXls(path, DbType.Item);

            Assert.Equal("2.0", read.Version);
            Assert.Equal(TestData.ItemFields, read.FieldNames);
            Assert.Equal("名Attribute", read.ChineseNames[7]);
            Assert.Equal(4, read.RowCount);
            Assert.Equal("007", read.Rows[0][5]);
            Assert.Equal("12345678901234567890", read.Rows[0][10]);
            // The test expects the cell at sheet row 5, column 5 to be written as a Numeric cell.
            using (var file = File.OpenRead(path))
                Assert.Equal(NPOI.SS.UserModel.CellType.Numeric, new HSSFWorkbook(file).GetSheetAt(0).GetRow(5).GetCell(5).CellType);
            Assert.Equal("屠龙", read.Rows[2][1]);
            Assert.Equal(table.Rows[3][7], read.Rows[2][7]);
            Assert.Equal("20#10", read.Rows[0][11]);
            // A freshly read table starts unmodified.
            Assert.False(read.IsModified);
        }

        [Fact]
        public void TableWithoutHeaderRowsHasNoColumns()
        {
            string path = Path.Combine(TestData.NewDir(), "short.xls");
            var workbook = new HSSFWorkbook();
            var sheet = workbook.CreateSheet("Sheet1");
            // Only two rows are written, too few for the header rows, so the reader leaves
            // FieldNames null and reports no columns.
            sheet.CreateRow(0).CreateCell(0).SetCellValue("1.0");
            sheet.CreateRow(1).CreateCell(0).SetCellValue("编号");
            using (var fs = File.Create(path)) workbook.Write(fs);

            DataTable read = ExcelHelper.ReadXls(path, DbType.Magic);

            Assert.Null(read.FieldNames);
            Assert.Equal(0, read.ColumnCount);
        }

        [Fact]
        public void BackupCopiesTheFileAndReplacesAnOlderBackup()
        {
            string path = Path.Combine(TestData.NewDir(), "cfg_magic.xls");
            File.WriteAllText(path, "old");
            File.WriteAllText(path + ".bak", "older");

            ExcelHelper.BackupFile(path);
            // The second call names a file that does not exist and must create no backup.
            ExcelHelper.BackupFile(path + ".missing");

            // The existing .bak is overwritten with the file's current content.
            Assert.Equal("old", File.ReadAllText(path + ".bak"));
            Assert.False(File.Exists(path + ".missing.bak"));
        }
    }

    public class MappingConfigTests
    {
        [Fact]
        public void AttributeParseSkipsBadEntriesAndEncodeSortsAndDropsZero()
        {
            // The empty entry, "bad" and "3#x#1" are skipped. "9#3#12" is still read, and because
            // it comes later it replaces id 3's value 10 with 12.
            var parsed = MappingConfig.ParseAttribute("3#1#50|3#3#10||bad|3#x#1|9#3#12");
            Assert.Equal(new Dictionary<int, string> { { 1, "50" }, { 3, "12" } }, parsed);

            // Encoding sorts by id and drops the "0" and blank values, giving "3#3#5|3#4#40".
            var attrs = new Dictionary<int, string> { { 4, "40" }, { 3, "5" }, { 5, "0" }, { 6, " " } };
            Assert.Equal("3#3#5|3#4#40", MappingConfig.EncodeAttribute(attrs));
            Assert.Equal("", MappingConfig.EncodeAttribute(new Dictionary<int, string>()));
        }

        [Fact]
        public void ArticleParseKeepsNumbersAndEncodeSorts()
        {
            // Non-numbers are dropped and spaces around numbers are accepted; duplicates and their
            // order are kept.
            Assert.Equal(new List<int> { 2, 5, 2 }, MappingConfig.ParseArticle("2| 5|x|2"));
            Assert.Empty(MappingConfig.ParseArticle(""));
            Assert.Equal("2|5|7", MappingConfig.EncodeArticle(new List<int> { 7, 2, 5 }));
            Assert.Equal("", MappingConfig.EncodeArticle(new List<int>()));
        }

        [Fact]
        public void CategoryNamesFollowStdModeLists()
        {
            Assert.Equal("武器", MappingConfig.GetCategoryName(6));
            Assert.Equal("手镯", MappingConfig.GetCategoryName(26));
            // StdMode 100 to 111 map to 生肖1 to 生肖12. Values without an entry, such as 99 and -1,
            // fall back to 杂物.
            Assert.Equal("生肖1", MappingConfig.GetCategoryName(100));
            Assert.Equal("生肖12", MappingConfig.GetCategoryName(111));
            Assert.Equal("杂物", MappingConfig.GetCategoryName(99));
            Assert.Equal("杂物", MappingConfig.GetCategoryName(-1));
        }
    }
}
