/*
 * Writes DataTable contents into legacy .xls workbooks with NPOI in two ways. The template path
 * loads an existing workbook, fills its first sheet from a given row, and saves it under a new
 * name. The generated path builds a fresh workbook with a title row, bold column headers, widths
 * sized to the data and cells typed by column type, starting a new sheet when the Excel 97 row
 * limit is reached. Small helpers address single cells by "A1"-style references to set text or
 * font colour in sheets that already contain those cells.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Data;
using System.IO;
using System.Windows.Forms;
using NPOI.SS;
using NPOI.SS.UserModel;
using NPOI.HSSF.UserModel;
using NPOI.HPSF;
using NPOI.POIFS.FileSystem;
using NPOI.Util;
using HorizontalAlignment = NPOI.SS.UserModel.HorizontalAlignment;

namespace MIDATIX
{
    class ExcelHelper
    {

        /// <summary>
        /// Load, fill and save run in sequence, and any failure in them (missing template,
        /// non-numeric value, locked output file) ends up in a message box instead of being thrown
        /// to the caller.
        /// </summary>
        public static void ExportExcelByTemple(DataTable dtSource, string strFileName, string templetPath, int rowHeight, int startRow)
        {
            try
            {
                HSSFWorkbook hssfworkbook = GetWorkBook(templetPath);
                HSSFSheet sheet = GetSheet(hssfworkbook);
                WriteData(hssfworkbook, sheet, dtSource, rowHeight, startRow);

                SaveData(hssfworkbook, strFileName);
            }
            catch (Exception E)
            {
                MessageBox.Show(E.Message);
            }

        }

        //设置单元格值
        public static void SetCellValue(string cellPos, ISheet sheet, string value) //"A1"
        {
            if (string.IsNullOrEmpty(cellPos)) return;
            // The column is taken from the first character only, so references work for columns A
            // to Z; for "C12", 'C' - 65 gives column 2 and row 12 becomes row index 11.
            char col = System.Convert.ToChar(cellPos.Substring(0, 1));
            int row = Convert.ToInt32(cellPos.Substring(1));
            int tCol = col - 65;  //列号从0开始计数
            // The row and cell must already exist in the sheet, as in a template, because GetRow
            // and GetCell do not create them.
            ICell cell = sheet.GetRow(row - 1).GetCell(tCol); //sheet.GetRow从0开始计数
            cell.SetCellValue(value);//null,""也可以，用于清除原有文件
        }

        public static void SetCellFontColor(string cellPos, HSSFWorkbook workbook, ISheet sheet, short color)
        {
            if (string.IsNullOrEmpty(cellPos)) return;
            char col = System.Convert.ToChar(cellPos.Substring(0, 1));
            int row = Convert.ToInt32(cellPos.Substring(1));
            int tCol = col - 65;  //列号从0开始计数
            ICell cell = sheet.GetRow(row - 1).GetCell(tCol); //sheet.GetRow从0开始计数
            // Each call creates a new workbook style, so the cell loses whatever style it had and
            // ends up centred in 11-point Times New Roman in the given colour.
            cell.CellStyle = workbook.CreateCellStyle();
            ICellStyle style = cell.CellStyle;
            IFont font1 = workbook.CreateFont();
            font1.Color = color;
            font1.FontName = "Times New Roman";
            font1.FontHeightInPoints = 11;
            style.SetFont(font1);


            style.Alignment = HorizontalAlignment.Center;    //文本水平居中
            style.VerticalAlignment = VerticalAlignment.Center;  //文本垂直居中
        }

        //cell转位置
        private List<int> GetCellPos(string cell)
        {
            char col = System.Convert.ToChar(cell.Substring(0, 1));
            int row = Convert.ToInt32(cell.Substring(1));
            int tCol = col - 65;  //列号从0开始计数

            List<int> temp = new List<int>();
            temp.Add(tCol);
            temp.Add(row);
            return temp ;
        }

        //获得excel工作簿
        public static HSSFWorkbook GetWorkBook(string templetPath)
        {
            //把xls文件读入workbook变量，注意前面excel的类型对应
            FileStream file = new FileStream(templetPath, FileMode.Open, FileAccess.Read);
            // HSSFWorkbook reads the binary .xls format only; the template must be an Excel
            // 97-2003 file.
            HSSFWorkbook hssfworkbook = new HSSFWorkbook(file);
            return hssfworkbook;
        }

        //从workbook变量中获得要处理的excel页
        private static HSSFSheet GetSheet(HSSFWorkbook workbook)
        {
            // Only the first sheet of the template is filled.
            return (HSSFSheet)workbook.GetSheetAt(0);
        }

        //写入数据
        private static void WriteData(HSSFWorkbook workbook, HSSFSheet sheet, DataTable dtSource, int rowHeight, int startRow)
        {
            HSSFRow dataRow;
            ICellStyle cellStyle = workbook.CreateCellStyle();

            cellStyle.Alignment = HorizontalAlignment.Center;    //文本水平居中
            cellStyle.VerticalAlignment = VerticalAlignment.Center;  //文本垂直居中

            for (int i = 0; i < dtSource.Rows.Count; i++)
            {
                // startRow is 1-based: with startRow 3, DataTable row 0 goes to sheet row index 2.
                // CreateRow replaces any template row already at that index.
                dataRow = (HSSFRow)sheet.CreateRow(i + startRow - 1);
                // Row height is set in twentieths of a point, so a rowHeight of 15 points becomes
                // 300.
                dataRow.Height = (short)(rowHeight * 20);
                for (int j = 0; j < dtSource.Columns.Count; j++)//EXCEL中的列（总）
                {
                    ICell cell = dataRow.CreateCell(j);
                    cell.CellStyle = cellStyle;
                    object temp = dtSource.Rows[i][j];  //DATATABLE中的列（不总）
                    // Columns 0 and 5 are always written as text; every other column must hold a
                    // number or the literal "N/A".
                    if (j == 0 || j == 5)
                    {
                        cell.SetCellValue(temp.ToString());
                    }
                    else
                    {
                        if (temp.ToString() != "N/A")
                        {
                            cell.SetCellValue(Convert.ToDouble(temp));
                        }
                        else
                        {
                            cell.SetCellValue(temp.ToString());
                        }
                    }
                }
            }
        }
        //保存文件
        public static void SaveData(HSSFWorkbook workbook, string strFileName)
        {
            // FileMode.Create overwrites an existing file at strFileName.
            using (FileStream fs = new FileStream(strFileName, FileMode.Create, FileAccess.ReadWrite))//新保存的文件位置
            {
                workbook.Write(fs);
            }
        }

        /// <summary>
        /// 将DataTable数据导入到excel中
        /// </summary>
        /// <param name="dtSource">要导入的数据</param>
        /// <param name="strHeaderText">表头文本</param>
        /// <param name="strFileName">保存位置</param>
        public static void DataTableToExcel(DataTable dtSource, string strHeaderText, string strFileName)
        {
            // The whole workbook is built in memory first and only then written to disk.
            using (MemoryStream ms = DataTableToExcel(dtSource, strHeaderText))
            {
                using (FileStream fs = new FileStream(strFileName, FileMode.Create, FileAccess.ReadWrite))
                {
                    // ToArray copies the full stream content regardless of its current position.
                    byte[] data = ms.ToArray();
                    fs.Write(data, 0, data.Length);
                    fs.Flush();
                }
            }
        }


        /// <summary>
        /// DataTable导出到Excel的MemoryStream
        /// </summary>
        /// <param name="dtSource">DataTable数据源</param>
        /// <param name="strHeaderText">内嵌表头文本</param>
        public static MemoryStream DataTableToExcel(DataTable dtSource, string strHeaderText)
        {
            // Layout per sheet: a title row at index 0 when header text is given, the column-name
            // row after it, then one data row per DataTable row.
            HSSFWorkbook workbook = new HSSFWorkbook();
            HSSFSheet sheet = (HSSFSheet)workbook.CreateSheet();
            {
                // Summary properties are fixed placeholder values and do not depend on the data.
                DocumentSummaryInformation dsi = PropertySetFactory.CreateDocumentSummaryInformation();
                dsi.Company = "NPOI";
                workbook.DocumentSummaryInformation = dsi;

                SummaryInformation si = PropertySetFactory.CreateSummaryInformation();
                si.Author = "文件作者信息"; //填加xls文件作者信息
                si.ApplicationName = "创建程序信息"; //填加xls文件创建程序信息
                si.LastAuthor = "最后保存者信息"; //填加xls文件最后保存者信息
                si.Comments = "作者信息"; //填加xls文件作者信息
                si.Title = "标题信息"; //填加xls文件标题信息
                si.Subject = "主题信息";//填加文件主题信息
                si.CreateDateTime = DateTime.Now;
                workbook.SummaryInformation = si;
            }

            HSSFCellStyle dateStyle = (HSSFCellStyle)workbook.CreateCellStyle();
            HSSFDataFormat format = (HSSFDataFormat)workbook.CreateDataFormat();
            // Only DateTime columns get this style, so dates show as year-month-day instead of a
            // serial number.
            dateStyle.DataFormat = format.GetFormat("yyyy-mm-dd");

            //取得列宽
            int[] arrColWidth = new int[dtSource.Columns.Count];
            foreach (DataColumn item in dtSource.Columns)
            {
                // Width is measured in code page 936 bytes, in which a Chinese character takes two
                // bytes and an ASCII character one, so wide text gets a wider column; the loop
                // below raises each width to its longest cell text.
                arrColWidth[item.Ordinal] = Encoding.GetEncoding(936).GetBytes(item.ColumnName).Length;
            }
            for (int i = 0; i < dtSource.Rows.Count; i++)
            {
                for (int j = 0; j < dtSource.Columns.Count; j++)
                {
                    int intTemp = Encoding.GetEncoding(936).GetBytes(dtSource.Rows[i][j].ToString()).Length;
                    if (intTemp > arrColWidth[j])
                    {
                        arrColWidth[j] = intTemp;
                    }
                }
            }
            int rowIndex = 0;

            // cellStyle1 is the style given to every data cell; cellStyle2 is created but not
            // assigned to any cell.
            HSSFCellStyle cellStyle1 = (HSSFCellStyle)workbook.CreateCellStyle();
            cellStyle1.Alignment = HorizontalAlignment.Center;    //文本水平居中
            HSSFFont font1 = (HSSFFont)workbook.CreateFont();
            font1.FontHeightInPoints = 11;
            font1.FontName = "Times New Roman";

            HSSFCellStyle cellStyle2 = (HSSFCellStyle)workbook.CreateCellStyle();
            cellStyle2.Alignment = HorizontalAlignment.Center;    //文本水平居中
            cellStyle2.VerticalAlignment = VerticalAlignment.Center;  //文本垂直居中

            cellStyle1.SetFont(font1);

            foreach (DataRow row in dtSource.Rows)
            {
                #region 新建表，填充表头，填充列头，样式
                // A header block is written before the first data row and again whenever rowIndex
                // reaches the last row index allowed in an Excel 97 sheet, at which point a new
                // sheet is started.
                if (rowIndex == SpreadsheetVersion.EXCEL97.LastRowIndex || rowIndex == 0)
                {
                    if (rowIndex != 0)
                    {
                        sheet = (HSSFSheet)workbook.CreateSheet();
                    }

                    #region 表头及样式
                    {
                        // The title cell spans only column 0; no cells are merged.
                        HSSFRow headerRow = (HSSFRow)sheet.CreateRow(0);
                        headerRow.HeightInPoints = 25;
                        headerRow.CreateCell(0).SetCellValue(strHeaderText);

                        HSSFCellStyle headStyle = (HSSFCellStyle)workbook.CreateCellStyle();
                        HSSFFont font = (HSSFFont)workbook.CreateFont();
                        font.FontHeightInPoints = 20;
                        font.Boldweight = (short)FontBoldWeight.Bold;
                        font.FontName = "Times New Roman";
                        headStyle.SetFont(font);
                        headerRow.GetCell(0).CellStyle = headStyle;
                    }
                    #endregion


                    #region 列头及样式
                    {
                        // With empty header text the column names are written at row index 0,
                        // replacing the title row just created; otherwise they go to row index 1.
                        HSSFRow headerRow = (HSSFRow)sheet.CreateRow(string.IsNullOrEmpty(strHeaderText) ? 0 : 1);
                        HSSFCellStyle headStyle = (HSSFCellStyle)workbook.CreateCellStyle();
                        headStyle.Alignment = HorizontalAlignment.Center;    //文本水平居中
                        HSSFFont font = (HSSFFont)workbook.CreateFont();
                        font.FontHeightInPoints = 11;
                        font.Boldweight = (short)FontBoldWeight.Bold; //表头文本加粗
                        //文本垂直水平居中
                        HSSFCellStyle cellStyle = (HSSFCellStyle)workbook.CreateCellStyle();
                        cellStyle.Alignment = HorizontalAlignment.Center;    //文本水平居中
                        cellStyle.VerticalAlignment = VerticalAlignment.Center;  //文本垂直居中


                        font.FontName = "Times New Roman";
                        headStyle.SetFont(font);

                        foreach (DataColumn column in dtSource.Columns)
                        {
                            // Each column is set to its measured width plus 4 characters;
                            // SetColumnWidth takes units of 1/256 character, so a width of 6
                            // becomes (6 + 4) * 256 = 2560.
                            headerRow.CreateCell(column.Ordinal).SetCellValue(column.ColumnName);
                            headerRow.GetCell(column.Ordinal).CellStyle = headStyle;
                            //设置列宽
                            sheet.SetColumnWidth(column.Ordinal, (arrColWidth[column.Ordinal] + 4) * 256);
                        }
                    }
                    #endregion

                    // Data starts right after the header rows: index 2 with a title, index 1
                    // without.
                    rowIndex = sheet.LastRowNum + 1;
                }
                #endregion

                #region 填充内容
                HSSFRow dataRow = (HSSFRow)sheet.CreateRow(rowIndex);

                foreach (DataColumn column in dtSource.Columns)
                {
                    HSSFCell newCell = (HSSFCell)dataRow.CreateCell(column.Ordinal);

                    // The style is set before the type switch so that DateTime cells can replace
                    // it with the date style.
                    dataRow.GetCell(column.Ordinal).CellStyle = cellStyle1;

                    string drValue = row[column].ToString();
                    // Every value is turned into a string and parsed back into its column type; a
                    // failed parse leaves the default of that type (DateTime.MinValue, false or 0)
                    // in the cell.
                    switch (column.DataType.ToString())
                    {
                        case "System.String":
                            newCell.SetCellValue(drValue);
                            break;
                        case "System.DateTime":
                            DateTime dateV;
                            DateTime.TryParse(drValue, out dateV);
                            newCell.SetCellValue(dateV);
                            newCell.CellStyle = dateStyle;
                            break;
                        case "System.Boolean":
                            bool boolV = false;
                            bool.TryParse(drValue, out boolV);
                            newCell.SetCellValue(boolV);
                            break;
                        case "System.Int16":
                        case "System.Int32":
                        case "System.Int64":
                        case "System.Byte":
                            int intV = 0;
                            // Int16, Int32, Int64 and Byte columns are all parsed as int.
                            int.TryParse(drValue, out intV);
                            newCell.SetCellValue(intV);
                            break;
                        case "System.Decimal":
                        case "System.Double":
                            double doubV = 0;
                            double.TryParse(drValue, out doubV);
                            newCell.SetCellValue(doubV);
                            break;
                        case "System.DBNull":
                            newCell.SetCellValue("");
                            break;
                        default:
                            // Columns of any type not listed above are written as empty cells.
                            newCell.SetCellValue("");
                            break;
                    }

                }
                #endregion

                rowIndex++;
            }
            MemoryStream ms = new MemoryStream();
            workbook.Write(ms);
            ms.Flush();
            // The position is reset so a caller can read the workbook from the start of the
            // returned stream.
            ms.Position = 0;

            return ms;
        }
    }
}
