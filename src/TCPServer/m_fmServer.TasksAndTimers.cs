/*
 * Runs the server's build tasks and its periodic timer jobs. vbRunThreadTask starts vfRunTask on a
 * worker thread only when no task is running. vfRunTask picks the flow from the item's type and
 * build type, records the current task in shared fields, and sends failures to vfEndOfTask, which
 * stores the status, stops the timeout timer, clears the task's backup INI section and frees the
 * server for the next task. Each timer handler switches its own timer off on entry and back on at
 * exit. The query and set-project queues are both read under mutexQuery, and each tick takes one
 * item.
 */
using System;
using System.Windows.Forms;
using System.Net.Sockets;
using System.Threading; 
using System.Diagnostics;
using System.IO;
using System.Xml;
using System.Text.RegularExpressions;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using SharpSvn;
using System.Timers;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Collections;
using System.Text;
using System.Drawing;
using System.Runtime.InteropServices.ComTypes;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json;
using OTAUpgrade;

namespace TCPServer
{
    public partial class m_fmServer : Form
    {
        #region Build Task

        /// <summary>
        /// Converts the first run of 1 to 20 characters drawn from digits, '+' and '-' into an int,
        /// e.g. "ver12ab" gives 12 and "abc" gives 0. The run is not checked as a number, so
        /// Convert.ToInt32 throws on a match such as "+-" or on a value beyond Int32's range, and
        /// the exception goes to the caller.
        /// </summary>
        private int viStringToInt32(string strValue)
        {
            int vinValue = 0;
            Match vmMatch;
            vmMatch = Regex.Match(strValue, "([-+0-9]{1,20})", RegexOptions.None);
            if (vmMatch.Success)
            {
                vinValue = Convert.ToInt32((vmMatch.Groups[1]).ToString());
            }
            return vinValue;
        }

        private List<string> vlsstrGetINISection(string section, string filename)
        {
            return Global.Tool.GetINISection(section, filename);
        }

        /// <summary>
        /// Replaces the first "(" through the first ")" with "( " + strParameter + " )", e.g.
        /// "Set(A)" with "B" gives "Set( B )". The line must contain "(" before ")", or Remove gets
        /// a negative index or count and throws. vsGetParameter reads the same slot back.
        /// </summary>
        private string vsChangeParameter(string strLine, string strParameter)
        {
            string vstrLine = strLine;
            int vinS = vstrLine.IndexOf("(");
            int vinE = vstrLine.IndexOf(")");
            vstrLine = vstrLine.Remove(vinS, vinE - vinS + 1);
            vstrLine = vstrLine.Insert(vinS, "( " + strParameter + " )");
            return vstrLine;
        }

        /// <summary>
        /// Runs the command through "cmd /c" and returns everything it wrote to standard output.
        /// Standard error is not redirected, so it is not part of the result.
        /// </summary>
        private string vsExecuteSVNCommandWithOutput(string strSVNCommand)
        {
            string vstrRtnString = "";
            try
            {
                using (Process vpProcess = new Process())
                {
                    vpProcess.StartInfo.FileName = "cmd";
                    vpProcess.StartInfo.Arguments = "/c " + strSVNCommand;
                    vpProcess.StartInfo.RedirectStandardOutput = true;
                    vpProcess.StartInfo.UseShellExecute = false;
                    vpProcess.Start();
                    // Output is read to the end before WaitForExit, so the child cannot stall on a
                    // full output pipe while this thread waits for it to exit.
                    vstrRtnString = vpProcess.StandardOutput.ReadToEnd();
                    vpProcess.WaitForExit();
                }
            }
            catch (Exception ex)
            {
                // On failure the exception text becomes the return value and is also logged, so
                // callers get a string either way.
                vstrRtnString = ex.ToString();
                vfPrintLog(ex.ToString());
            }
            return vstrRtnString;
        }

        /// <summary>
        /// Returns the trimmed text between the first "(" and the first ")", e.g. "Set( B )" gives
        /// "B". This reverses vsChangeParameter and has the same need for "(" before ")".
        /// </summary>
        private string vsGetParameter(string strLine)
        {
            string vstrLine = strLine;
            int vinS = vstrLine.IndexOf("(");
            int vinE = vstrLine.IndexOf(")");
            vstrLine = vstrLine.Substring(vinS + 1, vinE - vinS - 1).Trim();
            return vstrLine;
        }

