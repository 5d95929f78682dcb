/*
 * Checks out firmware source from SVN into per-account folders, builds it, runs the Cmodel
 * simulator and the TP Test Studio line-test check, and answers queued hex and DP/MP queries.
 * vbLineTestFlow fetches settings and code, then vbAllFlow changes DP/MP, may run line tuning,
 * patches config headers, builds and runs Cmodel, runs the check and finally builds firmware;
 * failures are mailed along with files gathered in lsMailFailAttchfiles. Before each long stage
 * the shared fields inLineTestStep, inTimeOutCount and inTimeOutMax are reset, with larger limits
 * for build (800) and Cmodel (1500). The Cmodel stages drive mainFm's command process, whose
 * output monitors set boCreateCmodelExe and boFinishRunCmodel for the wait loops to poll. The two
 * query timers each take one request per tick under mutexQuery.
 */
using Ionic.Zip;
using Newtonsoft.Json;
using RunTestStudioDLL;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Timers;
using System.Windows.Forms;
using Global;

namespace TCPServer
{
    partial class AutoLineTest
    {
        /// <summary>
        /// AutoLineFlow for Auto_Line_Test
        /// </summary>
        public bool vbLineTestBuildFWOnley(LineTestInfo lineTestInfo, ref string strErrorMsg)
        {
            // Starts the timeout counter at a 300 limit for the whole request; the method returns
            // true only when the build was started, and every false path reports back through
            // vfSendBuildNewFWResult below.
            bool boResult = false;
            inTimeOutCount = 0;
            inTimeOutMax = 300;
            timerTimeOut.Enabled = true;
            string strSVNPath = lineTestInfo.strSVNPath;
            string strAccount = lineTestInfo.strAccount;
            // The local tree lives under SVNFWCode\<account>\, so each account gets its own
            // checkout area.
            strCodePath = Application.StartupPath + "\\SVNFWCode\\" + strAccount + "\\";
            // Split before the URL is trimmed below, so temps still holds the last segment that
            // Remove drops.
            string[] temps = strSVNPath.Split('/');

            //To set SVN Get Code activity
            strSVNPath = strSVNPath.Replace("192.168.1.248", "svnhost.example");
            // Drops the last URL segment, so the checkout targets its parent; e.g. ".../A/B/C/D"
            // becomes ".../A/B/C".
            strSVNPath = strSVNPath.Remove(strSVNPath.LastIndexOf('/'));
            // Appends the third- and second-to-last segments, so ".../A/B/C/D" gives
            // "<account>\B\C", mirroring the last two folders of the checked-out URL; a path with
            // fewer than three segments makes GetRange throw.
            strCodePath = strCodePath + String.Join("\\", temps.ToList().GetRange(temps.Length - 3, 2).ToArray());

            //for SVN不能CheckOut，需要自動刪除資料夾，所以刪掉舊的CodePath
            mainFm.vfUpdateTextAppend("SVN Delete All Data" + "\n", mainFm.m_rtbLog);
            // Account and URL segments feed the local path, so the resolved path must stay
            // strictly inside SVNFWCode before anything is deleted there.
            if (!vbIsPathUnderFolder(strCodePath, Application.StartupPath + "\\SVNFWCode\\"))
            {
                strErrorMsg = "Invalid Account or SVN Path";
                mainFm.vfUpdateTextAppend("Invalid Account or SVN Path" + "\n", mainFm.m_rtbLog);
            }
            else if (!vbCreateAfterDeleteFolder(strCodePath))
            {
                mainFm.vfUpdateTextAppend("SVN Delete All Data Failed" + "\n", mainFm.m_rtbLog);
            }
            else
            {
                //Step1_checkout最新的SVN路徑資料
                mainFm.vfUpdateTextAppend("SVN Folder CheckOut" + "\n", mainFm.m_rtbLog);
                // Step 4 is the checkout stage, again with a 300 limit.
                inLineTestStep = 4;
                inTimeOutCount = 0;
                inTimeOutMax = 300;
                if (vbSVNCheckOut(strSVNPath, strCodePath, 0))
                {
                    mainFm.vfUpdateTextAppend("SVN Folder CheckOut Finish" + "\n", mainFm.m_rtbLog);

                    //先把 TP menul build 時的FW版本設定好，然後再讀看看有沒有差異
                    strAutoTuningFinalFWVer = "";
                    strAutoTuningFinalMPVer = "";
                    // For any other request the version is written into the template, then the FW
                    // and MP versions are read back from it; the bool argument selects which of
                    // the two is returned.
                    if (!lineTestInfo.strFWVer.Equals("-1,-1"))
                    {
                        string strICType = "";
                        mainFm.vfSetCodeFWVersion(mainFm.vsGetTEMPLATEPath(strCodePath + "\\Trunk_9881H", ref strICType), lineTestInfo.strFWVer);
                        strAutoTuningFinalFWVer = mainFm.vsGetCodeFWVersion(mainFm.vsGetTEMPLATEPath(strCodePath + "\\Trunk_9881H", ref strICType), false, (strCodePath + "\\Trunk_9881H\\TDDI\\FW\\Product\\common"));
                        strAutoTuningFinalMPVer = mainFm.vsGetCodeFWVersion(mainFm.vsGetTEMPLATEPath(strCodePath + "\\Trunk_9881H", ref strICType), true, (strCodePath + "\\Trunk_9881H\\TDDI\\FW\\Product\\common"));
                    }

                    // The first folder found containing "TDDI" marks the code root.
                    List<string> TDDI_FolderList = mainFm.DirSearch(strCodePath, "TDDI");
                    if (TDDI_FolderList.Count > 0)
                    {
                        // Removing the last five characters strips "\TDDI", e.g.
                        // "X:\code\Trunk\TDDI" becomes "X:\code\Trunk"; this relies on the hit
                        // ending with that folder name.
                        string strPath = TDDI_FolderList[0].Remove(TDDI_FolderList[0].Length - 5);
                        //Step2_Build
                        inLineTestStep = 3;
                        inTimeOutCount = 0;
                        // Step 3 is the build stage, which gets the longest limit in this method
                        // (800).
                        inTimeOutMax = 800;
                        boResult = vbOnlyBuildFW(strAccount, strPath, ref strErrorMsg);
                        if (!boResult)
                            vfPrintLog("BuildNewFW ERROR:" + strErrorMsg);
                    }
                    else
                    {
                        strErrorMsg = "SVN Path Error , Not Exist TDDI Folder";
                        mainFm.vfUpdateTextAppend("SVN Path Error, Not Exist TDDI Folder" + "\n", mainFm.m_rtbLog);
                        boResult = false;
                    }
                }
                else
                {
                    strErrorMsg = "DownLoad SVN Code Fail";
                    mainFm.vfUpdateTextAppend("SVN Folder CheckOut Fail" + "\n", mainFm.m_rtbLog);
                }
            }

            // On failure the timer stops and the result is sent at once; on success nothing is
            // sent here, and the account, endpoint and boBuildNewFWStart flag are left set for the
            // code that finishes the build report.
            if (!boResult)
            {
                timerTimeOut.Enabled = false;
                inTimeOutCount = 0;
                vfSendBuildNewFWResult(boResult, lineTestInfo.strEndPoint, strErrorMsg);
            }
            else
            {
                strBuildNewFWAccount = strAccount;
                strBuildNewFWEndPoint = lineTestInfo.strEndPoint;
                boBuildNewFWStart = true;
            }

            return boResult;
        }



