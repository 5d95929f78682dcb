/*
 * Handles the SVN and mail side of an automated line test. On a failed firmware build,
 * vfBuildCodeFailFlow writes the error text to a file, mails it, clears the current account and
 * SVN path, and reports the failure. vfSendMail reads recipients from INI sections, appends an SVN
 * path paragraph and version tables to the HTML body, and sends it over SMTP. The commit helpers
 * add unversioned files and delete missing ones, commit, and store a revision in
 * strCommitRevision; vsGetCommitLog later puts that revision into the log text written to the
 * release-note spreadsheet. The remaining SVN wrappers create a fresh client per call.
 */
using System;
using System.IO;
using System.Reflection;
using System.Windows.Forms;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Net.Mail;
using Global;
using SharpSvn;
using CenterControlDll;

namespace TCPServer
{
    partial class AutoLineTest
    {
        #region SVN
        /// <summary>
        /// Runs when a firmware build fails. The error file must exist before the mail is built,
        /// because the body reads its error code from that same file.
        /// </summary>
        public void vfBuildCodeFailFlow(string strData)
        {
            mainFm.vfProcessClose();
            mainFm.vfKillOccupyProcess();
            // A failure while writing the error file is only logged, so the mail, the state reset
            // and the end-of-task call still run.
            try
            {
                mainFm.vfDownloadText(mainFm.m_rtbCommand);
                // File.CreateText overwrites any earlier file, so the attachment holds only this
                // failure's text.
                StreamWriter msgWriter = File.CreateText(strErrorMessagePath);
                msgWriter.WriteLine(mainFm.strErrorMessage + "\n" + strData);
                msgWriter.Flush();
                msgWriter.Close();
            }
            catch (Exception ex)
            {
                vfPrintLog(ex.ToString());
            }
            // vfSendMail reads strCurrentAccount and strCurrentSVNPath through vfAddSVNAddrForSA,
            // so the mail must go before those fields are cleared below, or the SVN path paragraph
            // would be lost.
            if (m_fmServer.boEnableMail)
            {
                List<string> lsErrorMailAttachmentFiles = new List<string>();
                lsErrorMailAttachmentFiles.Add(strErrorMessagePath);
                vfSendMail(strMailPath, "AutoLineTest Build Firmware Fail", string.Format("<p>Hi {0},</p>", strUserName) + "<p>Fail原因如下:</p><p>Error Message：" + Tool.vsGetBuildErrorCode(strErrorMessagePath) + "</p>", lsErrorMailAttachmentFiles);
            }
            vfPrintLog("Build FW Flow Fail");
            mainFm.vfUpdateTextAppendAutoLineTest("LineTestLog: LineTest LineTestBuild FW Flow Fail\n\n", mainFm.m_rtbLog);
            strCurrentAccount = "";
            strCurrentSVNPath = "";
            inTimeOutCount = 0;
            timerTimeOut.Enabled = false;
            // The flag is cleared before the result is sent, so the failure result goes out at
            // most once per build request.
            if (boBuildNewFWStart)
            {
                boBuildNewFWStart = false;
                vfSendBuildNewFWResult(false, strBuildNewFWEndPoint, "");
            }
            mainFm.vfEndOfTask(false, true);
        }
        /// <summary>
        /// Returns the names of items set to "1" in the LineTestEnable section, one per line, or ""
        /// when there is no check-report path or only tuning runs. For entries "A=1", "B=0", "C=1"
        /// it returns "A\nC".
        /// </summary>
        string vsGetLineTestItem()
        {
            string strREC = "";
            if(strLineTestCheckReportPath != "" && !boLineTuningOnly)
            {
                string strLineTestSettingFile = Application.StartupPath +  "\\TPTestStudio\\Config" + "\\AutoLineTestSetting.ini";
                List<string> lsLineTestEnableItems = Tool.GetINISection("LineTestEnable", strLineTestSettingFile);
                for(int i=0; i<lsLineTestEnableItems.Count; i++)
                {
                    string[] strLineTestItem = lsLineTestEnableItems[i].Split('=');
                    // Only the exact text "1" enables an item.
                    if (strLineTestItem[1].Equals("1"))
                    {
                        // The first name gets no leading newline, so the result never starts or
                        // ends with one.
                        if (strREC.Equals(""))
                        {
                            strREC += strLineTestItem[0];
                        }
                        else
                        {
                            strREC = strREC + "\n" + strLineTestItem[0];
                        }
                    }
                }
            }        
            return strREC;
        }

