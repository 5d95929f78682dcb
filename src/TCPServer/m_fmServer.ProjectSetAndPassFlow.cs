/*
 * Maintains the project spreadsheets through Excel interop and SVN, screens queued build folders
 * fetched over FTP for rejected or duplicate settings, and finishes a firmware build by committing
 * code, updating Excel and mailing the result. The spreadsheet editors read a sheet into a
 * DataTable, change the matching rows in the open workbook and save, all while holding
 * mutexServerCommit so that commits do not overlap. vbCheckSameInQueue keeps dicCheckSame, a map
 * from queue folder name to a settings signature, and backs it up after each change.
 * vfBuildCodePassFlow relies on the shared strFWRevision field and calls vsGetMailBody for the
 * success mail.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Windows.Forms;
using System.Diagnostics;
using System.IO.Ports;
using System.Threading;
using System.IO;
using System.Text.RegularExpressions;
using Ionic.Zip;
using System.Net.Sockets;

namespace TCPServer
{
    public partial class m_fmServer : Form
    {
        #region ==========Set Project Glass Code Info==========

        /// <summary>
        /// Deletes or renames every row of the mapped spreadsheet whose SVN Address equals
        /// strSVNAddress, ignoring case, then commits the workbook. strPara needs at least five
        /// entries, since indices 1 to 4 are read. strReProjNameInfo is read only in RENAME mode,
        /// at indices 0 to 2. Returns true only after the save, commit and history steps have all
        /// run without throwing.
        /// </summary>
        private bool vbSetExcelProjectInfo(string[] strPara, string[] strReProjNameInfo, ProjSetMode setMode)
        {
            vfPrintLog("vbSetExcelProjectInfo Func . setMode= " + setMode.ToString());
            bool boReturn = false;
            string strMainReason = strPara[1];
            string strSVNTask = strPara[2];
            string strSVNType = strPara[3];
            string strSVNAddress = strPara[4];
            // When strSVNTask is neither "Automobile" nor "TDDI", the raw strSVNType is used
            // unchanged as the lookup type.
            string strMySVNType = strSVNType;

            string strDeleteHistoryPath = strDataRootPath + "\\SetProject\\DeleteHistory.txt";

            DataTable dtExcelInfo = new DataTable(); 

            #region ==========Check Excel Task State Variable==========

            // Excel is killed by process difference. The finally block kills each EXCEL process in
            // endProcessArray whose Id is not in beginProcessArray. endProcessArray starts equal
            // to beginProcessArray, so an exception before the second snapshot leads to nothing
            // being killed.
            Process[] beginProcessArray = Process.GetProcessesByName("EXCEL");
            Process[] endProcessArray = beginProcessArray;
            Microsoft.Office.Interop.Excel.Application excelApp = null;
            Microsoft.Office.Interop.Excel.Workbook workBook = null;
            Microsoft.Office.Interop.Excel._Worksheet workSheet = null;
            Microsoft.Office.Interop.Excel.Range range = null;

            bool boOpenMutex = false;

            #endregion ==========Check Excel Task State Variable==========

            #region ==========Check SVN Type ==========

            // Mapping: Automobile with Internal gives Product, and Automobile with any other type
            // gives GlassVerify. TDDI with Internal gives GeneralCustomer, and TDDI with any other
            // type gives Agent.
            if (strSVNTask == "Automobile")
            {
                if (strSVNType == "Internal")
                {
                    strMySVNType = "Product";
                }
                else
                {
                    strMySVNType = "GlassVerify";
                }
            }
            else if (strSVNTask == "TDDI")
            {
                if (strSVNType == "Internal")
                {
                    strMySVNType = "GeneralCustomer";
                }
                else
                {
                    strMySVNType = "Agent";
                }
            }
            
            #endregion ==========Check SVN Type ==========
            try
            {
                // Each lsSVNInfo entry lists its types comma-separated, and the first entry whose
                // list contains the mapped type wins. For example, "Product,GlassVerify" matches
                // both Automobile types. With no match the method returns false before Excel is
                // started or the mutex is taken.
                int inCheckType = lsSVNInfo.FindIndex(x => x.strSVNType.Split(',').Contains(strMySVNType));
                if (inCheckType < 0)
                {
                    vfPrintLog("vbSetExcelProjectInfo lsExcelInfo Not Contains Type: " + strMySVNType);
                    return boReturn;
                }

                string strExcelPath = lsSVNInfo[inCheckType].strExcelPath;  
                string strExcelFolderPath = Path.GetDirectoryName(strExcelPath);
                // Updates the workbook's folder from SVN before reading, so the rows matched below
                // are the repository's current ones.
                vfSVNOnlyUpdate(strExcelFolderPath);

                // The snapshot is retaken just before the Application is created, so the instance
                // started here is the only one that counts as new.
                beginProcessArray = Process.GetProcessesByName("EXCEL");
                excelApp = new Microsoft.Office.Interop.Excel.Application();

                excelApp.DisplayAlerts = false;

                // The DataTable and the interop workbook are read separately. Table row i is then
                // treated as sheet row i+2, so both must describe the same sheet layout.
                dtExcelInfo = Global.Tool.ExcelToDataTable(strExcelPath, "Sheet1", true);

                workBook = excelApp.Workbooks.Open(strExcelPath, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing);
                // Sheets[1] is the first sheet by position, while the DataTable was read by the
                // name "Sheet1".
                workSheet = workBook.Sheets[1];
                endProcessArray = Process.GetProcessesByName("EXCEL");

                if (dtExcelInfo != null)
                {
                    // The mutex is held through save, commit and history writing. boOpenMutex
                    // tells the finally block to release it if anything throws before the normal
                    // release.
                    mutexServerCommit.WaitOne();
                    boOpenMutex = true;
                    // Clone copies only the schema. dtDeleteInfo collects the deleted rows, and
                    // its row count is how far later rows have moved up.
                    DataTable dtDeleteInfo = dtExcelInfo.Clone();

                    for (int inRow = 0; inRow < dtExcelInfo.Rows.Count; inRow++)
                    {
                        // Every matching row is handled, not only the first, so duplicate
                        // addresses are all deleted or all renamed.
                        if (dtExcelInfo.Rows[inRow]["SVN Address"].ToString().ToUpper() == strSVNAddress.ToUpper())
                        {
                            // Example: matches at table rows 3 and 5 first delete sheet row 5,
                            // then sheet row 6 (5+2-1), which is the original row 7 after the
                            // first deletion.
                            if (setMode == ProjSetMode.DELETE)
                            {
                                // DataTable row 0 is sheet row 2, because Excel rows start at 1
                                // and row 1 holds the column headers. Each row deleted before
                                // this one has moved it up by one.
                                range = (Microsoft.Office.Interop.Excel.Range)workSheet.Rows[(inRow + 2 /*includ Coulm Header*/ - dtDeleteInfo.Rows.Count), Type.Missing];
                                range.Delete(Microsoft.Office.Interop.Excel.XlDirection.xlDown);
                                // The logged row number is the original sheet row, not the shifted
                                // one that was actually deleted.
                                vfPrintLog("Delete Excel " + " SVN Address=" + strSVNAddress + " -----ExcelRow=" + (inRow + 2));
                                dtDeleteInfo.ImportRow(dtExcelInfo.Rows[inRow]);
                            }
                            else if (setMode == ProjSetMode.RENAME)
                            {
                                // Replace is ordinal and case-sensitive, so it changes every
                                // occurrence of index 1 in the address to index 2. For example,
                                // ".../Old/..." with "Old"→"New" gives ".../New/...". Each
                                // matching row receives the same new address.
                                string strReSVNAddress = strSVNAddress.Replace(strReProjNameInfo[1], strReProjNameInfo[2]);
                                int inProjectCloum = dtExcelInfo.Columns["ProjectName"].Ordinal;
                                int inSVNAddressCloum = dtExcelInfo.Columns["SVN Address"].Ordinal;

                                // Interop cells are 1-based, so the DataTable column ordinal is
                                // increased by one. Rows do not shift in rename mode, so inRow+2
                                // is used directly.
                                workSheet.Cells[inRow + 2, inProjectCloum + 1] = strReProjNameInfo[0]; //Write New  ProjectName 
                                workSheet.Cells[inRow + 2, inSVNAddressCloum + 1] = strReSVNAddress; //Write New SVN Address                            
                            }
                        }
                    }
                    // The same timestamp is used in the commit message and in the delete-history
                    // header, so the two can be matched.
                    string strRecordDate = DateTime.Now.ToString("yyyy/MM/dd-HH:mm");

                    // The workbook is saved, closed and committed even when no row matched.
                    workBook.Save();
                    workBook.Close();
                    excelApp.Quit();

                    vfUpdateTextAppend(setMode.ToString() + ": ExcelProjectInfo SVN Commit" + "\n", m_rtbLog, true);
                    // The commit uses the mapped type, not the raw strSVNType, to choose what to
                    // commit.
                    vfSVNCommitExcel(strMySVNType, strMainReason + " Time: " + strRecordDate);


                    if (setMode == ProjSetMode.DELETE)
                    {
                        //Save Delete History
                        string strDeleteHistory = strSVNTask + "  " + strMainReason + " Time: " + strRecordDate + " Delete Project Info: " + "\n";
                        // Each deleted row is written as its cell values, each preceded by a
                        // comma, so every history line starts with a comma. A blank line follows
                        // each block.
                        for (int inRow = 0; inRow < dtDeleteInfo.Rows.Count; inRow++)
                        {
                            for (int inColumn = 0; inColumn < dtDeleteInfo.Columns.Count; inColumn++)
                            {
                                strDeleteHistory += "," + dtDeleteInfo.Rows[inRow][inColumn];
                            }
                            strDeleteHistory += "\n";
                        }
                        // AppendAllText creates the file if it is missing, but the SetProject
                        // folder under strDataRootPath must already exist.
                        File.AppendAllText(strDeleteHistoryPath, strDeleteHistory + "\n\n");
                    }

                    boReturn = true;
                    boOpenMutex = false;
                    // boOpenMutex is cleared before the release, so the finally block does not
                    // release the mutex a second time.
                    mutexServerCommit.ReleaseMutex();
                }
            }
            catch (Exception ex)
            {
                // Exceptions are only logged, and the method returns false. Changes already saved
                // or committed before the failure stay in place.
                vfPrintLog("vbSetExcelProjectInfo Error:" + ex.Message);
            }
            finally
            {
                // Only Excel processes that appeared between the two snapshots are killed. Excel
                // instances that were already running are left alone.
                foreach (Process excelPro in endProcessArray)            //delete new excel process
                {
                    int inID = Array.FindIndex(beginProcessArray, x => x.Id == excelPro.Id);
                    if (inID < 0)             //找不到
                    {
                        excelPro.Kill();
                    }
                }

                if (boOpenMutex)
                {
                    mutexServerCommit.ReleaseMutex();
                }
            }

            // This line is logged whether boReturn is true or false.
            vfUpdateTextAppend("vbSetExcelProjectInfo OK" + "\n", m_rtbLog, true);
            return boReturn;
        }

        #region ==========Not Need==========

        /// <summary>
        /// Turns an SVN address into a folder under a local checkout root and deletes that folder
        /// recursively. A folder that does not exist still counts as success. Exceptions are logged
        /// and give false.
        /// </summary>
        private bool vbDelCode(string strDelSVNPath, string strLog)
        {
            bool boReturn = false;
            string strCodeType = "Glass";
            string strCheckoutFolderPath = m_fmServer.strCheckoutFolderPath;
            // Only the last '/'-separated segment of strSVNTargerPath is used. An address
            // containing it, ignoring case, is treated as Agent code under
            // strCheckoutFolderPathV2.
            string[] strSVNTarget = this.strSVNTargerPath.Split('/');
            try
            {
                strDelSVNPath = strDelSVNPath.Replace("/", "\\");
                if (strDelSVNPath.ToUpper().Contains(strSVNTarget[strSVNTarget.Length - 1].ToUpper()))
                {
                    strCodeType = "Agent";
                    strCheckoutFolderPath = strCheckoutFolderPathV2;
                }
                vfPrintLog(strDelSVNPath);
                string strWriteCodePath = strDelSVNPath;
                // When the code type is absent from the address, the text from "Internal" onward
                // is used as the relative path instead.
                if (strWriteCodePath.ToUpper().Contains(strCodeType.ToUpper()))
                {
                    strWriteCodePath = strWriteCodePath.Remove(0, strWriteCodePath.IndexOf(strCodeType));
                }
                else if (strWriteCodePath.ToUpper().Contains("Internal".ToUpper()))
                {
                    strWriteCodePath = strWriteCodePath.Remove(0, strWriteCodePath.IndexOf("Internal"));
                }
                strWriteCodePath = strWriteCodePath.Insert(0, strCheckoutFolderPath + "\\");
                if (Directory.Exists(strWriteCodePath))
                {
                    Directory.Delete(strWriteCodePath, true);
                }
                boReturn = true;
            }
            catch (Exception ex)
            {
                vfPrintLog("vbDelCode EX" + ex.ToString());
                boReturn = false;
            }
            return boReturn;
        }

        /// <summary>
        /// Removes every row matching strSVNAddress from the Internal or Agent build-info workbook.
        /// strPara supplies the reason, task and address at indices 0 to 2. With boDelCode set, it
        /// also deletes the local checkout folder, commits, and appends the removed rows to a
        /// history workbook. Returns true after a plain save, or after a successful code deletion
        /// and commit.
        /// </summary>
        private bool vbDelExcelTableFW(string[] strPara, bool boDelCode)
        {
            vfPrintLog("DelExcelTableFW Func . DelCode= " + boDelCode.ToString());
            bool boReturn = false;
            string strMainReason = strPara[0];
            string strSVNTask = strPara[1];
            string strSVNAddress = strPara[2];
            string strInternalCodePath = strCheckoutFolderPathV2 + "\\Internal\\HistoryBuildInfo\\InternalBuildInfo.xlsx";
            string strAgentCodePath = strCheckoutFolderPathV2 + "\\Agent\\HistoryBuildInfo\\GlassBuildInfo.xlsx";
            string strDeleteTableCodeFolderPath = strDataRootPath + "\\DeleteHistory\\";
            DataTable dtExcelBuildInfo = new DataTable();

            Microsoft.Office.Interop.Excel.Application excelApp = null;
            Microsoft.Office.Interop.Excel.Workbook workBook = null;
            Microsoft.Office.Interop.Excel._Worksheet oSheet = null;
            Microsoft.Office.Interop.Excel.Range range = null;

            bool boOpenMutex = false;
            try
            {
                excelApp = new Microsoft.Office.Interop.Excel.Application();
                excelApp.DisplayAlerts = false;

                string strActionPath = "";
                string strCodeType = "";
                string strSVNFolderPath = "";

                // Only the exact task "Internal" selects the Internal workbook and the
                // GeneralCustomer commit type. Any other value selects Agent.
                if (strSVNTask == "Internal")
                {
                    strSVNFolderPath = strCheckoutFolderPathV2 + "\\Internal";
                    strCodeType = "GeneralCustomer";
                    strActionPath = strInternalCodePath;
                }
                else
                {
                    strSVNFolderPath = strCheckoutFolderPathV2 + "\\Agent";
                    strCodeType = "Agent";
                    strActionPath = strAgentCodePath;
                }

                dtExcelBuildInfo = Global.Tool.ExcelToDataTable(strActionPath, "Sheet1", true);

                workBook = excelApp.Workbooks.Open(strActionPath, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing);
                oSheet = workBook.Sheets[1];

                // Example: InternalBuildInfo.xlsx maps to
                // DeleteHistory\InternalBuildInfo_DeleteHistory.xlsx under strDataRootPath.
                strDeleteTableCodeFolderPath = strDeleteTableCodeFolderPath + Path.GetFileNameWithoutExtension(strActionPath) + "_DeleteHistory.xlsx";

                if (dtExcelBuildInfo != null)
                {
                    mutexServerCommit.WaitOne();
                    boOpenMutex = true; 
                    DataTable dtDeleteInfo = dtExcelBuildInfo.Clone();

                    for (int inRow = 0; inRow < dtExcelBuildInfo.Rows.Count; inRow++)
                    {
                        if (dtExcelBuildInfo.Rows[inRow]["SVN Address"].ToString().ToUpper() == strSVNAddress.ToUpper())
                        {
                            // DataTable row 0 is sheet row 2 because of the header row, less
                            // one for each row deleted before it.
                            range = (Microsoft.Office.Interop.Excel.Range)oSheet.Rows[(inRow + 2 /*includ Coulm Header*/ - dtDeleteInfo.Rows.Count), Type.Missing];
                            range.Delete(Microsoft.Office.Interop.Excel.XlDirection.xlDown);
                            vfPrintLog("Delete Excel " + " SVN Address=" + strSVNAddress + " -----ExcelRow=" + (inRow + 2));
                            dtDeleteInfo.ImportRow(dtExcelBuildInfo.Rows[inRow]);
                        }
                    }

                    // Without code deletion, the edited workbook is only saved. Nothing is
                    // committed, and the finally block closes and releases it.
                    if (!boDelCode)
                    {
                        workBook.Save();
                        boReturn = true;
                    }
                    else
                    {
                        vfUpdateTextAppend("Del FW SVN Update 1" + "\n", m_rtbLog, true);
                        vfSVNOnlyUpdate(strSVNFolderPath);

                        string strRecordDate = DateTime.Now.ToString("yyyy/MM/dd-HH:mm");

                        // The spreadsheet is saved and committed only after the local folder
                        // deletion returns true. Otherwise boReturn stays false and the workbook
                        // is left unsaved.
                        if (vbDelCode(strSVNAddress, strMainReason + " Time: " + strRecordDate))
                        {
                            workBook.Save();
                            workBook.Close();
                            // Released here, so the finally does not close it a second time.
                            Marshal.FinalReleaseComObject(workBook);
                            // Setting workBook to null makes the finally block skip closing it,
                            // because it is closed here already.
                            workBook = null;
                            excelApp.Quit();

                            vfUpdateTextAppend("Del FW SVN Commit" + "\n", m_rtbLog, true);
                            vfSVNCommitExcel(strCodeType, strMainReason + " Time: " + strRecordDate);

                            //[1] Backup Delete History
                            if (File.Exists(strDeleteTableCodeFolderPath))
                            {
                                // A second Excel instance is opened for the history workbook. It
                                // reuses excelApp, workBook, oSheet and range, so the finally
                                // block releases this instance's objects.
                                excelApp = new Microsoft.Office.Interop.Excel.Application();
                                excelApp.DisplayAlerts = false;
                                workBook = excelApp.Workbooks.Open(strDeleteTableCodeFolderPath, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing);
                                oSheet = workBook.Sheets[1];
                                range = oSheet.UsedRange;

                                // Example: a used range of 10 rows makes the writes start at row
                                // 11. The cells are addressed relative to the used range.
                                int inStartLine = (range.Rows.Count) + 1;

                                for (int inExcelRow = 0; inExcelRow < dtDeleteInfo.Rows.Count; inExcelRow++)
                                {
                                    // Column 1 holds the reason and timestamp, so the table's
                                    // columns are written from column 2 onward.
                                    range.Cells[inStartLine + inExcelRow, 1] = strMainReason + " Time: " + strRecordDate;
                                    for (int inExcelCoulm = 0; inExcelCoulm < dtDeleteInfo.Columns.Count; inExcelCoulm++)
                                    {
                                        range.Cells[inStartLine + inExcelRow, inExcelCoulm + 2] = dtDeleteInfo.Rows[inExcelRow][inExcelCoulm];
                                    }
                                }
                                workBook.Save();
                            }
                            boReturn = true;
                        }
                    }
                    // The forced collection runs finalizers so that COM wrappers no longer
                    // referenced can release their Excel objects.
                    GC.Collect();
                    GC.WaitForPendingFinalizers();
                    
                    boOpenMutex = false;
                    mutexServerCommit.ReleaseMutex();
                }
            }
            catch (Exception ex)
            {
                vfPrintLog("vbDelExcelTableFW Error:" + ex.Message);
            }
            finally
            {
                // COM objects are released from the innermost (range) to the outermost
                // (application). Each one is checked for null because a failure can occur before
                // any of them is assigned.
                if (range != null)
                {
                    Marshal.FinalReleaseComObject(range);
                }
                if (oSheet != null)
                {
                    Marshal.FinalReleaseComObject(oSheet);
                }
                if (workBook != null)
                {
                    workBook.Close();
                    Marshal.FinalReleaseComObject(workBook);
                }
                if (excelApp != null)
                {
                    excelApp.Quit();
                    Marshal.FinalReleaseComObject(excelApp);
                }
                if (boOpenMutex)
                {
                    mutexServerCommit.ReleaseMutex();
                }
            }
            return boReturn;
        }
        #endregion ==========Not Need==========


        #endregion ==========Set Project Glass Code Info==========

        #region ==========Check Task Same Control==========
        /// <summary>
        /// Returns true only if strFolderName resolves to a path strictly inside strBaseFolder,
        /// compared ignoring case. For example, "Task1" gives true. Both "" and ".." give false,
        /// because they resolve to the base itself or to its parent. Names that make the path
        /// invalid throw and give false.
        /// </summary>
        private bool vbIsSubFolderOf(string strBaseFolder, string strFolderName)
        {
            try
            {
                // The trailing backslash stops a sibling such as "Temp2" from counting as inside
                // "Temp" by a plain prefix match.
                string strBaseFullPath = Path.GetFullPath(strBaseFolder + "\\");
                string strFullPath = Path.GetFullPath(strBaseFolder + "\\" + strFolderName + "\\");
                return strFullPath.Length > strBaseFullPath.Length
                    && strFullPath.StartsWith(strBaseFullPath, StringComparison.OrdinalIgnoreCase);
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Decides whether a queued folder may proceed. False rejects it, after an invalid name, a
        /// blocked chip and glass factory pair, or a duplicate of a recorded signature. Accepted
        /// signatures are recorded in dicCheckSame under the folder name.
        /// </summary>
        private bool vbCheckSameInQueue(string strFtpFolderName)
        {
            // The name is checked before it is joined into local paths and FTP paths.
            if (!vbIsSubFolderOf(strDataTemp, strFtpFolderName))
            {
                vfPrintLog("vbCheckSameInQueue Invalid Folder Name: " + strFtpFolderName);
                return false;
            }
            // The ini files are copied from the FTP queue folder into a same-named folder under
            // strDataTemp, and all reads below use these local copies.
            string strDestBuildInfoPath = strDataTemp + "\\" + strFtpFolderName + "\\BuildInfo\\BuildInfo.ini";
            string strMailPath = strDataTemp + "\\" + strFtpFolderName + "\\Mail\\Mail.ini";

            ftp.File_DownLoad(strFTPQueueFolderPath + "\\" + strFtpFolderName +  "\\BuildInfo\\BuildInfo.ini", strDestBuildInfoPath);
            ftp.File_DownLoad(strFTPQueueFolderPath + "\\" + strFtpFolderName + "\\Mail\\Mail.ini", strMailPath);
            vfPrintLog(strDestBuildInfoPath);
            
            // If BuildInfo.ini did not arrive, no check is made and the folder is accepted.
            if (File.Exists(strDestBuildInfoPath))
            {
                string[] strBrandInfo = { "BrandName", "ProjectName", "ModuleFactory", "GlassModel", "DesignHouse","OtherInfo" };
                string[] strChipInfo = { "Chip", "GlassSize", "GlassFactory", "NotchType", "Interface","DDIMode"};

                // The signature starts with AdditionalInfo. The six SVN fields and the six chip
                // fields are then appended with no separators.
                string strCheckData = vsIniReadValue("User Parameter", "AdditionalInfo", "", 1024, strDestBuildInfoPath);

                string strSVNType = vsIniReadValue("SVN Parameter", "SVNType", "Others", 1024, strDestBuildInfoPath);
                string strDDIMode = vsIniReadValue("Chip Parameter", "DDIMode", "", 256, strDestBuildInfoPath);
                string strChip = vsIniReadValue("Chip Parameter", "Chip", "", 256, strDestBuildInfoPath);
                string strUser = vsIniReadValue("User Parameter", "UserName", "", 1024, strDestBuildInfoPath);
                // This holds the GlassFactory value from the Chip Parameter section.
                string strGlassModel = vsIniReadValue("Chip Parameter", "GlassFactory", "", 1024, strDestBuildInfoPath);

                #region ==========Check BOE-PANDA熊猫 Or 9882Q Combine==========
                // One fixed glass factory and chip pair is rejected outright. The mail runs on a
                // background thread so the check does not wait for it.
                if (strGlassModel == "BOE-PANDA熊猫" && strChip == "9882Q")
                {
                    new Thread(() => { vfChipGlassModelFailMail(strMailPath, strUser, strChip, strGlassModel); }) { IsBackground = true }.Start();
                    return false;
                }
                #endregion ==========Check BOE-PANDA熊猫 Or 9882Q Combine==========

                // SVNType "Others" skips the duplicate check, and its signature is never recorded.
                if (strSVNType == "Others")
                {
                    return true;
                }
                #region ==========Merge Compare info==========
                for (int inCount = 0; inCount < strBrandInfo.Length; inCount++)
                {
                    string strBrandData = vsIniReadValue("SVN Parameter", strBrandInfo[inCount], "", 200, strDestBuildInfoPath);
                    strCheckData += strBrandData;
                }
                for (int inCount = 0; inCount < strChipInfo.Length; inCount++)
                {
                    string strChipData = vsIniReadValue("Chip Parameter", strChipInfo[inCount], "", 200, strDestBuildInfoPath);
                    strCheckData += strChipData;
                }
                #endregion ==========Merge Compare info==========
                #region ==========Check Same==========
                // Upper-casing makes the comparison with stored signatures case-insensitive.
                strCheckData = strCheckData.ToUpper();
                vfPrintLog("strCheckData= "+ strCheckData);
                // Every stored signature is compared, including one stored earlier under this
                // folder name. A match mails the user the conflicting key and rejects the folder.
                foreach (string strKey in dicCheckSame.Keys)
                {
                    vfPrintLog("dicCheckSame["+strKey+"] ="+ dicCheckSame[strKey]);
                    if (strCheckData == dicCheckSame[strKey])
                    {
                        new Thread(() => { vfSameInQueueMail(strMailPath, strUser, strKey); }) { IsBackground = true }.Start();
                        return false;
                    }
                }
                #endregion ==========Check Same==========
                // A new or changed signature is stored under this folder name, and the whole
                // dictionary is backed up under its own variable name.
                if (dicCheckSame.Keys.Contains(strFtpFolderName))
                {
                    dicCheckSame[strFtpFolderName] = strCheckData;
                }
                else
                {
                    dicCheckSame.Add(strFtpFolderName, strCheckData);
                }
                vfBackupSameDicInfo(dicCheckSame, Global.Tool.GetVarName(() => dicCheckSame));
            }
            else
            {
                vfPrintLog(strDestBuildInfoPath + "File Not Exists");
            }
            return true;
        }
        /// <summary>
        /// The user name and the task key are HTML-encoded before they go into the fixed failure
        /// text.
        /// </summary>
        private void vfSameInQueueMail(string strMailPath, string strUser, string strTask)
        {
            vfSendMail(strMailPath, "Cloud Build Fail", "<p>Hi " + System.Net.WebUtility.HtmlEncode(strUser) + "!</p>"
                                                      + "<p>您透過 Cloud Build Server 建置失敗 !</p>"
                                                      + "<p>失敗資訊如下：</p>" + "<p>Server正在Build: "+ System.Net.WebUtility.HtmlEncode(strTask) +" 的任务, 与您上传的设定相同!</p>",
                                                      "", "", false, false);
        }
        /// <summary>
        /// This uses the same failure template as the chip and glass mail, with the DDI mode in the
        /// unsupported pair.
        /// </summary>
        private void vfDDIModeFailMail(string strMailPath, string strUser, string strChip, string strDDIMode)
        {
            vfSendMail(strMailPath, "Cloud Build Fail",
                                            "<p>Hi " + System.Net.WebUtility.HtmlEncode(strUser) + "!</p>" +
                                                    "<p>您透過 Cloud Build Server 建置失敗 !</p>" +
                                                    "<p>失敗資訊如下：</p>" +
                                                    "<p>Server不支援 " + System.Net.WebUtility.HtmlEncode(strChip) + "+" + System.Net.WebUtility.HtmlEncode(strDDIMode) + " 的編譯組合 !</p>"
                                                   , "", "", false, false);
        }
        /// <summary>
        /// The unsupported pair is shown as chip+glass factory, both HTML-encoded.
        /// </summary>
        private void vfChipGlassModelFailMail(string strMailPath, string strUser, string strChip, string strGlassModel)
        {
            vfSendMail(strMailPath, "Cloud Build Fail",
                                            "<p>Hi " + System.Net.WebUtility.HtmlEncode(strUser) + "!</p>" +
                                                    "<p>您透過 Cloud Build Server 建置失敗 !</p>" +
                                                    "<p>失敗資訊如下：</p>" +
                                                    "<p>Server不支援 " + System.Net.WebUtility.HtmlEncode(strChip) + "+" + System.Net.WebUtility.HtmlEncode(strGlassModel) + " 的編譯組合 !</p>"
                                                   , "", "", false, false);
        }

        #endregion ==========Check Task Same Control==========

        #region ==========Build Code Flow==========
        /// <summary>
        /// Handles a build report. If the base code's SVN revision moved since the last build, it
        /// rebuilds and ignores strData. Otherwise the second tab field of strData decides between
        /// the pass flow (commit, Excel, mail, end task) and the fail flow.
        /// </summary>
        public void vfBuildCodePassFlow(string strData)
        {
            // strFWRevision holds the revision used by the build that just finished. It is
            // replaced below with the revision after the update.
            string strFormerRevision = strFWRevision;
            vfSVNUpdate(m_fmServer.strSVNFolderPath + strBaseCodeName + strReleaseCodeStartName + strFWVersion);

            strFWRevision = vsGetPathRevision(m_fmServer.strSVNFolderPath + strBaseCodeName + strReleaseCodeStartName + strFWVersion);
            strFWCoreVersion = vsGetFWCoreVersion("");
            #region ==========Check Revision Same or Not==========
            if (strFormerRevision != strFWRevision)
            {
                // inTimeOutCount is reset so the new build gets a full timeout.
                vfCloseCMD(false);
                vfUpdateTextAppend("FW Revision Different ReBuild FW" + "\n\n", m_rtbLog, true);
                inTimeOutCount = 0;
                string strNoticeMessage = "";
                // If the rebuild starts, the method returns without vfEndOfTask and leaves the
                // task running. Only a start failure mails the notice and ends the task.
                if (!vbBuildFW(false, ref strNoticeMessage))
                {
                    vfPrintLog("Start ReBuild Code Fail");
                    vfSendMail(strMailPath, "Cloud Build Firmware Fail", strNoticeMessage, "", "", false, false);
                    vfEndOfTask(false,true);
                    return;
                }
            }
            #endregion ==========Check Revision Same or Not==========
            else
            {
                // Example: "Build\tPass" gives strRead[1] == "Pass". Any other second field takes
                // the fail branch, and strData needs at least two fields.
                string[] strRead = Regex.Split(strData, "\t");
                #region ==========Commit Code & Send Mail==========
                if (strRead[1] == "Pass")
                {
                    vfCloseCMD(true);   //Note Close CMD window
                    #region ==========Commit Code==========
                    // If the code commit fails, the user is mailed and the method returns without
                    // calling vfEndOfTask.
                    if (!vbSVNCommitFiles(true))
                    {
                        vfSendMail(strMailPath, "Cloud Build Firmware Fail",
                                                             "<p>Hi " + System.Net.WebUtility.HtmlEncode(strUserName) + "!</p>" +
                                                             "<p>您透過 Cloud Build Server 建置的 Firmware 失敗 !</p>" +
                                                             "<p>Firmware 相關資訊如下：</p>" +
                                                             "<p>Error Message：Commit Code To SVN Fail</p>"
                                                            , "", "", false, false);
                        return;
                    }
                    // A sub server only calls vbWriteToExcel. The main server writes the info,
                    // copies the workbook to FTP and commits it under strSVNType.
                    if (m_fmServer.boEnableExcel)
                    {
                        if (boSubServer)
                        {
                            vbWriteToExcel();
                        }
                        else
                        {
                            vfUpdateTextAppend("Write Excel" + "\n", m_rtbLog, true);
                            vbOpenInfoToExcel(true);

                            vfUpdateTextAppend("Copy Excel To FTP" + "\n", m_rtbLog, true);
                            vfCopyExcelToFTP();

                            vfUpdateTextAppend("SVN Commit" + "\n", m_rtbLog, true);
                            string strMessage = "----- Cloud Build Server SVN Auto Commit -----\nUpdate Excel File";
                            vfSVNCommitExcel(strSVNType, strMessage);
                        }
                    }
                    #endregion ==========Commit Code ==========
                    #region ==========Prepare Outlook & Send Out========== 

                    vfUpdateTextAppend("Send Mail" + "\n", m_rtbLog, true);
                    if (m_fmServer.boEnableMail)
                    {
                        // The mail body is built from the ini, then notice text with the current
                        // core and tool versions is appended.
                        string strMailBody = vsGetMailBody(strFWCoreVersion);
                        strMailBody += vsNotice(true, vsGetFWCoreVersion(""), vsGetToolVersion(""));

                        // The target hex folder is sent by default. With BIST on, a chip
                        // containing "9881H" or equal to "7807G" sends the BISTModeHex folder
                        // instead.
                        string strSendMailFilePath = strTargetHexFolderPath;

                        if (strBISTMode.Equals("ON"))
                        {
                            if (strChip.Contains("9881H") || strChip.Equals("7807G"))
                            {
                                strSendMailFilePath = strWorkFolderPath + "\\BISTModeHex";
                            }
                        }

                        vfSendMail(strMailPath, "Cloud Build Firmware Complete", strMailBody, strSendMailFilePath, "", false, false);
                    }

                    #endregion ==========Prepare Outlook & Send Out========== 
                    vfUpdateTextAppend("Build FW Flow Success" + "\n\n", m_rtbLog, true);
                    vfEndOfTask(true,true);
                }
                else
                {
                    vfUpdateTextAppend("Build FW Flow Fail" + "\n\n", m_rtbLog, true);
                    vfEndOfTask(false,true);
                }
                #endregion ==========Commit Code & Send Mail==========
            }
        }
        #endregion ==========Build Code Flow==========

        #region ==========Global Function==========
        /// <summary>
        /// Builds the HTML success mail from strIniInfoPath: a greeting, optional Excel file names,
        /// and a one-row table. Columns are added by chip, SVN type and additional info. As a side
        /// effect, it sets strFrameRateSettingExcelPath and strGipTimingExcelPath.
        /// </summary>
        public string vsGetMailBody(string strFWCoreVersion)
        {
            string strMailBody = "<p>Hi " + System.Net.WebUtility.HtmlEncode(strUserName) + "!</p>" +
                                          "<p>您透過 Cloud Build Server 建置的 Firmware 已經完成 !</p>";

            // These two fields are reassigned from the ini on every call, so later readers see the
            // latest values.
            strFrameRateSettingExcelPath = vsIniReadValue("MailInfo", "MappingGenExcelPath", "", 1024, strIniInfoPath);
            strGipTimingExcelPath = vsIniReadValue("MailInfo", "GIPExcelPath", "", 1024, strIniInfoPath);
            string strPenGenExcelPath = vsIniReadValue("MailInfo", "PenExcelPath", "", 1024, strIniInfoPath);

            string strChip = vsIniReadValue("Chip Parameter", "Chip", "", 256, strIniInfoPath);
            string strInterface = vsIniReadValue("Chip Parameter", "Interface", "", 256, strIniInfoPath);
            string strDDIMode = vsIniReadValue("Chip Parameter", "DDIMode", "", 256, strIniInfoPath);
            string strGlassFactory = vsIniReadValue("Chip Parameter", "GlassFactory", "", 256, strIniInfoPath);
            // Example: a GlassSize of "6_5" is shown as "6.5".
            string strGlassSize = vsIniReadValue("Chip Parameter", "GlassSize", "", 256, strIniInfoPath).Replace("_",".");
            
            vfUpdateTextAppend("FrameRateSetting Excel Path:" + strFrameRateSettingExcelPath + "\n\n", m_rtbLog, true);
            vfUpdateTextAppend("GipTiming Excel Path:" + strGipTimingExcelPath + "\n\n", m_rtbLog, true);

            // The heading appears if any of the three paths is set. The names under it also depend
            // on the chip, so a heading can appear with no names, for example a pen path with a
            // chip not in the pen list.
            if (!strGipTimingExcelPath.Equals("") || !strFrameRateSettingExcelPath.Equals("") || !strPenGenExcelPath.Equals(""))
            {
                strMailBody += "<p>產出 Firmware 所導入的 Excel 檔名如下：<br>";
                if (strChip.Equals("7807S") || strChip.Equals("7806S") || strChip.Equals("7807Y") || strChip.Equals("7807W") || strChip.Equals("77600A"))
                {
                    if (!strFrameRateSettingExcelPath.Equals(""))
                    {
                        strMailBody += "ANA TP Power File Name：" + Path.GetFileNameWithoutExtension(strFrameRateSettingExcelPath) + " <br>";
                    }
                }
                if (!strGipTimingExcelPath.Equals(""))
                {
                    strMailBody += "LPWG File Name：" + Path.GetFileNameWithoutExtension(strGipTimingExcelPath) + " <br>";
                }
                if ((strChip.Equals("9882T") || strChip.Equals("9882V")) && !strPenGenExcelPath.Equals(""))
                {
                    strMailBody += "PenGen File Name：" + Path.GetFileNameWithoutExtension(strPenGenExcelPath) + " <br>";
                }
                strMailBody += "</p>";
            }

            strMailBody += "<p>Firmware 相關資訊如下：</p>";


            string strFormerTitle = "<td><b> Chip Type </b></td> <td> <b> Interface </b> </td><td> <b> DDI Mode </b> </td><td> <b> Glass Factory </b> </td><td> <b> SIZE </b> </td>";
            string strFormerTD = "<tr><td> " + System.Net.WebUtility.HtmlEncode(strChip) + " </td><td> " + System.Net.WebUtility.HtmlEncode(strInterface) + " </td><td> " + System.Net.WebUtility.HtmlEncode(strDDIMode) + " </td><td> " + System.Net.WebUtility.HtmlEncode(strGlassFactory) + " </td><td> " + System.Net.WebUtility.HtmlEncode(strGlassSize) + " </td>";

            // Listed chips get Report Rate and Cap Mode columns. The table is built from two
            // strings, and each added title cell needs a matching data cell.
            if (strChip.Equals("9882N") || strChip.Equals("9881T") || strChip.Equals("9883A") || strChip.Equals("9882Q") || strChip.Equals("9882Q_KA"))
            {
                // Only the first comma field is shown. For example, "120Hz,90Hz" shows "120Hz",
                // and a missing key shows the defaults "120Hz" or "Cap".
                string strReportRateStr = vsIniReadValue("CodeSetting", "ReportRate", "120Hz", 256, strIniInfoPath).Split(',')[0];
                string strCapModeStr = vsIniReadValue("CodeSetting", "CapMode", "Cap", 256, strIniInfoPath).Split(',')[0];
                strFormerTitle += "<td><b> Report Rate </b></td> <td> <b>Cap Mode </b> </td>";
                strFormerTD += "<td> " + System.Net.WebUtility.HtmlEncode(strReportRateStr) + " </td><td> " + System.Net.WebUtility.HtmlEncode(strCapModeStr) + " </td>";
            }

            // "Others" builds are not committed, so they get a note and no revision column.
            // Otherwise strCommitRevision, set elsewhere, fills the revision cell.
            if (strSVNType == "Others")
            {
                strMailBody += "<p>此次建置的 Firmware为内部测试版本, FW Code不会上传至SVN</p>";
                strFormerTitle += "<td><b> Codebase Version </b></td>";
                strFormerTD += "<td> " + strFWCoreVersion + " </td>";
            }
            else
            {
                strFormerTitle += "<td><b> Codebase Version </b></td> <td> <b>Project SVN Revision </b> </td>";
                strFormerTD += "<td> " + strFWCoreVersion + " </td><td> " + strCommitRevision + " </td>";
                vfPrintLog("strCommitRevision=" + strCommitRevision);
            }

            // The additional info column is added only when strAdditionalInfo is non-empty.
            if (strAdditionalInfo != "")
            {
                strFormerTitle += "<td><b> Additional Information </b></td>";
                strFormerTD += "<td>" + System.Net.WebUtility.HtmlEncode(strAdditionalInfo) + " </td>";
            }

            // The header row's opening tr, with its background colour, is written in the table tag
            // below. The data row opens its own tr and closes the table.
            strFormerTitle += "</tr>";
            strFormerTD += "</tr></table>";


            // The integer 2 is joined into the tag, giving border=2 cellpadding=2 cellspacing=2.
            strMailBody += " <table border=" + 2 + " cellpadding=" + 2 + " cellspacing=" + 2 + " width = 95%><tr bgcolor='#2DA648'>";
            strMailBody += strFormerTitle + strFormerTD;
            return strMailBody;
        }
        #endregion ==========Global Function==========
    }
}