        /// <summary>
        /// AutoLineFlow for Auto_Line_Test
        /// </summary>
        public bool vbLineTestFlow(LineTestInfo lineTestInfo, ref string strErrorMsg)
        {  
            // Request data is kept in fields because later stages read them, e.g.
            // strCurrentAccount names the FTPData folder in vbAllFlow.
            lineTestInfoBuf = lineTestInfo;
            strCurrentAccount = lineTestInfo.strAccount;
            strApplicant = lineTestInfo.strAccount;
            strCurrentSVNPath = lineTestInfo.strSVNPath;

            // Cleared per run so attachments and mail fields from an earlier run are not carried
            // into this run's mail.
            lsMailFailAttchfiles.Clear();
            dicMailInfo.Clear();

            inLineTestStep = 4;
            mainFm.vfUpdateTextAppendAutoLineTest("LineTestLog: LineTest LineTestDownload SVN Code\n", mainFm.m_rtbLog);
            inTimeOutCount = 0;
            inTimeOutMax = 300;
            timerTimeOut.Enabled = true;
            bool boResult = false;

            // 讀取 User Name
            try
            {
                // The per-job AutoLineTestSetting.ini is fetched from the job's FTP folder into
                // INISetting, then UserName is read from it with the applicant account as the
                // default.
                string strUserNameFilePath = "AutoLineTest\\" + lineTestInfo.strFTPFolderName;
                string strUserNameFileName = strUserNameFilePath + "\\AutoLineTestSetting.ini";
                string strLocalFilePath = Application.StartupPath + "\\INISetting";
                if (!Directory.Exists(strLocalFilePath))
                {
                    Directory.CreateDirectory(strLocalFilePath);
                }
                strLocalFilePath += "\\AutoLineTestSetting.ini";
                // Any exception from the FTP downloads, the ini reads or the SVN fetch lands in
                // the catch below and is reported as a download failure.
                m_fmServer.ftp.File_DownLoad(m_fmServer.ftp.PathTo_FTP_Stlye(strUserNameFileName), strLocalFilePath);
                strUserName = Tool.IniReadValue("UserInfo", "UserName", strApplicant, 256, strLocalFilePath);
                strUserName = UserName.vsGetUserName(strApplicant, strUserName);

                //下载Mail.ini使用
                m_fmServer.ftp.File_DownLoad(m_fmServer.ftp.PathTo_FTP_Stlye(strUserNameFilePath + "\\Mail.ini"), strMailPath);

                // The time ticks tag this fetch; vbAllFlow later looks the code path up again by
                // account and ticks.
                boResult = vbGetSVNCode(strCurrentSVNPath, 0, strCurrentAccount, lineTestInfo.strFWVer, lineTestInfo.strTimeTicks, ref strErrorMsg);
            }
            catch (Exception e)
            {
                strErrorMsg = "Download SVN Code Fail Exception - " + e.ToString();
                vfPrintLog(strErrorMsg);
                boResult = false;
            }

            // Step 0 with a fresh 300 limit marks the start of the test stages; the UI shows the
            // running folder and clears the queue box.
            if (boResult)
            {
                inLineTestStep = 0;
                mainFm.vfUpdateTextAssign("Running: " + lineTestInfo.strFTPFolderName, mainFm.m_lbScepter, true);
                mainFm.vfUpdateTextAssign("", mainFm.m_rtbQueue, true);
                Application.DoEvents();
                inTimeOutCount = 0;
                inTimeOutMax = 300;
                timerTimeOut.Enabled = true;

                string strError = "";
                // vbAllFlow reports through its own strError, so the failure mail uses that text
                // and strErrorMsg keeps its earlier value; on success no mail is sent here and the
                // timer is left running.
                if (!vbAllFlow(lineTestInfo, ref strError))
                {
                    timerTimeOut.Enabled = false;
                    inTimeOutCount = 0;

                    mainFm.vfUpdateTextAppendAutoLineTest("LineTestLog: LineTest LineTestFail SendMail\n", mainFm.m_rtbLog);
                    vfSendMail(strMailPath, "AutoLineTest  Fail", "<p>Hi " + strUserName + "!</p><p>Fail原因如下:</p><p>" + strError + "</p>", lsMailFailAttchfiles);
                    strCurrentAccount = "";
                    strCurrentSVNPath = "";
                    boResult = false;
                }
            }
            else
            {
                // A failed download mails strErrorMsg without attachments, since no test stage
                // ran.
                timerTimeOut.Enabled = false;
                inTimeOutCount = 0;

                mainFm.vfUpdateTextAppendAutoLineTest(strErrorMsg + "\n", mainFm.m_rtbLog);
                vfSendMail(strMailPath, "Download SVN Code Fail", "<p>Hi " + strUserName + "!</p><p>Fail原因如下:</p><p>" + strErrorMsg + "</p>", null);
                strCurrentAccount = "";
                strCurrentSVNPath = "";
            }


            return boResult;
        }
        //AutoTestLog Build FW  Timer
        private void timerGetFWHex_Tick(object sender, EventArgs e)
        {
            // Disabled during the tick so a slow upload cannot overlap the next tick; it is
            // re-enabled on every path at the end.
            timerGetFWHex.Enabled = false;
            bool boResult = false;
            string strAccount = "";
            string strCodePath1 = "";
            string strCodePath2 = "";
            string strEndPoint = "";
            // mutexQuery guards the queues shared with the code that enqueues requests; only one
            // request is taken per tick.
            mutexQuery.WaitOne();
            if (quGetFWHex.Count != 0)
            {
                vfPrintLog("GetFWHex Queue Hava Data");
                boResult = true;
                GetFWHexInfo getFWHexInfo = (GetFWHexInfo)quGetFWHex.Dequeue();
                strAccount = getFWHexInfo.strAccount;
                strCodePath1 = getFWHexInfo.strSVNPath1;
                strCodePath2 = getFWHexInfo.strSVNPath2;
                strEndPoint = getFWHexInfo.strEndPoint;
                // strSVNPath1 is expected to hold two paths separated by ';', since index 1 is
                // read unconditionally.
                vfPrintLog("SVNPath1_1: " + strCodePath1.Split(';')[0]);
                vfPrintLog("SVNPath1_2: " + strCodePath1.Split(';')[1]);
                vfPrintLog("SVNPath2: " + strCodePath2);
            }
            // Copied under the mutex: a request queued meanwhile would end the enumeration.
            object[] arrFWHex = quGetFWHex.ToArray();
            mutexQuery.ReleaseMutex();

            if (boResult)
            {
                // Dequeue happened before ToArray, so the query box lists only the requests still
                // waiting after this one.
                mainFm.vfUpdateTextAssign("", mainFm.m_rtbQuery, true);
                foreach (GetFWHexInfo getCodeInfo in arrFWHex)
                {
                    string strAccount1 = getCodeInfo.strAccount;
                    mainFm.vfUpdateTextAppendAutoLineTest(strAccount1 + "\n", mainFm.m_rtbQuery);
                }
                Application.DoEvents();

                bool boUploadFWHexSuccess = false;
                string strErrorMessage = "";
                try
                {
                    // A thrown exception counts as failure, in which case strErrorMessage may
                    // still be empty when sent.
                    boUploadFWHexSuccess = vbUploadFWHexToFTP(strCodePath1, strCodePath2, strAccount,ref strErrorMessage);
                }
                catch (Exception ex)
                {
                    vfPrintLog("GetHexEx: " + ex.ToString());
                    boUploadFWHexSuccess = false;
                }
                // Every dequeued request gets exactly one reply, success or not.
                vfSendGetFWHexResult(boUploadFWHexSuccess, strErrorMessage, strEndPoint);
            }
            else
            {
                // With no request the box is just cleared.
                mainFm.vfUpdateTextAssign("", mainFm.m_rtbQuery, true);
                Application.DoEvents();
            }

            timerGetFWHex.Enabled = true;
        }
        //AutoTestLog DPMP Timer
        private void timerGetSvnDpMp_Tick(object sender, EventArgs e)
        {
            // Same single-request, non-reentrant pattern as the hex timer.
            timerGetSvnDpMp.Enabled = false;
            bool boResult = false;
            string strAccount = "";
            string strCodePath = "";
            string strEndPoint = "";
            mutexQuery.WaitOne();
            string strDPValue = "";
            string strMPValue = "";
            // A default instance keeps the variable assigned when the queue is empty.
            GetCodeInfo getCodeInfo = new GetCodeInfo();
            if (quGetDpMp.Count != 0)
            {
                vfPrintLog("GetSvnDpMp Queue Hava Data");
                boResult = true;
                getCodeInfo = (GetCodeInfo)quGetDpMp.Dequeue();
                strAccount = getCodeInfo.strAccount;
                strCodePath = getCodeInfo.strSVNPath;
                strEndPoint = getCodeInfo.strEndPoint;
                vfPrintLog("SVNPath: " + strCodePath);
            }
            // Copied under the mutex, as the hex queue above.
            object[] arrDpMp = quGetDpMp.ToArray();
            mutexQuery.ReleaseMutex();

            if (boResult)
            {
                mainFm.vfUpdateTextAssign("", mainFm.m_rtbQuery, true);
                foreach (GetCodeInfo getCodeInfo1 in arrDpMp)
                {
                    string strAccount1 = getCodeInfo1.strAccount;
                    mainFm.vfUpdateTextAppendAutoLineTest(strAccount1 + "\n", mainFm.m_rtbQuery);
                }
                Application.DoEvents();

                bool boGetDPMPSuccess = false;
                try
                {
                    string strFileSVNPathMid = "";
                    // DP/MP files go to SVNFWDPMPCode\<account>, separate from the build checkout.
                    string strLocalPath = Application.StartupPath + "\\SVNFWDPMPCode\\" + strAccount;
                    // The first file fetched, product_sel.h, is what vsGetDPMPTEMPLATEPath reads
                    // to find the subfolder that holds parameter_tuning.h.
                    string url = strCodePath + "/TDDI/FW/Product/common/product_sel.h";
                    vfPrintLog("DPMPURL:" + url);
                    // The account is part of the local path, so it must resolve strictly inside
                    // SVNFWDPMPCode.
                    if (!vbIsPathUnderFolder(strLocalPath, Application.StartupPath + "\\SVNFWDPMPCode\\"))
                    {
                        vfPrintLog("Invalid Account: " + strAccount);
                    }
                    else if (vbGetSVNDPMPFile(url, strLocalPath, true))
                    {
                        strFileSVNPathMid = vsGetDPMPTEMPLATEPath(strLocalPath);
                        url = strCodePath + strFileSVNPathMid +
                           "/parameter_tuning.h";
                        vfPrintLog("DPMPURL:" + url);
                        if (vbGetSVNDPMPFile(url, strLocalPath, false))
                        {
                            // DP and MP stay empty strings unless this read succeeds, and those
                            // are what get sent.
                            boGetDPMPSuccess = vbGetDPMP(strLocalPath, ref strDPValue, ref strMPValue);
                        }
                    }
                }
                catch (Exception ex)
                {
                    vfPrintLog(ex.ToString());
                    boGetDPMPSuccess = false;
                }
                vfPrintLog("DPMpValue:" + strDPValue + "," + strMPValue + "," + boGetDPMPSuccess.ToString());
                vfSendGetDpMpResult(boGetDPMPSuccess, strDPValue, strMPValue, strEndPoint);
            }
            else
            {
                mainFm.vfUpdateTextAssign("", mainFm.m_rtbQuery, true);
                Application.DoEvents();
            }
            timerGetSvnDpMp.Enabled = true;
        }


