/*
 * Decides whether a firmware build passed or failed from its console output, and for a failed
 * cloud build, retries once and then reports. vfParsingProcessMessage scans each output line under
 * a mutex, counting "build for short check flow" lines up and "Merge Hex File" lines down. On an
 * error or stop line, or when that count falls to zero, it calls vfRunParsingThreadFun, which
 * latches one verdict and starts a worker thread that dispatches on stuCurrentBuildType.
 * vbSVNCommitFiles names and copies the built hex with its side files into an Info tree, builds a
 * commit folder whose location depends on the SVN type and on pass or fail, commits it, and may
 * then run a short-check tool. Many path and result fields, such as strCommitPath,
 * strCommitRevision and strErrorMessagePath, are set here and read by the mail steps.
 */
using System;
using System.Net.Sockets;
using System.Runtime.Serialization.Formatters.Binary;
using System.IO;
using System.IO.Compression;
using System.Diagnostics;
using System.Threading;
using System.CodeDom.Compiler;
using Microsoft.CSharp;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using System.Text.RegularExpressions;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using CenterControlDll;
using SharpSvn;
using Ionic.Zip;
using System.Runtime.CompilerServices;
using HexToIXBENIX = WelroVik.WelroVik_HexToIXBENIX.HexToIXBENIX;
using FTPTest;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json;
using System.Net.Http;

namespace TCPServer
{
    public partial class m_fmServer : Form
    {
        public void vfBuildCodeFailFlow(string strData)
		{
			{
				// boFirstFail acts as a one-shot retry: it is cleared before the rebuild starts,
				// so a second failure goes to the commit-and-report branch instead of retrying
				// again.
				if (boFirstFail)
				{
					boFirstFail = false;
                    vfCloseCMD();
                    vfUpdateTextAppend("Build FW Fail Retry 1 Time" + "\n\n", m_rtbLog, true);
					inTimeOutCount = 0;
                    vfReBuildFW();
				}
				else
				{
                    vfCloseCMD();

                    // Passing false sends the output to the NG location, built from
                    // strCheckoutNGFolderPathV2 and strSVNNGTargerPath. A false result blanks
                    // strCommitRevision, which selects the mail variant without SVN details. A
                    // true result leaves strCommitRevision as it stands.
                    if (!vbSVNCommitFiles(false))
                        strCommitRevision = "";

                    // vfSaveFailLog sets strErrorMessagePath, which both vfSendMail calls below
                    // pass on and which vsGetBuildErrorCode reads. It must therefore run before
                    // the mails.
                    vfSaveFailLog(strData);
                    
					if (boEnableMail)
					{
						if (strCommitRevision == "")
						{
							// The primary mail takes its error text from the saved log through
							// vsGetBuildErrorCode, while the backup mail quotes the raw strData
							// line. Every inserted value is HTML-encoded because the body is HTML.
							vfSendMail(strMailPath, "Cloud Build Firmware Fail", "<p>Hi " + System.Net.WebUtility.HtmlEncode(strUserName) + "!</p><p>您透過 Cloud Build Server 建置的 Firmware 失敗 !</p><p>Firmware 相關資訊如下：</p><p>Error Message：" + System.Net.WebUtility.HtmlEncode(Global.Tool.vsGetBuildErrorCode(strErrorMessagePath)) + "</p>", "", strErrorMessagePath, false);
							vfSendBackUpMail("Cloud Build Firmware Fail", "<p>Hi " + System.Net.WebUtility.HtmlEncode(strUserName) + "!</p><p>您透過 Cloud Build Server 建置的 Firmware 失敗 !</p><p>Firmware 相關資訊如下：</p><p>Error Message：" + System.Net.WebUtility.HtmlEncode(strData) + "</p>");
						}
						else
						{
                            // The SVN path shown swaps the local NG checkout root for the NG
                            // repository URL and turns backslashes into slashes. For example,
                            // strCheckoutNGFolderPathV2 + "\Trunk_V1\NAME" becomes
                            // strSVNNGTargerPath + "/Trunk_V1/NAME".
                            vfSendMail(strMailPath, "Cloud Build Firmware Fail", "<p>Hi " + System.Net.WebUtility.HtmlEncode(strUserName) + "!</p><p>您透過 Cloud Build Server 建置的 Firmware 失敗 !</p><p>Firmware 相關資訊如下：</p><p>Error Message：" + System.Net.WebUtility.HtmlEncode(Global.Tool.vsGetBuildErrorCode(strErrorMessagePath)) + "</p>"
                                + "<p>SVN Revision：" + System.Net.WebUtility.HtmlEncode(strCommitRevision) + "</p><p>SVN Path：" + System.Net.WebUtility.HtmlEncode(strCommitPath.Replace(strCheckoutNGFolderPathV2, strSVNNGTargerPath).Replace("\\", "/")) + "</p>", "", strErrorMessagePath, false);

                            vfSendBackUpMail("Cloud Build Firmware Fail", "<p>Hi " + System.Net.WebUtility.HtmlEncode(strUserName) + "!</p><p>您透過 Cloud Build Server 建置的 Firmware 失敗 !</p><p>Firmware 相關資訊如下：</p><p>Error Message：" + System.Net.WebUtility.HtmlEncode(strData) + "</p>"
                                + "<p>SVN Revision：" + System.Net.WebUtility.HtmlEncode(strCommitRevision) + "</p><p>SVN Path：" + System.Net.WebUtility.HtmlEncode(strCommitPath.Replace(strCheckoutNGFolderPathV2, strSVNNGTargerPath).Replace("\\", "/")) + "</p>");
                        }
					}
                    vfUpdateTextAppend("Build FW Flow Fail" + "\n\n", m_rtbLog, true);
                    // This branch always ends the task with false as the first argument, the same
                    // call the failure paths of vbSVNCommitFiles make.
                    vfEndOfTask(false, true);
				}
			}
		}