        private string vsIniReadValue(string s_Section, string s_Key, string s_Def, int i_size, string s_INIPath)
        {
            return Global.Tool.IniReadValue(s_Section, s_Key, s_Def, i_size, s_INIPath);

        }

        public void vfClearBackupInfo(string strSection, string strIniPath)
        {
            Global.Tool.SetINISection(strSection, null, strIniPath);
        }

        /// <summary>
        /// Clears the section first and then writes every key/value pair of dic under strSection in
        /// strSameDicBackupIniPath.
        /// </summary>
        public void vfBackupSameDicInfo(Dictionary<string,string> dic, string strSection)
        {
            vfClearBackupInfo(strSection, strSameDicBackupIniPath);
            foreach(string key in dic.Keys)
            {
                Global.Tool.IniWriteValue(strSection, key, dic[key], strSameDicBackupIniPath);
            }
        }

        /// <summary>
        /// Uses the build's file name as the section name and writes the account, end point and
        /// file name under it in the same INI file as vfBackupSameDicInfo.
        /// </summary>
        public void vfBackupBuildInfo(BuildInfo buildInfo)
        {
            Global.Tool.IniWriteValue(buildInfo.strFileName, "strAccount", buildInfo.strAccount, strSameDicBackupIniPath);
            Global.Tool.IniWriteValue(buildInfo.strFileName, "strEndPoint", buildInfo.strEndPoint, strSameDicBackupIniPath);
            Global.Tool.IniWriteValue(buildInfo.strFileName, "strFileName", buildInfo.strFileName, strSameDicBackupIniPath);
        }

        /// <summary>
        /// Saves a queued task to strTaskBackupIniPath. The section name is the LineTestInfo's FTP
        /// folder name or the BuildItemInfo's path. vfRunTask later assigns the same value to
        /// strTaskBackupSection, so vfEndOfTask clears this exact section.
        /// </summary>
        public void vfBackupTaskInfo(object Info)
        {
            try { 
            if (Info != null)
            {
                if (Info is AutoLineTest.LineTestInfo)
                {
                    AutoLineTest.LineTestInfo info = (AutoLineTest.LineTestInfo)Info;
                    Global.Tool.IniWriteValue(info.strFTPFolderName, "strAccount", info.strAccount, strTaskBackupIniPath);
                    Global.Tool.IniWriteValue(info.strFTPFolderName, "strEndPoint", info.strEndPoint, strTaskBackupIniPath);
                    Global.Tool.IniWriteValue(info.strFTPFolderName, "strFTPFolderName", info.strFTPFolderName, strTaskBackupIniPath);
                    Global.Tool.IniWriteValue(info.strFTPFolderName, "strDPValue", info.strDPValue, strTaskBackupIniPath);
                    Global.Tool.IniWriteValue(info.strFTPFolderName, "strMPValue", info.strMPValue, strTaskBackupIniPath);
                    Global.Tool.IniWriteValue(info.strFTPFolderName, "strSVNPath", info.strSVNPath, strTaskBackupIniPath);
                    Global.Tool.IniWriteValue(info.strFTPFolderName, "strFWVer", info.strFWVer, strTaskBackupIniPath);
                    Global.Tool.IniWriteValue(info.strFTPFolderName, "strTimeTicks", info.strTimeTicks, strTaskBackupIniPath);
                    Global.Tool.IniWriteValue(info.strFTPFolderName, "stuBuildType", info.buildType.ToString(), strTaskBackupIniPath);
                }
                else if (Info is BuildItemInfo)
                {
                    BuildItemInfo info = (BuildItemInfo)Info;
                    Global.Tool.IniWriteValue(info.strPath, "strPath", info.strPath, strTaskBackupIniPath);
                    Global.Tool.IniWriteValue(info.strPath, "stuBuildType", info.stuBuildType.ToString(), strTaskBackupIniPath);
                    Global.Tool.IniWriteValue(info.strPath, "strUserFolder", info.strUserFolder, strTaskBackupIniPath);
                    Global.Tool.IniWriteValue(info.strPath, "strAutoTuningFTP", info.strAutoTuningFTP, strTaskBackupIniPath);
                    Global.Tool.IniWriteValue(info.strPath, "strFWVersion", info.strFWVersion, strTaskBackupIniPath);
                    // The bool is stored as "1" or "0" because INI values are plain text.
                    Global.Tool.IniWriteValue(info.strPath, "boAutoTunigForCustomer", info.boAutoTunigForCustomer ? "1" : "0", strTaskBackupIniPath);
                }

            }
        }catch(Exception ex)
            {
                // Any exception while writing is logged and not rethrown, so a failed backup does
                // not stop the caller.
                vfPrintLog("vfBackupTaskInfo Ex, Log " + ex.ToString());
            }

        }