        private bool vbAllFlow(LineTestInfo lineTestInfo, ref string strErrorMessage)
        {
            // Report, config and check-error fields are reset so values from a previous job are
            // not mailed with this one.
            strLineTestCheckReportPath = "";
            strLineTestConfigPath = "";
            strLineTestCheckErrorMsg = "";

            // Job files land in Data\FTPData\<account>, which the settings read and the Cmodel and
            // check stages use later.
            if (vbDownloadFTPFiles(lineTestInfo.strAccount, lineTestInfo.strFTPFolderName))
            {
                inTimeOutCount = 0;
                inTimeOutMax = 300;

                string strSettingConfigPath = Application.StartupPath + "\\Data\\FTPData\\" + strCurrentAccount + "\\" + "AutoLineTestSetting.ini";
                // Both stages default to "1", so each runs unless the ini sets another value.
                bool boLineTuning = Tool.IniReadValue("ServerNeedRunItem", "LineTuning", "1", 256, strSettingConfigPath) == "1" ? true : false;
                bool boLineTest = Tool.IniReadValue("ServerNeedRunItem", "LineTest", "1", 256, strSettingConfigPath) == "1" ? true : false;

                string strCodePath = "";
                string strCodeLocalPath = "";
                // Fetches and removes the code paths stored by vbGetSVNCode for this account and
                // time ticks; this strCodePath is local and hides the field of that name.
                vfGetAndRemoveGetCodeResult(lineTestInfo.strAccount, lineTestInfo.strTimeTicks, ref strCodePath, ref strCodeLocalPath);
                strICType = "";
                // Also sets the strICType field through ref.
                string strFWSourceLocalPath = vsGetTEMPLATEPath(strCodePath, ref strICType);


                //LineTest 流程
                //替換DPMP
                mainFm.vfUpdateTextAppendAutoLineTest("LineTestLog: LineTest LineTest\nChangeDPMP\n", mainFm.m_rtbLog);
                inTimeOutCount = 0;
                inTimeOutMax = 300;
                // The request's DP and MP values are written into the template before any tuning
                // or build.
                if (!vbChangeDPMP(strFWSourceLocalPath, lineTestInfo.strDPValue, lineTestInfo.strMPValue))
                {
                    strErrorMessage = "Change DP, MP Value Error";
                    return false;
                }
                // The core version is mailed only when para_version.h exists.
                string strParaVersionPath = strCodePath + "\\TDDI\\FW\\Product\\common\\para_version.h";
                if (File.Exists(strParaVersionPath))
                    Tool.vfSetDicValue(ref dicMailInfo, "Code Base Version", mainFm.vsGetFWCoreVersion(strParaVersionPath, false, false));

                // The indexer requires both tool names to be present in dicQueryNameAndVersion.
                Tool.vfSetDicValue(ref dicMailInfo, "TPTestStudio Version", dicQueryNameAndVersion["TPTestStudio.exe"]);
                Tool.vfSetDicValue(ref dicMailInfo, "LineTuning Version", dicQueryNameAndVersion["LineTuning.dll"]);

                if (boLineTuning)
                {
                    mainFm.vfUpdateTextAppendAutoLineTest("LineTestLog: LineTest LineTestRun Line Tuning Tool\n", mainFm.m_rtbLog);
                    if (!vbRunLineTuningTool(lineTestInfo.strAccount, strFWSourceLocalPath, ref strErrorMessage))
                        return false;
                }
                if (boLineTest)
                {
                    // With boLineTuningOnly set, Cmodel and the check are skipped, but the
                    // firmware build below still runs.
                    if (!boLineTuningOnly)
                    {
                        inLineTestStep = 1;
                        inTimeOutCount = 0;
                        // Step 1 is the Cmodel stage with the longest limit (1500), covering both
                        // building and running it.
                        inTimeOutMax = 1500;
                        string strModifyItem = "";
                        mainFm.vfUpdateTextAppendAutoLineTest("LineTestLog: LineTest LineTestRun CModel Function\n", mainFm.m_rtbLog);
                        //MPOff            
                        if (!mainFm.vbMPOff(strCodePath))
                        {
                            strErrorMessage = "Change MP_MODE OFF Failed";
                            return false;
                        }
                        // Each config change is recorded so the mail lists what was altered in the
                        // firmware.
                        strModifyItem += "common_config.h;MP_MODE=OFF\n";
                        //Edge Palm Off     
                        if (!vbModifyModuleConfigFile(strFWSourceLocalPath))
                        {
                            strErrorMessage = "Change Edge Palm Paramters Failed";
                            return false;
                        }
                        strModifyItem += "module_config.h;ENABLE_EDGE_PALM_LIGHT=OFF\n";
                        // 秀屏工具
                        if (!vbRunCmodel(lineTestInfo.strAccount, strCodePath, ref strErrorMessage))
                        {
                            return false;
                        }

                        //Rewrite moduleconfig.h to default
                        if (!vbRewriteModuleConfig(strFWSourceLocalPath))
                        {
                            strErrorMessage = "Reset Edge Palm Paramters to default Failed";
                            return false;
                        }
                        // This entry describes the change vfSetAutoTuningModeOFF makes during the
                        // Cmodel build.
                        strModifyItem += "cml_common_config.h;AUTO_TUNNING_MODE=OFF\n";
                        Tool.vfSetDicValue(ref dicMailInfo, "FW Modified Item", strModifyItem);
                        //LineTest流程
                        inLineTestStep = 2;
                        inTimeOutCount = 0;
                        inTimeOutMax = 500;
                        mainFm.vfUpdateTextAppendAutoLineTest("LineTestLog: LineTest LineTestRun Line Test Function and Write Report\n", mainFm.m_rtbLog);

                        string strCmodelOutputPath = strCodePath + "\\Cmodel\\Cmodel\\Cmodel\\output\\";
                        // A failed check does not stop the flow; its message is saved for the
                        // report, and the build still runs and can return true.
                        if (!vbRunLineTestCheck(lineTestInfo.strAccount, strCmodelOutputPath, ref strErrorMessage))
                        {
                            strLineTestCheckErrorMsg = strErrorMessage;
                        }
                        // Versions are read again because vbRunLineTestCheck may have copied in a
                        // new TP Test Studio.exe.
                        vfUpdateQueryVersion();
                        Tool.vfSetDicValue(ref dicMailInfo, "TPTestStudio Version", dicQueryNameAndVersion["TPTestStudio.exe"]);
                        Tool.vfSetDicValue(ref dicMailInfo, "LineTuning Version", dicQueryNameAndVersion["LineTuning.dll"]);
                    }
                }
                //Cmodel LineTest做完之後才建Build新的檔案，以免煙測發生錯誤
                inLineTestStep = 3;
                inTimeOutCount = 0;
                inTimeOutMax = 800;
                // 檢查內部 common_config.h 的 flag，然後 build 完整，最後要傳回去的 FW 放在根目錄
                if (!vbBuildFW(lineTestInfo.strAccount, strCodePath, strCodeLocalPath, ref strErrorMessage))
                    return false;
            }
            else
            {
                strErrorMessage = "Server Get FTP Data Fail!";
                return false;
            }
            return true;
        }