        #region Share

        #region Parsing Data
        /// <summary>
        /// Runs on the worker thread started by vfRunParsingThreadFun. A build type with no branch
        /// here does nothing. AutoLineTest_OnlyBuildCode has its own pass flow, but in vfFailThread
        /// it shares the AutoLineTest fail flow.
        /// </summary>
        void vfPassThread(string strData)
        {
            if (stuCurrentBuildType == BuildType.AutoTuning)
                vfBuildCodePassFlow_AutoTuning(strData);
            else if (stuCurrentBuildType == BuildType.CloudBuild)
                vfBuildCodePassFlow(strData);
            else if (stuCurrentBuildType == BuildType.CloudBuild_Automobile)
                automobile.vfBuildCodePassFlow(strData);
            else if (stuCurrentBuildType == BuildType.AutoLineTest)
                autoLineTest.vfBuildCodePassFlow(strData);
            else if (stuCurrentBuildType == BuildType.AutoLineTest_OnlyBuildCode)
                autoLineTest.vfOnlyBuildCodePassFlow(strData);
        }

        void vfFailThread(string strData)
        {
            if (stuCurrentBuildType == BuildType.AutoTuning)
                vfBuildCodeFailFlow_AutoTuning(strData);
            else if (stuCurrentBuildType == BuildType.CloudBuild)
                vfBuildCodeFailFlow(strData);
            else if (stuCurrentBuildType == BuildType.CloudBuild_Automobile)
                automobile.vfBuildCodeFailFlow(strData);
            else if (stuCurrentBuildType == BuildType.AutoLineTest || stuCurrentBuildType == BuildType.AutoLineTest_OnlyBuildCode)
                autoLineTest.vfBuildCodeFailFlow(strData);
        }

        /// <summary>
        /// boHaveBuildResult latches on the first call, so each build gets at most one pass or fail
        /// verdict and later output lines are ignored while it stays true.
        /// </summary>
        void vfRunParsingThreadFun(bool boPass, string strData)
        {
            if (boHaveBuildResult)
                return;

            boHaveBuildResult = true;

            // ThreadState is a flag set in which Running is 0. A thread that is running, sleeping
            // or waiting gives a nonzero result when masked against Unstarted, Stopped and
            // Aborted, so the method returns. The latch is already set, so such a result is
            // dropped rather than queued.
            if (ThreadFun != null && (ThreadFun.ThreadState & (System.Threading.ThreadState.Unstarted | System.Threading.ThreadState.Stopped | System.Threading.ThreadState.Aborted)) == 0)
                return;

            // The lambda captures strData. The flow runs on its own thread, so the caller can
            // release mutex_ParsingData right away instead of holding it through rebuilds, commits
            // and mails.
            if (boPass)
                ThreadFun = new Thread(new ThreadStart(() => { vfPassThread(strData); }));
            else
                ThreadFun = new Thread(new ThreadStart(() => { vfFailThread(strData); }));

            ThreadFun.Start();
        }

        /// <summary>
        /// mutex_ParsingData serializes output lines, so the counter and the verdict latch are
        /// never updated by two lines at once.
        /// </summary>
        void vfParsingProcessMessage(string strData)
        {
            mutex_ParsingData.WaitOne();
            // The merge test comes first, so a line holding both "Merge Hex File" and "Error"
            // counts only as a merge.
            Match RegexMergeExit = Regex.Match(strData, @"Merge Hex File");
            vfPrintLog(strData);
            if (RegexMergeExit.Success)
            {
                inFWAutoBuildCount--;
                // Two "build for short check flow" lines raise the count to 2, the first merge
                // line drops it to 1, and the second drops it to 0, which passes. If the count is
                // at 0, a single merge line drops it to -1, which also passes.
                if (inFWAutoBuildCount <= 0)
                    vfRunParsingThreadFun(true, strData);
            }
            else
            {
                // "Error" and "Stop" are case-sensitive and may match anywhere in the line, so a
                // lowercase "error" passes only in the forms "error:" or "#error". The near-finish
                // test lowercases the line first, so any casing matches.
                Match RegexBuildFail = Regex.Match(strData, @"Error|error:|#error");
                Match RegexStop = Regex.Match(strData, @"Stop|Merge Tool Fail");
                Match RegexBuildNearlyFinish = Regex.Match(strData.ToLower(), @"build for short check flow");
                if (RegexBuildFail.Success || RegexStop.Success)
                    vfRunParsingThreadFun(false, strData);
                else if(RegexBuildNearlyFinish.Success)
                {
                    inFWAutoBuildCount++;
                }
            }
            mutex_ParsingData.ReleaseMutex();
        }
        #endregion

