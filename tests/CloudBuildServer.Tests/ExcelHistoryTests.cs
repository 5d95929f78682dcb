using System;
using System.IO;
using ClosedXML.Excel;
using TCPServer;
using Xunit;

namespace CloudBuildServer.Tests
{
    /// <summary>
    /// The build history workbook of a task type (m_fmServer.viGetExcelID, boWriteExcelData) as the
    /// program opens, reads and saves it through its Excel objects.
    /// </summary>
    public class ExcelHistoryTests
    {
        [Fact]
        public void NextIdFollowsTheLastRowAndNewRowGoesBelowIt()
        {
            string strFolder = Path.Combine(Path.GetTempPath(), "cbs-excel-" + Guid.NewGuid().ToString("N"));
            string strBook = strFolder + "/Agent/HistoryBuildInfo/GlassBuildInfo.xlsx";
            Directory.CreateDirectory(Path.GetDirectoryName(strBook));
            using (XLWorkbook book = new XLWorkbook())
            {
                IXLWorksheet sheet = book.AddWorksheet("Sheet1");
                sheet.Cell(1, 1).Value = "ProjectID";
                sheet.Cell(1, 2).Value = "Chip";
                sheet.Cell(2, 1).Value = 41;
                sheet.Cell(3, 1).Value = 42;
                sheet.Cell(3, 2).Value = "9881H";
                book.SaveAs(strBook);
            }
            m_fmServer.strCheckoutFolderPathV2 = strFolder;
            m_fmServer form = new m_fmServer();

            Assert.Equal(43, form.viGetExcelID("Agent"));
            Assert.True(form.boWriteExcelData("Agent", new[] { "43", "9882" }));

            using (XLWorkbook book = new XLWorkbook(strBook))
            {
                IXLWorksheet sheet = book.Worksheet(1);
                Assert.Equal(4, sheet.LastRowUsed().RowNumber());
                Assert.Equal("43", sheet.Cell(4, 1).GetString());
                Assert.Equal("9882", sheet.Cell(4, 2).GetString());
                Assert.Equal("9881H", sheet.Cell(3, 2).GetString());
            }
            Directory.Delete(strFolder, true);
        }
    }
}