        private bool vbRunLineTestCheck(string strAccount, string strCmodelOutputPath, ref string strErrorMessage)
        {
            // Job files from FTPData are the source for the test config, the Studio exe and its
            // settings.
            string strLocalConfigPath = Application.StartupPath + "\\Data\\FTPData\\" + strAccount + "\\";
            String strStartupPath = Application.StartupPath;
            string strStudioProgramPath = strStartupPath + "\\TPTestStudio\\TP Test Studio.exe";
            string strLocalCheckResultPath = Application.StartupPath + "\\Data\\LineTestCheck\\CheckResult.ini";
            Boolean boResult = true;
            strLineTestCheckReportPath = "";
            DirectoryInfo dirInfo = new DirectoryInfo(strLocalConfigPath);
            FileInfo[] fileList = dirInfo.GetFiles();
            // Names are compared case-insensitively; the config goes next to the Cmodel output,
            // the exe replaces the installed Studio, the settings go into its Config folder.
            foreach (FileInfo fInfo in fileList)
            {     //如果名稱相同
                if (fInfo.Name.ToUpper().Equals("LineTestConfig.ini".ToUpper()))
                {
                    CopyTheFile(fInfo.FullName, strCmodelOutputPath + fInfo.Name);
                    strLineTestConfigPath = strCmodelOutputPath + fInfo.Name;
                }
                else if (fInfo.Name.ToUpper().Equals("TP Test Studio.exe".ToUpper()))
                {
                    CopyTheFile(fInfo.FullName, strStudioProgramPath);
                }
                else if (fInfo.Name.ToUpper().Equals("AutoLineTestSetting.ini".ToUpper()))
                {
                    CopyTheFile(fInfo.FullName, strStartupPath + "\\TPTestStudio\\Config\\AutoLineTestSetting.ini");
                }
            }
            //Delete舊檔
            DeleteFile(strLocalCheckResultPath);
            //2. 啟動EXE程式                
            if (File.Exists(strStudioProgramPath))
            {
                RunStudioTool rst = new RunStudioTool();
                rst.vfStartStudioTool(strStudioProgramPath, "AutoLineTest" + " " + "LineTestCheck" + " " + strCmodelOutputPath, false, 10);
                rst.vfWaitMyProcess();
            }
            //讀LineTest Result 的 ini
            if (File.Exists(strLocalCheckResultPath))
            {
                strLineTestCheckReportPath = Tool.IniReadValue("Report", "NewReport", "", 1024, strLocalCheckResultPath);
                if (Tool.IniReadValue("ItemResult", "AllItem", 0, 256, strLocalCheckResultPath) == 0)
                {
                    strErrorMessage = "LineTest Item Fail";
                    return false;
                }
            }
            else
            {
                strErrorMessage = "No LineTest Result!";
                return false;
            }
            // boResult is never changed, so reaching this line means success.
            return boResult;
        }


