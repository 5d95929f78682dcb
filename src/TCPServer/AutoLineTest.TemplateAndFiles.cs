/*
 * Finds a firmware template folder by reading the PRODUCT_SEL define in product_sel.h, and reads
 * or rewrites the FRAMEDATA_DP and FRAMEDATA_MP defines in that template's parameter_tuning.h. It
 * also forces ENABLE_EDGE_PALM_LIGHT off in module_config.h and later puts the original file back.
 * It builds the comma-separated IXBENIX reply strings and sends them to a client endpoint through
 * mainFm, and aborts a stalled step from a timer tick. It offers folder, file and copy helpers
 * that poll a few times after each operation. vbModifyModuleConfigFile must run before
 * vbRewriteModuleConfig, because the restore copies the backup made by the first call and then
 * deletes it.
 */
using System;
using System.Net.Sockets;
using System.Threading;
using System.IO;
using System.Diagnostics;
using System.Net;
using System.Collections.Concurrent;
using System.Timers;
using System.Text.RegularExpressions;
using System.Linq;
using System.Windows.Forms;
using Global;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using Point = System.Drawing.Point;
using System.Xml.Serialization;
using Ionic.Zip;
using System.Runtime.CompilerServices;
using System.Net.Mail;
using Newtonsoft.Json;
using Microsoft.CSharp.RuntimeBinder;

namespace TCPServer
{
    partial class AutoLineTest
    {
        static System.Net.IPAddress ipAddress = System.Net.IPAddress.Parse("192.168.7.225");

        /// <summary>
        /// Returns strFWPath\TDDI\FW\Product\&lt;IC&gt;\&lt;selection without its PRODUCT_
        /// prefix&gt;, and stores &lt;IC&gt; in strIC. It returns "" and leaves strIC unchanged
        /// when the selection is not of the form PRODUCT_TEMPLATE_&lt;IC&gt;_LO.
        /// </summary>
        private string vsGetTEMPLATEPath(string strFWPath, ref string strIC)
        {
            Match rMatch;
            string line;
            string file;

            string strTEMPLATEFilePath = "";
            string PRODUCT_SEL = "";
            List<FileSystemInfo> FolderList = new List<FileSystemInfo>();

            file = strFWPath + "\\"
                             + "TDDI\\FW\\Product\\common\\product_sel.h";
            // If product_sel.h is absent, the constructor throws and the exception reaches the
            // caller.
            StreamReader PRODUCT_SRD = new StreamReader(file);
            while ((line = PRODUCT_SRD.ReadLine()) != null)
            {
                // For example, "#define PRODUCT_SEL (PRODUCT_TEMPLATE_ABC_LO)" yields
                // PRODUCT_TEMPLATE_ABC_LO. At most one whitespace character is allowed just inside
                // each parenthesis.
                rMatch = Regex.Match(line, "^\\s*#define(|\\s+)" +
                                                "(PRODUCT_SEL)" +
                                                "(|\\s+\\()" +
                                                "(|\\s)(\\w{1,})" +
                                                "(|\\s)\\)");

                // Group 5 is the identifier inside the parentheses. Only a define at the start of
                // its line counts (not one commented out); if several lines match, the last one wins.
                if (rMatch.Success && (rMatch.Groups[5] != null) && (rMatch.Groups[5].ToString() != ""))
                {
                    PRODUCT_SEL = rMatch.Groups[5].ToString();
                }
            }
            PRODUCT_SRD.Close();

            //Get TEMPLATE PATH
            file = strFWPath + "\\"
                 + "TDDI\\FW\\Product";
            DirectoryInfo dir = new DirectoryInfo(file);
            FileSystemInfo[] fileinfo = dir.GetFileSystemInfos();  //返回目录中所有文件和子目录
            FolderList = fileinfo.ToList();

            // Worked example: PRODUCT_TEMPLATE_ABC_LO gives strIC = "ABC" and the path
            // ...\TDDI\FW\Product\ABC\TEMPLATE_ABC_LO. The greedy \w backtracks to the final _LO,
            // so an IC name that contains underscores stays whole.
            rMatch = Regex.Match(PRODUCT_SEL, @"PRODUCT_TEMPLATE_(\w{1,})_LO");
            if (rMatch.Success == true)
            {
                strIC = rMatch.Groups[1].ToString();
                strTEMPLATEFilePath = strFWPath + "\\"
                                              + "TDDI\\FW\\Product\\" + strIC + "\\" + PRODUCT_SEL.Replace("PRODUCT_", "");
            }

            return strTEMPLATEFilePath;
        }