        void vfPrintLog(string strMessage)
        {
            Tool.STC_Save_tmp_Log(strMessage, "AutoLineTestLog");
        }
        /// <summary>
        /// Appends the current SVN path paragraph only when strCurrentAccount exactly matches, case
        /// included, a key of the SAMember section in Group.ini.
        /// </summary>
        void vfAddSVNAddrForSA(ref string strBody)
        {
            string strGroupPath = m_fmServer.ftp.PathTo_FTP_Stlye("GroupSetting\\Group.ini");
            List<string> lsKeyName = Tool.GetINI_SectionAllKeys("SAMember", strGroupPath, System.Text.Encoding.UTF8);
            vfPrintLog("Mail + SVNPath strCurrentAccount =" + strCurrentAccount);
            if (lsKeyName.FindIndex(x => x.Equals(strCurrentAccount)) >= 0)
            {
                strBody += " <p>此次使用的SVN路径：" + strCurrentSVNPath + "</p>";
            }
        }

        /// <summary>
        /// Builds up to two HTML tables from dicMailInfo. Every key except "FW Modified Item"
        /// becomes a header cell, with its value in the row below. The "FW Modified Item" value
        /// supplies the second table.
        /// </summary>
        void vfAddMainInfo(ref string strBody)
        {
            if (dicMailInfo != null && dicMailInfo.Count > 0)
            {
                string strTitle = "", strContent = "", strFWModify = "";
                foreach (string strTitleName in dicMailInfo.Keys)
                {
                    if (strTitleName != "FW Modified Item")
                    {
                        strTitle += "<td><b> " + strTitleName + " </b></td>";
                        strContent += "<td> " + dicMailInfo[strTitleName] + " </td>";
                    }
                    else
                    {
                       // Each line must read "file;content" to become a row. For "a.c;X=1\nb.h"
                       // only the a.c row is kept; lines with no ';' or with more than one are
                       // dropped.
                       string[] strMessage = dicMailInfo[strTitleName].Split('\n');
                        foreach (string strStr in strMessage)
                        {
                            string[] strContentName = strStr.Split(';');
                            if (strContentName.Length == 2)
                            {
                                strFWModify += "<td> " + strContentName[0] + " </td>";
                                strFWModify += "<td>" + strContentName[1] + " </td></tr>";
                            }
                        }
                    }
                }
                // The version table is added only when at least one ordinary key exists.
                if (strTitle != "" && strContent != "")
                {
                    strTitle += "</tr>";
                    strContent += "</tr></table>";
                    strBody += " <p>相關版本資訊如下：</p>" + " <table border=" + 2 + " cellpadding=" + 2 + " cellspacing=" + 2 + " width = " + 95 + "%>" + "<tr bgcolor='#2DA648'>";
                    strBody += strTitle + strContent;
                }
                // The modified-file table is added only when at least one line had two fields.
                if(strFWModify != "")
                {
                    strBody += " <p>FW修改项如下：</p>" + " <table border=" + 2 + " cellpadding=" + 2 + " cellspacing=" + 2 + " width = " + 95 + "%>" + "<tr bgcolor='#2DA648'>";
                    strBody += "<td><b> 修改档案 </b></td> <td> <b> 修改参数及内容 </b> </td></tr>";
                    strBody += strFWModify + "</table>";
                }
              
            }
        }
        /// <summary>
        /// strMailTo is an INI file path, not an address. Each entry of its Mail section, and of
        /// the LineTestMailCC section in the server's CC file, is used as a whole address.
        /// </summary>
        void vfSendMail(string strMailTo, string strSubject, string strBody, List<string> lsAttachmentFiles)
        {
            string strTo = "", strCC = "";
            List<string> lsMail = Tool.GetINISection("Mail", strMailTo);
            List<string> lsMailCC = Tool.GetINISection("LineTestMailCC", m_fmServer.strMailCCPath);
            // Entries are joined with ", " and the last two characters are trimmed: ["a","b"]
            // gives "a, b, ", then "a, b".
            for (int i = 0; i < lsMail.Count; i++)
            {
                strTo += lsMail[i] + ", ";
            }
            for (int i = 0; i < lsMailCC.Count; i++)
            {
                strCC += lsMailCC[i] + ", ";
            }
            if (strTo != "")
            {
                strTo = strTo.Substring(0, strTo.Length - 2);
            }
            else
            {
                // When the Mail section is empty, a fixed pair of addresses is used instead.
                strTo += "user1@mail.example, user2@mail.example";
            }
            if (strCC != "")
            {
                strCC = strCC.Substring(0, strCC.Length - 2);
            }
            else
            {
                strCC += "user1@mail.example, user2@mail.example";
            }
            MailMessage mailMsg = new MailMessage();
            Attachment attFile = null;
            if (lsAttachmentFiles != null)
            {
                foreach (string strFilePath in lsAttachmentFiles)
                {
                    // A file that is not there (its write failed) is left out; the mail still goes.
                    if (!File.Exists(strFilePath))
                        continue;
                    attFile = new Attachment(strFilePath);
                    mailMsg.Attachments.Add(attFile);
                }
            }
            // The SVN path and version tables are appended after any caller text, so they close
            // the body.
            vfAddSVNAddrForSA(ref strBody);
            vfAddMainInfo(ref strBody);
            mailMsg.From = new MailAddress("AutoLineTestServer@mail.example");
            mailMsg.To.Add(strTo);
            // The CC list goes into Bcc, so those recipients do not see one another.
            mailMsg.Bcc.Add(strCC);
           
            mailMsg.Subject = strSubject;
            mailMsg.Body = strBody;
            mailMsg.IsBodyHtml = true;
            // Every subject gets the "_Debug" suffix.
            mailMsg.Subject += "_Debug";
            try
            {
                
                System.Net.Mail.SmtpClient client = new System.Net.Mail.SmtpClient();
                // No credentials are sent; the host and port come from the server form.
                client.UseDefaultCredentials = false;
                client.Host = m_fmServer.strSMTPHost;
                client.Port = m_fmServer.inSMTPPort;
                client.Send(mailMsg);
                // Disposing the attachments closes their file handles, so files such as the error
                // message can be rewritten by the next run.
                mailMsg.Attachments.Dispose();
                mailMsg.Dispose();
            }
            catch (Exception ex)
            {
                vfPrintLog(ex.ToString());
                mailMsg.Attachments.Dispose();
                mailMsg.Dispose();
                // A send failure is not thrown; it sets the shared NetProtocol.boWorkError flag
                // and is logged.
                NetProtocol.boWorkError = true;
            }
        }