        /// <summary>
        /// 根據檔案做相應的修改值
        /// </summary> 
        private void vfSetAutoTuningModeOFF(string CodePath)
        {
            vfPrintLog("Set AUTO_TUNNING_MODE");
            mainFm.vfUpdateTextAppendAutoLineTest("LineTestLog: LineTest LineTestSet AUTO_TUNNING_MODE OFF\n", mainFm.m_rtbLog);

            string strConfigPath = CodePath + "\\Cmodel\\Cmodel\\Cmodel\\cml_common_config.h";
            // The whole header is read, rewritten in memory and written back in full.
            StreamReader objReader = new StreamReader(strConfigPath); ;
            string content = objReader.ReadToEnd();
            objReader.Close();
            // Matches "#define", optional spaces, the name, optional spaces and a parenthesised
            // value on one line, e.g. "#define AUTO_TUNNING_MODE (ON)" becomes "#define
            // AUTO_TUNNING_MODE               ( OFF )"; every match is replaced.
            string Pattern = "#define(|\\s+)AUTO_TUNNING_MODE(|\\s+)(\\(.+\\))";
            content = Regex.Replace(content, Pattern, "#define AUTO_TUNNING_MODE               ( OFF )");
            StreamWriter objWriter = new StreamWriter(strConfigPath);
            objWriter.Write(content);
            objWriter.Close();
        }