        /// <summary>
        /// Reads product_sel.h directly under strFWPath and takes the value inside the parentheses
        /// of "#define PRODUCT_SEL (...)". It then finds a later line that names both PRODUCT_SEL
        /// and that value as a whole word. The first #include at or after that line supplies the
        /// template folder, written as a forward-slash path under /TDDI/FW/Product/. It returns ""
        /// if no such #include is found.
        /// </summary>
        private string vsGetDPMPTEMPLATEPath(string strFWPath)
        {
            string file;

            string PRODUCT_SEL = "";
            List<FileSystemInfo> FolderList = new List<FileSystemInfo>();

            file = strFWPath + "\\"
                             + "product_sel.h";
            
            string[] totalLines = File.ReadAllLines(file); // read from file or wherever

            Boolean validLine = false;
            String  tempIncludeStr = "";
            foreach (string eachLine in totalLines)
            {
                // The define line is handled only by this branch, so it never sets validLine
                // itself. A define line without parentheses leaves an empty match, and the
                // Substring below then throws ArgumentOutOfRangeException.
                if (eachLine.Trim().StartsWith("#define PRODUCT_SEL"))
                {
                    //get value in ()
                    Regex test = new Regex(@"\(.*?\)");
                    PRODUCT_SEL = test.Match(eachLine).Groups[0].ToString();
                    PRODUCT_SEL = PRODUCT_SEL.Substring(1, PRODUCT_SEL.Length-2);
                }
                else if (PRODUCT_SEL != "" && eachLine.Contains("PRODUCT_SEL") && Regex.IsMatch(eachLine, @"\b" + Regex.Escape(PRODUCT_SEL.Trim()) + @"\b"))
                {
                    validLine = true;
                }

                //next line should be include path
                if(validLine && eachLine.Trim().StartsWith("#include"))
                {
                    //use Regex to get filename
                    Regex filename = new Regex(@"\"".*?\""");  //matches "xxx"
                    tempIncludeStr = filename.Match(eachLine).Groups[0].ToString();
                    //remove "" in string
                    tempIncludeStr = tempIncludeStr.Substring(1, tempIncludeStr.LastIndexOf("/"));
                    tempIncludeStr = "/TDDI/FW/Product/" + tempIncludeStr;
                    break;
                }
            }

            return tempIncludeStr;
        }

        /// <summary>
        /// Overwrites the numeric values of FRAMEDATA_DP and FRAMEDATA_MP in the template's
        /// parameter_tuning.h. It returns false only when that file is missing. It returns true and
        /// rewrites the file unchanged when neither define matches.
        /// </summary>
        private bool vbChangeDPMP(string strTemplatePath, string strDP, string strMP)
        {
            bool bResult = false;
            string strFilePath;
            string strContents = "" ;

            //parameter_tuning.h
            strFilePath = strTemplatePath + "\\"
                        + "parameter_tuning.h";
            if (File.Exists(strFilePath) == true)
            {
                Match rMatch;
                StreamReader SRD = new StreamReader(strFilePath);
                strContents = SRD.ReadToEnd();
                SRD.Close();

                // Group 1 keeps "#define FRAMEDATA_DP (" and group 5 is the decimal value. For
                // example, "#define FRAMEDATA_DP (12)" with strDP "30" becomes "#define
                // FRAMEDATA_DP (30)". A value that is not decimal digits is not matched.
                rMatch = Regex.Match(strContents, @"(#define(\s)FRAMEDATA_DP(\s)+\((|\s))([0-9]{1,})");
                if (rMatch.Success == true)
                {
                    // string.Replace swaps every identical occurrence of the matched text in the
                    // file, not just the first one.
                    strContents = strContents.Replace(rMatch.Groups[0].ToString(), rMatch.Groups[1].ToString() + strDP);
                }
                rMatch = Regex.Match(strContents, @"(#define(\s)FRAMEDATA_MP(\s)+\((|\s))([0-9]{1,})");
                if (rMatch.Success == true)
                {
                    strContents = strContents.Replace(rMatch.Groups[0].ToString(), rMatch.Groups[1].ToString() + strMP);
                }

                StreamWriter SWT = new StreamWriter(strFilePath);
                SWT.Write(strContents);
                SWT.Close();
                bResult = true;
            }
            return bResult;
        }

        /// <summary>
        /// Reads the same two defines with the same patterns as vbChangeDPMP. A define that does
        /// not match leaves its ref argument as it was passed in, and the result is still true
        /// whenever the file exists.
        /// </summary>
        private bool vbGetDPMP(string strTemplatePath, ref string strDP, ref string strMP)
        {
            bool bResult = false;
            string strFilePath;
            string strContents = "";
           
            //parameter_tuning.h
            strFilePath = strTemplatePath + "\\"
                        + "parameter_tuning.h";
            if (File.Exists(strFilePath) == true)
            {
                strContents = System.IO.File.ReadAllText(strFilePath);
              
                Match rMatch = Regex.Match(strContents, @"(#define(\s)FRAMEDATA_DP(\s)+\((|\s))([0-9]{1,})");
                if (rMatch.Success == true)
                {
                    strDP = rMatch.Groups[5].ToString();
                }
                rMatch = Regex.Match(strContents, @"(#define(\s)FRAMEDATA_MP(\s)+\((|\s))([0-9]{1,})");
                if (rMatch.Success == true)
                {
                    strMP = rMatch.Groups[5].ToString();
                }
                bResult = true;
            }
            return bResult;
        }
        
        /// <summary>
        /// The reply is IXBENIX, command 96, result 01 with the hex path on success, and 00 with an
        /// empty field on failure. Unlike the other replies, it is also written to the log.
        /// </summary>
        private void vfSendBuildNewFWResult(bool boResult, string strEndPoint, string strFilePath)
        {
            string strMessage = "IXBENIX,96,00,,END";            //EX:IXBENIX,96,01,FWFolder\FW_app.hex,END
            if (boResult == true)
            {
                strMessage = "IXBENIX,96,01," + strFilePath + ",END";
            }
            mainFm.vfUpdateTextAppend("Send BuildNewFWResult:" + strMessage + "\n", mainFm.m_rtbLog, true);
            mainFm.vfSendMessage(strEndPoint, strMessage);
        }

        private void vfSendGetCodeResult(bool boResult, string strEndPoint, string strErrorMsg)
        {
            // Commas in the error text become periods so the message keeps its comma-delimited
            // field layout for the receiver.
            string strMessage = "IXBENIX,99,00," + strErrorMsg.Replace(',', '.') + ",END";            //EX:IXBENIX,99,01,END
            if (boResult == true)
            {
                strMessage = "IXBENIX,99,01,END";
            }
            mainFm.vfSendMessage(strEndPoint, strMessage);
        }

        private void vfSendGetFWHexResult(bool boResult, string strFWHexName, string strEndPoint)
        {
            // Failure sends result 00 with a 00 placeholder field.
            string strMessage = "IXBENIX,98,00,00,END";        //EX:IXBENIX,98,04,FWname,END
            if (boResult == true)
            {
                // The count field is the number of comma-separated names plus one. For example
                // "a.hex,b.hex" gives "IXBENIX,98,3,a.hex,b.hex,END".
                strMessage = "IXBENIX,98," + (strFWHexName.Split(',').Length + 1) + "," + strFWHexName + ",END";
            }
            mainFm.vfSendMessage(strEndPoint, strMessage);
        }

        /// <summary>
        /// On success the DP and MP values are sent as two separate fields after result 01, in that
        /// order.
        /// </summary>
        private void vfSendGetDpMpResult(bool boResult, string strDpValue, string strMpValue, string strEndPoint)
        {
            string strMessage = "IXBENIX,97,00,00,END";        //EX:IXBENIX,97,01,000,000,END
            if (boResult == true)
            {
                strMessage = "IXBENIX,97,01," + strDpValue + "," + strMpValue + ",END";
            }
            mainFm.vfSendMessage(strEndPoint, strMessage);
        }

        /// <summary>
        /// Each tick adds one to inTimeOutCount, so the abort comes after inTimeOutMax ticks of the
        /// timer's interval. The abort stops the timer, reports the stalled step by mail, and ends
        /// the task.
        /// </summary>
        private void timerTimeOut_Tick(object sender, EventArgs e)
        {
            string strFailMsg;

            // The pre-increment happens inside the test, so the tick that reaches inTimeOutMax is
            // the one that aborts. The count is then reset for the next run.
            if ((inTimeOutCount += 1) >= inTimeOutMax)
            {
                inTimeOutCount = 0;
                timerTimeOut.Enabled = false;

                vfPrintLog("Build FW TimeOut");
                mainFm.vfUpdateTextAppendAutoLineTest("LineTestLog: LineTest " + "LineTestBuild FW TimeOut" + "\n\n", mainFm.m_rtbLog);
                mainFm.vfUpdateTextAppendAutoLineTest("LineTestLog: LineTest " + "LineTestTimeOut Fail SendMail" + "\n", mainFm.m_rtbLog);

                strFailMsg = "";
                // inLineTestStep picks the stage named in the mail. Steps 0 to 4 have names, and
                // any other value reports NA.
                switch(inLineTestStep)
                {
                    case 0:
                        strFailMsg = "Line Tuning";
                        break;
                    case 1:
                        strFailMsg = "Run CModel";
                        break;
                    case 2:
                        strFailMsg = "Line Test";
                        break;
                    case 3:
                        strFailMsg = "Build FW";
                        // The flag is cleared before the reply is sent, so a pending build-FW
                        // request gets exactly one failure message with an empty path.
                        if (boBuildNewFWStart == true)
                        {
                            boBuildNewFWStart = false;
                            vfSendBuildNewFWResult(false, strBuildNewFWEndPoint, "");
                        }
                        break;
                    case 4:
                        strFailMsg = "Download SVN Code";
                        break;
                    default:
                        strFailMsg = "NA";
                        break;
                }
                strFailMsg = strFailMsg + " TimeOut Fail!";

                vfSendMail(strMailPath, "AutoLineTest " + " Fail", "<p>" + "Fail原因如下:" + "</p>" + "<p>" + strFailMsg + "</p>", null);

                // Step 99 is outside the named steps, and the account and SVN path are cleared
                // before vfEndOfTask(false, true) closes the task.
                inLineTestStep = 99;
                strCurrentAccount = "";
                strCurrentSVNPath = "";
                mainFm.vfEndOfTask(false, true);
            }
        }

        /// <summary>
        /// Copies module_config.h to StartupPath\BackupModuleConfigFile, replacing any earlier
        /// backup, and then sets every ENABLE_EDGE_PALM_LIGHT define to OFF. For example, "#define
        /// ENABLE_EDGE_PALM_LIGHT (ON)" becomes "(OFF)". It returns false without changing anything
        /// if the backup folder cannot be made or the file is missing.
        /// </summary>
        private bool vbModifyModuleConfigFile(string strTemplateFolderPath)
        {
            bool bReturn = false;
            string strBackupDirectoryPath = Application.StartupPath + "\\BackupModuleConfigFile";
            string strModuleConfigFilePath = strTemplateFolderPath + "\\" + "module_config.h";

            if (CreateDirectory(strBackupDirectoryPath) == false || File.Exists(strModuleConfigFilePath) == false)
            {
                return false;
            }
          
            CopyTheFile(strModuleConfigFilePath, strBackupDirectoryPath + "\\" + "module_config.h");

            if (File.Exists(strModuleConfigFilePath) == true)
            {
                StreamReader SRD = new StreamReader(strModuleConfigFilePath);
                string strContents = SRD.ReadToEnd();
                SRD.Close();

                // Matches(...) walks every occurrence, including any in other conditional
                // branches. IgnoreCase also lets lowercase spellings of the name match.
                MatchCollection r1Match =Regex.Matches(strContents, @"(#define(\s)ENABLE_EDGE_PALM_LIGHT(\s)+\((|\s))(\w+)", RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.Singleline);
                string strTempt1;

                for (int i = 0; i < r1Match.Count; i++)
                {
                    strTempt1 = r1Match[i].ToString().Replace(r1Match[i].Groups[5].Value.ToString(), "OFF");
                    strContents = strContents.Replace(r1Match[i].ToString(), strTempt1);
                }
                        
                StreamWriter SWT = new StreamWriter(strModuleConfigFilePath);
                SWT.Write(strContents);
                SWT.Close();

                bReturn = true;
            }
            return bReturn;
        }

        /// <summary>
        /// Copies the backup over the template's module_config.h and then deletes the backup. A
        /// second call with no new backup finds nothing and returns false.
        /// </summary>
        private bool vbRewriteModuleConfig(string strTemplateFolderPath)
        {
            bool bReturn = false;
            string strBackupDirectoryPath = Application.StartupPath  + "\\"  + "BackupModuleConfigFile\\module_config.h";

            if (File.Exists(strBackupDirectoryPath) == false)    
            {
                return bReturn;
            }

            CopyTheFile(strBackupDirectoryPath, strTemplateFolderPath + "\\module_config.h");
            DeleteFile(strBackupDirectoryPath);
            
            bReturn = true;
            return bReturn;

        }


        /// <summary>
        /// Empties and recreates a folder. A path that starts with the server's FTP prefix has the
        /// prefix removed and goes through the FTP client. Any other path is treated as local. In
        /// the local case, if the delete fails no create is attempted and the result is false.
        /// </summary>
        public bool vbCreateAfterDeleteFolder(string DirectoryPath)
        {
            bool bReturn = false;

            if (DirectoryPath.StartsWith(m_fmServer.strFTPConstr))
            {
                DirectoryPath = DirectoryPath.Replace(m_fmServer.strFTPConstr, "");
                m_fmServer.ftp.vbDeleteDirFiles(m_fmServer.ftp.PathTo_FTP_Stlye(DirectoryPath + "\\"));
                bReturn = m_fmServer.ftp.vbCreateDirectory(DirectoryPath);
            }
            else
            {
                if (DeleteAllDirectory(DirectoryPath) == true)
                {
                    bReturn = CreateDirectory(DirectoryPath);
                }
            }
            return bReturn;
        }

        /// <summary>
        /// Returns true when the folder never existed. Exceptions from Directory.Delete are
        /// swallowed, so success is judged only by whether the folder is gone after the polling
        /// below.
        /// </summary>
        public bool DeleteAllDirectory(string DirectoryPath)
        {
            bool bReturn = true;

            if (Directory.Exists(DirectoryPath) == true)
            {
                mainFm.vfUpdateTextAppendAutoLineTest("LineTestLog: LineTest " + "LineTestStart Folder Delete, name = " + DirectoryPath + "\n", mainFm.m_rtbLog);
                DirectoryInfo DirInfo = new DirectoryInfo(DirectoryPath);

                int inTimeOutCount = 3;
                try
                {
                    Directory.Delete(DirectoryPath, true);
                }
                catch
                {
                }
               
                DirInfo.Refresh();
                // Three polls at 10 ms each give about 30 ms for a delayed removal to finish
                // before the folder counts as not deleted.
                while ((inTimeOutCount > 0) && (DirInfo.Exists == true))
                {
                    Global.Tool.vfCancelableDelay_ms(10);
                    inTimeOutCount -= 1;
                    DirInfo.Refresh();
                }

                if (DirInfo.Exists == true)
                {
                    mainFm.vfUpdateTextAppendAutoLineTest("LineTestLog: LineTest " + "LineTestDelete Folder Fail, name = " + DirectoryPath + "\n", mainFm.m_rtbLog);
                    bReturn = false;
                }

                mainFm.vfUpdateTextAppendAutoLineTest("LineTestLog: LineTest " + "LineTestEnd Folder Delete, name = " + DirectoryPath + "\n", mainFm.m_rtbLog);
            }
            return bReturn;
        }

        /// <summary>
        /// Follows the same pattern as DeleteAllDirectory. It returns true for a missing file. A
        /// false result from Global.Tool.vbDeleteFiles, or an exception from it, is only logged or
        /// ignored, and the final existence check decides the result.
        /// </summary>
        public bool DeleteFile(string FilePath)
        {
            bool bReturn = true;

            if (File.Exists(FilePath) == true)
            {
                mainFm.vfUpdateTextAppendAutoLineTest("LineTestLog: LineTest " + "LineTestStart Delete File, name = " + FilePath + "\n", mainFm.m_rtbLog);
                FileInfo fi = new FileInfo(FilePath);

                int inTimeOutCount = 3;
                try
                {
                  if(Global.Tool.vbDeleteFiles(FilePath) == false)
                  {
                      vfPrintLog("Delete file faile = "+FilePath);
                  }
                }
                catch
                {
                }
                
                fi.Refresh();
                while ((inTimeOutCount > 0) && (fi.Exists == true))
                {
                    Global.Tool.vfCancelableDelay_ms(10);
                    inTimeOutCount -= 1;
                    fi.Refresh();
                }

                if (fi.Exists == true)
                {
                    mainFm.vfUpdateTextAppendAutoLineTest("LineTestLog: LineTest " + "LineTestDelete File Fail, name = " + FilePath + "\n", mainFm.m_rtbLog);
                    bReturn = false;
                }

                mainFm.vfUpdateTextAppendAutoLineTest("LineTestLog: LineTest " + "LineTestEnd Delete File, name = " + FilePath + "\n", mainFm.m_rtbLog);
            }

            return bReturn;
        }

        /// <summary>
        /// Returns true when the folder already exists. Exceptions from Directory.CreateDirectory
        /// are not caught and reach the caller. Otherwise the folder gets up to three 10 ms polls
        /// to appear.
        /// </summary>
        public bool CreateDirectory(string DirectoryPath)
        {
            bool bReturn = true;

            if (Directory.Exists(DirectoryPath) == false)
            {
                mainFm.vfUpdateTextAppendAutoLineTest("LineTestLog: LineTest " + "LineTestStart Create Folder, name = " + DirectoryPath + "\n", mainFm.m_rtbLog);
                DirectoryInfo DirInfo = new DirectoryInfo(DirectoryPath);

                int inTimeOutCount = 3;
                Directory.CreateDirectory(DirectoryPath);
                DirInfo.Refresh();
                while ((inTimeOutCount > 0) && (DirInfo.Exists == false))
                {
                    Global.Tool.vfCancelableDelay_ms(10);
                    inTimeOutCount -= 1;
                    DirInfo.Refresh();
                }

                if (DirInfo.Exists == false)
                {
                    mainFm.vfUpdateTextAppendAutoLineTest("LineTestLog: LineTest " + "LineTestCreate Folder Fail, name = " + DirectoryPath + "\n", mainFm.m_rtbLog);
                    bReturn = false;
                }

                mainFm.vfUpdateTextAppendAutoLineTest("LineTestLog: LineTest " + "LineTestEnd Create Folder, name = " + DirectoryPath + "\n", mainFm.m_rtbLog);
            }
            return bReturn;
        }

        /// <summary>
        /// Copies one file with overwrite, creating the destination folder when needed. Fail_1
        /// means the source folder is missing. Fail_2 means the copy never appeared. Fail_3 means
        /// it stayed locked.
        /// </summary>
        public bool CopyTheFile(string sourceFileName, string destFileName)
        {
            bool bReturn = true;
            string SrcDir = Path.GetDirectoryName(sourceFileName);
            string DesDir = Path.GetDirectoryName(destFileName);
            mainFm.vfUpdateTextAppendAutoLineTest("LineTestLog: LineTest " + "LineTestStart Copy File, src = " + sourceFileName + ", des = " + destFileName + "\n", mainFm.m_rtbLog);

            // Only the source folder is checked here. A missing source file inside an existing
            // folder makes File.Copy throw, and that exception is not caught.
            if (Directory.Exists(SrcDir) == false)
            {
                mainFm.vfUpdateTextAppendAutoLineTest("LineTestLog: LineTest " + "LineTestCopy File Fail_1, src = " + sourceFileName + ", des = " + destFileName + "\n", mainFm.m_rtbLog);
                bReturn = false;
            }
            else
            {
                if (Directory.Exists(DesDir) == false)
                {
                    Directory.CreateDirectory(DesDir);
                }

                File.Copy(sourceFileName, destFileName, true);
                FileInfo fiDes = new FileInfo(destFileName);
                fiDes.Refresh();

                int inTimeOutCount = 3;
                while ((fiDes.Exists == false) && (inTimeOutCount > 0))
                {
                    Global.Tool.vfCancelableDelay_ms(10);
                    inTimeOutCount -= 1;
                    fiDes.Refresh();
                }

                if (fiDes.Exists == false)
                {
                    mainFm.vfUpdateTextAppendAutoLineTest("LineTestLog: LineTest " + "LineTestCopy File Fail_2, src = " + sourceFileName + ", des = " + destFileName + "\n", mainFm.m_rtbLog);
                    bReturn = false;
                }
                else
                {
                    inTimeOutCount = 3;
                    // After the copy exists, it gets up to three 10 ms waits to become openable
                    // with exclusive access, because a copy that is still being written cannot be
                    // opened that way.
                    while ((FileIsDone(destFileName) == false) && (inTimeOutCount > 0))
                    {
                        Global.Tool.vfCancelableDelay_ms(10);
                        inTimeOutCount -= 1;
                    }
                    if (FileIsDone(destFileName) == false)
                    {
                        mainFm.vfUpdateTextAppendAutoLineTest("LineTestLog: LineTest " + "LineTestCopy File Fail_3, src = " + sourceFileName + ", des = " + destFileName + "\n", mainFm.m_rtbLog);
                        bReturn = false;
                    }
                }
            }

            mainFm.vfUpdateTextAppendAutoLineTest("LineTestLog: LineTest " + "LineTestEnd Copy File, src = " + sourceFileName + ", des = " + destFileName + "\n", mainFm.m_rtbLog);
            return bReturn;
        }

        /// <summary>
        /// Treats a file as finished when it can be opened for reading with FileShare.None. Access
        /// denial, sharing conflicts and a missing file, which raises FileNotFoundException, a
        /// subclass of IOException, all return false.
        /// </summary>
        public bool FileIsDone(string path)
        {
            try
            {
                using (File.Open(path, FileMode.Open, FileAccess.Read, FileShare.None))
                {
                }
            }
            catch (UnauthorizedAccessException)
            {
                return false;
            }
            catch (IOException)
            {
                //file still writing
                return false;
            }

            //File is done writing
            return true;
        }

        /// <summary>
        /// Searches every level below strPath for a folder named Hex, then Bin, then bin, and stops
        /// at the first name that gives any result. It returns the first entry of that result as a
        /// full path, or "" when none of the names is found.
        /// </summary>
        private string vsFindHexFolder(string strPath)
        {
            string[] strHexFolders = Directory.GetDirectories(strPath, "Hex", SearchOption.AllDirectories);
            if (strHexFolders.Length == 0)
            {
                strHexFolders = Directory.GetDirectories(strPath, "Bin", SearchOption.AllDirectories);
                if (strHexFolders.Length == 0)
                {
                    strHexFolders = Directory.GetDirectories(strPath, "bin", SearchOption.AllDirectories);
                }
            }

            if (strHexFolders.Length == 0)
            {
                return "";
            }
            return Path.GetFullPath(strHexFolders[0]);
        }

        public static bool IsFileLocked(string file)
        {
            try
            {
                // The open asks for write access with no sharing, so any other handle on the file
                // makes it fail.
                using (File.Open(file, FileMode.Open, FileAccess.Write, FileShare.None)) { return false; }
            }
            catch (System.IO.IOException ex)
            {
                // The low 16 bits of the HRESULT hold the Win32 error code. 32 is a sharing
                // violation and 33 is a lock violation, so only those count as locked. Other IO
                // errors, such as a missing file, return false.
                var errorCode = Marshal.GetHRForException(ex) & ((1 << 16) - 1);
                return errorCode == 32 || errorCode == 33;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// These are static, so every AutoLineTest object shares one of each. The mutexes are
        /// unnamed, so they do not coordinate with other processes.
        /// </summary>
        static Mutex mutex = new Mutex();
        static Mutex mutexQuery = new Mutex();
        static Mutex mutexGetCodeResult = new Mutex();
        static ReaderWriterLock readerWriterLock = new ReaderWriterLock();

        /// <summary>
        /// The data file paths are fixed under the application's startup folder when the class is
        /// first used. strMailPath is the file passed to vfSendMail when a timeout aborts a step.
        /// </summary>
        static readonly string strErrorMessagePath = Application.StartupPath + @"\Data\Debug.txt";
        static readonly string strIniInfoPath = Application.StartupPath + @"\Data\BuildInfo.ini";
        static readonly string strMailPath = Application.StartupPath + @"\Data\Mail.ini";

        private delegate void DownloadUI(Control ctl);

        /// <summary>
        /// Holds the five string fields of a get-code request. Because it is a struct, assigning it
        /// copies all five fields.
        /// </summary>
        private struct GetCodeInfo
        {
            public string strAccount;
            public string strEndPoint;
            public string strSVNVer;
            public string strSVNPath;
            public string strTimeTicks;
        }
    }
}
