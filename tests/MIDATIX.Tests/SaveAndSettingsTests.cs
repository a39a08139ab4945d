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
            var path = Path.GetTempFileName();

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
                Assert.Null(sheet.GetRow(3));
            }
            File.Delete(path);
        }

        [Fact]
        public void LanguageIsKeptInConfigAndOtherSettingsStay()
        {
            var path = Path.GetTempFileName();
            File.Copy("Config.xml", path, true);

            XmlHelper.Updata(path, "Setting/Language", "2");

            var doc = XmlHelper.Loadpath(path);
            Assert.Equal("2", doc.SelectSingleNode("Setting/Language").InnerText);
            Assert.Equal("false", doc.SelectSingleNode("Setting/EnableLogo").InnerText);
            Assert.Equal("", doc.SelectSingleNode("Setting/CompanyName").InnerText);

            var before = File.ReadAllBytes(path);
            XmlHelper.Updata(path, "Setting/Missing", "0");
            Assert.Equal(before, File.ReadAllBytes(path));
            File.Delete(path);
        }
    }
}