        /// <summary>
        /// Both monitors pass each non-empty output line to the parser and to mainFm's text view;
        /// empty lines, including the null sent at stream end, are ignored.
        /// </summary>
        private void vfProcessErrorMonitor_RunCmodel(object sender, DataReceivedEventArgs e)
        {
            try
            {
                if (!String.IsNullOrEmpty(e.Data))
                {
                    vfParsingProcessMessage_RunCmodel(e.Data);
                    mainFm.vfSetText(e.Data);
                }
            }
            catch (Exception ex)
            {
                // Log error.
                vfPrintLog(ex.ToString());
            }
        }

        /// <summary>
        /// Same handling as the other monitor, except exceptions are written to the console instead
        /// of the log.
        /// </summary>
        private void vfProcessReadMonitor_RunCmodel(object sender, DataReceivedEventArgs e)
        {
            try
            {
                if (!String.IsNullOrEmpty(e.Data))
                {
                    vfParsingProcessMessage_RunCmodel(e.Data);
                    mainFm.vfSetText(e.Data);
                }
            }
            catch (Exception err)
            {
                // Log error.
                Console.WriteLine(err.ToString());
            }
        }

        /// <summary>
        /// Every line is logged; the two flags only go from false to true here, so callers reset
        /// them before each build or run.
        /// </summary>
        private void vfParsingProcessMessage_RunCmodel(String strData)
        {
            vfPrintLog(strData);
            // Matches MSBuild's closing line such as "Time Elapsed 00:01:23.45", or the localized
            // "經過時間" form, which ends the build wait loop.
            if (!boCreateCmodelExe && Regex.Match(strData, @"^Time Elapsed ([0-1][0-9]|2[0-3])\:[0-5][0-9]\:[0-5][0-9]\.[0-9][0-9]|經過時間\s.+").Success)
            {
                boCreateCmodelExe = true;
            }
            // Either text marks that Cmodel has finished, ending the run wait loop early.
            if (!boFinishRunCmodel && Regex.Match(strData, @"Press any key to end|No file").Success)
            {
                boFinishRunCmodel = true;
            }
        }

        private void vfSetCmodelMainForPrintfBuf(string strMainPath)
        {
            vfPrintLog("SetCmodelMainForPrintfBuf");
            if (!File.Exists(strMainPath))
            {
                vfPrintLog("cml_main.c not exists!");
                return;
            }
            StreamReader objReader = new StreamReader(strMainPath);
            string content = objReader.ReadToEnd();
            objReader.Close();
            // The last " main(" is taken as the main definition; position 0 is excluded by the > 0
            // test.
            int intPrintLogIndex = content.LastIndexOf(" main(");
            if (intPrintLogIndex > 0)
            {
                // Scans the lines after main and keeps the last one containing "Number of file".
                string strSearch = content.Substring(intPrintLogIndex).Replace("\r", "");
                string strNumberOfFile = "";
                string[] temps = strSearch.Split('\n');
                for (int i = 0; i < temps.Length; i++)
                {
                    if (temps[i].Contains("Number of file"))
                        strNumberOfFile = temps[i];
                }
                // If no line matched, IndexOf("") returns the start position itself, so the
                // empty-string check is what rejects that case.
                int tempIndex = content.IndexOf(strNumberOfFile, intPrintLogIndex);
                if (strNumberOfFile != "" && tempIndex > 0)
                {
                    // The insert lands at the start of that whole line, so the unbuffered setvbuf
                    // call runs before it and Cmodel's printf output reaches the monitors as it is
                    // written.
                    content = content.Insert(tempIndex, "    setvbuf(stdout,NULL,_IONBF,0);\r\n");
                    StreamWriter objWriter = new StreamWriter(strMainPath);
                    objWriter.Write(content);
                    objWriter.Close();
                    vfPrintLog("set cml_main.c OK");
                }
                else
                {
                    vfPrintLog(strNumberOfFile);
                }
            }
            else
            {
                vfPrintLog("can't find:  main(");
            }
        }

