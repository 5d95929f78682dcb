using System;
using System.Data;
using System.IO;
using System.Linq;
using ClosedXML.Excel;
using Global;
using Xunit;

namespace CloudBuildServer.Tests
{
    public class ToolTests
    {
        // The fail mails quote this text: the compiler's error lines, else the line that stopped
        // the build, as the fail log holds the whole build output followed by that line.
        [Theory]
        [InlineData("make all\na.c:3: error: x undeclared\nb.c:9:2: #error wrong IC\na.c:3: error: x undeclared\nmake: *** [a.o] Error 1",
            "a.c:3: error: x undeclared\nb.c:9:2: #error wrong IC")]
        [InlineData("Merge Hex\nMerge Tool Fail\n", "Merge Tool Fail")]
        [InlineData(null, "")]
        public void BuildErrorCodeFromFailLog(string strLog, string strExpected)
        {
            string strPath = Path.Combine(Path.GetTempPath(), "cbs-fail-" + Guid.NewGuid().ToString("N") + ".txt");
            if (strLog != null)
                File.WriteAllText(strPath, strLog);
            try
            {
                Assert.Equal(strExpected, Tool.vsGetBuildErrorCode(strPath));
            }
            finally
            {
                File.Delete(strPath);
            }
        }

        // The set-project flow (07) finds a project's sheet row as DataTable row + 2, by the
        // "SVN Address" column named in the header row.
        [Fact]
        public void ExcelSheetToDataTable()
        {
            string strPath = Path.Combine(Path.GetTempPath(), "cbs-xlsx-" + Guid.NewGuid().ToString("N") + ".xlsx");
            using (XLWorkbook wb = new XLWorkbook())
            {
                IXLWorksheet ws = wb.AddWorksheet("Sheet1");
                ws.Cell(1, 1).Value = "SVN Address";
                ws.Cell(1, 2).Value = "SVN Address";
                ws.Cell(2, 1).Value = "svn://a";
                ws.Cell(3, 2).Value = 12;
                wb.SaveAs(strPath);
            }
            try
            {
                DataTable dt = Tool.ExcelToDataTable(strPath, "Sheet1", true);

                Assert.Equal(new[] { "SVN Address", "Column2" }, dt.Columns.Cast<DataColumn>().Select(x => x.ColumnName));
                Assert.Equal(new object[] { "svn://a", "", "", "12" }, dt.Rows.Cast<DataRow>().SelectMany(x => x.ItemArray));
                Assert.Equal(3, Tool.ExcelToDataTable(strPath, "Sheet1", false).Rows.Count);
                Assert.Null(Tool.ExcelToDataTable(strPath, "Sheet2", true));
            }
            finally
            {
                File.Delete(strPath);
            }
        }
    }
}