		//建立SaveFailLog
        public void vfSaveFailLog(string strData)
		{
			try
			{
                vfDownloadText(m_rtbCommand);
                String strExeFileName = strBuildScepter; 
                // Keeps only the text after the last backslash. For example, "C:\Tools\Build.bat"
                // yields "Build.bat", and a value with no backslash is used whole.
                int inSplitCount = strBuildScepter.Split('\\').Length;
                if (inSplitCount > 1)
                    strExeFileName = strBuildScepter.Split('\\')[inSplitCount - 1];

				string strErrorLogPath = strDataRootPath + "\\Debug\\" + strExeFileName + "_FailLog.txt";
                // This is set before the directory and file are created, so once vfDownloadText
                // has returned, the mails get this path even if the write then fails.
                strErrorMessagePath = strErrorLogPath;

                if (!System.IO.Directory.Exists(strDataRootPath + "\\Debug"))
                    System.IO.Directory.CreateDirectory(strDataRootPath + "\\Debug");

                StreamWriter swErrorWrite = System.IO.File.CreateText(strErrorLogPath);
				swErrorWrite.WriteLine(strErrorMessage + "\n" + strData);
				swErrorWrite.Flush();
				swErrorWrite.Close();
			}
			catch (Exception ex)
			{
                vfPrintLog("SaveFailLog" + ex.ToString());
			}
		}