        /// <summary>
        /// Reverts everything under strPath recursively (SvnDepth.Infinity) and returns the
        /// client's result. Any exception is logged and gives false.
        /// </summary>
        bool vbSVNRevert(string strPath)
        {
            try
            {
                
                AutoLoginSvnClient client = new AutoLoginSvnClient("", "");
                SvnRevertArgs args = new SvnRevertArgs
                {
                    Depth = SvnDepth.Infinity,
                };
                return client.Revert(strPath, args);
            }
            catch (Exception ex)
            {
                vfPrintLog(ex.ToString());
                return false;
            }
        }
        
        /// <summary>
        /// Commits the working folder with a log made of the applicant, the project name from that
        /// account's settings INI, and the user's SVNCommitLog.txt. On success it sets
        /// strCommitRevision.
        /// </summary>
        bool vbSVNCommit(string strCommitFolderPath)
        {
            bool boREC = true;
            mainFm.vfUpdateTextAppendAutoLineTest("LineTestLog: LineTest LineTestCommit Code \n", mainFm.m_rtbLog);
            string strLog = "";
            // Waits one second, cancelably, before reading the folder status.
            Tool.vfCancelableDelay_ms(1000);
            try
            {  
                AutoLoginSvnClient client = new AutoLoginSvnClient("", "");
                Collection<SvnStatusEventArgs> StatusList = new Collection<SvnStatusEventArgs>();
                client.GetStatus(strCommitFolderPath, out StatusList);
                strLog = "Auto Line Test Pass Code" + "\n" + "Applicant: " + lineTestInfoBuf.strAccount
                    + "\n" + "Project Name : " + Tool.IniReadValue("MainUI", "m_txtProjectName", "", 256, Application.StartupPath + "\\Data\\FTPData\\"
                    + lineTestInfoBuf.strAccount + "\\AutoLineTestSetting.ini") + "\n" + "User CommitLog:\n";
                // The user log file is located through strApplicant, while the header lines above
                // use lineTestInfoBuf.strAccount.
                string strLogPath = Application.StartupPath + "\\Data\\FTPData\\" + strApplicant + "\\SVNCommitLog.txt";
                if (File.Exists(strLogPath))
                {
                    StreamReader read = new StreamReader(strLogPath);
                    strLog += read.ReadToEnd();
                    read.Close();
                }
               
                // Missing files are scheduled for deletion and unversioned files are added, so the
                // commit includes both; other statuses are left to Commit.
                foreach (SvnStatusEventArgs arg in StatusList)
                {
                    if (arg.LocalContentStatus == SvnStatus.Missing)
                    {//Missing
                        client.Delete(arg.Path);
                    }
                    else if (arg.LocalContentStatus == SvnStatus.NotVersioned)
                    {//NotVersioned
                        client.Add(arg.Path);
                    }
                }
            
                // The revision is cleared first, so if the commit throws, vsGetCommitLog reports
                // an empty revision instead of an older one.
                strCommitRevision = "";
                SvnCommitArgs ca = new SvnCommitArgs();
                ca.LogMessage = strLog;
                
                client.Commit(strCommitFolderPath, ca);
                // A commit leaves the folder's own base revision as it was: updated first, its log
                // starts at this commit.
                client.Update(strCommitFolderPath);
                Collection<SvnLogEventArgs> versionList;
                client.GetLog(strCommitFolderPath, out versionList);
                // The first log entry is taken as the revision of this commit.
                strCommitRevision = versionList[0].Revision.ToString();

            }
            catch(Exception)
            {
                // Exceptions are swallowed without logging; the caller sees only false.
                boREC = false;
            }
            return boREC;
        }
        /// <summary>
        /// Appends one row to the Hex_Release_Note.xlsx in strExcelPath and returns its path, or ""
        /// when no template or spreadsheet exists or the write fails.
        /// </summary>
        string vsWriteHexReleaseNoteExcel(string strExcelPath, string strChangeList, string strHexName)
        {
            string strREC = "";
            mainFm.vfUpdateTextAppendAutoLineTest("LineTestLog: LineTest LineTestWrite HexReleaseNote Excel SVNUpdate\n", mainFm.m_rtbLog);
            // The folder is updated first, so the row is added to the latest spreadsheet.
            vfSVNUpdate(strExcelPath);
            mainFm.vfUpdateTextAppendAutoLineTest("LineTestLog: LineTest LineTestWrite HexReleaseNote Excel \n", mainFm.m_rtbLog);
            string strExcelTemplatePath = m_fmServer.strComDataRootPath + "\\Hex_Release_Note.xlsx";
            string strActualExcelPath = System.IO.Path.Combine(strExcelPath, System.IO.Path.GetFileName(strExcelTemplatePath));
            // Either a template to copy or an existing spreadsheet lets the write go ahead.
            if (System.IO.File.Exists(strExcelTemplatePath) || System.IO.File.Exists(strActualExcelPath))
            {
                Microsoft.Office.Interop.Excel.Application xlApp = null;
                Microsoft.Office.Interop.Excel.Workbook xlWorkbook = null;
                Microsoft.Office.Interop.Excel._Worksheet xlWorksheet = null;
                Microsoft.Office.Interop.Excel.Range xlRange = null;
                try
                {
                    if (!System.IO.File.Exists(strActualExcelPath))
                    {
                        if (!System.IO.Directory.Exists(strExcelPath))
                        {
                            System.IO.Directory.CreateDirectory(strExcelPath);
                        }
                        // The copy is made only when the spreadsheet is absent, so existing rows
                        // are kept.
                        System.IO.File.Copy(strExcelTemplatePath, strActualExcelPath, true);
                    }
                    xlApp = new Microsoft.Office.Interop.Excel.Application();
                    xlWorkbook = xlApp.Workbooks.Open(strActualExcelPath, Missing.Value, Missing.Value, Missing.Value, Missing.Value, Missing.Value, Missing.Value, Missing.Value, Missing.Value, Missing.Value, Missing.Value, Missing.Value, Missing.Value, Missing.Value, Missing.Value);
                    xlWorksheet = xlWorkbook.Sheets[1];
                    xlRange = xlWorksheet.UsedRange;
                    int intcolumn = xlRange.Rows.Count;
                    int intValue = intcolumn + 1;
                    // Scans up from the last used row to row 2, checking columns 1 to 11, and
                    // targets the row after the last non-empty one. With 10 used rows where row 10
                    // is blank and row 9 has data, row 10 is written. If every row is blank, the
                    // target stays at count + 1.
                    for (int i = intcolumn; i > 1; i--)
                    {
                        bool boFind = false;
                        for (int j = 1; j < 12; j++)
                        {
                            if (xlRange.Cells[i, j] != null && xlRange.Cells[i, j].Value != null)
                            {
                                intValue = i + 1;
                                boFind = true;
                                break;
                            }
                        }
                        if (boFind)
                        {
                            break;
                        }
                    }
                    
                    // Writes the date, applicant, change list, hex name and commit log. The log
                    // includes strCommitRevision, so a commit must run first for it to be filled.
                    xlRange.Cells[intValue, 2].Value = DateTime.Now.ToString("yyyy/MM/dd");
                    xlRange.Cells[intValue, 3].Value = strApplicant;
                    xlRange.Cells[intValue, 6].Value = strChangeList;
                    xlRange.Cells[intValue, 9].Value = strHexName;
                    xlRange.Cells[intValue, 11].Value = vsGetCommitLog();
                    xlApp.Rows.AutoFit();
                    xlWorkbook.Save();
                    // Collecting and waiting for finalizers frees the interop wrappers before the
                    // finally block releases the COM objects.
                    GC.Collect();
                    GC.WaitForPendingFinalizers();
                  
                    strREC = strActualExcelPath;
                }
                catch (Exception ex)
                {
                    vfPrintLog("vfOpenInfoToExcel Error:" + ex.Message);
                }
                finally
                {
                    // The objects are released from innermost to outermost: range, sheet, workbook
                    // (closed first), then the application (quit first), which is quit also when
                    // the workbook did not open.
                    if (xlApp != null && xlWorkbook != null)
                    {
                        //刪除Excel占用的連線
                        Marshal.FinalReleaseComObject(xlRange);
                        Marshal.FinalReleaseComObject(xlWorksheet);
                        xlWorkbook.Close(Missing.Value, Missing.Value, Missing.Value);
                        Marshal.FinalReleaseComObject(xlWorkbook);
                    }
                    if (xlApp != null)
                    {
                        xlApp.Quit();
                        Marshal.FinalReleaseComObject(xlApp);
                    }
                }
            }
            return strREC;
        }
        /// <summary>
        /// Builds the same header as vbSVNCommit plus a SourceCodeRevision line holding
        /// strCommitRevision from the last commit, followed by the user's SVNCommitLog.txt when it
        /// exists.
        /// </summary>
        string vsGetCommitLog()
        {
            string strLog = "";
            strLog = "Auto Line Test Pass Code" + "\n" + "Applicant: " + lineTestInfoBuf.strAccount
                   + "\n" + "Project Name : " + Tool.IniReadValue("MainUI", "m_txtProjectName", "", 256, Application.StartupPath + "\\Data\\FTPData\\"
                   + lineTestInfoBuf.strAccount + "\\AutoLineTestSetting.ini") + "\n" + "SourceCodeRevision: " + strCommitRevision + "\n" + "User CommitLog:\n";
            string strLogPath = Application.StartupPath + "\\Data\\FTPData\\" + strApplicant + "\\SVNCommitLog.txt";
            if (File.Exists(strLogPath))
            {
                StreamReader read = new StreamReader(strLogPath);
                strLog += read.ReadToEnd();
                read.Close();
            }
            return strLog;
        }

