/*
 * Appends one build record to a history Excel workbook in the SVN checkout, or reads the last
 * project ID from it to derive the next one. The workbook is chosen from strSVNType and opened
 * through Excel COM interop, and the row after the used range becomes the new row. Before a write,
 * the applicant, sheet name and SVN path are passed to vbDelExcelTableFW, and a failed write is
 * rolled back through vbSVNRevert. The finally block releases the Excel COM objects and quits the
 * Excel process, whether or not an exception occurred.
 */
using System;
using System.Net.Sockets;
using System.Data.SqlClient;
using Newtonsoft.Json.Linq;
using SharpSvn;
using System.Windows.Forms;
using Microsoft.Office.Interop.Excel;
using System.Runtime.InteropServices;
using Microsoft.CSharp.RuntimeBinder;


namespace TCPServer
{
    public partial class m_fmServer : Form
    {
        /// <summary>
        /// Returns false when any step throws, including opening an empty path when strSVNType
        /// matches none of the three types. boWrite chooses between writing a row and reading the
        /// next project ID into strProjectID.
        /// </summary>
        private bool vbOpenInfoToExcel(bool boWrite)
        {
            bool boResult = true;
            string strExcelFilePath = "";
            string strWorkSheetName = "";
            vfPrintLog("vfOpenInfoToExcel : " + boWrite.ToString());
            // Agent and the two customer types also get a worksheet name. "Others" leaves it
            // empty, so the removal call and the revert are both skipped for it.
            if (strSVNType == "Agent")
            {
                strExcelFilePath = strCheckoutFolderPathV2 + "\\" + "Agent" + "\\" + "HistoryBuildInfo" + "\\" + "GlassBuildInfo.xlsx";
                strWorkSheetName = "Glass";
            }
            else if (strSVNType == "GeneralCustomer" || strSVNType == "ImportantCustomer")
            {
                strExcelFilePath = strCheckoutFolderPathV2 + "\\Internal\\HistoryBuildInfo\\InternalBuildInfo.xlsx";
                strWorkSheetName = "Internal";
            }
            else if (strSVNType == "Others")
            {
                strExcelFilePath = strCheckoutFolderPathV2 + "\\Others\\OthersBuildInfo.xlsx";
            }

            if (boWrite && strWorkSheetName != "")
            {
                string[] strName = new string[3];
                strName[0] = strApplicant;
                strName[1] = strWorkSheetName;
                // Maps the commit path from the local checkout folder to the SVN target path with
                // forward slashes, so a path like <checkout>\A\b.hex becomes <target>/A/b.hex. The
                // Agent and customer rows later store the same string in column 12 or 16.
                strName[2] = strCommitPath.Replace(strCheckoutFolderPathV2, strSVNTargerPath).Replace("\\", "/");

                vbDelExcelTableFW(strName, false);
            }

            vfPrintLog("strExcelFilePath : " + strExcelFilePath);
            Microsoft.Office.Interop.Excel.Application excelApp = null;//Excel程式
            Workbook excelWorkbook = null;//Excel活頁簿
            _Worksheet excelWorksheet = null;//Excel worksheet
            Range rng = null;
            try
            {
                //Excel程式初始化
                excelApp = new Microsoft.Office.Interop.Excel.Application();

                //開啟Excel檔案
                excelWorkbook = excelApp.Workbooks.Open(strExcelFilePath);
                vfPrintLog("excelWorkbook.Sheets : " + excelWorkbook.Sheets.Count);
                // Always takes the first sheet; strWorkSheetName only feeds vbDelExcelTableFW.
                excelWorksheet = excelWorkbook.Sheets[1];

                rng = excelWorksheet.UsedRange;
                int inRowCount = rng.Rows.Count;  //获取行总数

                // Cells on a Range index from the range's top-left corner. So a used range that
                // starts at row 1 and holds a header plus 5 records gives inRowCount 6, and the
                // new record goes to row 7.
                int inRowIndex = inRowCount + 1;  //写入列数
                vfPrintLog("inRowCount : " + inRowCount);
                vfPrintLog("inRowIndex : " + inRowIndex);
                if (boWrite)
                {
                    vfPrintLog("boWrite");
                    //數據寫入(指定位置)
                    rng.Cells[inRowIndex, 1].Value = strProjectID;

                    if (strSVNType == "Agent")
                    {
                        rng.Cells[inRowIndex, 2].Value = strChip;
                        rng.Cells[inRowIndex, 3].Value = strGlassSize.Replace("_", ".");
                        rng.Cells[inRowIndex, 4].Value = strGlassFactory;
                        rng.Cells[inRowIndex, 5].Value = strGlassModel;
                        rng.Cells[inRowIndex, 6].Value = strNotchType;
                        if (strInterface == "SPI") rng.Cells[inRowIndex, 7].Value = "N";
                        else rng.Cells[inRowIndex, 7].Value = "Y";
                        // Takes the fifth character of the DDI mode, so "LongH" gives "H". A mode
                        // shorter than five characters throws, and the method returns false.
                        rng.Cells[inRowIndex, 8].Value = strDDIMode.Substring(4, 1);
                        rng.Cells[inRowIndex, 9].Value = strFWCoreVersion;
                        rng.Cells[inRowIndex, 10].Value = strFWRevision;
                        // The timestamp is the local time at the moment of writing.
                        rng.Cells[inRowIndex, 11].Value = DateTime.Now.ToString("yyyy/MM/dd HH:mm");
                        rng.Cells[inRowIndex, 12].Value = strCommitPath.Replace(strCheckoutFolderPathV2, strSVNTargerPath).Replace("\\", "/");
                        rng.Cells[inRowIndex, 13].Value = strCommitRevision;
                        rng.Cells[inRowIndex, 14].Value = strApplicant;
                        rng.Cells[inRowIndex, 15].Value = strUserName;
                        rng.Cells[inRowIndex, 16].Value = strAdditionalInfo;
                    }
                    else if (strSVNType == "GeneralCustomer" || strSVNType == "ImportantCustomer")
                    {
                        int inInter = 0;
                        int inDDIMode;
                        if (strDDIMode == "LongH") inDDIMode = 0;
                        else inDDIMode = 1;

                        rng.Cells[inRowIndex, 2].Value = strBrandName;
                        rng.Cells[inRowIndex, 3].Value = strItem;
                        rng.Cells[inRowIndex, 4].Value = strChip;
                        rng.Cells[inRowIndex, 5].Value = strGlassSize.Replace("_", ".");
                        rng.Cells[inRowIndex, 6].Value = strGlassFactory;
                        rng.Cells[inRowIndex, 7].Value = strModuleFactory;
                        rng.Cells[inRowIndex, 8].Value = strGlassModel;
                        rng.Cells[inRowIndex, 9].Value = strNotchType;
                        if (strInterface == "SPI") rng.Cells[inRowIndex, 10].Value = "N";
                        else rng.Cells[inRowIndex, 10].Value = "Y";
                        rng.Cells[inRowIndex, 11].Value = strDDIMode.Substring(4, 1);
                        rng.Cells[inRowIndex, 12].Value = strDesignHouse;
                        rng.Cells[inRowIndex, 13].Value = strFWCoreVersion;
                        rng.Cells[inRowIndex, 14].Value = strFWRevision;
                        rng.Cells[inRowIndex, 15].Value = DateTime.Now.ToString("yyyy/MM/dd HH:mm");
                        rng.Cells[inRowIndex, 16].Value = strCommitPath.Replace(strCheckoutFolderPathV2, strSVNTargerPath).Replace("\\", "/");
                        rng.Cells[inRowIndex, 17].Value = strCommitRevision;
                        // Drops the last four characters, so "Panel.hex" becomes "Panel". A name
                        // shorter than four characters throws.
                        rng.Cells[inRowIndex, 18].Value = strTargetHexFileName.Substring(0, strTargetHexFileName.Length - 4);
                        rng.Cells[inRowIndex, 19].Value = strApplicant;
                        rng.Cells[inRowIndex, 20].Value = strUserName;
                        rng.Cells[inRowIndex, 21].Value = strAdditionalInfo;
                    }
                    else if (strSVNType == "Others")
                    {
                        rng.Cells[inRowIndex, 2].Value = strChip;
                        rng.Cells[inRowIndex, 3].Value = strGlassSize.Replace("_", ".");
                        rng.Cells[inRowIndex, 4].Value = strGlassFactory;
                        rng.Cells[inRowIndex, 5].Value = strGlassModel;
                        rng.Cells[inRowIndex, 6].Value = strNotchType;
                        if (strInterface == "SPI") rng.Cells[inRowIndex, 7].Value = "N";
                        else rng.Cells[inRowIndex, 7].Value = "Y";
                        rng.Cells[inRowIndex, 8].Value = strDDIMode.Substring(4, 1);
                        rng.Cells[inRowIndex, 9].Value = strFWCoreVersion;
                        rng.Cells[inRowIndex, 10].Value = strFWRevision;
                        rng.Cells[inRowIndex, 11].Value = DateTime.Now.ToString("yyyy/MM/dd HH:mm");
                        // Rows for "Others" carry no commit path, revision or additional info.
                        rng.Cells[inRowIndex, 12].Value = strApplicant;
                        rng.Cells[inRowIndex, 13].Value = strUserName;
                    }
                    //儲存檔案
                    excelWorkbook.Save();
                }
                else
                {
                    int inValue = inRowCount - 1;

                    // If the last cell in column 1 is empty, Value is null and ToString throws
                    // into the catch. If the cell is not an integer, TryParse sets inValue to 0,
                    // so the next ID becomes "1". For example, a last ID of 41 gives strProjectID
                    // "42".
                    int.TryParse(rng.Cells[inRowCount, 1].Value.ToString(), out inValue);
                    strProjectID = (inValue + 1).ToString();
                }
                vfPrintLog("OK");
                //Excel釋放

                System.GC.Collect();

                // Collecting and then waiting for finalizers lets the runtime release COM wrappers
                // that were never held in variables, such as excelApp.Workbooks and each Cells
                // access, before Excel is quit.
                GC.WaitForPendingFinalizers();
            }
            catch (Exception ex)
            {
                vfPrintLog("vfOpenInfoToExcel Error:" + ex.Message);
                boResult = false;
            }
            finally
            {
                // Objects are released in reverse order of creation, range and sheet before their
                // workbook, so the workbook and application can then close.
                if (rng != null) Marshal.FinalReleaseComObject(rng);
                if (excelWorksheet != null) Marshal.FinalReleaseComObject(excelWorksheet);

                if (excelWorkbook != null)
                {
                    // Closed without saving: after Save, or in read mode, nothing is left to
                    // save, and a write that stopped part way is dropped with no save prompt.
                    excelWorkbook.Close(false);

                    Marshal.FinalReleaseComObject(excelWorkbook);
                }
                if (excelApp != null)
                {
                    // Quit ends the Excel instance started above. Without it and the final
                    // release, an Excel process can stay running after the method returns.
                    excelApp.Quit();
                    Marshal.FinalReleaseComObject(excelApp);
                }
                // A write that failed takes back the removal of the earlier record as well.
                if (!boResult && boWrite && strWorkSheetName != "")
                    vbSVNRevert(strExcelFilePath);
            }
            return boResult;
        }
    }
}