        #region SVN CheckOut
        /// <summary>
        /// Prepares a build's output for SVN, both for a passing build (true) and for a failing one
        /// (false), and commits it when boEnableSVN is set. Every false return first calls
        /// vfEndOfTask(false, true), except the BIST ON branch, which starts a rebuild instead. The
        /// result of vbSVNCommit only decides whether the local commit folder is deleted, and the
        /// method still returns true. An SVN type of "Others" skips every step after the hex copy.
        /// </summary>
        bool vbSVNCommitFiles(bool boBuildPass)
        {
            bool result = true;
            strChip = vsIniReadValue("Chip Parameter", "Chip", "", 256, strIniInfoPath);
            // The ini values are parsed as hexadecimal, and a "0x" prefix is accepted. A value
            // that is not hex throws out of this method, because these lines sit outside any try.
            inGlassID = Convert.ToInt32(vsIniReadValue("FW Parameter", "FWVerGlass", "0", 256, strIniInfoPath), 16);
            inModuleID = Convert.ToInt32(vsIniReadValue("FW Parameter", "FWVerModule", "0", 256, strIniInfoPath), 16);
            inTerminalID = Convert.ToInt32(vsIniReadValue("FW Parameter", "FWVerCustomer", "0", 256, strIniInfoPath), 16);

            int inInternalAuthorize = 0;

            int inDDIMode = 1;
            if (strDDIMode == "LongH")
                inDDIMode = 0;

            // The two ID bytes are packed bit by bit. FWID1 holds the DDI flag in bit 7 (1 unless
            // the mode is "LongH"), the authorize bit (always 0 here) in bit 6, the glass ID's low
            // nibble in bits 5 to 2, and module bits 4 and 3 in bits 1 and 0. FWID2 holds module
            // bits 2 to 0 in bits 7 to 5 and the terminal ID's low five bits below them. For
            // example, glass 0x3, module 0x0B, terminal 0x05 and a non-LongH mode give
            // 0x80|0x0C|0x01 = 0x8D and 0x60|0x05 = 0x65.
            int inFWID1 = (inDDIMode & 0x01) << 7 | (inInternalAuthorize & 0x01) << 6 | (inGlassID & 0x0F) << 2 | ((inModuleID & 0x18) >> 3);
            int inFWID2 = (inModuleID & 0x07) << 5 | (inTerminalID & 0x1F);

            string strBurnPath = strWorkFolderPath + strReleaseCodeStartName + strFWVersion;
            string strDumpFilesFolderPath = strBurnPath + "\\Info\\Dump";
            string strBinaryFilePath = strBurnPath + "\\Trunk_9881H\\TDDI\\" + strConfigName + "\\output";
            string strBISTModeFolderPath = strWorkFolderPath + "\\BISTModeHex";
            strTargetHexFolderPath = strBurnPath + "\\Info\\Hex";

            String strObjDumpName = "objdump.txt";
            String strObjDumpCopyName = "objdump.txt";
            String strReadMeName = "ReadMe.txt";
            String strHexName = "FW_TDDI_TRUNK_FB.hex";

            // A module factory of "GLS" is shown as the glass factory name instead.
            strModuleFactoryShow = (strModuleFactoryASCII == "GLS") ? strGlassFactoryASCII : strModuleFactoryASCII;

            // A sub-server asks the server for the Excel ID, while otherwise it is read from the
            // local workbook. Either failure ends the task.
            if (boSubServer)
            {
                vfUpdateTextAppend("Get Excel ID" + "\n\n", m_rtbLog, true);
                if (!vbGetExcelIDFromServer(strSVNType))
                {
                    vfUpdateTextAppend("Get Excel ID Fail" + "\n\n", m_rtbLog, true);
                    vfEndOfTask(false, true);
                    return false;
                }
            }
            else if (!vbOpenInfoToExcel(false))
            {
                vfUpdateTextAppend("Get Excel ID Fail" + "\n\n", m_rtbLog, true);
                vfEndOfTask(false, true);
                return false;
            }

            string strExcelID = "";
            // Underscores are stripped from the glass size so that they do not look like field
            // separators. For example, with the Agent type, "P1", "ABC", "6_5" and "Short" give
            // "P1_ABC_65_Short".
            if (strSVNType == "Agent")
                strExcelID = strProjectID + "_" + strGlassFactoryASCII + "_" + strGlassSize.Replace("_", "") + "_" + strDDIMode;
            else
                strExcelID = strProjectID + '_' + strItem + '_' + strGlassFactoryASCII + '_' + strModuleFactoryShow + '_' + strGlassSize.Replace("_", "") + '_' + strDDIMode;

            String MajorNumber = Global.Tool.IniReadValue("Version", "MPVersion", "0x01", 256, strIniInfoPath);
            // With the IDs above and the default MajorNumber, the name reads
            // "<ExcelID>[_<AdditionalInfo>]_V0x8D.0x65.0x01_AP_0x01_MP_<today as yyyyMMdd>.hex".
            if (strAdditionalInfo != "")
                strTargetHexFileName = strExcelID + "_" + strAdditionalInfo + "_V0x" + inFWID1.ToString("X2") + ".0x" + inFWID2.ToString("X2") + ".0x01_AP_" + MajorNumber + "_MP_" + DateTime.Now.ToString("yyyyMMdd") + ".hex";
            else
                strTargetHexFileName = strExcelID + "_V0x" + inFWID1.ToString("X2") + ".0x" + inFWID2.ToString("X2") + ".0x01_AP_" + MajorNumber + "_MP_" + DateTime.Now.ToString("yyyyMMdd") + ".hex";

            // When the built hex is missing, a passing build fails here, while a failing build
            // goes on to commit its output without a hex.
            if (System.IO.File.Exists(strBinaryFilePath + "\\" + strHexName))
            {
                try
                {
                    if (strBISTMode.Equals("ON"))
                    {
                        // BIST copies apply only to chips whose name contains "9881H" or equals
                        // "7807G".
                        if (strChip.Contains("9881H") || strChip.Equals("7807G"))
                        {
                            string strBISTModeTargetHexFileName = "";

                            // With BIST ON, the BISTModeHex folder is recreated empty, the ON copy
                            // is placed in it, the flag is cleared, an OFF rebuild is started and
                            // false is returned. On a later call with the flag cleared, the OFF
                            // copy is added beside the ON copy and the method carries on.
                            if (boBISTModeON)
                            {
                                strBISTModeTargetHexFileName = "BISTMode=ON_" + strTargetHexFileName;

                                if (Directory.Exists(strBISTModeFolderPath))
                                    Directory.Delete(strBISTModeFolderPath, true);

                                Directory.CreateDirectory(strBISTModeFolderPath);
                            }
                            else
                                strBISTModeTargetHexFileName = "BISTMode=OFF_" + strTargetHexFileName;

                            File.Copy(strBinaryFilePath + "\\" + strHexName, strBISTModeFolderPath + "\\" + strBISTModeTargetHexFileName, true);

                            if (boBISTModeON)
                            {
                                boBISTModeON = false;
                                vfReBuildBISTModeOFF();
                                return false;
                            }
                        }
                    }

                    // The Dump and Hex folders are deleted and recreated, so each holds only this
                    // build's files.
                    if (System.IO.Directory.Exists(strDumpFilesFolderPath))
                        System.IO.Directory.Delete(strDumpFilesFolderPath, true);

                    System.IO.Directory.CreateDirectory(strDumpFilesFolderPath);

                    File.Copy(strBinaryFilePath + "\\" + strObjDumpName, strDumpFilesFolderPath + "\\" + strObjDumpCopyName, true);

                    vfPrintLog("Copy " + strBinaryFilePath + "\\" + strObjDumpName + ", " + strDumpFilesFolderPath + "\\" + strObjDumpCopyName);

                    if (Directory.Exists(strTargetHexFolderPath))
                        Directory.Delete(strTargetHexFolderPath, true);

                    Directory.CreateDirectory(strTargetHexFolderPath);

                    string strTargetPreHexName = strTargetHexFolderPath + "\\" + strTargetHexFileName;

                    File.Copy(strBinaryFilePath + "\\" + strHexName, strTargetPreHexName, true);

                    vfPrintLog("Copy " + strBinaryFilePath + "\\" + strHexName + " to " + strTargetPreHexName);

                    // The .bin file is a byte copy of the hex under a new extension. The copy does
                    // not overwrite, which is why the Hex folder was emptied first.
                    String strHexToBin = strTargetHexFolderPath + "\\" + Path.GetFileNameWithoutExtension(strTargetPreHexName) + ".bin";
                    File.Copy(strTargetPreHexName, strHexToBin);
                    vfPrintLog("Copy " + strTargetPreHexName + " to " + strHexToBin);

                    //Create ixbenix
                    HexToIXBENIX.CHexToIXBENIX objHex2IXBENIX = new HexToIXBENIX.CHexToIXBENIX();
                    String strConvertMSG = "";

                    String strGenIxbenixFilePath = strTargetHexFolderPath + "\\" + Path.GetFileNameWithoutExtension(strTargetPreHexName) + ".ixbenix";
                    // The converter writes into the Hex folder. Its message is only logged, and
                    // this method does not check it.
                    objHex2IXBENIX.vfTransferFile(strTargetPreHexName, strTargetHexFolderPath + "\\", ref strConvertMSG);
                    vfPrintLog("hexToIXBENIX. Convert MSG:" + strConvertMSG);

                    vfWriteHexReleaseNoteExcel(strTargetHexFolderPath, "Cloud Build Initial Version", Path.GetFileNameWithoutExtension(strTargetPreHexName), strUserName, vsGetCommitLog(true));

                    if (boExistReadMe)
                    {
                        System.IO.File.Copy(strReadMePath, strBurnPath + "\\" + strReadMeName, true);
                        vfPrintLog("Copy " + strReadMePath + " to " + strBurnPath + "\\" + strReadMeName);
                    }
                }
                catch (Exception e)
                {
                    vfPrintLog(e.ToString());
                    vfUpdateTextAppend("Copy FW File & Rename Fail" + "\n\n", m_rtbLog, true);
                    vfEndOfTask(false, true);
                    return false;
                }
            }
            else
            {
                if (boBuildPass)
                {
                    vfUpdateTextAppend("Hex Not Exist" + "\n\n", m_rtbLog, true);
                    vfEndOfTask(false, true);
                    return false;
                }
            }

            // Everything below is skipped for the "Others" type, which then returns true with no
            // commit.
            if (strSVNType != "Others")
            {
                //Copy Files
                try
                {
                    string strFWVersionInfoPath = strBurnPath + "\\Info";
                    string strCommitComPath = strFWVersionInfoPath + "\\BuildInfo";
                    string strGipTimingPath = strFWVersionInfoPath + "\\GipTiming File";
                    string strMappingGenPath = strFWVersionInfoPath + "\\MappingGen File";

                    // Step1  
                    if (System.IO.Directory.Exists(strCommitComPath))
                        System.IO.Directory.Delete(strCommitComPath, true);
                    // BuildInfo and MappingGen are recreated empty. Every *.h file directly in
                    // strMappingGenFolderPath, not in its subfolders, is copied in with overwrite.
                    System.IO.Directory.CreateDirectory(strCommitComPath);

                    if (System.IO.Directory.Exists(strMappingGenPath))
                        System.IO.Directory.Delete(strMappingGenPath, true);
                    System.IO.Directory.CreateDirectory(strMappingGenPath);
                    string[] strMappingGenFancyPaths = System.IO.Directory.GetFiles(strMappingGenFolderPath, "*.h");

                    for (int i = 0; i < strMappingGenFancyPaths.Length; i++)
                    {
                        FileInfo fi = new FileInfo(strMappingGenFancyPaths[i]);
                        System.IO.File.Copy(strMappingGenFancyPaths[i], strMappingGenPath + "\\" + fi.Name, true);
                    }

                    if (System.IO.Directory.Exists(strCommitComPath))
                    {
                        // The ini copy does not overwrite, so it relies on BuildInfo having just
                        // been recreated.
                        System.IO.File.Copy(strIniInfoPath, strCommitComPath + "\\BuildInfo.ini");
                        vfPrintLog("Copy " + strIniInfoPath + " to " + strCommitComPath + "\\BuildInfo.ini");
                    }

                    // Step2
                    //上傳檔案(Excel, CMP)-----------
                    if (System.IO.Directory.Exists(strUploadFilesFolderPath))
                    {
                        foreach (string strFiles in lsstrUploadFiles)
                        {
                            // Each entry has the form "Key=FileName", and the target folder is the
                            // part of the key before its first underscore. For example,
                            // "Excel_Panel=panel.xlsx" copies panel.xlsx into Info\Excel. An entry
                            // without "=", or a file name repeated within one folder, throws and
                            // is reported as "Prepare SVN Commit Folder Fail".
                            var arrayValue = Regex.Split(strFiles, "=");
                            string strFolderName = arrayValue[0].Split('_')[0];

                            if (!System.IO.Directory.Exists(strFWVersionInfoPath + "\\" + strFolderName))
                                System.IO.Directory.CreateDirectory(strFWVersionInfoPath + "\\" + strFolderName);

                            System.IO.File.Copy(strUploadFilesFolderPath + "\\" + arrayValue[1], strFWVersionInfoPath + "\\" + strFolderName + "\\" + arrayValue[1]);

                            vfPrintLog("Move " + strUploadFilesFolderPath + "\\" + arrayValue[1] + " to " + strFWVersionInfoPath + "\\" + strFolderName + "\\" + arrayValue[1]);
                        }
                    }

                    // Step3
                    //Copy Gip Exlec to Commit Path-----------
                    if (boExistGIPExcelFile && strGipTimingPath != "")
                    {
                        if (System.IO.Directory.Exists(strGipTimingPath))
                            System.IO.Directory.Delete(strGipTimingPath, true);
                        System.IO.Directory.CreateDirectory(strGipTimingPath);

                        // The GIP workbook is copied only when the flag is set and
                        // GipTiming_Setting.xlsx exists. Otherwise the recreated folder stays
                        // empty.
                        if (System.IO.File.Exists(strGipTimingFolderPath + "\\GipTiming_Setting.xlsx"))
                        {
                            File.Copy(strGipTimingFolderPath + "\\GipTiming_Setting.xlsx", strGipTimingPath + "\\GipTiming_Setting.xlsx");
                            vfPrintLog("Move " + strGipTimingFolderPath + "\\GipTiming_Setting.xlsx to " + strGipTimingPath + "\\GipTiming_Setting.xlsx");
                        }
                    }
                }
                catch (Exception e)
                {
                    vfPrintLog(e.ToString());
                    vfUpdateTextAppend("Prepare SVN Commit Folder Fail" + "\n\n", m_rtbLog, true);
                    vfEndOfTask(false, true);
                    return false;
                }

                //Check Out
                strSVNFolderName = "";
                strCommitPath = "";
                String strCheckOutInfoPath = "";
                if (strSVNType == "Agent")
                {
                    // The name is uppercased before the "Trunk_" prefix is added. A passing build
                    // goes under the main checkout's Agent\GlassTrunk\Trunk_<version> folder, and
                    // a failing one under the NG root's Trunk_<version> folder.
                    // strCheckOutInfoPath holds the same tail without the root and later forms the
                    // SVN URL.
                    strSVNFolderName = "Trunk_" + (strChip + "_" + strDDIMode + "_" + strGlassFactoryASCII + "_" + strGlassSize + "_" + strGlassModel + "_" + strNotchType + "_" + strInterface).ToUpper();

                    if (boBuildPass)
                    {
                        strCommitPath = strCheckoutFolderPathV2 + "\\Agent\\GlassTrunk\\Trunk_" + strFWVersion + "\\" + strSVNFolderName;
                        strCheckOutInfoPath = "\\Agent\\GlassTrunk\\Trunk_" + strFWVersion + "\\" + strSVNFolderName;
                    }
                    else
                    {
                        strCommitPath = strCheckoutNGFolderPathV2 + "\\Trunk_" + strFWVersion + "\\" + strSVNFolderName;
                        strCheckOutInfoPath = "\\Trunk_" + strFWVersion + "\\" + strSVNFolderName;
                    }
                }
                else if (strSVNType == "GeneralCustomer" || strSVNType == "ImportantCustomer")
                {
                    // Customer types nest the folder under SVN type, brand, item and chip. Only
                    // the pass path adds the extra "Internal" level.
                    strSVNFolderName = (strBrandNameShow + "_" + strDesignHouseASCII + "_" + strItem + "_" + strChip + "_" + strDDIMode + "_" + strGlassFactoryASCII + "_" + strGlassSize + "_" + strModuleFactoryShow + "_" + strInterface).ToUpper();

                    if (boBuildPass)
                    {
                        strCommitPath = strCheckoutFolderPathV2 + "\\Internal\\" + strSVNType + "\\" + strBrandNameShow + "\\" + strItem + "\\" + strChip + "\\" + strSVNFolderName;
                        strCheckOutInfoPath = "\\Internal\\" + strSVNType + "\\" + strBrandNameShow + "\\" + strItem + "\\" + strChip + "\\" + strSVNFolderName;
                    }
                    else
                    {
                        strCommitPath = strCheckoutNGFolderPathV2 + "\\" + strSVNType + "\\" + strBrandNameShow + "\\" + strItem + "\\" + strChip + "\\" + strSVNFolderName;    
                        strCheckOutInfoPath = "\\" + strSVNType + "\\" + strBrandNameShow + "\\" + strItem + "\\" + strChip + "\\" + strSVNFolderName;
                    }
                }

                if (strAdditionalInfo != "")
                {
                    // The same uppercased suffix goes on all three values, so the local folder and
                    // the URL tail stay in step.
                    strSVNFolderName = strSVNFolderName + "_" + strAdditionalInfo.ToUpper();
                    strCommitPath = strCommitPath + "_" + strAdditionalInfo.ToUpper();
                    strCheckOutInfoPath = strCheckOutInfoPath + "_" + strAdditionalInfo.ToUpper();
                }

                //clear folder before check out
                vfUpdateTextAppend("Copy Codebase Folder" + "\n", m_rtbLog, true);
                // A failed delete is only logged. CreateDirectory then reuses whatever is left of
                // the folder.
                if (Directory.Exists(strCommitPath))
                {
                    try
                    {
                        Directory.Delete(strCommitPath, true);
                    }
                    catch (Exception e)
                    {
                        vfPrintLog("vfSVNCommitFiles, Delete Folder Fail = " + strCommitPath + ", " + e.ToString());
                    }
                }

                System.IO.Directory.CreateDirectory(strCommitPath);

                //刪除所有Config資料夾
                // An empty pattern (no local build has set strConfigName) finds no folder, as on .NET Framework.
                string[] strDeleteConfigPaths = strConfigName == "" ? new string[0] : Directory.GetDirectories(strBurnPath, strConfigName, SearchOption.AllDirectories);
                // Every folder named strConfigName at any depth under the burn path is deleted, so
                // that build output is not copied into the commit. Failures here are logged and
                // retried in the loop further down.
                for (int i = 0; i < strDeleteConfigPaths.Length; i++)
                {
                    try
                    {
                        Directory.Delete(strDeleteConfigPaths[i], true);
                    }
                    catch (Exception e)
                    {
                        vfPrintLog("vfSVNCommitFiles, Delete Folder Fail = " + strDeleteConfigPaths[i] + ", " + e.ToString());
                    }
                }

                if (boEnableSVN && boSubServer)
                {
                    vfUpdateTextAppend("Main Server Commit Folder" + "\n\n", m_rtbLog, true);
                    string strCommitBaseUrl = strSVNTargerPath;

                    if (!boBuildPass)
                        strCommitBaseUrl = strSVNNGTargerPath;

                    // boCommitFolder is called with the base URL for pass or NG. GetLog then
                    // checks whether strCommitPath is already a working copy. If it throws, the
                    // URL is checked out into the folder and GetLog is tried once more. A second
                    // failure ends the task.
                    if (!boCommitFolder(strCommitBaseUrl, strCheckOutInfoPath))
                    {
                        vfUpdateTextAppend("Commit Folder Fail" + "\n\n", m_rtbLog, true);
                        vfEndOfTask(false, true);
                        return false;
                    }

                    string strSVNCommitUrl = strCommitBaseUrl + strCheckOutInfoPath.Replace("\\", "/");
                    AutoLoginSvnClient svnClient = new AutoLoginSvnClient("", "");
                    Collection<SvnLogEventArgs> logEventArgs;
                    try
                    {
                        svnClient.GetLog(strCommitPath, out logEventArgs);
                    }
                    catch
                    {
                        try
                        {
                            svnClient.CheckOut(new SvnUriTarget(strSVNCommitUrl), strCommitPath);
                            
                            svnClient.GetLog(strCommitPath, out logEventArgs);
                        }
                        catch (Exception e)
                        {
                            vfPrintLog("CheckOut Folder Fail = " + strCommitPath + "\n" + e.ToString());
                            vfUpdateTextAppend("CheckOut Folder Fail" + "\n\n", m_rtbLog, true);
                            vfEndOfTask(false, true);
                            return false;
                        }                  
                    }
                }

                // The retry budget is 20 for each path but shared across all paths, and each try
                // sleeps 500 ms first. With 3 paths the budget is 60, so at most about 61 sleeps,
                // around 30 seconds, are spent in total. Once it runs out, each remaining path
                // still gets one sleep and one try. A path that is already gone costs one sleep,
                // because vbDelDir returns true for it.
                int inDelayDeleteTime = 20 * strDeleteConfigPaths.Length;
                for (int i = 0; i < strDeleteConfigPaths.Length; i++)
                {
                    do
                    {
                        Thread.Sleep(500);
                    } while (!vbDelDir(strDeleteConfigPaths[i]) && inDelayDeleteTime-- > 0);
                }

                //Copy to CheckCount Path
                vfLongCopy(strBurnPath, strCommitPath);

                //Commit to SVN
                if (boEnableSVN)
                {
                    // The commit log text comes from vsGetCommitLog(false), while the release note
                    // above used vsGetCommitLog(true).
                    result = vbSVNCommit(boBuildPass, vsGetCommitLog(false), strCommitPath);

                    #region CheckShortTest
                    String strJudgeShortTestPath = strCommitPath + "\\Trunk_9881H\\Tool\\ShortTest\\TCPClient.exe";
                    // The short check runs only when the committed tree contains the ShortTest
                    // TCPClient.exe.
                    if (System.IO.File.Exists(strJudgeShortTestPath))
                    {
                        //Get Support_Short_Test Chip
                        String strSupportShortTestPath = strDataTemp + "\\support_short_test.h";

                        //Download new file
                        System.IO.File.Delete(strSupportShortTestPath);
                        // The old support file is deleted before the download, so a failed
                        // download leaves no stale copy to be read.
                        ftp.File_DownLoad(strFTPShortTestDevInfo, strSupportShortTestPath);

                        if (System.IO.File.Exists(strSupportShortTestPath))
                        {
                            //read file
                            string[] strGetLines = System.IO.File.ReadAllLines(strSupportShortTestPath);

                            List<String> strSPISupportsChips = new List<string>();
                            List<String> strI2CSupportsChips = new List<string>();

                            // Lines whose first space-separated token is "SPI" or "I2C" list
                            // supported chip names after it. For example, "SPI 9881H 7807G" adds
                            // "9881H" and "7807G". Two spaces in a row yield an empty token, which
                            // every chip name contains, so that token matches any chip.
                            for (int i = 0; i < strGetLines.Length; i++)
                            {
                                string strCurLine = strGetLines[i].Trim();
                                string[] strCurSplitCommands = strCurLine.Split(' ');

                                if (strCurSplitCommands.Length > 0)
                                {
                                    if (strCurSplitCommands[0].Equals("SPI"))
                                    {
                                        for (int j = 1; j < strCurSplitCommands.Length; j++)
                                        {
                                            strSPISupportsChips.Add(strCurSplitCommands[j].ToUpper());
                                        }
                                    }
                                    else if (strCurSplitCommands[0].Equals("I2C"))
                                    {
                                        for (int j = 1; j < strCurSplitCommands.Length; j++)
                                        {
                                            strI2CSupportsChips.Add(strCurSplitCommands[j].ToUpper());
                                        }
                                    }
                                }
                            }

                            Boolean boIsJudgeShortChip = false;
                            // The match is a substring test on the uppercased chip name. For
                            // example, "ILI9881H" matches the entry "9881H".
                            if (strSPISupportsChips.FindIndex(x => strChip.ToUpper().Contains(x)) >= 0)
                                boIsJudgeShortChip = true;

                            if (strI2CSupportsChips.FindIndex(x => strChip.ToUpper().Contains(x)) >= 0)
                                boIsJudgeShortChip = true;

                            if (boIsJudgeShortChip)
                            {
                                vfPrintLog("ShortCheck: Run ShortCheck Start");

                                //Get Hex Path
                                String strHexPath = strCommitPath + "\\Trunk_9881H\\Tool\\ShortTest\\ShortCheckInfo";

                                if (System.IO.Directory.Exists(strHexPath))
                                {
                                    DirectoryInfo dirInfo = new DirectoryInfo(strHexPath);
                                    FileInfo[] fileInfoList = dirInfo.GetFiles();

                                    foreach (FileInfo file in fileInfoList)
                                    {
                                        if (file.FullName.EndsWith(".hex"))
                                        {
                                            strHexPath = file.FullName;
                                            break;
                                        }
                                    }
                                }

                                if (System.IO.File.Exists(strHexPath))
                                {
                                    //Get TCPClient.EXE's path and execute
                                    System.Diagnostics.Process p = new System.Diagnostics.Process();
                                    System.Diagnostics.ProcessStartInfo info = new System.Diagnostics.ProcessStartInfo(strJudgeShortTestPath);

                                    info.WorkingDirectory = Path.GetDirectoryName(strJudgeShortTestPath);
                                    // Each value is escaped and wrapped in quotes. WaitForExit has
                                    // no timeout, so the worker thread blocks until the tool
                                    // exits.
                                    info.Arguments = "ServerAutoRun Golden \"" + vsEscapeArgument(strUserName) + "\" \"" + vsEscapeArgument(strApplicant) + "\" \"" + vsEscapeArgument(strHexPath) + "\"";
                                    p.StartInfo = info;
                                    p.Start();
                                    p.WaitForExit();
                                    p = null;
                                }
                                else
                                {
                                    vfPrintLog("ShortCheck: Get Hex File Fail:" + strHexPath);
                                }

                                vfPrintLog("ShortCheck: Run ShortCheck End");
                            }
                        }
                    }
                    else
                    {
                        vfPrintLog("Can't find ShortCheck:" + strJudgeShortTestPath);
                    }

                    #endregion

                    // The local commit folder is removed only after a successful commit. Otherwise
                    // it is left in place.
                    if (result)
                    {
                        //delete local paths
                        vfLongDeleteDir(strCommitPath);  //Delete All folders and folders
                    }
                }
            }

            return true;
        }
        #endregion

