using System;
using System.IO;
using System.Reflection;
using System.Threading;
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
        /// <summary>
        /// A workbook whose last row holds ID 42 gives 43 as the next ID, and the new record lands
        /// in row 4 without touching row 3.
        /// </summary>
        [Fact]
        public void NextIdFollowsTheLastRowAndNewRowGoesBelowIt()
        {
            // A fresh folder per test, so tests running together never share a workbook.
            string strFolder = Path.Combine(Path.GetTempPath(), "cbs-excel-" + Guid.NewGuid().ToString("N"));
            string strBook = strFolder + "/Agent/HistoryBuildInfo/GlassBuildInfo.xlsx";
            Directory.CreateDirectory(Path.GetDirectoryName(strBook));
            // The checkout folder is static and shared by every form in the process, so each test
            // sets its own.
            m_fmServer.strCheckoutFolderPathV2 = strFolder;
            m_fmServer form = new m_fmServer();
            // No workbook yet: the open fails, and the failure stays inside (ID 0).
            Assert.Equal(0, form.viGetExcelID("Agent"));
            using (XLWorkbook book = new XLWorkbook())
            {
                IXLWorksheet sheet = book.AddWorksheet("Sheet1");
                sheet.Cell(1, 1).Value = "ProjectID";
                sheet.Cell(1, 2).Value = "Chip";
                sheet.Cell(2, 1).Value = 41;
                // Row 2's 41 is there to show the next ID comes from the last row (42), not the
                // first.
                sheet.Cell(3, 1).Value = 42;
                // Read back after the write to show the existing row keeps its value.
                sheet.Cell(3, 2).Value = "9881H";
                book.SaveAs(strBook);
            }

            Assert.Equal(43, form.viGetExcelID("Agent"));
            Assert.True(form.boWriteExcelData("Agent", new[] { "43", "9882" }));

            using (XLWorkbook book = new XLWorkbook(strBook))
            {
                IXLWorksheet sheet = book.Worksheet(1);
                // One row below the earlier last row, with no gap.
                Assert.Equal(4, sheet.LastRowUsed().RowNumber());
                Assert.Equal("43", sheet.Cell(4, 1).GetString());
                Assert.Equal("9882", sheet.Cell(4, 2).GetString());
                Assert.Equal("9881H", sheet.Cell(3, 2).GetString());
            }
            Directory.Delete(strFolder, true);
        }

        /// <summary>
        /// A history commit (110) that throws, here for a workbook outside a working copy, leaves
        /// the commit mutex free for the next commit or folder creation on another thread.
        /// </summary>
        [Fact]
        public void FailedHistoryCommitReleasesTheCommitMutex()
        {
            string strFolder = Path.Combine(Path.GetTempPath(), "cbs-excel-" + Guid.NewGuid().ToString("N"));
            // A plain folder, not a working copy, so the commit step throws.
            string strBook = strFolder + "/Others/OthersBuildInfo.xlsx";
            Directory.CreateDirectory(Path.GetDirectoryName(strBook));
            using (XLWorkbook book = new XLWorkbook())
            {
                book.AddWorksheet("Sheet1").Cell(1, 1).Value = "ProjectID";
                book.SaveAs(strBook);
            }
            m_fmServer.strCheckoutFolderPathV2 = strFolder;
            m_fmServer form = new m_fmServer();

            // Any exception type passes; only the mutex state after it matters here.
            Assert.ThrowsAny<Exception>(() => form.boWriteAndCommitExcel("Others", new[] { "1", "9881H" }));

            bool boFree = false;
            // A mutex is owned per thread, and the owning thread may acquire it again, so only
            // another thread shows it was released. After 2000 ms with no release, boFree stays
            // false. It is released again because the mutex is static and later tests need it.
            Thread other = new Thread(() => { boFree = m_fmServer.mutexServerCommit.WaitOne(2000); if (boFree) m_fmServer.mutexServerCommit.ReleaseMutex(); });
            other.Start();
            other.Join();
            Assert.True(boFree);
            Directory.Delete(strFolder, true);
        }

        /// <summary>A local repository and its working copy, the program's checkout folder.</summary>
        static string NewWorkingCopy()
        {
            string strFolder = Path.Combine(Path.GetTempPath(), "cbs-excel-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(strFolder);
            SvnCommitTests.Run("svnadmin", "create", strFolder + "/repo");
            SvnCommitTests.Run("svn", "checkout", "-q", "file://" + strFolder + "/repo", strFolder + "/wc");
            m_fmServer.strCheckoutFolderPathV2 = strFolder + "/wc";
            // The parent folder is returned so one delete removes both the repository and the
            // working copy.
            return strFolder;
        }

        /// <summary>
        /// A main server's own history write (vbOpenInfoToExcel) that stops part way, here on a
        /// DDI mode too short for its column, leaves the earlier record of the address in place,
        /// and an ID read from a last row with no ID reports the failure.
        /// </summary>
        [Fact]
        public void FailedWriteKeepsTheEarlierRecordAndFailedReadIsReported()
        {
            string strFolder = NewWorkingCopy();
            string strBook = strFolder + "/wc/Agent/HistoryBuildInfo/GlassBuildInfo.xlsx";
            m_fmServer form = new m_fmServer();
            // Both binding flags are given, so this works whatever the field's visibility.
            Action<string, object> set = (strName, value) => typeof(m_fmServer).GetField(strName, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public).SetValue(form, value);
            set("strSVNType", "Agent");
            set("strDDIMode", "LH");
            form.strCommitPath = m_fmServer.strCheckoutFolderPathV2 + "\\Agent\\P1";
            // Row 2 is given the address this form will write, so it counts as the earlier record.
            string strAddress = typeof(m_fmServer).GetField("strSVNTargerPath", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public).GetValue(form) + "/Agent/P1";
            Directory.CreateDirectory(Path.GetDirectoryName(strBook));
            using (XLWorkbook book = new XLWorkbook())
            {
                IXLWorksheet sheet = book.AddWorksheet("Sheet1");
                sheet.Cell(1, 1).Value = "ID";
                sheet.Cell(1, 2).Value = "SVN Address";
                sheet.Cell(2, 1).Value = 7;
                sheet.Cell(2, 2).Value = strAddress;
                book.SaveAs(strBook);
            }
            SvnCommitTests.Run("svn", "add", "-q", "--force", strFolder + "/wc/Agent");
            // The workbook is committed first so the write works on a versioned file.
            SvnCommitTests.Run("svn", "commit", "-q", "-m", "sheet", strFolder + "/wc");
            MethodInfo open = typeof(m_fmServer).GetMethod("vbOpenInfoToExcel", BindingFlags.Instance | BindingFlags.NonPublic);

            // Invoke returns the method's bool boxed, hence the comparison with false further
            // down.
            object written = open.Invoke(form, new object[] { true });
            using (XLWorkbook book = new XLWorkbook(strBook))
            {
                // Still two rows: the earlier record was not removed and nothing was appended.
                Assert.Equal(2, book.Worksheet(1).LastRowUsed().RowNumber());
                Assert.Equal(strAddress, book.Worksheet(1).Cell(2, 2).GetString());
                // Row 3 has an address but no ID, so it is the last row the next ID read meets.
                book.Worksheet(1).Cell(3, 2).Value = "no ID";
                book.Save();
            }
            Assert.Equal(false, written);
            // This time the call reads the ID from that last row and must report failure.
            Assert.Equal(false, open.Invoke(form, new object[] { false }));
            Directory.Delete(strFolder, true);
        }

        /// <summary>
        /// The rows of the SVN address svn://x go, in the 07 DELETE (vbSetExcelProjectInfo) and in
        /// the write's removal of the earlier record (vbDelExcelTableFW), and no other row.
        /// </summary>
        [Fact]
        public void DeleteRemovesEveryRowOfTheAddressAndNoOther()
        {
            string strFolder = NewWorkingCopy();
            string strBook = strFolder + "/wc/Agent/HistoryBuildInfo/GlassBuildInfo.xlsx";
            // The data root is static; it is restored at the end for other tests.
            string strDataRoot = m_fmServer.strDataRootPath;
            m_fmServer.strDataRootPath = strFolder;
            Directory.CreateDirectory(strFolder + "/SetProject");
            m_fmServer form = new m_fmServer();
            MethodInfo setProject = typeof(m_fmServer).GetMethod("vbSetExcelProjectInfo", BindingFlags.Instance | BindingFlags.NonPublic);
            MethodInfo delTable = typeof(m_fmServer).GetMethod("vbDelExcelTableFW", BindingFlags.Instance | BindingFlags.NonPublic);
            // Each delete path runs on a freshly written and committed workbook with the same
            // rows.
            foreach (Func<bool> delete in new Func<bool>[] {
                () => (bool)setProject.Invoke(form, new object[] { new[] { "DELETE", "gone", "TDDI", "External", "svn://x", "p" }, new string[0], Enum.Parse(setProject.GetParameters()[2].ParameterType, "DELETE") }),
                () => (bool)delTable.Invoke(form, new object[] { new[] { "ADMIN01", "Glass", "svn://x" }, false }) })
            {
                Directory.CreateDirectory(Path.GetDirectoryName(strBook));
                using (XLWorkbook book = new XLWorkbook())
                {
                    IXLWorksheet sheet = book.AddWorksheet("Sheet1");
                    sheet.Cell(1, 1).Value = "ProjectName";
                    sheet.Cell(1, 2).Value = "SVN Address";
                    string[] rows = { "A", "svn://a", "B", "svn://x", "C", "svn://x", "D", "svn://d" };
                    for (int i = 0; i < rows.Length; i++)
                        sheet.Cell(2 + i / 2, 1 + i % 2).Value = rows[i];
                    book.SaveAs(strBook);
                }
                SvnCommitTests.Run("svn", "add", "-q", "--force", strFolder + "/wc/Agent");
                SvnCommitTests.Run("svn", "commit", "-q", "-m", "sheet", strFolder + "/wc");

                Assert.True(delete());

                using (XLWorkbook book = new XLWorkbook(strBook))
                {
                    IXLWorksheet sheet = book.Worksheet(1);
                    Assert.Equal(3, sheet.LastRowUsed().RowNumber());
                    Assert.Equal("A", sheet.Cell(2, 1).GetString());
                    Assert.Equal("D", sheet.Cell(3, 1).GetString());
                }
            }
            m_fmServer.strDataRootPath = strDataRoot;
            Directory.Delete(strFolder, true);
        }
    }
}