        /// <summary>
        /// 解Cmodel.vxproj，置換輸出Cmodel.exe
        /// </summary>  
        private bool vbBuildCmodelExe(string strFWSourceLocalPath, ref string strErrorMessage)
        {
            mainFm.vfUpdateTextAppendAutoLineTest("Build Cmodel.exe\n", mainFm.m_rtbLog);
            mainFm.vfUpdateTextAssign("", mainFm.m_rtbCommand, true);
            try
            {
                // The MSBuild path comes from the default ini, with the .NET 4 MSBuild as
                // fallback.
                string MSBuildPath = Tool.IniReadValue("Others", "MSBuildPath", "C:\\Windows\\Microsoft.NET\\Framework\\v4.0.30319\\MSBuild.exe", 256, m_fmServer.strIniDefaultPath);
                if (!File.Exists(MSBuildPath))
                {
                    strErrorMessage = "Could Not Find " + MSBuildPath;
                    return false;
                }
                string CmodelProjPath = strFWSourceLocalPath + "\\Cmodel\\Cmodel\\Cmodel\\Cmodel.vcxproj";
                if (!File.Exists(CmodelProjPath))
                {
                    strErrorMessage = "Could Not Find Cmodel.vcxproj";
                    return false;
                }

                // Both source patches must happen before the build so the built exe includes them.
                vfSetAutoTuningModeOFF(strFWSourceLocalPath);
                vfSetCmodelMainForPrintfBuf(strFWSourceLocalPath + "\\Cmodel\\Cmodel\\Cmodel\\cml_main.c");

                // The do-while with --RetryCount allows this many attempts; the default 3 gives
                // attempts while the counter is 3, 2 and 1, and 0 or 1 gives one attempt.
                int RetryCount = Tool.IniReadValue("Others", "CmodelRetryCount", 3, 256, m_fmServer.strIniDefaultPath);

                bool boResult = false;
                do
                {
                    vfPrintLog("Current Retry Build Cmodel Count = " + RetryCount);
                    boCreateCmodelExe = false;
                    string Setting = " /t:ReBuild /p:Configuration=Debug";
                    string cmdMSBuild = "MSBuild.exe \"" + CmodelProjPath + "\"" + Setting;
                    // Commands go to mainFm's shell, so the drive and folder changes persist into
                    // the MSBuild call.
                    mainFm.vfProcessSend("c:");
                    mainFm.vfProcessSend("cd " + System.IO.Path.GetDirectoryName(MSBuildPath));
                    mainFm.vfProcessSend(cmdMSBuild);
                    // Up to 3000 polls of 100 ms, about five minutes, waiting for MSBuild's
                    // elapsed-time line.
                    int intWaitResultTime = 1000 * 3;
                    do
                    {
                        Tool.vfCancelableDelay_ms(100);
                        intWaitResultTime--;
                    }
                    while (!boCreateCmodelExe && intWaitResultTime >= 0);
                    Tool.vfCancelableDelay_ms(1000 * 1);

                    // Success is judged only by Cmodel.exe existing next to the project file.
                    string strCmodelPath = CmodelProjPath.Replace("Cmodel.vcxproj", "Cmodel.exe");
                    if (!File.Exists(strCmodelPath))
                    {
                        strErrorMessage = "Could Not Find Cmodel.exe";
                        boResult = false;
                    }
                    else
                    {
                        boResult = true;
                    }
                } while (--RetryCount > 0 && !boResult);
                return boResult;
            }
            catch (Exception e)
            {
                vfPrintLog("Build Cmode.exe Exception " + e.ToString());
                return false;
            }
        }


        /// <summary>
        /// 透過Process 方式呼叫Cmodel.exe 來匯出Cmodel.result的calibration_xx.csv
        /// </summary> 
        private bool vbRunCmodelExe(string strAccount, string strFWSourceLocalPath, ref string strErrorMessage)
        {
            // The exe path matches where vbBuildCmodelExe checks for it.
            string strRunProgram = strFWSourceLocalPath + "\\Cmodel\\Cmodel\\Cmodel\\Cmodel.exe";

            mainFm.vfUpdateTextAssign("", mainFm.m_rtbCommand, true);
            try
            {
                //Delete Cmodel \Input\ All Files*.csv             
                DirectoryInfo DelInputDirInfo = new DirectoryInfo(strFWSourceLocalPath + "\\Cmodel\\Cmodel\\Cmodel\\input");
                foreach (FileInfo fInfo in DelInputDirInfo.GetFiles())
                {
                    if (!Tool.vbDeleteFiles(fInfo.FullName))
                    {
                        strErrorMessage = "Delete Cmodel input file fail";
                        return false;
                    }
                }

                //Delete Cmodel \Output\ All Files*.csv             
                DelInputDirInfo = new DirectoryInfo(strFWSourceLocalPath + "\\Cmodel\\Cmodel\\Cmodel\\output");
                foreach (FileInfo fInfo in DelInputDirInfo.GetFiles())
                {
                    if (!Tool.vbDeleteFiles(fInfo.FullName))
                    {
                        strErrorMessage = "Delete Cmodel output file fail";
                        return false;
                    }
                }

                //Copy InputSetting Files*.csv to Cmodel Input Folder
                string strLocalConfigPath = Application.StartupPath + "\\Data\\FTPData\\" + strAccount + "\\";
                DirectoryInfo dirInfo = new DirectoryInfo(strLocalConfigPath);
                // Only CSV files named in the [FileInfo] section of FileInfo.ini, compared
                // case-insensitively, are copied, and their count is the number of outputs
                // expected.
                List<string> listInputFile = Tool.GetINISection("FileInfo", Path.Combine(strLocalConfigPath, "FileInfo.ini"));
                int intValidInputFileCount = 0;
                vfPrintLog("InputFileCount :  " + dirInfo.GetFiles("*.csv").Length);
                foreach (FileInfo fInfo in dirInfo.GetFiles("*.csv"))
                {
                    int intIndex = listInputFile.FindIndex(x => x.ToLower() == fInfo.Name.ToLower());
                    if (intIndex >= 0)
                    {
                        CopyTheFile(fInfo.FullName, strFWSourceLocalPath + "\\Cmodel\\Cmodel\\Cmodel\\input\\" + fInfo.Name);
                        intValidInputFileCount++;
                    }
                }
                vfPrintLog("ValidInputFileCount :  " + intValidInputFileCount);

                //Start Run Cmodel.exe           
                boFinishRunCmodel = false;
                // Cmodel processes already running are recorded so only the one started here is
                // killed afterwards.
                Process[] pBefore = Process.GetProcessesByName("Cmodel");
                mainFm.vfProcessSend("D:");
                mainFm.vfProcessSend(String.Format("cd \"{0}\"", System.IO.Path.GetDirectoryName(strRunProgram)));
                mainFm.vfProcessSend("Cmodel.exe");
                //避免沒跑完誤判，需等Cmodel.exe Create模式
                int WaitResultTime = 1000 * 3;
                do
                {
                    dirInfo = new DirectoryInfo(strFWSourceLocalPath + "\\Cmodel\\Cmodel\\Cmodel\\output");
                    if (dirInfo.GetFiles("*.csv").Length >= intValidInputFileCount)
                    {
                        bool boResult = false;
                        foreach (FileInfo fInfo in dirInfo.GetFiles("*.csv"))
                        {
                            boResult |= vbIsFileLocked(fInfo);
                        }
                        if (!boResult)
                            break;
                    }
                    Tool.vfCancelableDelay_ms(100);
                    if (boFinishRunCmodel)
                        break;
                } while (WaitResultTime-- > 0);
                Tool.vfCancelableDelay_ms(1000 * 1);

                // Runs after success and timeout alike, so a hung Cmodel started by this call does
                // not stay open.
                vfKillMyProcess(pBefore, "Cmodel", strRunProgram);

                // A counter at or below zero is treated as a timeout.
                if (WaitResultTime <= 0)
                {
                    strErrorMessage = "Cmodel TimeOut!";
                    return false;
                }

            }
            catch (Exception e)
            {
                vfPrintLog("Run Cmode.exe Exception " + e.ToString());
                return false;
            }
            return true;
        }



