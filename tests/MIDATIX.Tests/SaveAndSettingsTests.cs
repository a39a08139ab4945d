/*
 * Tests the spreadsheet export and the XML settings helpers against real files and streams. The
 * export tests read the result back with NPOI's HSSF reader and compare it cell by cell. The
 * settings tests write a small XML file, update it through XmlHelper and load it again to check
 * what changed and what stayed the same.
 */
using System.Data;
using System.IO;
using NPOI.HSSF.UserModel;
using Xunit;

namespace MIDATIX.Tests
{
    public class SaveAndSettingsTests
    {
        [Fact]
        public void SavedXlsHoldsColumnNamesThenRecords()
        {
            var table = new DataTable();
            foreach (var name in new[] { "序号", "数据名称", "ONT:1310nm", "数据等级" })
            {
                table.Columns.Add(name);
            }
            table.Rows.Add("1", "TEST0001", "-12.3 (Pass)", "Pass");
            table.Rows.Add("2", "TEST0002", "-30.1 (Fail)", "Fail");
            // GetTempFileName creates an empty file, so the export writes over a path that already
            // exists.
            var path = Path.GetTempFileName();

            // With an empty title, the column names go in row 0 and the records follow directly.
            ExcelHelper.DataTableToExcel(table, "", path);

            using (var file = File.OpenRead(path))
            {
                var sheet = new HSSFWorkbook(file).GetSheetAt(0);
                for (var r = 0; r < 3; r++)
                {
                    for (var c = 0; c < 4; c++)
                    {
                        var expected = r == 0 ? table.Columns[c].ColumnName : table.Rows[r - 1][c].ToString();
                        Assert.Equal(expected, sheet.GetRow(r).GetCell(c).StringCellValue);
                    }
                }
                // The two records fill rows 1 and 2, so row 3 must not exist.
                Assert.Null(sheet.GetRow(3));
            }
            File.Delete(path);
        }

        [Fact]
        public void ExportWithTitleKeepsTitleAboveColumnNamesForManyRows()
        {
            var table = new DataTable();
            table.Columns.Add("DataName");
            for (var i = 0; i < 2500; i++)
            {
                table.Rows.Add("TEST" + i);
            }

            using (var ms = ExcelHelper.DataTableToExcel(table, "Records"))
            {
                var sheet = new HSSFWorkbook(ms).GetSheetAt(0);
                Assert.Equal("Records", sheet.GetRow(0).GetCell(0).StringCellValue);
                Assert.Equal("DataName", sheet.GetRow(1).GetCell(0).StringCellValue);
                // With the title in row 0 and the column names in row 1, record i lands in row i +
                // 2, so the last of 2500 records is in row 2501.
                Assert.Equal("TEST2499", sheet.GetRow(2501).GetCell(0).StringCellValue);
            }
        }

        [Fact]
        public void SavingOverALargerFileLeavesOnlyTheNewWorkbook()
        {
            var path = Path.GetTempFileName();
            // The old file holds 100000 zero bytes, so any old bytes left past the end of the new
            // workbook would show up in the comparison.
            File.WriteAllBytes(path, new byte[100000]);
            var workbook = new HSSFWorkbook();
            workbook.CreateSheet();

            ExcelHelper.SaveData(workbook, path);

            var written = new MemoryStream();
            // The same workbook is written to memory to get the exact bytes the file should hold.
            workbook.Write(written);
            Assert.Equal(written.ToArray(), File.ReadAllBytes(path));
            File.Delete(path);
        }

        [Fact]
        public void KeyedSettingAfterACommentIsUpdatedAndAMissingFileIsReported()
        {
            var path = Path.GetTempFileName();
            // A comment node comes before the add element, so Update has to find the keyed element
            // past a non-element node.
            File.WriteAllText(path, "<Setting><!-- ports --><add key=\"Port\" value=\"COM1\" info=\"\"/></Setting>");

            XmlHelper.Update(path, "Setting", "Port", "COM3", "last");

            var element = (System.Xml.XmlElement) XmlHelper.Loadpath(path).SelectSingleNode("Setting/add");
            Assert.Equal("COM3", element.GetAttribute("value"));
            File.Delete(path);
            // Once the file is deleted, Update throws FileNotFoundException.
            Assert.Throws<FileNotFoundException>(() => XmlHelper.Update(path, "Setting", "Port", "COM4", ""));
        }

        [Fact]
        public void LanguageIsKeptInConfigAndOtherSettingsStay()
        {
            var path = Path.GetTempFileName();
            // Config.xml is read from the test's working directory, and only the copy is changed.
            File.Copy("Config.xml", path, true);

            XmlHelper.Update(path, "Setting/Language", "2");

            var doc = XmlHelper.Loadpath(path);
            Assert.Equal("2", doc.SelectSingleNode("Setting/Language").InnerText);
            Assert.Equal("false", doc.SelectSingleNode("Setting/EnableLogo").InnerText);
            Assert.Equal("", doc.SelectSingleNode("Setting/CompanyName").InnerText);

            var before = File.ReadAllBytes(path);
            // Updating a path that matches no node leaves the file byte for byte as it was.
            XmlHelper.Update(path, "Setting/Missing", "0");
            Assert.Equal(before, File.ReadAllBytes(path));
            File.Delete(path);
        }
    }
}
