/*
 * Runs the auto-tuning job of the build server. AutoTuning.exe runs on an uploaded folder, and
 * each IXBENIX record in its result file either starts a firmware build (id 32) or mails a failure
 * (id 33). The build path edits C header defines by regex, backs up locally modified SVN files,
 * updates and merges them, commits with retries and starts the build. Afterwards the pass flow
 * commits and mails, and the fail flow retries the build once before mailing. These methods share
 * form fields, so strBuildScepter, strMailPath, strUserName and boFirstFail must be set through
 * vfRunAutoTuningExe and vfOnlyBuildFW before either flow method runs.
 */
using Microsoft.Win32;
using System;
using System.Diagnostics;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using System.Timers;
using System.Windows.Forms;
using Global;
using System.Drawing.Imaging;
using SharpSvn;

using Ionic.Zip;
using System.Collections.ObjectModel;
using Newtonsoft.Json;

namespace TCPServer
{
    public partial class m_fmServer : Form
    {
        #region Define variable

        private void m_rtb_Command_TextChanged(object sender, EventArgs e)
        {
            // Moving the caret to the end and then scrolling to it keeps the newest appended
            // command text in view each time the box changes.
            m_rtbCommand.SelectionStart = m_rtbCommand.TextLength;
            m_rtbCommand.ScrollToCaret();
        }

        /// <summary>
        /// Builds an HTML fragment for mail bodies. The first table lists every key=value entry of
        /// the FWFileType section of Notice.ini, and a second table with the firmware and tool
        /// versions is added only when both are passed.
        /// </summary>
        public string vsNotice(bool boAllMsg, string strFWVer = "", string strToolVer = "")
        {
            string strPath = strComDataRootPath + @"\Default" + @"\Notice.ini";
            string strNotice = "";

            // Each entry must contain '=', because index 1 of the split is read. Any text after a
            // second '=' is dropped.
            var strFWFileTypeSection = vlsstrGetINISection(@"FWFileType", strPath);
            strNotice += "<p>附档文件说明如下：</p>";
            strNotice += " <table border=" + 2 + " cellpadding=" + 2 + " cellspacing=" + 2 + " width = " + 300 + ">" + "<tr" + " bgcolor='#2DA648'>";
            strNotice += "<td><b> 文件类型 </b></td> <td> <b> 说明 </b> </td>";
            strNotice += "</tr>";
            // Each entry becomes one pair of cells. For example, "hex=Firmware image" yields "<td>
            // hex </td><td> Firmware image </td>".
            for (int i = 0; i < strFWFileTypeSection.Count; i++)
            {
                strNotice += "<td> " + strFWFileTypeSection[i].Split('=')[0] + " </td><td> " + strFWFileTypeSection[i].Split('=')[1] + " </td>";
                strNotice += "</tr>";
            }
            strNotice += "</table>";

            // If either version string is empty, the version table is left out entirely, even when
            // the other one is set.
            if (strFWVer != "" && strToolVer != "")
            {
                strNotice += "<p>Hex FW版本对应的Tool版本如下：</p>";

                strNotice += " <table border=" + 1 + " cellpadding=" + 0 + " cellspacing=" + 2 + " width = " + 300 + ">" + "<tr" + " bgcolor='#2DA648'>";
                strNotice += "<td><b> Hex FW版本 </b></td> <td> <b> 相容的Tool版本 </b> </td>";
                strNotice += "</tr>";
                strNotice += "<td> " + strFWVer + " </td><td> " + strToolVer + " </td>";
                strNotice += "</tr>";

                strNotice += "</table>";
            }

            return strNotice;
        }