        private void vfKillMyProcess(System.Diagnostics.Process[] pRunBefore, string strProcessName, string strProcessPath)
        {
            // 由於 FW 8081 的 .exe 開啓時有同一個名稱，開了兩次以後，用Task kill，會把backend 跟 system service 都砍掉
            Process[] pRunAfter = System.Diagnostics.Process.GetProcessesByName(strProcessName);
            // Reading MainModule can throw for some processes; those are skipped rather than
            // killed.
            for (int i = 0; i < pRunAfter.Length; i++)
            {
                string openFile = "";
                try { openFile = pRunAfter[i].MainModule.FileName.ToString(); }
                catch { continue; }

                // Only processes whose module path contains the given path, compared
                // case-insensitively, are candidates.
                if (openFile.ToLower().IndexOf(strProcessPath.ToLower()) != -1)
                {
                    // With no snapshot every match is killed; otherwise only those whose Id was
                    // absent before launch.
                    if (pRunBefore == null)
                        pRunAfter[i].Kill();
                    else
                    {
                        int intIndex = Array.FindIndex(pRunBefore, p => (p.Id == pRunAfter[i].Id));
                        if (intIndex < 0)
                            pRunAfter[i].Kill();
                    }
                }
            }
        }
        /// <summary>
        /// Using Cmodel.exe Compare Report and Export Calibration File
        /// </summary>   
        private bool vbRunCmodel(string strAccount, string strFWSourceLocalPath, ref string strErrorMessage)
        {
            Boolean boResult = false;
            // The shell process and its monitors are set up before the build, since both the build
            // and the run send commands through it.
            mainFm.vfProcessInit(vfProcessReadMonitor_RunCmodel, vfProcessErrorMonitor_RunCmodel);
            if (vbBuildCmodelExe(strFWSourceLocalPath, ref strErrorMessage))
            {
                boResult = vbRunCmodelExe(strAccount, strFWSourceLocalPath, ref strErrorMessage);
            }

            // vbBuildCmodelExe() or vbRunCmodelExe() Error And Print Log
            if (!boResult)
            {
                mainFm.vfDownloadText(mainFm.m_rtbCommand);
                string fName = Application.StartupPath + "\\Data\\CmodelFail.txt";
                StreamWriter sw = System.IO.File.CreateText(fName);
                sw.WriteLine(mainFm.strErrorMessage + "\n");
                sw.Flush();
                sw.Close();
                lsMailFailAttchfiles.Add(fName);
            }
            // The shell is closed on both success and failure, so the next stage starts without
            // it.
            mainFm.vfProcessSend("exit");
            Tool.vfCancelableDelay_ms(1000 * 1);
            mainFm.vfProcessClose();
            mainFm.vfKillOccupyProcess();
            return boResult;
        }

        private static bool vbIsPathUnderFolder(string strPath, string strBaseFolder)
        {
            try
            {
                // Both paths are resolved with GetFullPath and end in exactly one separator, so
                // "..\" segments are resolved and "SVNFWCodeX" cannot prefix-match "SVNFWCode";
                // the length test rejects the base folder itself.
                string strFullBase = Path.GetFullPath(strBaseFolder).TrimEnd('\\', '/') + Path.DirectorySeparatorChar;
                string strFullPath = Path.GetFullPath(strPath).TrimEnd('\\', '/') + Path.DirectorySeparatorChar;
                return strFullPath.Length > strFullBase.Length &&
                    strFullPath.StartsWith(strFullBase, StringComparison.OrdinalIgnoreCase);
            }
            catch (Exception)
            {
                // Paths that GetFullPath rejects count as outside the base folder.
                return false;
            }
        }

        private bool vbIsFileLocked(FileInfo file)
        {
            try
            {
                // An exclusive open fails while any other handle is open, so a CSV that Cmodel is
                // still writing counts as locked.
                using (FileStream stream = file.Open(FileMode.Open, FileAccess.Read, FileShare.None))
                {
                    stream.Close();
                }
            }
            catch (IOException)
            {
                //the file is unavailable because it is:
                //still being written to
                //or being processed by another thread
                //or does not exist (has already been processed)
                return true;
            }

            //file is not locked
            return false;
        }
    }
}
