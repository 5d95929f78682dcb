/*
 * Keeps per-type Excel record workbooks under SVN and sends socket requests that relay Excel and
 * SVN work to the endpoint in lsSocketInfo[0]. viGetExcelID hands out row IDs: it caches the last
 * ID in the matching lsSVNInfo entry and reads the workbook through Excel interop only when no ID
 * is cached. boWriteAndCommitExcel runs update, row append, FTP copy, commit and broadcast in that
 * order while holding mutexServerCommit, the same mutex that vbOnlyCommitFolder takes. The request
 * senders build "IXBENIX" command strings and block in vbWaitResponse until the shared
 * boWaitResponse flag turns true or the poll budget runs out. The UI handlers clear the
 * duplicate-check dictionaries and toggle command display.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Sockets;
using System.Threading;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Windows.Forms;

using System.Net.NetworkInformation;
using System.Security.Cryptography;
using Global;
using Excel = Microsoft.Office.Interop.Excel;
using System.Security.Principal;
using Ionic.Zip;
namespace TCPServer
{
    public partial class m_fmServer : Form
    {
        #region 宣告
        /// <summary>
        /// Returns the next ID for a record type, or 0 when the type is unknown or the workbook
        /// read fails. A cached nonzero inID is simply incremented: 41 becomes 42 and no workbook
        /// is opened. Otherwise the workbook is synced from SVN, and the first cell of the last
        /// used row is read and incremented. "17" yields 18, which is also cached.
        /// </summary>
        public int viGetExcelID(string strExcelSVNType)
        {
            vfPrintLog("viGetExcelID : " + strExcelSVNType);
            int inWriteID = 0;
            string strExcelFilePath = "";

            // Matching uses whole tokens of the comma-separated strSVNType. An entry
            // "GeneralCustomer,ImportantCustomer" serves both types, but tokens are not trimmed,
            // so " ImportantCustomer" with a leading space would not match.
            int inExcelSVNIndex = lsSVNInfo.FindIndex(x => x.strSVNType.Split(',').Contains(strExcelSVNType));
            if (inExcelSVNIndex < 0)
            {
                vfPrintLog("viGetExcelID lsExcelInfo Not Contains Type: " + strExcelSVNType);
                return inWriteID;
            }

            // The entry is worked on as a local copy and stored back into the list before
            // returning, so the new inID persists whether SVNInfo is a struct or a class.
            SVNInfo objSVNInfo = lsSVNInfo[inExcelSVNIndex];


            strExcelFilePath = objSVNInfo.strExcelPath;
            // An inID of 0 means nothing is cached yet, so the workbook must be read.
            if (objSVNInfo.inID != 0)
            {
                objSVNInfo.inID++;
                inWriteID = objSVNInfo.inID;
            }
            if (inWriteID == 0)
            {

                vfPrintLog("strExcelFilePath : " + strExcelFilePath);
                Excel.Application excelApplication = null;
                Excel.Workbook excelWorkbook = null;
                Excel._Worksheet excelSheet = null;
                Excel.Range excelRange = null;

                try
                {
                    // The working copy is updated first, so the last row includes rows committed
                    // since the last read.
                    vfSyncExcel(strExcelSVNType);
                    //Open XLSX use Microsoft.Office.Interop.Excel, the client computer don't need to install OLE DB
                    excelApplication = new Excel.Application();
                    try
                    {
                        // Turning alerts off keeps Excel dialogs from blocking the interop calls.
                        excelApplication.DisplayAlerts = false;

                        excelWorkbook = excelApplication.Workbooks.Open(strExcelFilePath, Missing.Value, Missing.Value, Missing.Value, Missing.Value, Missing.Value, Missing.Value, Missing.Value, Missing.Value, Missing.Value, Missing.Value, Missing.Value, Missing.Value, Missing.Value, Missing.Value);
                    }
                    catch (Exception ex)
                    {
                        vfPrintLog("COM Open ExcelException" + ex.ToString());
                        // If the first open fails, the first instance is quit, and a second one is
                        // started and shown while the workbook opens. It is then hidden again.
                        excelApplication.Quit();
                        Marshal.FinalReleaseComObject(excelApplication);
                        excelApplication = new Excel.Application();
                        excelApplication.Visible = true;
                        excelWorkbook = excelApplication.Workbooks.Open(strExcelFilePath, Missing.Value, Missing.Value, Missing.Value, Missing.Value, Missing.Value, Missing.Value, Missing.Value, Missing.Value, Missing.Value, Missing.Value, Missing.Value, Missing.Value, Missing.Value, Missing.Value);
                        excelApplication.Visible = false;
                    }

                    vfPrintLog("excelWorkbook.Sheets : " + excelWorkbook.Sheets.Count);
                    // Interop sheet indexes are 1-based, so this is the first worksheet.
                    excelSheet = excelWorkbook.Sheets[1];
                    excelRange = excelSheet.UsedRange;
                    // Cells on a Range are relative to that range, so the row count addresses the
                    // last used row even if the used range starts below row 1.
                    int inRowCount = excelRange.Rows.Count;
                    int inRowIndex = inRowCount + 1;
                    vfPrintLog("inRowCount : " + inRowCount);
                    vfPrintLog("inRowIndex : " + inRowIndex);
                    // A non-numeric cell, such as a header "ID", leaves inWriteID at 0, giving 1
                    // after the increment. An empty cell makes Value null, so the call throws
                    // before the increment. The method then returns 0 and leaves the cache at 0.
                    int.TryParse(excelRange.Cells[inRowCount, 1].Value.ToString(), out inWriteID);
                    inWriteID++;

                    // Once cached, later calls skip Excel until the entry's inID is reset to 0.
                    objSVNInfo.inID = inWriteID;

                    vfPrintLog("OK");
                    // Forcing a collection lets runtime-callable wrappers from the chained interop
                    // property calls be released, so the Excel process can exit after Quit.
                    GC.Collect();
                    GC.WaitForPendingFinalizers();
                }
                catch (Exception ex)
                {
                    vfPrintLog("vfOpenInfoToExcel Error:" + ex.Message);
                }
                finally
                {
                    // Only what was obtained before a throw is released.
                    if (excelRange != null)
                        Marshal.FinalReleaseComObject(excelRange);
                    if (excelSheet != null)
                        Marshal.FinalReleaseComObject(excelSheet);
                    if (excelWorkbook != null)
                    {
                        excelWorkbook.Close();
                        Marshal.FinalReleaseComObject(excelWorkbook);
                    }
                    if (excelApplication != null)
                    {
                        excelApplication.Quit();
                        Marshal.FinalReleaseComObject(excelApplication);
                    }
                }
            }
            // Stores the updated copy, including a new inID, back at the same index.
            lsSVNInfo[inExcelSVNIndex] = objSVNInfo;
            return inWriteID;
        }
        /// <summary>
        /// Builds one record row from the current build fields, with the project ID first and the
        /// remaining columns chosen by strSVNType. It then sends the row through
        /// vbWriteResultToExcel. An unrecognised type sends a row holding only the project ID. Any
        /// exception while building, such as a short strDDIMode, yields false.
        /// </summary>
        private bool vbWriteToExcel()
        {
            List<string> lsWriteData;
            bool boResult;
            try
            {
                lsWriteData = new List<string>();
                vfPrintLog("boWrite");
                lsWriteData.Add(strProjectID);
                if (strSVNType == "Agent")
                {
                    lsWriteData.Add(strChip);
                    // Underscores in the glass size become dots, so "6_5" is written as "6.5".
                    lsWriteData.Add(strGlassSize.Replace("_", "."));
                    lsWriteData.Add(strGlassFactory);
                    lsWriteData.Add(strGlassModel);
                    lsWriteData.Add(strNotchType);
                    // The interface column is "N" for SPI and "Y" for every other value.
                    if (strInterface == "SPI")
                    {
                        lsWriteData.Add("N");
                    }
                    else
                    {
                        lsWriteData.Add("Y");
                    }
                    // Takes the fifth character of the DDI mode. A value shorter than five
                    // characters throws, and the catch turns that into false.
                    lsWriteData.Add(strDDIMode.Substring(4, 1));
                    lsWriteData.Add(strFWCoreVersion);
                    lsWriteData.Add(strFWRevision);
                    lsWriteData.Add(DateTime.Now.ToString("yyyy/MM/dd HH:mm"));
                    // Swaps the local checkout prefix for the SVN target path and converts
                    // backslashes. With prefix P and target T, "P\a\b" is written as "T/a/b".
                    lsWriteData.Add(strCommitPath.Replace(strCheckoutFolderPathV2, strSVNTargerPath).Replace(@"\", "/"));
                    lsWriteData.Add(strCommitRevision);
                    lsWriteData.Add(strApplicant);
                    lsWriteData.Add(strUserName);
                    lsWriteData.Add(strAdditionalInfo);
                }
                else if ((strSVNType == "GeneralCustomer") || (strSVNType == "ImportantCustomer"))
                {
                    lsWriteData.Add(strBrandName);
                    lsWriteData.Add(strItem);
                    lsWriteData.Add(strChip);
                    lsWriteData.Add(strGlassSize.Replace("_", "."));
                    lsWriteData.Add(strGlassFactory);
                    lsWriteData.Add(strModuleFactory);
                    lsWriteData.Add(strGlassModel);
                    lsWriteData.Add(strNotchType);
                    if (strInterface == "SPI")
                    {
                        lsWriteData.Add("N");
                    }
                    else
                    {
                        lsWriteData.Add("Y");
                    }
                    lsWriteData.Add(strDDIMode.Substring(4, 1));
                    lsWriteData.Add(strDesignHouse);
                    lsWriteData.Add(strFWCoreVersion);
                    lsWriteData.Add(strFWRevision);
                    lsWriteData.Add(DateTime.Now.ToString("yyyy/MM/dd HH:mm"));
                    lsWriteData.Add(strCommitPath.Replace(strCheckoutFolderPathV2, strSVNTargerPath).Replace(@"\", "/"));
                    lsWriteData.Add(strCommitRevision);
                    // Drops the last four characters of the file name, so "fw_v1.hex" is written
                    // as "fw_v1". A name shorter than four characters throws.
                    lsWriteData.Add(strTargetHexFileName.Substring(0, strTargetHexFileName.Length - 4));
                    lsWriteData.Add(strApplicant);
                    lsWriteData.Add(strUserName);
                    lsWriteData.Add(strAdditionalInfo);

                }
                else if (strSVNType == "Others")
                {
                    lsWriteData.Add(strChip);
                    lsWriteData.Add(strGlassSize.Replace("_", "."));
                    lsWriteData.Add(strGlassFactory);
                    lsWriteData.Add(strGlassModel);
                    lsWriteData.Add(strNotchType);
                    if (strInterface == "SPI")
                    {
                        lsWriteData.Add("N");
                    }
                    else
                    {
                        lsWriteData.Add("Y");
                    }
                    lsWriteData.Add(strDDIMode.Substring(4, 1));
                    lsWriteData.Add(strFWCoreVersion);
                    lsWriteData.Add(strFWRevision);
                    lsWriteData.Add(DateTime.Now.ToString("yyyy/MM/dd HH:mm"));
                    // The Others layout carries no commit path, revision or additional-info
                    // columns.
                    lsWriteData.Add(strApplicant);
                    lsWriteData.Add(strUserName);

                }
                vfPrintLog("OK");
                boResult = vbWriteResultToExcel(strSVNType, lsWriteData);
            }
            catch (Exception ex)
            {
                vfPrintLog("vfOpenInfoToExcel Error:" + ex.Message);
                boResult = false;
            }
            return boResult;
        }
        /// <summary>
        /// Check if the svn path exists
        /// </summary>
        /// <param name="strSvnPath">SVN URL to check</param>
        /// <returns></returns>
        public bool vbCheckSvnPathExist(string strSvnPath)
        {
            // Reports false both when SVN says the URL does not exist and when any exception
            // occurs, for example a malformed URI that the Uri constructor rejects.
            bool isExist = false;

            try
            {
                AutoLoginSvnClient svnClient = new AutoLoginSvnClient("", "");

                SharpSvn.SvnTarget svnURI = new Uri(strSvnPath);
                System.Collections.ObjectModel.Collection<SharpSvn.SvnInfoEventArgs> collectionResult;
                SharpSvn.SvnInfoArgs commitArg = new SharpSvn.SvnInfoArgs();
                // With ThrowOnError off, a missing path shows up in GetInfo's return value instead
                // of as an exception.
                commitArg.ThrowOnError = false;
                isExist = svnClient.GetInfo(svnURI, commitArg, out collectionResult);
            }
            catch (Exception ex)
            {
            }
            return isExist;
        }

        /// <summary>
        /// Commit folder which don't exists to server. 
        /// </summary>
        /// <param name="strCommitTargetPath">SVN URL whose first folder exists</param>
        /// <param name="strRelativeCommitPath">Relative folder path to create below the target</param>
        /// <returns></returns>
        public bool vbOnlyCommitFolder(string strCommitTargetPath, string strRelativeCommitPath)
        {
            // Creates each missing level of the relative path under the target, one remote
            // directory commit per level. With a target ending in "/base" and a relative path
            // "a\b\", it checks and, if needed, creates base/a and then base/a/b. A relative path
            // with no segments returns false, because the loop never runs.
            bool result = false;
            vfPrintLog("mutexFolderCommit wait; Path=" + strRelativeCommitPath);
            // This mutex is also held by boWriteAndCommitExcel, so folder creation and Excel
            // commits never run at the same time.
            mutexServerCommit.WaitOne();
            try
            {
                AutoLoginSvnClient svnClient = new AutoLoginSvnClient("", "");
                strRelativeCommitPath = strRelativeCommitPath.Replace(@"\", @"/");
                string[] allStr = strRelativeCommitPath.Split('/');
                // Dropping empty tokens keeps leading, trailing or doubled separators from
                // producing empty path segments.
                string[] tokens = allStr.Where(s => !String.IsNullOrEmpty(s)).ToArray();

                for (int i = 0; i < tokens.Length; i++)
                {
                    strCommitTargetPath += "/" + tokens[i];
                    if (!vbCheckSvnPathExist(strCommitTargetPath))
                    {
                        Uri uriTarget = new Uri(strCommitTargetPath);
                        SharpSvn.SvnCreateDirectoryArgs commitArg = new SharpSvn.SvnCreateDirectoryArgs();
                        commitArg.LogMessage = "----- Cloud Build Server SVN Auto Create -----\nOnly Create Folder\n";
                        // The directory is created directly in the repository with a log message,
                        // so no working copy is involved.
                        svnClient.RemoteCreateDirectory(uriTarget, commitArg);
                        vfPrintLog("CreateDirectory OK Path=" + strCommitTargetPath);
                    }
                    result = true;
                }
            }
            catch (Exception ex)
            {
                vfPrintLog("Only Commit Folder Exception: " + ex.ToString());
                result = false;

            }
            // Reached on both the success and the exception path, because the catch handles every
            // exception.
            mutexServerCommit.ReleaseMutex();
            vfPrintLog("mutexFolderCommit Release");
            return result;
        }

        /// <summary>
        /// Looks up the workbook path for the type and updates it from SVN. An unknown type only
        /// logs and returns.
        /// </summary>
        private void vfSyncExcel(string strSVNType2)
        {
            string strFolderPath = "";
            int inExcelSVNIndex = lsSVNInfo.FindIndex(x => x.strSVNType.Split(',').Contains(strSVNType2));
            if (inExcelSVNIndex < 0)
            {
                vfPrintLog("vfSyncExcel lsExcelInfo Not Contains Type: " + strSVNType2);
                return;
            }
            strFolderPath = lsSVNInfo[inExcelSVNIndex].strExcelPath;
            vfPrintLog("SyncExcel Folder\nFolderPath =" + strFolderPath);
            vfSVNOnlyUpdate(strFolderPath);


        }
        /// <summary>
        /// On a failed write, nothing is copied, committed or broadcast, and the method returns
        /// false. Exceptions from the sync, copy, commit or broadcast steps propagate to the caller
        /// after the mutex is released.
        /// </summary>
        public bool boWriteAndCommitExcel(string strSVNType2, string[] strWriteData)
        {
            bool boResult = false;
            vfPrintLog("mutexServerCommit wait");
            mutexServerCommit.WaitOne();
            try
            {
                // The update must come before the write, so the appended row lands after rows
                // committed elsewhere and the commit works against the latest copy.
                vfSyncExcel(strSVNType2);

                if (boWriteExcelData(strSVNType2, strWriteData))
                {
                    vfCopyExcelToFTP();
                    string strLogMessage = "----- Cloud Build Server SVN Auto Commit -----\nUpdate Excel File";
                    vfSVNCommitExcel(strSVNType2, strLogMessage);
                    boResult = true;
                    vfBoardcast(strSVNType2);
                }
            }
            finally
            {
                // Released also when a step throws.
                mutexServerCommit.ReleaseMutex();
                vfPrintLog("mutexServerCommit Release");
            }
            return boResult;


        }
        /// <summary>
        /// Appends one row directly after the last used row and saves the workbook in place;
        /// element i goes to column i + 1. With a used range of 10 rows, strWriteData[0] lands in
        /// A11. This method does not sync or commit by itself.
        /// </summary>
        public bool boWriteExcelData(string strSVNType2, string[] strWriteData)
        {
            bool boResult = true;
            string strExcelFilePath = "";
            int inExcelSVNIndex = lsSVNInfo.FindIndex(x => x.strSVNType.Split(',').Contains(strSVNType2));
            if (inExcelSVNIndex < 0)
            {
                vfPrintLog("WriteExcelData lsExcelInfo Not Contains Type: " + strSVNType2);
                return false;
            }
            strExcelFilePath = lsSVNInfo[inExcelSVNIndex].strExcelPath;

            vfPrintLog("strExcelFilePath : " + strExcelFilePath);
            Excel.Application excelApplication = null;
            Excel.Workbook excelWorkbook = null;
            Excel._Worksheet excelSheet = null;
            Excel.Range excelRange = null;

            try
            {
                //Open XLSX use Microsoft.Office.Interop.Excel, the client computer don't need to install OLE DB
                excelApplication = new Excel.Application();
                excelWorkbook = excelApplication.Workbooks.Open(strExcelFilePath, Missing.Value, Missing.Value, Missing.Value, Missing.Value, Missing.Value, Missing.Value, Missing.Value, Missing.Value, Missing.Value, Missing.Value, Missing.Value, Missing.Value, Missing.Value, Missing.Value);

                vfPrintLog("excelWorkbook.Sheets : " + excelWorkbook.Sheets.Count);
                excelSheet = excelWorkbook.Sheets[1];
                excelRange = excelSheet.UsedRange;
                int inRowCount = excelRange.Rows.Count;
                int inRowIndex = inRowCount + 1;
                vfPrintLog("inRowCount : " + inRowCount);
                vfPrintLog("inRowIndex : " + inRowIndex);

                vfPrintLog("boWrite");
                for (int i = 0; i < strWriteData.Length; i++)
                {
                    // A data array longer than the sheet's column count makes the Cells index
                    // fail, which the catch reports as false.
                    excelRange.Cells[inRowIndex, i + 1].Value = strWriteData[i];
                }
                // Only this explicit save persists the row, because the workbook is closed later
                // without saving.
                excelWorkbook.Save();
                vfPrintLog("OK");
                GC.Collect();
                GC.WaitForPendingFinalizers();
            }
            catch (Exception ex)
            {
                vfPrintLog("vfOpenInfoToExcel Error:" + ex.Message);
                boResult = false;
            }
            finally
            {
                if (excelRange != null)
                {
                    Marshal.FinalReleaseComObject(excelRange);
                }
                if (excelSheet != null)
                {
                    Marshal.FinalReleaseComObject(excelSheet);
                }
                if (excelWorkbook != null)
                {
                    // Not saved again: a row whose save failed is dropped without a save prompt.
                    excelWorkbook.Close(false);
                    Marshal.FinalReleaseComObject(excelWorkbook);
                }
                if (excelApplication != null)
                {
                    excelApplication.Quit();
                    Marshal.FinalReleaseComObject(excelApplication);
                }
            }
            return boResult;
        }
        public bool boCommitFolder(string strSVNBase, string strFolderName)
        {
            bool boResult = false;
            string SendCommand;
            // As in the other senders, the field after the command code equals the number of
            // fields that follow, here the base and the folder name.
            SendCommand = string.Format("IXBENIX,108,02,{0},{1},END", strSVNBase, strFolderName);
            // The flag must be false before sending, so only a response arriving after this
            // request ends the wait.
            boWaitResponse = false;
            vfPrintLog("Send Commit Folder: " + SendCommand);
            // The longer budget of 3000 polls allows up to 150 seconds when inMultiBuildNumber is
            // 1, against 35 seconds for the default 700.
            boResult = vbWaitResponse(lsSocketInfo[0].strEndPoint, SendCommand, 3000);
            return boResult;
        }

        public bool vbGetExcelIDFromServer(string strSVNType1)
        {
            bool boResult = false;
            string SendCommand;
            SendCommand = string.Format("IXBENIX,109,01,{0},END", strSVNType1);
            boWaitResponse = false;
            vfPrintLog("Send Get Excel ID: " + SendCommand);
            boResult = vbWaitResponse(lsSocketInfo[0].strEndPoint, SendCommand);
            return boResult;
        }
        public bool vbWriteResultToExcel(string strSVNType1, List<string> lsWriteData)
        {
            bool boResult = false;
            string SendCommand;
            // The count covers the type plus every data value, so 17 row values are sent as "18".
            SendCommand = string.Format("IXBENIX,110,{0},{1},{2},END", (lsWriteData.Count + 1).ToString(), strSVNType1, string.Join(",", lsWriteData.ToArray()));
            boWaitResponse = false;
            boResult = vbWaitResponse(lsSocketInfo[0].strEndPoint, SendCommand);
            return boResult;
        }


        public bool vbUpdateBuildCodeStatus(string BuildScepter, string strResult)
        {
            bool boResult = false;
            string SendCommand;
            SendCommand = string.Format("IXBENIX,112,02,{0},{1},END", BuildScepter, strResult);
            boWaitResponse = false;
            boResult = vbWaitResponse(lsSocketInfo[0].strEndPoint, SendCommand);
            return boResult;
        }

        public bool vbUpdateGitMainProject(string strBaseName, string strSVNTree, string strProjectGitURL, ProjSetMode setMode)
        {
            bool boResult = false;
            string SendCommand;
            // The mode is sent as its integer value.
            SendCommand = string.Format("IXBENIX,114,04,{0},{1},{2},{3},END", strBaseName, strSVNTree, strProjectGitURL, (int)setMode);
            boWaitResponse = false;
            // Success needs both a response and boMainResult set to true while waiting. A response
            // alone returns false.
            boMainResult = false;
            boResult = vbWaitResponse(lsSocketInfo[0].strEndPoint, SendCommand);
            return (boResult && boMainResult);
        }

        /// <summary>
        /// Send a command and wait for the response
        /// </summary>
        /// <param name="strSocketEndPoint"></param>
        /// <param name="SendCommand"></param>
        /// <param name="inTimeOut">Time unit is 50ms,20 means 1 second</param>
        /// <returns></returns>
        private bool vbWaitResponse(string strSocketEndPoint, string SendCommand, int inTimeOut = 700)
        {
            // Sends, then sleeps in 50 ms steps for up to inTimeOut × inMultiBuildNumber polls,
            // stopping as soon as boWaitResponse is true. With 700 and a multiplier of 2, that is
            // 1400 polls, or 70 seconds. The do-while always sleeps at least once, even when the
            // product is zero or negative. The result only says whether the flag was set, not what
            // the response contained.
            bool boResult = false;
            boWaitResponse = false;
            vfSendMessage(strSocketEndPoint, SendCommand);
            int i = inTimeOut * inMultiBuildNumber;
            do
            {
                Thread.Sleep(50);
                i--;
            } while (!boWaitResponse && 0 < i);
            if (boWaitResponse)
            {
                boResult = true;
            }
            return boResult;

        }
        #endregion

        #region UI control
        private void m_btnClearSameDic_Click(object sender, EventArgs e)
        {
            // Nothing is cleared unless the user answers Yes to the warning.
            if (MessageBox.Show("即将清除重复检查功能内的所有资料,是否要继续?", "Warning", MessageBoxButtons.YesNo, MessageBoxIcon.Exclamation) == DialogResult.Yes)
            {
                dicCheckSame.Clear();
                dicCurrentSubBuild.Clear();
                dicRuningSVNPath.Clear();
                // Backup records for the same three dictionaries are also cleared in the file at
                // strSameDicBackupIniPath.
                vfClearBackupInfo(Tool.GetVarName(() => dicCheckSame), strSameDicBackupIniPath);
                vfClearBackupInfo(Tool.GetVarName(() => dicRuningSVNPath), strSameDicBackupIniPath);
                vfClearBackupInfo(Tool.GetVarName(() => dicCurrentSubBuild), strSameDicBackupIniPath);
            }

        }
        private void m_ckbShowCommand_CheckedChanged(object sender, EventArgs e)
        {
            // boShowCommand follows the checkbox state whenever it changes.
            boShowCommand = m_ckbShowCommand.Checked;
        }

        protected override void Dispose(bool disposing)
        {
            // components is only disposed during an explicit dispose, not from a finalizer path.
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #endregion
    }
}