        /// <summary>
        /// Commits hex output like vbSVNCommit, but has no try block, so SVN exceptions reach the
        /// caller. It takes the first log entry's revision without an update first, and overwrites
        /// strCommitRevision with it.
        /// </summary>
        void vfSVNCommit_Hex(string strCommitFolderPath)
        {
            mainFm.vfUpdateTextAppendAutoLineTest("LineTestLog: LineTest LineTestCommit Hex \n", mainFm.m_rtbLog);
            string strLog = "";
            AutoLoginSvnClient client = new AutoLoginSvnClient("", "");
            Collection<SvnStatusEventArgs> StatusList = new Collection<SvnStatusEventArgs>();
            client.GetStatus(strCommitFolderPath, out StatusList);
            strLog = vsGetCommitLog();
            foreach (SvnStatusEventArgs arg in StatusList)
            {
                if (arg.LocalContentStatus == SvnStatus.Missing)
                {//Missing
                    client.Delete(arg.Path);
                }
                else if (arg.LocalContentStatus == SvnStatus.NotVersioned)
                {//NotVersioned
                    client.Add(arg.Path);
                }
            }
            SvnCommitArgs ca = new SvnCommitArgs();
            ca.LogMessage = strLog;
            client.Commit(strCommitFolderPath, ca);
            Collection<SvnLogEventArgs> versionList;
            client.GetLog(strCommitFolderPath, out versionList);
            strCommitRevision = versionList[0].Revision.ToString();
        }