        /// <summary>
        /// Returns false and starts nothing if boTaskRuning is set, or if an earlier ThreadTask is
        /// in none of the Unstarted, Stopped or Aborted states. Running is the zero value of
        /// ThreadState, so a running thread, or one in WaitSleepJoin, gives 0 under the mask and
        /// counts as busy.
        /// </summary>
        public bool vbRunThreadTask(object TaskInfo)
        {
            bool vbRtn = false;
            if (boTaskRuning)
            {
                return vbRtn;
            }
            else {
                if (ThreadTask != null)
                {
                    if ((ThreadTask.ThreadState & (System.Threading.ThreadState.Unstarted | System.Threading.ThreadState.Stopped | System.Threading.ThreadState.Aborted)) == 0)
                    {
                        return vbRtn;
                    }
                }
            }
            // The flag is set before the new thread starts, so a second call made at once already
            // sees the server as busy. It is cleared only in vfEndOfTask.
            boTaskRuning = true;
            strCurrentStatus = Status.Running.ToString();
            ThreadTask = new Thread(() => this.vfRunTask(TaskInfo));
            ThreadTask.Start();
            vbRtn = true;
            return vbRtn;
        }

        /// <summary>
        /// Runs on the worker thread that vbRunThreadTask starts. It copies the item's identity
        /// into shared fields (strBuildScepter, strTaskBackupSection, strFinalRunner, strFinalType,
        /// stuCurrentBuildType) that other handlers read, then starts the matching flow. Only
        /// failures call vfEndOfTask here. When a flow starts successfully, the task stays marked
        /// as running after this method returns.
        /// </summary>
        public void vfRunTask(object queItem)
        {
            string vstrCMFolderName = "";
            string vstrFTPFolderName = "";
            string vstrFWVersion = "";
            try
            {
                if (queItem is AutoLineTest.LineTestInfo)
                {
                    string vstrFaileMsg = "";
                    AutoLineTest.LineTestInfo testInfo = ((AutoLineTest.LineTestInfo)queItem);
                    stuCurrentBuildType = testInfo.buildType;
                    strBuildScepter = testInfo.strFTPFolderName;
                    // This must match the section name that vfBackupTaskInfo used, because
                    // vfEndOfTask clears the backup by this name.
                    strTaskBackupSection = strBuildScepter; // only for backup
                    strFinalRunner = "LineTest: " + strBuildScepter;
                    strFinalType = stuCurrentBuildType.ToString();
                    vfUpdateTextAssign("Running: " + strBuildScepter, m_lbScepter, true);
                    Application.DoEvents();
                    if (stuCurrentBuildType == BuildType.AutoLineTest)
                    {
                        if (!autoLineTest.vbLineTestFlow(testInfo, ref vstrFaileMsg))
                        {
                            vfEndOfTask(false, true);
                        }

                    }
                    else if (stuCurrentBuildType == BuildType.AutoLineTest_OnlyBuildCode)
                    {
                        if (!autoLineTest.vbLineTestBuildFWOnley(testInfo, ref vstrFaileMsg))
                        {
                            vfEndOfTask(false, true);
                        }
                    }
                }
                else if (queItem is BuildItemInfo)
                {
                    BuildItemInfo testInfo = ((BuildItemInfo)queItem);
                    strBuildScepter = testInfo.strPath;
                    strTaskBackupSection = strBuildScepter; // only for backup
                    stuCurrentBuildType = testInfo.stuBuildType;
                    vstrCMFolderName = testInfo.strUserFolder;
                    vstrFTPFolderName = testInfo.strAutoTuningFTP;
                    vstrFWVersion = testInfo.strFWVersion;
                    strFinalRunner = strBuildScepter;
                    strFinalType = stuCurrentBuildType.ToString();
                    vfUpdateTextAssign("Running: " + strBuildScepter, m_lbScepter, true);
                    Application.DoEvents();
                    // The cloud builds reset inTimeOutCount and enable timerTimeOut before
                    // starting, so timerTimeOut_Tick ends the task as failed if the build runs too
                    // long.
                    if (stuCurrentBuildType == BuildType.CloudBuild_Automobile)
                    {
                        strFinalRunner = "CloudBuildAutomobile: " + strBuildScepter;
                        inTimeOutCount = 0;
                        timerTimeOut.Enabled = true;
                        string vstrFaileMsg = "";
                        if (!automobile.vbBuildFWGit(boTaskNeedFTPData, ref vstrFaileMsg))
                        {
                            vfPrintLog("Start Build Code Fail");
                            vfSendMail(strMailPath, "Cloud Build Firmware Fail",
                                vstrFaileMsg, "", "", false, false);
                            vfEndOfTask(false, true);
                        }
                    }
                    else if (stuCurrentBuildType == BuildType.CloudBuild)
                    {
                        strFinalRunner = "CloudBuild: " + strBuildScepter;
                        inTimeOutCount = 0;
                        timerTimeOut.Enabled = true;
                        string vstrFaileMsg = "";
                        if (!vbBuildFW(boTaskNeedFTPData, ref vstrFaileMsg))
                        {
                            vfPrintLog("Start Build Code Fail");
                            vfSendMail(strMailPath, "Cloud Build Firmware Fail",
                                vstrFaileMsg, "", "", false, false);
                            vfEndOfTask(false, true);
                        }
                    }
                    else if (stuCurrentBuildType == BuildType.AutoTuning_OneDragon)
                    {
                        boAutoTunigForCustomer = testInfo.boAutoTunigForCustomer;
                        strFinalRunner = "Tuning: " + vstrCMFolderName;
                        if (!vbDownloadSourceCode(vstrCMFolderName, vstrFTPFolderName, vstrFWVersion))
                        {
                            vfEndOfTask(false, true);
                        }
                    }
                    else
                    {
                        vfEndOfTask(false, true);
                    }

                }
            }
            catch (Exception ex)
            {
                // Any exception in the dispatch is shown, logged, ends the task as failed, and is
                // reported by backup mail with the current build type.
                vfUpdateTextAppend("Start Task Exception. \n\n", m_rtbLog, true);
                vfPrintLog("Start Task Exception.  Log : " + ex.ToString());
                vfEndOfTask(false, true);
                vfSendBackUpMail("Run Task Exception", "Exception Log : " + ex.ToString(), "", stuCurrentBuildType, null);
            }
        }