        /// <summary>
        /// Returns true when the folder was deleted or did not exist, and false when deletion
        /// threw. The exception is logged only when a log prefix is given, and the retry loop in
        /// vbSVNCommitFiles passes none.
        /// </summary>
        bool vbDelDir(string strDir, string strPrintLog = "")
        {
            try
            {
                if (System.IO.Directory.Exists(strDir))
                {
                    System.IO.Directory.Delete(strDir, true);
                    return true;
                }
                else
                {
                    return true;
                }
            }
            catch (Exception e) 
            {
                if (strPrintLog != "")
                    vfPrintLog(strPrintLog + e.ToString());
                return false;
            }
        }

        /// <summary>
        /// Escapes a value for use inside double quotes on a Windows command line. Backslashes
        /// before a quote are doubled and the quote is escaped, so a\"b becomes a\\\"b. Trailing
        /// backslashes are doubled, so C:\dir\ becomes C:\dir\\ and does not escape the closing
        /// quote. Null or empty input gives "", which the caller turns into an empty quoted
        /// argument.
        /// </summary>
        static string vsEscapeArgument(string strValue)
        {
            if (string.IsNullOrEmpty(strValue))
                return "";

            string strEscaped = Regex.Replace(strValue, @"(\\*)""", @"$1$1\""");
            return Regex.Replace(strEscaped, @"(\\+)$", @"$1$1");
        }
        #endregion
    }
}