        /// <summary>
        /// Returns the revision of the first log entry for strUrl as text, or "0" when the log call
        /// throws.
        /// </summary>
        string vsSVNGetSVNVer(string strUrl)
        {
            string strVer = "0";
            try
            {
                AutoLoginSvnClient SVNClient = new AutoLoginSvnClient("", "");
                Collection<SvnLogEventArgs> versionList;
                SVNClient.GetLog(strUrl, out versionList);
                strVer = versionList[0].Revision.ToString();
            }
            catch (Exception ex)
            {
                vfPrintLog(ex.ToString());
            }
            return strVer;
        }
        /// <summary>
        /// An inVer of 0 means a default checkout; any other value checks out that exact revision.
        /// A failure sets NetProtocol.boWorkError and returns false.
        /// </summary>
        public bool vbSVNCheckOut(string strUrl, string strPath, int inVer)
        {
            try
            {
                AutoLoginSvnClient SVNClient = new AutoLoginSvnClient("", "");
                if (inVer == 0)
                {
                    SVNClient.CheckOut(new SvnUriTarget(strUrl), strPath);
                }
                else
                {
                    SvnCheckOutArgs args = new SvnCheckOutArgs();
                    args.Revision = inVer;
                    SVNClient.CheckOut(new SvnUriTarget(strUrl), strPath, args);
                }
                return true;
            }
            catch (Exception ex)
            {
                NetProtocol.boWorkError = true;
                vfPrintLog(ex.ToString());
                return false;
            }
        }

        /// <summary>
        /// Updates the working copy at strPath; errors are only logged, so callers carry on with
        /// whatever content is already on disk.
        /// </summary>
        void vfSVNUpdate(string strPath)
        {
            try
            {
                AutoLoginSvnClient SVNClient = new AutoLoginSvnClient("", "");
                SVNClient.Update(strPath);
            }
            catch (Exception ex)
            {
                vfPrintLog("vfSVNUpdate Ex, Log " + ex.ToString());
            }
        }
        /// <summary>
        /// Exports strSVNPath to strTargetPath and returns the client's result. It returns false
        /// when an exception is logged.
        /// </summary>
        public bool vbSVNExport(string strSVNPath, string strTargetPath)
        {
            bool boRec = false;
            try
            {
                AutoLoginSvnClient SVNClient = new AutoLoginSvnClient("", "");
                boRec = SVNClient.Export(strSVNPath, strTargetPath);
            }
            catch (Exception ex)
            {
                vfPrintLog("vbSVNExport Ex, Log " + ex.ToString());
            }
            return boRec;
        }
        #endregion
    }
}