        /// <summary>
        /// Ends the current task. The status code is "SS" on success and "FF" on failure, and it
        /// goes to vfUpdateBuildInfo with boSetSubDone. The method then resets the timeout counter
        /// and timer, removes the task's backup section, and sets boTaskNeedFTPData back to true.
        /// </summary>
        public void vfEndOfTask(bool boResult, bool boSetSubDone = true)
        {
            string vstrStatus = "FF";
            if (boResult)
            {
                vstrStatus = "SS";
            }
            vfUpdateBuildInfo(vstrStatus, boSetSubDone);
            inTimeOutCount = 0;
            timerTimeOut.Enabled = false;
            vfClearBackupInfo(strTaskBackupSection, strTaskBackupIniPath);
            boTaskNeedFTPData = true;
            // Cleared last, so vbRunThreadTask accepts a new task only after all the cleanup above
            // is done.
            boTaskRuning = false;
        }

        #endregion

        #region Query

        /// <summary>
        /// Takes at most one QueryInfo per tick from queueQuery under mutexQuery. It shows the
        /// accounts still waiting, then hands the path and account to vfGetSpecificHexToMail. When
        /// the queue is empty, it only clears the display.
        /// </summary>
        private void timerQuery_Tick(object sender, EventArgs e)
        {
            // The timer is stopped while the query is handled and restarted at the end.
            // Application.DoEvents below can process messages, and with the timer off no new tick
            // starts in the middle.
            timerQuery.Enabled = false;
            bool boStart = false;
            string strAccount = "";
            string strPath = "";

            mutexQuery.WaitOne();
            if (queueQuery.Count != 0)
            {
                vfPrintLog("Query Queue Hava Data");
                boStart = true;
                QueryInfo info = (QueryInfo)queueQuery.Dequeue();
                strAccount = info.strAccount;
                strPath = info.strPath;
                vfPrintLog("Account: " + strAccount);
                vfPrintLog("Path: " + strPath);
            }
            mutexQuery.ReleaseMutex();

            if (boStart)
            {
                vfUpdateTextAssign("", m_rtbQuery, true);
                foreach (QueryInfo temp in queueQuery)
                {
                    string strShowInfo = temp.strAccount;
                    vfUpdateTextAppend(strShowInfo + "\n", m_rtbQuery, true);
                }
                Application.DoEvents();
                vfGetSpecificHexToMail(strPath, strAccount);
            }
            else
            {
                vfUpdateTextAssign("", m_rtbQuery, true);
                Application.DoEvents();
            }
            timerQuery.Enabled = true;
        }