        /// <summary>
        /// Runs AutoTuning.exe on the folder and waits for it to finish. It then acts on the
        /// records in AutoCModelResult.txt in file order, so several valid records mean several
        /// builds or mails. A missing result file is handled as a failed C model run.
        /// </summary>
        public void vfRunAutoTuningExe(string strSourceCodeFolder)
        {
            // Despite its name, this holds the application start-up folder, which is where
            // AutoTuning.exe is expected.
            string strRespondMessage = System.Windows.Forms.Application.StartupPath;

            string strResultFilePath = System.Windows.Forms.Application.StartupPath + @"\\AutoCModelResult.txt";
            // The old result file is removed first, so that a file found after the run is taken as
            // this run's output. If the delete fails, that is only logged and the run goes ahead.
            if (File.Exists(strResultFilePath))
            {
                if (Global.Tool.vbDeleteFiles(strResultFilePath) == false)
                    vfPrintLog("Delete file faile = " + strResultFilePath);
            }

            ProcessStartInfo AutoTuningExeInfo = new ProcessStartInfo(strRespondMessage + @"\" + @"AutoTuning.exe");

            // A sub-server passes only the folder plus a marker. Otherwise the port and IP text
            // boxes are forwarded so the tool can report back.
            // The folder is quoted, so it reaches the tool whole (spaces, and backslashes where
            // the runtime parses arguments as a shell does).
            if (boSubServer)
                AutoTuningExeInfo.Arguments = "\"" + strSourceCodeFolder + "\" SubServerCall";
            else
                AutoTuningExeInfo.Arguments = "\"" + strSourceCodeFolder + "\" " + m_txbPoint.Text + " " + m_txbIP.Text;


            // With UseShellExecute off, the exe is started directly as a process rather than
            // through the Windows shell.
            AutoTuningExeInfo.UseShellExecute = false;
            Process StartAutoTuningExe = Process.Start(AutoTuningExeInfo);

            // This call blocks until the tool exits, so the result file is complete before it is
            // read below.
            StartAutoTuningExe.WaitForExit();

            // The user name is the last path segment. For example, "D:\Upload\Job1" gives "Job1",
            // and a path ending in a backslash gives an empty name.
            string[] strFolderCode = strSourceCodeFolder.Split('\\');
            string strUserName = "";

            if (strFolderCode.Length > 0)
            {
                strUserName = strFolderCode[strFolderCode.Length - 1];
            }

            string today = DateTime.Now.ToString("yyyy-MM-dd");
            // The per-day tuning log path, such as TuningLog\2000-01-31_Job1.txt, is attached to
            // the failure mails below.
            string strAutoTuningLogPath = System.Windows.Forms.Application.StartupPath + @"\TuningLog\" + today + @"_" + strUserName + @".txt";
            string strText = "";

            if (File.Exists(strResultFilePath))
            {
                strText = File.ReadAllText(strResultFilePath);

                // Lines are split on '\n' alone, so a trailing '\r' stays on each line. This is
                // why the END field is trimmed before it is compared.
                foreach (string strLine in strText.Split(new char[] { '\n' }, StringSplitOptions.RemoveEmptyEntries))
                {
                    // IXBENIX (id) (length) (data) END
                    string[] strDatas = System.Text.RegularExpressions.Regex.Split(strLine, ",");
                    // A record needs IXBENIX first, END last and at least four fields. For
                    // example, "IXBENIX,33,2,D:\Upload\Job1,Timeout,END" has id 33, count 2 and
                    // data in fields 3 and 4.
                    if (strDatas[0].Equals("IXBENIX") &&
                        strDatas[strDatas.Length - 1].Trim().Equals("END") &&
                        strDatas.Length >= 4)
                    {
                        string strID = strDatas[1];
                        string strCount = strDatas[2];
                        _ = strDatas[strDatas.Length - 2];

                        // The count field must be a number (int.Parse throws otherwise), and
                        // fields 3 to 3+count-1 must exist. Keeping count no larger than the field
                        // total minus four keeps END out of the data.
                        string[] strResult = new string[int.Parse(strCount)];
                        for (int i = 3; i < 3 + int.Parse(strCount); i++)
                        {
                            strResult[i - 3] = strDatas[i];
                        }

                        // Build FW
                        // IXBENIX (id) (length) (data) END
                        if (strID == "32")
                        {
                            // For id 32, data field 0 is the code folder, and it becomes the
                            // shared strBuildScepter that the later build and mail steps read.
                            strBuildScepter = strResult[0];
                            stuCurrentBuildType = BuildType.AutoTuning;
                            // Remove keeps text from the last backslash on, so "D:\Upload\Job1"
                            // gives "Tuning: \Job1". The path must contain a backslash, because
                            // LastIndexOf returns -1 without one and Remove then throws.
                            strFinalRunner = "Tuning: " + strBuildScepter.Remove(0, strBuildScepter.LastIndexOf("\\"));
                            // The timeout count is reset and the timeout timer is started before
                            // the build begins, so the timer watches this build from its start.
                            inTimeOutCount = 0;
                            timerTimeOut.Enabled = true;
                            vfOnlyBuildFW(strBuildScepter);
                        }
                        else if (strID == "33") // Build Fail
                        {
                            // For id 33, data field 0 is the code folder and field 1 is the error
                            // text, so such a record needs a count of at least 2.
                            vfUpdateTextAssign("", m_rtbQueue, true);

                            BuildItemInfo BuildItem = new BuildItemInfo();
                            BuildItem.stuBuildType = BuildType.AutoTuning;

                            // The applicant read from BuildInfo.ini serves as the default when no
                            // UserName key is present.
                            string strApplicant = vsIniReadValue(@"User Parameter", @"Applicant", "", 256, strResult[0] + @"\Info\BuildInfo.ini");
                            string strUserName1 = vsIniReadValue(@"User Parameter", @"UserName", strApplicant, 50, strResult[0] + @"\Info\BuildInfo.ini");

                            if (boEnableMail)
                            {
                                vfSendMail(strResult[0] + @"\Info\Mail.ini",
                                                "AutoTuning Fail",
                                                "<p>" + "Hi " + strUserName1 + "!</p>" + "<p>您所上传的Auto Tuning 失敗 !</p>" +
                                                "<p>Error Message：" + strResult[1] + "</p>", "", strAutoTuningLogPath, false, true);


                                vfSendBackUpMail("AutoTuning Fail", "<p>" + "Hi " + strUserName1 + "!</p>" + "<p>您所上传的Auto Tuning 失敗 !</p>" +
                                                "<p>Error Message：" + strResult[1] + "</p>", strResult[0], BuildType.AutoTuning);
                            }

                            // The task is ended as a failure after mailing, whether or not mail is
                            // enabled.
                            vfEndOfTask(false, true);
                        }
                    }
                }
            }
            else
            {
                // No result file means the tool produced nothing. The mail then uses the folder
                // passed in and a fixed error message instead of record data.
                if (boEnableMail)
                {
                    string strApplicant = vsIniReadValue(@"User Parameter", @"Applicant", "", 256, strSourceCodeFolder + @"\Info\BuildInfo.ini");
                    string strUserName1 = vsIniReadValue(@"User Parameter", @"UserName", strApplicant, 50, strSourceCodeFolder + @"\Info\BuildInfo.ini");

                    vfSendMail(strSourceCodeFolder + @"\Info\Mail.ini",
                                    "AutoTuning Fail",
                                    "<p>" + "Hi " + strUserName1 + "!</p>" + "<p>您所上传的Auto Tuning 失敗 !</p>" +
                                    "<p>Error Message：" + "AutoTuning Run CModel Fail" + "</p>", "", strAutoTuningLogPath, false, true);

                    vfSendBackUpMail("AutoTuning Fail", "<p>" + "Hi " + strUserName1 + "!</p>" + "<p>您所上传的Auto Tuning 失敗 !</p>" +
                                    "<p>Error Message：" + "AutoTuning Run CModel Fail" + "</p>", strSourceCodeFolder, BuildType.AutoTuning);
                }

                vfEndOfTask(false, true);
            }
        }

        /// <summary>
        /// Wraps both paths in DirectoryInfo objects and hands them to CopyAll for a recursive
        /// copy.
        /// </summary>
        public static void Copy(string sourceDirectory, string targetDirectory)
        {
            DirectoryInfo diSource = new DirectoryInfo(sourceDirectory);
            DirectoryInfo diTarget = new DirectoryInfo(targetDirectory);

            CopyAll(diSource, diTarget);
        }

        /// <summary>
        /// Copies a directory tree depth-first, with files before subfolders. Files of the same
        /// name in the target are overwritten, and folders that already exist are reused.
        /// </summary>
        public static void CopyAll(DirectoryInfo source, DirectoryInfo target)
        {
            Directory.CreateDirectory(target.FullName);

            // Copy each file into the new directory.
            foreach (FileInfo fi in source.GetFiles())
            {
                fi.CopyTo(Path.Combine(target.FullName, fi.Name), true);
            }

            // Copy each subdirectory using recursion.
            foreach (DirectoryInfo diSourceSubDir in source.GetDirectories())
            {
                DirectoryInfo nextTargetSubDir =
                    target.CreateSubdirectory(diSourceSubDir.Name);
                CopyAll(diSourceSubDir, nextTargetSubDir);
            }
        }

        /// <summary>
        /// Sets every AUTO_TUNNING_MODE define in the C model's cml_common_config.h to OFF. A
        /// missing file makes the StreamReader throw out of this method.
        /// </summary>
        private void vfSetAutoTuningModeOFF(string CodePath)
        {
            vfPrintTuningLog("Set AUTO_TUNNING_MODE");
            vfUpdateTextAppend("Set AUTO_TUNNING_MODE\n", m_rtbLog, true);

            string strCommonConfigPath = CodePath + @"\SourceCode\Trunk_9881H\Cmodel\Cmodel\Cmodel\cml_common_config.h";
            StreamReader srReader = new StreamReader(strCommonConfigPath);
            string strFileData = srReader.ReadToEnd();
            srReader.Close();



            // The value must be in parentheses on the same line. For example, "#define
            // AUTO_TUNNING_MODE ( ON )" is rewritten to the padded "( OFF )" form below.
            string strRegex = @"#define(|\s+)AUTO_TUNNING_MODE(|\s+)(\(.+\))";
           
            strFileData = System.Text.RegularExpressions.Regex.Replace(strFileData, strRegex, "#define AUTO_TUNNING_MODE               ( OFF )");

            StreamWriter swWriter = new StreamWriter(strCommonConfigPath);
            swWriter.Write(strFileData);
            swWriter.Close();
        }

        /// <summary>
        /// Reads PRODUCT_SEL from product_sel.h and, when it has the PRODUCT_TEMPLATE_&lt;ic&gt;_LO
        /// form, sets strIC and returns the template folder path. If there is no such match, strIC
        /// is left unchanged and "" is returned.
        /// </summary>
        public string vsGetTEMPLATEPath(string strFWPath, ref string strIC)
        {
            System.Text.RegularExpressions.Match mhMatchResult;
            string strReadText;
            string strReturn = "";
            string strProductVersion = "";
            string strProductPath;

            List<FileSystemInfo> lsstuFICs = new List<FileSystemInfo>();

            strProductPath = strFWPath + @"\TDDI\FW\Product\common\product_sel.h";
            StreamReader srReader = new StreamReader(strProductPath);
            // The whole file is scanned without stopping, so the last PRODUCT_SEL define at the
            // start of its line wins (not one commented out after it).
            while ((strReadText = srReader.ReadLine()) != null)
            {
                // The value must be a single word in parentheses, with at most one space inside
                // each parenthesis and whitespace before the opening one. For example, "#define
                // PRODUCT_SEL ( PRODUCT_TEMPLATE_9881H_LO )" gives group 5 =
                // PRODUCT_TEMPLATE_9881H_LO.
                mhMatchResult = System.Text.RegularExpressions.Regex.Match(strReadText, @"^\s*#define(|\s+)(PRODUCT_SEL)(|\s+\()(|\s)([\w]{1,})(|\s)\)");
                if (mhMatchResult.Success == true && mhMatchResult.Groups[5] != null && mhMatchResult.Groups[5].ToString() != "")
                {
                    strProductVersion = mhMatchResult.Groups[5].ToString();
                }
            }
            srReader.Close();

            strProductPath = strFWPath + @"\TDDI\FW\Product";

            DirectoryInfo dirProduct = new DirectoryInfo(strProductPath);              
            lsstuFICs = (dirProduct.GetFileSystemInfos()).ToList();

            // \w also matches '_', so the IC part runs greedily up to the final "_LO". For
            // example, PRODUCT_TEMPLATE_A_B_LO gives "A_B".
            mhMatchResult = System.Text.RegularExpressions.Regex.Match(strProductVersion, @"PRODUCT_TEMPLATE_([\w]{1,})_LO");
            if (mhMatchResult.Success == true)
            {
                strIC = mhMatchResult.Groups[1].ToString();
                // Every "PRODUCT_" is removed from the value. For example,
                // PRODUCT_TEMPLATE_9881H_LO gives ...\Product\9881H\TEMPLATE_9881H_LO.
                strReturn = strFWPath + @"\TDDI\FW\Product\" + strIC + @"\" + strProductVersion.Replace("PRODUCT_", "");
            }

            return strReturn;
        }
        /// <summary>
        /// Updates the working copy and then settles each SVN conflict in favour of the local side.
        /// For every *.mine file, the plain file is backed up and the other conflict side files are
        /// deleted. Each conflict block in the file is then replaced by its local text. Any
        /// exception is logged and stops the remaining steps.
        /// </summary>
        public void vfMergeCode(string strCodePath, string strBackupBasePath)
        {
            try
            {
                vfUpdateTextAppend("Merge Modified Files\n", m_rtbLog, true);

                vfSVNUpdate(strCodePath);
                List<string> lsstrModifiedFilesMinePath = FileSearch(strCodePath, "*.mine");

                List<string> lsstrNeedMergeFilePath = new List<string>();

                foreach (string strModifiedFilesMine in lsstrModifiedFilesMinePath)
                {
                    // The .mine extension is stripped to get the conflicted file's own name. For
                    // example, foo.c.mine gives foo.c.
                    string strModifiedFile = System.IO.Path.GetFileNameWithoutExtension(strModifiedFilesMine);
                    string strModifiedFilePath = System.IO.Path.GetDirectoryName(strModifiedFilesMine);
                    var lsstrDeleteBackupFiles = FileSearch(strModifiedFilePath, strModifiedFile + ".*");
                    foreach (var strDeleteBackupFiles in lsstrDeleteBackupFiles)
                    {
                        if (strModifiedFile == System.IO.Path.GetFileName(strDeleteBackupFiles))
                        {
                            // The conflicted file itself is copied as
                            // ModifiedFilesBackup\foo.cSVNMerge. That folder must already exist,
                            // or File.Copy throws and the whole merge ends in the catch below.
                            File.Copy(strDeleteBackupFiles, strBackupBasePath + @"\ModifiedFilesBackup\" + System.IO.Path.GetFileName(strDeleteBackupFiles) + "SVNMerge", true);
                        }
                        else
                        {
                            if (Global.Tool.vbDeleteFiles(strDeleteBackupFiles) == false)
                                vfPrintLog("Delete file faile = " + strDeleteBackupFiles);
                        }
                    }
                    lsstrNeedMergeFilePath.Add(Path.Combine(strModifiedFilePath, strModifiedFile));
                }

                foreach (string strNeedMergeFilePath in lsstrNeedMergeFilePath)
                {
                    vfPrintLog("NeedMergeFile :" + strNeedMergeFilePath);
                    StreamReader srReader = new StreamReader(strNeedMergeFilePath);
                    // '\r' is removed so that the "\n|" and "\n=" markers can be found. As a
                    // result, the file is written back with '\n' line endings only.
                    string strNeedMergeData = srReader.ReadToEnd().Replace("\r", "") ;
                    srReader.Close();

                    // The lazy match takes each block from a "<<<<<<< .mine" line up to the
                    // nearest ">>>>>>> .rN" line, so adjacent conflicts are handled one at a time.
                    Regex rgRule = new Regex(@"(<<* .mine[.\w\W]*?>>* .r[0-9]*)");

                    for (Match mhMatchData = rgRule.Match(strNeedMergeData); mhMatchData.Success; mhMatchData = mhMatchData.NextMatch())
                    {
                        string strFindStringAll =   mhMatchData.Groups[1].ToString();
                        // This is the index just past "mine" in the opening marker, so the kept
                        // text starts with the newline that ends that marker line.
                        int inIsMineFileIndex = strFindStringAll.IndexOf("mine") + 4;
                        if (strFindStringAll.Contains("\n||||||| .r"))
                        {
                            int inIsOldFileIndex = strFindStringAll.IndexOf("\n|");              
                            // In the three-part form, the local text ends at the "|||||||" base
                            // marker. For example, "<<<<<<< .mine\nA\n|||||||
                            // .r10\nB\n=======\nC\n>>>>>>> .r12" becomes "\nA".
                            string strChangeLocalCodeData = (strFindStringAll.Substring(inIsMineFileIndex,  inIsOldFileIndex - inIsMineFileIndex));
                            strNeedMergeData = strNeedMergeData.Replace(strFindStringAll, strChangeLocalCodeData);
                        }
                        else
                        {
                            int inIsSVNNewFileIndex = strFindStringAll.IndexOf("\n=");
                            // In the two-part form, the local text ends at "=======". For example,
                            // "<<<<<<< .mine\nA\n=======\nC\n>>>>>>> .r12" becomes "\nA".
                            string strChangeLocalCodeData = (strFindStringAll.Substring(inIsMineFileIndex, inIsSVNNewFileIndex - inIsMineFileIndex));
                            strNeedMergeData = strNeedMergeData.Replace(strFindStringAll, strChangeLocalCodeData);
                        }
                    }

                    StreamWriter swWriter = new StreamWriter(strNeedMergeFilePath);
                    swWriter.Write(strNeedMergeData);
                    swWriter.Close();

                    vfPrintLog("NeedMergeFile :" + strNeedMergeFilePath + @"   Success!");
                }

            }
            catch (Exception ex)
            {
                vfPrintLog("MergeCode Exception: \n" + ex);
            }
        }

        /// <summary>
        /// Merges #define values three ways. It compares each file after update, its
        /// ModifiedFilesBackup copy (the local edit) and its SVNOldBackup copy (the base). The
        /// updated file keeps its values except where the local edit differs from both others. An
        /// exception is written to the tuning log and skips the remaining files.
        /// </summary>
        private void vfMergeCode(string strCodePath, List<string> lsModifiedFiles)
        {
            try
            {
                // Merge Code
                if (lsModifiedFiles.Count > 0)
                {
                    vfPrintTuningLog("MergeCode");

                    // The TDDI tree is updated first, so the files read below as local data
                    // already hold the new repository content.
                    vfSVNOnlyUpdate(strCodePath + "\\SourceCode\\Trunk_9881H\\TDDI\\");

                    foreach (string strModifiedFile in lsModifiedFiles)
                    {
                        string strModifiedFilePath = strCodePath + @"\ModifiedFilesBackup\" + Path.GetFileName(strModifiedFile);
                        string strBaseFilePath = strCodePath + @"\SVNOldBackup\" + Path.GetFileName(strModifiedFile);

                        StreamReader srLocalFile = new StreamReader(strModifiedFile);
                        string strLocalCodeData = srLocalFile.ReadToEnd();
                        srLocalFile.Close();

                        StreamReader srModifiedFile = new StreamReader(strModifiedFilePath);
                        string strModifiedCodeData = srModifiedFile.ReadToEnd();
                        srModifiedFile.Close();

                        StreamReader srSVNBaseFile = new StreamReader(strBaseFilePath);
                        string strSVNOldCodeData = srSVNBaseFile.ReadToEnd();
                        srSVNBaseFile.Close();

                        string[] strModifiedCodeLines = strModifiedCodeData.Replace("\r", "").Split('\n');

                        for (int i = 0; i < strModifiedCodeLines.Length; i++)
                        {
                            if (strModifiedCodeLines[i].Contains("#define"))
                            {
                                System.Text.RegularExpressions.Match mhMatchResult;
                                // This accepts only defines with a parenthesized value. For
                                // example, "#define GAIN (3)" gives name GAIN, and defines without
                                // parentheses are skipped.
                                mhMatchResult = System.Text.RegularExpressions.Regex.Match(strModifiedCodeLines[i], @"#define(|\s+)(|\S+)(|\s+)(\(.+\))");
                                if (mhMatchResult.Success == true)
                                {
                                    string strNewCodeLine = "";
                                    string strFindParamName = mhMatchResult.Groups[2].ToString().Trim();

                                    string strModifiedValue = vsGetParameter(strModifiedCodeLines[i]);

                                    string strSVNOldValue = "";
                                    string strSVNNewValue = "";

                                    // Only the first define with this name is read, in both the
                                    // updated file and the base file.
                                    mhMatchResult = System.Text.RegularExpressions.Regex.Match(strLocalCodeData, @"#define(|\s+)(" + strFindParamName + @")(|\s+)(\(.+\))");
                                    if (mhMatchResult.Success == true)
                                    {
                                        strNewCodeLine = mhMatchResult.Groups[0].ToString();
                                        strSVNNewValue = vsGetParameter(mhMatchResult.Groups[0].ToString());
                                    }

                                    mhMatchResult = System.Text.RegularExpressions.Regex.Match(strSVNOldCodeData, @"#define(|\s+)(" + strFindParamName + @")(|\s+)(\(.+\))");
                                    if (mhMatchResult.Success == true)
                                    {
                                        strSVNOldValue = vsGetParameter(mhMatchResult.Groups[0].ToString());
                                    }

                                    // A value missing from any of the three files leaves the
                                    // updated line as it is.
                                    if ((strModifiedValue != "") && (strSVNOldValue != "") && (strSVNNewValue != ""))
                                    {
                                        // 新舊值不同的情況: only a value changed locally (not the old
                                        // base value) replaces the updated one.
                                        if (strModifiedValue != strSVNOldValue && strModifiedValue != strSVNNewValue)
                                        {
                                            strNewCodeLine = vsChangeParameter(strNewCodeLine, strModifiedValue);

                                            // Regex.Replace rewrites every define with this name
                                            // in the file, not just the first match.
                                            strLocalCodeData = System.Text.RegularExpressions.Regex.Replace(strLocalCodeData, @"#define(|\s+)(" + strFindParamName + @")(|\s+)(\(.+\))", strNewCodeLine);
                                        }
                                    }
                                }
                            }
                        }

                        // The file is written back even when no value changed.
                        StreamWriter swSaveFile = new StreamWriter(strModifiedFile);
                        swSaveFile.Write(strLocalCodeData);
                        swSaveFile.Close();


                    }
                }
            }
            catch (Exception ex)
            {
                vfPrintTuningLog("MergeCode Exception: \n" + ex);
            }
        }
        /// <summary>
        /// Uses SVN status on the TDDI tree to find files whose content is Modified, then copies
        /// them into ModifiedFilesBackup. Added or conflicted files are not collected. Any
        /// exception is logged.
        /// </summary>
        public void vfBackupSVNDiffFiles(string strCodePath)
        {
            try
            {
                List<string> lsModifiedFiles = new List<string>();

                vfUpdateTextAppend("Backup Local->SVN Modified Files\n", m_rtbLog, true);

                AutoLoginSvnClient svnClient = new AutoLoginSvnClient("", "");
                Collection<SvnStatusEventArgs> svnDiffFiles;

                svnClient.GetStatus(strCodePath + @"\SourceCode\Trunk_9881H\TDDI", out svnDiffFiles);

                foreach (SvnStatusEventArgs diffFile in svnDiffFiles)
                {
                    if (diffFile.LocalContentStatus == SvnStatus.Modified)
                    {
                        vfPrintLog("ModifiedFiles :" + diffFile.FullPath);
                        lsModifiedFiles.Add(diffFile.FullPath);
                    }
                }

                // Backup ModifiedFiles
                if (lsModifiedFiles.Count > 0)
                {
                    foreach (string ModifiedFiles in lsModifiedFiles)
                    {
                        if (!Directory.Exists(strCodePath + @"\ModifiedFilesBackup"))
                        {
                            Directory.CreateDirectory(strCodePath + @"\ModifiedFilesBackup");
                        }
                        vfPrintLog(@"ModifiedFilesBackup : " + ModifiedFiles);
                        // Backups are named by file name only, so two modified files with the same
                        // name in different folders leave only the last one copied.
                        File.Copy(ModifiedFiles, strCodePath + @"\ModifiedFilesBackup\" + Path.GetFileName(ModifiedFiles), true);
                    }
                }
            }
            catch (Exception ex)
            {
                vfPrintLog("BackupSVNDiffFiles Exception: \n" + ex);
            }
        }

        /// <summary>
        /// Sets the AUTO_BUILD define in the given header to ON or OFF and writes the file back. It
        /// returns false, with the reason in strErrorMessage, when the file or the define is
        /// missing.
        /// </summary>
        public bool vbModifyAutoBuild(string strCommonConfig, bool boSetON, ref string strErrorMessage)
        {
            vfUpdateTextAppend("Modify AutoBuild to " + (boSetON ? "ON" : "OFF") + "\n\n", m_rtbLog, true);
            if (File.Exists(strCommonConfig) == false)
            {
                strErrorMessage = "Missing common_config.h file.";
                return false;
            }

            System.Text.RegularExpressions.Match mhMatchResult;

            StreamReader srReader = new StreamReader(strCommonConfig);
            string strData = srReader.ReadToEnd();
            srReader.Close();

            // The value must be letters inside parentheses. For example, "#define AUTO_BUILD ( ON
            // )" gives group 4 = ON.
            mhMatchResult = System.Text.RegularExpressions.Regex.Match(strData, @"#define(|\s+)AUTO_BUILD(|\s+)\((|\s+)([A-Za-z]+)(|\s+)\)");
            if (mhMatchResult.Success == true)
            {
                string strFindAutoBuild = mhMatchResult.Groups[0].ToString();
                // The old word is swapped inside the matched text only. For example, "#define
                // AUTO_BUILD (OFF)" becomes "#define AUTO_BUILD (ON)".
                string strReplaceAutoBuild = strFindAutoBuild.Replace(mhMatchResult.Groups[4].ToString(), boSetON ? "ON" : "OFF");
                // string.Replace changes every identical copy of the matched define text in the
                // file.
                strData = strData.Replace(strFindAutoBuild, strReplaceAutoBuild);
            }
            else
            {
                strErrorMessage = "Missing AUTO_BUILD Define.";
                return false;
            }

            StreamWriter swWriter = new StreamWriter(strCommonConfig);
            swWriter.Write(strData);
            swWriter.Close();

            return true;
        }

        /// <summary>
        /// Logs a build-path failure, mails it to strMailPath when mail is enabled, and ends the
        /// task as failed. strMailPath and strUserName must already be set, as vfOnlyBuildFW does.
        /// </summary>
        private void vfFailSendMail(string strFailMsg)
        {
            vfUpdateTextAppend(strFailMsg + " \n", m_rtbLog, true);
            
            if (boEnableMail)
            {
                vfSendMail(strMailPath, "AutoTuning Build Firmware Fail", "<p>" + "Hi " + strUserName + "!</p>" + "<p>您透過 AutoTuning Build Server 建置的 Firmware 失敗 !</p>" +
                        "<p>Error Message：" + strFailMsg + "</p>", "", "", false);
            }

            vfEndOfTask(false, true);
        }

        /// <summary>
        /// Turns MP_MODE from ON to OFF in common_config.h under the given source path. It returns
        /// true whenever the file exists, even if no change was made, and the file is always
        /// rewritten in that case.
        /// </summary>
        public bool vbMPOff(string strFWSourceCodePath)
        {
            bool boDone = false;
            string fileCFG_TDDI = "";

            string strReadText;

            // find issue setting
            string SourceCode = strFWSourceCodePath;
            // source path
            fileCFG_TDDI = SourceCode + @"\TDDI\FW\Product\common\common_config.h";

            if (File.Exists(fileCFG_TDDI) == true)
            {
                System.Text.RegularExpressions.Match mhMatchResult;
                // get mp mode
                StreamReader srReader = new StreamReader(fileCFG_TDDI);
                strReadText = srReader.ReadToEnd();
                srReader.Close();

                // check we need change to OFF
                mhMatchResult = System.Text.RegularExpressions.Regex.Match(strReadText, @"(#define(\s)MP_MODE(\s)+\((|\s))(ON)");
                if (mhMatchResult.Success == true)
                {
                    strReadText = strReadText.Replace(mhMatchResult.Groups[0].ToString(), mhMatchResult.Groups[1].ToString() + "OFF");
                }

                StreamWriter swWriter = new StreamWriter(fileCFG_TDDI);
                swWriter.Write(strReadText);
                swWriter.Close();

                boDone = true;
            }   

            return boDone;
        }

        /// <summary>
        /// Prepares and starts the first firmware build for an auto-tuning folder. It loads user,
        /// chip and tuning data and commits with AUTO_BUILD OFF. It then sets AUTO_BUILD back ON in
        /// the local copy, sets boFirstFail and starts the build. Any failure before the build is
        /// mailed and ends the task.
        /// </summary>
        private void vfOnlyBuildFW(string CodePath)
        {
            inFWAutoBuildCount = 1;

            // Mail.ini is copied to the shared strMailPath, which every later failure and
            // completion mail in this file uses.
            FileCopy(CodePath + @"\Info\Mail.ini", strMailPath, true);
            strApplicant = vsIniReadValue(@"User Parameter", @"Applicant", "", 256, CodePath + @"\Info\BuildInfo.ini");
            strUserName = vsIniReadValue(@"User Parameter", @"UserName", strApplicant, 50, CodePath + @"\Info\BuildInfo.ini");

            string strIC = vsIniReadValue(@"ICType", @"ChipID", "9881H", 50, CodePath + @"\Info\BuildInfo.ini");
            lsstrTuningItem = Global.Tool.GetINISection("TuningItem", CodePath + @"\Info\TuningItem.ini");
            // The returned path is not used here. The call can only replace strIC when
            // product_sel.h names a template, so the BuildInfo.ini ChipID or "9881H" stays
            // otherwise.
            vsGetTEMPLATEPath(CodePath + @"\SourceCode\Trunk_9881H", ref strIC);

            vfPrintTuningLog("IC Type :" + strIC);
            vfPrintTuningLog("BuildScepter :" + strBuildScepter);

            strChip = strIC;

            //first commit

            string strErrorMessage = "";

            if (!vbModifyAutoBuild(CodePath + @"\SourceCode\Trunk_9881H\TDDI\FW\Product\common\common_config.h", false, ref strErrorMessage))
            {
                vfFailSendMail(strErrorMessage);
                return;
            }

            // Locally modified files are backed up before the merge and commit loop changes the
            // working copy.
            vfBackupSVNDiffFiles(CodePath);

            int RetryCount = 10;
            bool boCommitFinish = false;

            // Each attempt runs update, merge and commit again, so every try commits against
            // freshly updated files. Ten failures, each followed by a 10-second sleep, end the
            // loop: RetryCount goes from 10 down to 0.
            do
            {
                vfMergeCode(CodePath + @"\SourceCode\Trunk_9881H\TDDI\", CodePath);
                strCommitPath = CodePath + @"\SourceCode\Trunk_9881H\TDDI\";
                boCommitFinish = vbSVNCommit(true, vsGetCommitLog(false), strCommitPath);

                if (boCommitFinish == false)
                {
                    vfPrintLog("vfOnlyBuildFW SVNCommit Retry :" + RetryCount);
                    System.Threading.Thread.Sleep(10000);
                }

                RetryCount--;
            } while (boCommitFinish == false && RetryCount > 0);

            if (boCommitFinish == false)
            {
                vfFailSendMail("SVNCommit Fail!");
                return;
            }

            // AUTO_BUILD is set back ON only after the commit, so the committed header keeps OFF
            // while the local build sees ON.
            if (!vbModifyAutoBuild(CodePath + @"\SourceCode\Trunk_9881H\TDDI\FW\Product\common\common_config.h", true, ref strErrorMessage))
            {
                vfFailSendMail(strErrorMessage);
                return;
            }


            //first build
            string strErrorMsgPath = "";
            // This flag must be set before the build starts. The fail flow reads it to allow
            // exactly one retry.
            boFirstFail = true;
            // A false result here means the build failed to start, and that is mailed at once. A
            // true result ends this method and leaves the outcome to the flow methods.
            if (vbSetAndesBuild(strIC, CodePath + @"\SourceCode\Trunk_9881H", CodePath + @"\SourceCode\Trunk_9881H\TDDI\", false, ref strErrorMsgPath) == false)
            {
                // buildFW fail,send mail
                if (boEnableMail)
                {
                    vfSendMail(strMailPath, "AutoTuning Build Firmware Fail", "<p>" + "Hi " + strUserName + "!</p>" + "<p>您透過 AutoTuning Build Server 建置的 Firmware 失敗 !</p>" +
                          "<p>Error Message：" + strErrorMsgPath + "</p>", "", "", false);
                }
                vfEndOfTask(false, true);
            }
        }

        /// <summary>
        /// Starts the retry build on the TDDI tree of the given folder with the rebuild flag set.
        /// Its result is not checked here.
        /// </summary>
        private void vfRebuildAutoTuningFW(string strCodePath)
        {
            inFWAutoBuildCount = 1;

            vfUpdateTextAppend("AndeSight Build AutoTuning FW Start\n", m_rtbLog, true);
            string strErrorMsgPath = "";
            vbSetAndesBuild("", "", strCodePath + @"\SourceCode\Trunk_9881H\TDDI\", true, ref strErrorMsgPath);
        }

        /// <summary>
        /// The build report is split on tabs, and field 1 must be present. "Pass" there leads to
        /// commit and the completion mail. Any other value leads to the failure mail, which carries
        /// the whole report.
        /// </summary>
        private void vfBuildCodePassFlow_AutoTuning(string strData)
        {
            string[] strTemp = System.Text.RegularExpressions.Regex.Split(strData, "\t");
            if (strTemp[1] == "Pass")
            {
                //first build pass
                vfCloseCMD(true);
                
                // A commit failure after a passing build is mailed with the backup path and leaves
                // this method at once.
                if (vbSVNCommitFiles_ForAutoTuning() == false)
                {
                    // commit fail,send mail
                    string strFailBackupPath = vsAutoTuningFailBackup();
                    if (boEnableMail)
                    {
                        vfSendMail(strMailPath, "AutoTuning Build Firmware Fail", "<p>Hi " + strUserName + "!</p>" +
                              "<p>您透過 Auto Tuning 建置的 Firmware 失敗 !</p>" +
                              "<p>Firmware 相關資訊如下：</p>" +
                              "<p>Error Message：Commit Fail </p>", "", strErrorMessagePath, false);

                        vfSendBackUpMail("AutoTuning Build Firmware Fail", "<p>Hi " + strUserName + "!</p>" +
                            "<p>您透過 Auto Tuning 建置的 Firmware 失敗 !</p>" +
                            "<p>Firmware 相關資訊如下：</p>" +
                            "<p>Error Message：Commit Fail </p>" +
                            "<p>Backup Path：" + strFailBackupPath + "</p>", "", BuildType.AutoTuning);
                    }

                    return;
                }

                //Send mail
                vfUpdateTextAppend("Send Mail\n", m_rtbLog, true);
                if (boEnableMail)
                {
                    string strErrorMessage = "<p>Hi " + strUserName + "!</p>" +
                                              "<p>您透過 Auto Tuning Tool 建置的 Firmware 已經完成 !</p>";

                    // For builds not marked for customers, the notice tables and the firmware and
                    // tool versions from para_version.h under strBuildScepter are added to the
                    // mail.
                    if (boAutoTunigForCustomer == false)
                    {
                        string strNoticeFile = strBuildScepter + @"\SourceCode\Trunk_9881H\TDDI\FW\Product\common\para_version.h";
                        vfPrintLog("GetFWCore/Tool Version For AutoTuning. para_version.h Path=" + strNoticeFile);
                        strErrorMessage += vsNotice(true, vsGetFWCoreVersion(strNoticeFile, false, false), vsGetToolVersion(strNoticeFile));
                        vfPrintLog("Send AutoTuning Mail strTargetHexFolderPath : " + strTargetHexFolderPath);
                    }

                    // The hex output folder in strTargetHexFolderPath is passed with the
                    // completion mail.
                    vfSendMail(strMailPath, "Auto Tuning Firmware Complete", strErrorMessage, strTargetHexFolderPath, "", false);
                }

                vfUpdateTextAppend("Build FW Flow Success\n\n", m_rtbLog, true);
                vfUpdateTextAppend("strBuildScepter " + strBuildScepter + "\n\n", m_rtbLog, true);
                vfEndOfTask(true, true);
            }
            else
            {
                //first build fail

                vfCloseCMD(false);
                vfPrintTuningLog("Build fail: " + strData);

                // buildFw fail, send mail
                string strFailBackupPath = vsAutoTuningFailBackup();
                if (boEnableMail)
                {
                    vfSendMail(strMailPath, "AutoTuning Build Firmware Fail", "<p>" + "Hi " + strUserName + "!</p>" + "<p>您透過 Auto Tuning 建置的 Firmware 失敗 !</p>" +
                        "<p>Firmware 相關資訊如下：</p>" +
                        "<p>Error Message：" + strData + "</p>", "", strErrorMessagePath, false);

                    vfSendBackUpMail("AutoTuning Build Firmware Fail", "<p>Hi " + strUserName + "!</p>" +
                        "<p>您透過 Auto Tuning 建置的 Firmware 失敗 !</p>" +
                        "<p>Firmware 相關資訊如下：</p>" +
                        "<p>Error Message：" + strData + "</p>" +
                        "<p>Backup Path：" + strFailBackupPath + "</p>", "", BuildType.AutoTuning);
                }

                vfUpdateTextAppend("Build FW Flow Fail\n\n", m_rtbLog, true);
                vfEndOfTask(false, true);
            }
        }

        /// <summary>
        /// Handles a failed build. The first failure clears boFirstFail and rebuilds once, and a
        /// second failure saves the log, mails the build error code and ends the task. A task
        /// therefore gets at most two build attempts.
        /// </summary>
        private void vfBuildCodeFailFlow_AutoTuning(string strData)
        {
            //first build fail
            if (boFirstFail == true)
            {
                boFirstFail = false;
                vfCloseCMD(false);

                // retry first build
                vfUpdateTextAppend("Build AutoTuning FW Fail Retry 1 Time\n\n", m_rtbLog, true);
                // The timeout count is reset so that the retry gets a full timeout window of its
                // own.
                inTimeOutCount = 0;

                vfPrintTuningLog("Retry AutoTuning Build Code Path: " + strBuildScepter);
                vfRebuildAutoTuningFW(strBuildScepter);

            }
            else  // 2'nd build
            {
                //buildFw fail,send mail
                vfCloseCMD(false);
                vfSaveFailLog(strData);

                string strFailBackupPath = vsAutoTuningFailBackup();

                if (boEnableMail)
                {
                    vfSendMail(strMailPath, "AutoTuning Build Firmware Fail", "<p>" + "Hi " + strUserName + "!</p>" + "<p>您透過 AutoTuning Build Server 建置的 Firmware 失敗 !</p>" +
                           "<p>Firmware 相關資訊如下：</p>" +
                           "<p>Error Message：" + Global.Tool.vsGetBuildErrorCode(strErrorMessagePath) + "</p>", "", strErrorMessagePath, false);

                    vfSendBackUpMail("AutoTuning Build Firmware Fail", "<p>" + "Hi " + strUserName + "!</p>" + "<p>您透過 AutoTuning Build Server 建置的 Firmware 失敗 !</p>" +
                           "<p>Firmware 相關資訊如下：</p>" +
                           "<p>Error Message：" + Global.Tool.vsGetBuildErrorCode(strErrorMessagePath) + "</p>" +
                           "<p>Backup Path：" + strFailBackupPath + "</p>", "", BuildType.AutoTuning);
                }

                vfUpdateTextAppend("Build FW Flow Fail\n\n", m_rtbLog, true);
                vfEndOfTask(false, true);
            }
        }

        /// <summary>
        /// Returns the job's code folder itself, which the failure mails report as the backup path.
        /// </summary>
        private string vsAutoTuningFailBackup()
        {
            return strBuildScepter;
        }

        #endregion
    }
}