        #endregion

        #region TimeOut
        /// <summary>
        /// Counts ticks while a cloud build runs. The limit is BuildCodeSet/TimeOut from
        /// Setting.ini, default 1000 and never below 500, so a setting of 200 becomes 500. When the
        /// count reaches the limit, the build is reported by mail, its processes are closed, and
        /// the task ends as failed. The time this takes depends on the timer's interval.
        /// </summary>
        private void timerTimeOut_Tick(object sender, EventArgs e)
        {
            int timeOut = Global.Tool.IniReadValue("BuildCodeSet","TimeOut",1000,64, Application.StartupPath + @"\Setting.ini");
            timeOut = timeOut < 500 ? 500 : timeOut;
            if (++inTimeOutCount >= timeOut)
            {
                // The timer is switched off first so the failure steps below run once. vfEndOfTask
                // also switches it off and resets the counter.
                timerTimeOut.Enabled = false;
                vfUpdateTextAppend("Build FW TimeOut\n\n", m_rtbLog, true);
                vfSendMail(strMailPath, "Cloud Build Firmware Fail",
                    "<p>Hi " + strUserName + "!</p><p>您透過 Cloud Build Server 建置的 Firmware 失敗 !</p><p>Error Message：BuildCode TimeOut</p>", "", "", false, false);

                vfProcessClose();
                vfKillOccupyProcess();
                vfEndOfTask(false, true);
            }
        }
        #endregion

        #region ClientXML

        /// <summary>
        /// Keeps the client setting data current. The SVN revision stored in SVNVer.ini is compared
        /// with the current revision of the client settings. On a change, the working copy is
        /// updated and synced with boSycnOldXml set to true. Either way, vbSycnSVNDataToFTP runs on
        /// every tick.
        /// </summary>
        private void timerUpdateXml_Tick(object sender, EventArgs e)
        {
            timerUpdateXml.Enabled = false;
            string vstrClientXMLPath = strCommonFolder + @"\ClientSetting\SVNClientSettingDebug";
            string strFtpTargetPath = @"ClientSetting\SVNDataDebug";
            string strSVNVersionIni = strCommonFolder + @"\ClientSetting\SVNVer.ini";
            try
            {
                if (!Directory.Exists(vstrClientXMLPath))
                {
                    Directory.CreateDirectory(vstrClientXMLPath);
                }
                string strOldSVNVer = Global.Tool.IniReadValue("SVN", "Version", "0", 256, strSVNVersionIni);
                string strNewSVNVer = vsGetSVNRevision(strSVNClientSetting, vstrClientXMLPath);
                bool boSycnOldXml = false;
                if (strOldSVNVer != strNewSVNVer)
                {
                    vfSVNOnlyUpdate(vstrClientXMLPath);
                    boSycnOldXml = true;
                }
                bool boSVNToFTP = vbSycnSVNDataToFTP(strFtpTargetPath, vstrClientXMLPath, boSycnOldXml);
                // The new revision is written only after a changed revision has synced without
                // error. If the sync fails, the next tick sees the old revision again and repeats
                // the update.
                if (boSycnOldXml) {
                    if (boSVNToFTP)
                    {
                        Global.Tool.IniWriteValue("SVN", "Version", strNewSVNVer, strSVNVersionIni);
                    }
                }
            }
            catch (Exception ex)
            {
                vfPrintLog("UpdateClientSetting_TickFail : " + ex.ToString());
            }
            timerUpdateXml.Enabled = true;
        }

        /// <summary>
        /// For each folder under AutoTuningXML, this syncs the folder to the FTP path
        /// AutoTuningXml\&lt;folder&gt; and then uploads each of its files under that path. An
        /// exception stops the remaining folders and files and is only logged.
        /// </summary>
        private void vfSycnOldSetting(string strLoaclPath)
        {
            try
            {
                string[] strDirs = Directory.GetDirectories(strLoaclPath + @"\AutoTuningXML");
                for (int i = 0; i < strDirs.Length; i++)
                {
                    vbSycnSVNDataToFTP(@"AutoTuningXml\" + Path.GetFileName(strDirs[i]), strDirs[i], true);
                    string[] strFiles = Directory.GetFiles(strDirs[i]);
                    for (int j = 0; j < strFiles.Length; j++)
                    {
                        ftp.File_UpLoad(strFiles[j], @"AutoTuningXml\" + Path.GetFileName(strDirs[i]) + @"\" + Path.GetFileName(strFiles[j]));
                    }
                }
            }
            catch (Exception ex)
            {
                vfPrintLog("vfSycnOldSettingFail : " + ex.ToString());
            }
        }

        /// <summary>
        /// Rebuilds the pass-rate INI from the auto-tuning XML. An old file is deleted first, and a
        /// failed delete is only logged. Then a PassRate entry is written for each child of the
        /// root, keyed by its Name attribute.
        /// </summary>
        private void vfGeneratePassRateINI(string strAutoTuningXmlFile, string strPassRateIniFile)
        {
            vfUpdateTextAppend("vfGeneratePassRateINI Path = " + strPassRateIniFile + "\n", m_rtbLog, true);
            if (File.Exists(strPassRateIniFile))
            {
                if (!Global.Tool.vbDeleteFiles(strPassRateIniFile))
                {
                    vfUpdateTextAppend("Delete file fail = " + strPassRateIniFile + "\n", m_rtbLog, true);
                    vfPrintLog("vfGeneratePassRateINI, Delete file fail = " + strPassRateIniFile);
                }
            }

            XmlDocument xmlDoc = new XmlDocument();
            // No resolver is set, so external DTDs and entities named in the XML are not fetched
            // while loading.
            xmlDoc.XmlResolver = null;
            // Read as a file, so a share path (\\host\share\...) is read as the file APIs read it.
            xmlDoc.LoadXml(File.ReadAllText(strAutoTuningXmlFile));
            XmlNodeList xNL = xmlDoc.DocumentElement.ChildNodes;
            XmlNodeList xNLItem = null;
            foreach (XmlNode item in xNL)
            {
                string strParame = item.Attributes["Name"].Value;
                // Defaults to "100" when the item has no PassRate child. With several, the last
                // one's Value wins. For example, Item Name="Gain" with PassRate Value="95" writes
                // Gain=95 under [PassRate].
                string strValue = "100";
                // This path only matches when the root element is AutoTuning. Under any other
                // root, every entry keeps the default of 100.
                xNLItem = xmlDoc.SelectNodes("AutoTuning/Item[@Name='" + item.Attributes["Name"].Value + "']/PassRate");
                foreach (XmlNode subItem in xNLItem)
                {
                    strValue = subItem.Attributes["Value"].Value;
                }
                Global.Tool.IniWriteValue("PassRate", strParame, strValue, strPassRateIniFile);
            }
        }
        #endregion

        #region SetProject
        /// <summary>
        /// Handles one queued project change per tick. It shares mutexQuery with timerQuery_Tick.
        /// The item's strPath is a comma list and must have exactly six fields: field 0 names the
        /// mode, field 4 is the SVN address, and field 5 holds the rename arguments separated by
        /// semicolons. With any other field count, the item is dropped and no reply is sent.
        /// </summary>
        private void timerSetProject_Tick(object sender, EventArgs e)
        {
            timerSetProject.Enabled = false;
            bool boStart = false;
            string strAccount = "";
            string strPath = "";
            string strEndPoint = "";

            mutexQuery.WaitOne();
            if (queueSetProject.Count != 0)
            {
                vfPrintLog("Query DelFW Hava Data");
                boStart = true;
                QueryInfo info = (QueryInfo)queueSetProject.Dequeue();
                strAccount = info.strAccount;
                strPath = info.strPath;
                strEndPoint = info.strEndPoint;
                vfPrintLog("Account: " + strAccount);
                vfPrintLog("Path: " + strPath);
            }
            mutexQuery.ReleaseMutex();

            if (boStart)
            {
                vfUpdateTextAssign("", m_rtbQuery, true);
                foreach (QueryInfo temp in queueSetProject)
                {
                    string strShowInfo = temp.strAccount + "SetProject";
                    vfUpdateTextAppend(strShowInfo + "\n", m_rtbQuery, true);
                }
                Application.DoEvents();

                string[] strParames = strPath.Split(',');
                if (strParames.Length == 6)
                {
                    // Every handled item gets one reply at strEndPoint: this prefix plus "PASS" or
                    // the failure text, then ",END".
                    string strFailMsg = "IXBENIX,07,01,";
                    string strFinalMsg = "";
                    bool boRunSuccess = false;
                    ProjSetMode stuMode = ProjSetMode.NONE;
                    // The do/while(false) acts as a block that can be left early. The first
                    // failing step sets strFinalMsg and breaks, and the steps after it are
                    // skipped.
                    do
                    {
                        if (strParames[0] == ProjSetMode.DELETE.ToString())
                        {
                            stuMode = ProjSetMode.DELETE;
                        }
                        else if (strParames[0] == ProjSetMode.RENAME.ToString())
                        {
                            stuMode = ProjSetMode.RENAME;
                        }
                        if (stuMode == ProjSetMode.NONE)
                        {
                            strFinalMsg = "Mode Not Support!";
                            break;
                        }
                        // Empty parts are dropped, so "a;;b;c" still yields three entries. RENAME
                        // needs exactly three, and DELETE accepts any number.
                        string[] strRenames = strParames[5].Split(new string[] { ";" }, StringSplitOptions.RemoveEmptyEntries);
                        if ((strRenames.Length != 3) && (stuMode == ProjSetMode.RENAME))
                        {
                            strFinalMsg = "Rename Args Error!";
                            break;
                        }

                        vfUpdateTextAppend(stuMode.ToString() + " : Start .SVN=" + strParames[4] + "\n", m_rtbLog, true);
                        if (!vbCheckSvnPathExist(strParames[4]))
                        {
                            strFinalMsg = "SVN Address Not Exist!";
                            break;
                        }
                        // The target path is the SVN address with the second argument replaced by
                        // the third, both uppercased. For example, "x;abc;def" turns ".../ABC/..."
                        // into ".../DEF/...". Replace is case-sensitive, so only an uppercase
                        // match is changed. The rename is refused if the target already exists.
                        if (stuMode == ProjSetMode.RENAME)
                        {
                            strRenames[1] = strRenames[1].ToUpper();
                            strRenames[2] = strRenames[2].ToUpper();
                            string strNewPath = strParames[4].Replace(strRenames[1], strRenames[2]);
                            if (vbCheckSvnPathExist(strNewPath))
                            {
                                strFinalMsg = "Rename SVN Address Is Exist!";
                                break;
                            }
                        }

                        string strGitActionStatus = "";
                        vfUpdateTextAppend(stuMode.ToString() + " : GitProject\n", m_rtbLog, true);
                        // Git is changed before SVN because the SVN step receives the status text
                        // that the Git step returned.
                        if (!vbSetGitProject(strParames[4], strRenames, ref strGitActionStatus, stuMode))
                        {
                            strFinalMsg = stuMode.ToString() + " GitProject Fail!";
                            break;
                        }

                        vfUpdateTextAppend(stuMode.ToString() + " : SVNProject\n", m_rtbLog, true);
                        if (!vbSetSVNProject(strParames[4], strRenames, strGitActionStatus, stuMode))
                        {
                            strFinalMsg = stuMode.ToString() + " SVNProject Fail!";
                            break;
                        }

                        vfUpdateTextAppend(stuMode.ToString() + " : ExcelProjectInfo\n", m_rtbLog, true);
                        if (!vbSetExcelProjectInfo(strParames, strRenames, stuMode))
                        {
                            strFinalMsg = stuMode.ToString() + " ExcelProjectInfo Fail!";
                            break;
                        }
                        // Only after Git, SVN and the Excel project info have all succeeded is the
                        // Excel file copied to FTP and the change broadcast.
                        vfPrintLog("vfCopyExcelToFTP");
                        vfCopyExcelToFTP();
                        vfBoardcast("Others");
                        boRunSuccess = true;
                    } while (false);

                    if (boRunSuccess)
                    {
                        vfUpdateTextAppend(stuMode.ToString() + " : " + strParames[4] + " PASS\n", m_rtbLog, true);
                        strFailMsg += "PASS";
                    }
                    else
                    {
                        vfPrintLog(strFinalMsg);
                        vfUpdateTextAppend(stuMode.ToString() + " : " + strParames[4] + " FAIL\n" + strFinalMsg + "\n", m_rtbLog, true);
                        strFailMsg += strFinalMsg;
                    }
                    vfSendMessage(strEndPoint, strFailMsg + ",END");
                }
            }
            else
            {
                vfUpdateTextAssign("", m_rtbQuery, true);
                Application.DoEvents();
            }
            timerSetProject.Enabled = true;
        }
        #endregion

        #region 主機異動狀態

        /// <summary>
        /// Rebuilds the sub-server grid from lsMultiBuildTCP on the UI thread via Invoke, so it can
        /// be called from worker threads. Invoke waits until the grid is filled.
        /// </summary>
        private void vfSetSubServerDGV()
        {
            this.Invoke(new System.Action(() =>
            {
                m_dgvSubServerStatus.Rows.Clear();
                for (int i = 0; i < lsMultiBuildTCP.Count; i++)
                {
                    this.m_dgvSubServerStatus.Rows.Add(new object[] { lsMultiBuildTCP[i].strLastConnectIP,
                        lsMultiBuildTCP[i].strSubServerPath,lsMultiBuildTCP[i].strSubServerCurrentStataus,lsMultiBuildTCP[i].strSubServerCurrentUser});
                    // Each row starts white and is recolored by status: Done is light green,
                    // Running is gold, and "Crash" is orange-red. Any other status stays white.
                    m_dgvSubServerStatus.Rows[i].DefaultCellStyle.BackColor = Color.White;
                    if (lsMultiBuildTCP[i].strSubServerCurrentStataus == Status.Done.ToString())
                    {
                        m_dgvSubServerStatus.Rows[i].DefaultCellStyle.BackColor = Color.LightGreen;
                    }
                    else if (lsMultiBuildTCP[i].strSubServerCurrentStataus == Status.Running.ToString())
                    {
                        m_dgvSubServerStatus.Rows[i].DefaultCellStyle.BackColor = Color.Gold;
                    }
                    else if (lsMultiBuildTCP[i].strSubServerCurrentStataus == "Crash")
                    {
                        m_dgvSubServerStatus.Rows[i].DefaultCellStyle.BackColor = Color.OrangeRed;
                    }
                }
            }));
        }

        #endregion

        #region OTA

        /// <summary>
        /// Starts the version check, then polls HaveNewVer in OTAUpgradeInfo.ini every 100 ms, up
        /// to 20 times (about 2 seconds). "-1" is both the read default and the value treated as
        /// not yet known. Only "1" sets boHaveNewVer and sends "ServerUpdating" to every entry in
        /// lsSocketInfo. Any other value, or running out of polls, leaves boHaveNewVer false.
        /// </summary>
        private void vfOTACheckVersion()
        {
            try
            {
                vfPrintLog("vfOTACheckVersion");
                boHaveNewVer = false;
                otaCheckVer.vsStartCheckNewVersion("CloudBuildServer", Application.ProductVersion, Application.StartupPath, true);
                int inTimeOut = 20;
                string strNew = "";
                do
                {
                    Global.Tool.vfCancelableDelay_ms(100);
                    inTimeOut--;
                    strNew = Global.Tool.IniReadValue("OTAUpgrade", "HaveNewVer", "-1", 256, Application.StartupPath + @"\OTAUpgradeInfo.ini");
                } while (strNew == "-1" && inTimeOut > 0);
                if (strNew == "1")
                {
                    vfPrintLog("vfOTACheckVersion Have New Version");
                    boHaveNewVer = true;
                    for (int i = 0; i < lsSocketInfo.Count; i++)
                    {
                        vfSendMessage(lsSocketInfo[i].strEndPoint, "ServerUpdating");
                    }
                }

            }
            catch (Exception ex)
            {
                vfPrintLog("vfOTACheckVersion Exception :  " + ex.ToString());
            }
        }
        private void vfOTAUpdate()
        {
        }
        #endregion
    }
}
