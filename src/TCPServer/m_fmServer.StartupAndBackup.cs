/*
 * Drives two parts of the server form's life: preparing and running one auto-tuning job, and
 * bringing the form up at start-up. vbDownloadSourceCode fetches a job's sources from FTP and SVN,
 * stamps the firmware version, builds the pass-rate INI, clears the job's FTP data and starts the
 * tuning executable, mailing the applicant on failure. On start-up, m_fmServer_Shown reads network
 * settings and switches to sub-server mode when MainServer.ini exists. vfShownAfterAction waits
 * for the SVN info task, then restores tasks saved in the backup INIs through vbCheckBackupInfo
 * and voBackInfo, and may start serving automatically. The remaining helpers send mail, connect to
 * the local TCP server and locate or create .bin/.ixbenix files.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Net;
using System.Net.Mail;
using System.Net.Sockets;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Xml;
using CenterControlDll;
using Ionic.Zip;
using System.Net.Http;
using TCPServer;
using OTAUpgrade;
using System.Net.Http.Headers;
using SharpSvn;
using FTPTest;
using System.Security.Cryptography.X509Certificates;
using Microsoft.CSharp.RuntimeBinder;
using Newtonsoft.Json.Linq;
using static TCPServer.AutoLineTest;
using Microsoft.CSharp;
using System.Drawing;
using Path = System.IO.Path;
using System.Xml.Schema;

namespace TCPServer
{
    public partial class m_fmServer : Form
    {
        /// <summary>
        /// Returns true when the job is ready and the tuning executable has been started.
        /// boTaskNeedFTPData selects a fresh download (FTP plus SVN checkout) or a resume that
        /// reuses the local tree. Every failure, whether by goto or by exception, reaches
        /// Resultend, where the failure mail is sent once.
        /// </summary>
        private bool vbDownloadSourceCode(string strUserFolder, string strFtpAutoTuning, string strNewFWVersion)
        {
            // The user's folder under the local auto-tuning root holds Info, SourceCode and the
            // FTPTemp download area.
            string strInfoIniPath = strAutoTuningLocalPath + "\\" + strUserFolder;
            string strFTPTempPath = strInfoIniPath + "\\" + "FTPTemp";
            
            bool boFunctionResult = true;
            try
            {
                // The FTP SourceCode content is copied into this Cmodel folder, and the pass-rate
                // INI is written below it.
                string strFtpResource = strInfoIniPath + @"\SourceCode\Trunk_9881H\Cmodel\Cmodel\Cmodel";
                if (boTaskNeedFTPData)
                {
                    ftp.vbDirDownLoad(strFtpAutoTuning + @"\", strFTPTempPath);
                    Copy(strFTPTempPath + @"\Info", strInfoIniPath + "\\Info");

                    string strALLPath = Global.Tool.IniReadValue("User Parameter", "SVNPath", "", 1024, strFTPTempPath + "\\Info\\BuildInfo.ini");
                    vfPrintTuningLog("Download Ftp Path: " + strFtpAutoTuning + @"\SourceCode");
                    vfPrintTuningLog("Local path: " + strInfoIniPath);
                    vfPrintTuningLog("SVN path: " + strALLPath);
                    vfUpdateTextAppend("DownloadSourceCode : " + strUserFolder + "\n", m_rtbLog, true);

                    // The log extracted from the downloaded data must succeed before any SVN work,
                    // or the job fails without touching the checkout.
                    if (!vbExtractLogToFTP(strFTPTempPath))
                    {
                        boFunctionResult = false;
                        goto Resultend;
                    }

                    string strSVNPath = strInfoIniPath + @"\SourceCode";
                    AutoLoginSvnClient clientSubServer = new AutoLoginSvnClient("", "");
                    // A leftover checkout from an earlier run is cleaned up first so the checkout
                    // into the same folder can proceed.
                    if (Directory.Exists(strSVNPath))
                    {
                        clientSubServer.CleanUp(strSVNPath);
                    }
                    clientSubServer.CheckOut(new SvnUriTarget(new Uri(strALLPath)), strSVNPath);

                    // The copy follows the checkout, so files from FTP overlay the matching files
                    // from SVN.
                    Copy(strFTPTempPath + @"\SourceCode", strFtpResource);
                }
                else
                {
                    // Resume path: the FTP data was already consumed on an earlier run, so only
                    // the existing tree is prepared.
                    vbMPOff(strInfoIniPath + @"\SourceCode\Trunk_9881H");
                }

                string strTemplatePath = "";
                // The template path is looked up again for each version call below. The new
                // version is written before the AP and MP versions are read back.
                vfSetCodeFWVersion(vsGetTEMPLATEPath(strInfoIniPath + @"\SourceCode\Trunk_9881H", ref strTemplatePath), strNewFWVersion);

                string strFW_H_Path = strInfoIniPath + @"\SourceCode\Trunk_9881H\TDDI\FW\Product\common\para_version.h";
                // The core version from para_version.h picks the versioned AutoTuning.xml folder
                // used further down.
                string FW_Version = vsGetFWCoreVersion(strFW_H_Path, false, false);
                string VerFolder = vsGetVerFolder(FW_Version, strAutoTuningXMLPath);
                string strPassRateINIPath = strFtpResource + @"\AutoTuning\AutoTuningPassRate.ini";

                // The boolean argument selects the AP version here (false) and the MP version
                // below (true). Both are kept in fields for later use.
                strAutoTuningFinalFWVer = vsGetCodeFWVersion(vsGetTEMPLATEPath(strInfoIniPath + @"\SourceCode\Trunk_9881H", ref strTemplatePath), false, strInfoIniPath + @"\SourceCode\Trunk_9881H\TDDI\FW\Product\common");
                vfUpdateTextAppend("AP : " + strAutoTuningFinalFWVer + "\n", m_rtbLog, true);

                strAutoTuningFinalMPVer = vsGetCodeFWVersion(vsGetTEMPLATEPath(strInfoIniPath + @"\SourceCode\Trunk_9881H", ref strTemplatePath), true, strInfoIniPath + @"\SourceCode\Trunk_9881H\TDDI\FW\Product\common");
                vfUpdateTextAppend("MP : " + strAutoTuningFinalMPVer + "\n", m_rtbLog, true);

                vfPrintTuningLog("Local Tuning Path path: " + strFtpResource);
                // For customer jobs, an existing tuning log is kept under SourceCode\Info with a
                // minute-resolution timestamp, so earlier logs are not overwritten.
                if (boAutoTunigForCustomer && File.Exists(strFtpResource + @"\AutoTuning\AutoTuningLog.zip"))
                {
                    string strLogBackPath = strInfoIniPath + @"\SourceCode\Info\";
                    if (!Directory.Exists(strLogBackPath))
                    {
                        Directory.CreateDirectory(strLogBackPath);
                    }
                    File.Copy(strFtpResource + @"\AutoTuning\AutoTuningLog.zip", strLogBackPath + "AutoTuningLog_" + DateTime.Now.ToString("yyyyMMddHHmm") + ".zip", true);
                }

                
                vfUpdateTextAppend("SVN Update AutoTuning.xml\n", m_rtbLog, true);
                // AutoTuning.xml is refreshed from SVN before the pass-rate INI is generated from
                // it.
                vfSVNUpdate(strAutoTuningXMLPath);
                strDownloadAutoTuningPath = strAutoTuningXMLPath + "\\" + VerFolder + "\\AutoTuning.xml"; //for 補單
                vfUpdateTextAppend("Download AutoTuning Path: " + strDownloadAutoTuningPath + "\n", m_rtbLog, true);

                vfGeneratePassRateINI(strDownloadAutoTuningPath, strPassRateINIPath);
                // The pass-rate INI is judged only by whether the file exists after generation. If
                // it is missing, the job stops before FTP data is deleted.
                if (!File.Exists(strPassRateINIPath))
                {
                    vfUpdateTextAppend("Crate PassRate INI Fail\n", m_rtbLog, true);
                    boFunctionResult = false;
                    goto Resultend;
                }

                // After the FTP copy is deleted, HaveFTPData=0 makes a restart take the resume
                // branch. vbCheckBackupInfo reads this key with a default of 1.
                ftp.vbDeleteDirFiles(strFtpAutoTuning + @"\");
                Global.Tool.IniWriteValue(strTaskBackupSection, "HaveFTPData", "0", strTaskBackupIniPath);
                Thread.Sleep(100);

                vfUpdateTextAppend("RunAutoTuningExe\n", m_rtbLog, true);
                //刷新 ini
                string strResTreeDefaultPath = Application.StartupPath + "\\CloudBuildData\\Default\\Default.ini";
                // Default.ini under CloudBuildData is overwritten from the configured default
                // before the executable runs.
                FileCopy(strIniDefaultPath, strResTreeDefaultPath, true);
                vfRunAutoTuningExe(strInfoIniPath);
                vfPrintTuningLog("Download Source Code Finish");
                
            }
            catch (Exception ex)
            {
                vfPrintLog("DownloadSourceCodeFail" + ex.ToString());
                boFunctionResult = false;
            }
            // Reached by the goto exits and by falling through, including after a caught
            // exception.
            Resultend:
            if (!boFunctionResult)
            {
                vfDownloadSourceCodeFailMail("DownLoad SVN Code Fail!", strInfoIniPath);
            }
            return boFunctionResult;
        }

        /// <summary>
        /// Unlike File.Copy alone, creates the destination directory first so copies into new
        /// folders do not throw.
        /// </summary>
        private void FileCopy(string sourceFileName, string destFileName, bool overwrite)
        {
            if (!Directory.Exists(Path.GetDirectoryName(destFileName))) Directory.CreateDirectory(Path.GetDirectoryName(destFileName));
            File.Copy(sourceFileName, destFileName, overwrite);
        }

        /// <summary>
        /// The applicant and user name come from the job's Info\BuildInfo.ini and are resolved to a
        /// display name. The mail settings come from Info\Mail.ini in the same folder, and the body
        /// is HTML built around strErrorMsg.
        /// </summary>
        private void vfDownloadSourceCodeFailMail(string strErrorMsg, string strInfoIniPath)
        {
            string strApplicant = Global.Tool.IniReadValue("User Parameter", "Applicant", "", 1024, (strInfoIniPath + @"\Info\BuildInfo.ini"));
            string strUserName = Global.Tool.IniReadValue("User Parameter", "UserName", "", 1024, (strInfoIniPath + @"\Info\BuildInfo.ini"));
            strUserName = Global.UserName.vsGetUserName(strApplicant, strUserName);
            string strPath = strInfoIniPath + @"\Info\Mail.ini";
            vfSendMail(strPath, "AutoTuning Fail", "<p>" + "Hi " + strUserName + "!" + "</p><p>您透過 AutoTuning Build Server 建置的 Firmware 失敗 !</p><p>Error Message：" + strErrorMsg + "</p>", "", "", false, false);
        }

        /// <summary>
        /// Adds or replaces (SetNamedItem replaces an attribute with the same name) an attribute on
        /// node and returns it. It returns null on any exception, such as a node without an
        /// OwnerDocument.
        /// </summary>
        public XmlAttribute CreateAttribute(XmlNode node, string attributeName, string value, string Enable = "")
        {
            try
            {
                XmlDocument doc = node.OwnerDocument;
                XmlAttribute attr = null;
                // Create attribute
                attr = doc.CreateAttribute(attributeName);
                attr.Value = value;
                // Set attribute
                node.Attributes.SetNamedItem(attr);
                return attr;
            }
            catch (Exception ex)
            {
                string strinfo = ex.Message;
                return null;
            }
        }

        private void m_fmServer_Shown(object sender, EventArgs e)
        {
            // Port and connection count come from Setting.ini [NetSet]. The current textbox text
            // and 100 are the fallbacks.
            m_txbPoint.Text = Global.Tool.IniReadValue("NetSet", "IPPort", m_txbPoint.Text, 64, Application.StartupPath + "\\Setting.ini");
            m_txbConnectCount.Text = Global.Tool.IniReadValue("NetSet", "ConnectCount", "100", 64, Application.StartupPath + "\\Setting.ini");
            // Setting.ini [NetSet] IP names the listening address; without it the first IPv4
            // address of the host is used. If there is none, address is null and the next line throws.
            IPAddress address = Array.Find(Dns.GetHostAddresses(Dns.GetHostName()), delegate (IPAddress addr) { return addr.AddressFamily == AddressFamily.InterNetwork; });
            m_txbIP.Text = Global.Tool.IniReadValue("NetSet", "IP", address.ToString(), 64, Application.StartupPath + "\\Setting.ini");

            m_btSetting.Enabled = false;

            // The presence of MainServer.ini alone switches the form into sub-server mode, which
            // hides the queue and query views and reads the main server address.
            if (File.Exists(Application.StartupPath + "\\MainServer.ini"))
            {
                m_btnSetWork.Visible = false;
                m_btnClearSameDic.Visible = false;
                m_rtbQuery.Visible = false;
                m_lbQuery.Visible = false;
                m_rtbQueue.Visible = false;
                m_lbQueue.Visible = false;
                m_lbFWVersion_AM.Visible = false;
                m_lbFWVersion.Text = "";

                m_panelSubServer.Visible = true;
                boSubServer = true;
                this.Text = "SubServer_V" + this.ProductVersion + "_Path=" + Application.StartupPath;
                this.BackColor = Color.FromArgb(249, 240, 255);
                strMainServerIP = vsIniReadValue("MainServer", "IP_Address", "192.168.7.223", 256, Application.StartupPath + "\\MainServer.ini");
                m_dgvSubServerStatus.Visible = false;
                m_gbxCommand.Text = "Command";
                string strGitProjectSub = "1";
                // The sub number comes from the startup folder name. For example, a folder named
                // "Server_sub2" matches "sub2", and group 2 gives "2". Names without Sub0 to Sub4
                // keep "1", so the project becomes TDDIBuildCode_Sub1.
                Match mtGitProjectSub = Regex.Match(Path.GetFileName(Application.StartupPath), "(S|s)ub([0-4])");
                if (mtGitProjectSub.Success)
                {
                    strGitProjectSub = mtGitProjectSub.Groups[2].ToString();
                }
                strSubGitBuildCodeProjectName = "CloudBuildServer/TDDIBuildCode_Sub" + strGitProjectSub;
                vfUpdateTextAppend($"Build Code Use Git Project Name: {strSubGitBuildCodeProjectName}\n", m_rtbLog, true);
            }

            if (!boSubServer)
                this.Text = this.Text + "_V" + this.ProductVersion;

            // SVN info checkout runs in the background so the form stays responsive. The rest of
            // start-up waits for it through the continuation below.
            tasWaitCheckOutSVNInfo = Task.Factory.StartNew(() => { vfCheckOutSVNInfo(); });

            this.Text += string.Format("_Debug Mode {0:M/d HH:mm} >>", new FileInfo(Assembly.GetExecutingAssembly().Location).LastWriteTime);
            this.Text = this.Text + "_V" + this.ProductVersion;

            if (tasWaitCheckOutSVNInfo != null)
            {
                // ContinueWith runs after the task finishes in any state, so start-up continues
                // even if the SVN checkout throws.
                tasWaitCheckOutSVNInfo.ContinueWith(antecedent => {
                    vfShownAfterAction();
                });
            }
            else
            {
                vfShownAfterAction();
            }
        }

        /// <summary>
        /// Finishes start-up after the SVN info task. Only the main server loads SVN/Git version
        /// data and starts its timers. Both modes then enable the setting button and may click it
        /// to start serving.
        /// </summary>
        private void vfShownAfterAction()
        {
            if (!boSubServer)
            {
                vfGetSVNInfo(true);
                automobile.vfGetGitFWCoreVersion();
                vsGetFWCoreVersion("", false, true);

                vfGenICFWTable();

                timer_Content.Enabled = true;
                timerUpdateXml.Enabled = true;
                timerUpdate.Enabled = true;
            }

            m_btSetting.Enabled = true;

            // Saved tasks take priority. If any exist, serving starts at once to resume them.
            if (vbCheckBackupInfo(boSubServer))
            {
                m_btSetting.PerformClick();
            }
            else
            {
                // The OTA AutoRun flag is reset to 0 before the click, so only the first start
                // after an upgrade auto-starts through this file.
                if (Global.Tool.IniReadValue("ToolSet", "AutoRun", "0", 64, Application.StartupPath + "\\OTAUpgradeInfo.ini") == "1")//OTA升級
                {
                    Global.Tool.IniWriteValue("ToolSet", "AutoRun", "0", Application.StartupPath + "\\OTAUpgradeInfo.ini");

                    m_btSetting.PerformClick();
                }
                else if (Global.Tool.IniReadValue("ToolSet", "AutoRun", "0", 64, Application.StartupPath + "\\Setting.ini") == "1")
                {
                    m_btSetting.PerformClick();
                }
            }
        }

        //[中控機同步]
        #region 備份任務INFO
        //備份任務INFO
        private bool vbCheckBackupInfo(bool boSubServer)
        {
            // Returns whether the task backup INI had work to restore. The sub-server looks only
            // at the last section and resumes it directly. The main server rebuilds its
            // dictionaries and build info and enqueues every parsable section.
            bool boHaveTask = false;
            List<string> lsBackupInfo = Global.Tool.GetAllSectionNames(strTaskBackupIniPath).ToList();
            if (boSubServer)
            {   //子機當有任務時，中控機的Ini會有資料
                // Only the newest section matters to a sub-server, because it resumes a single
                // running task.
                if (lsBackupInfo.Count > 0)
                {
                    object objBackupInfoFromINI = voBackInfo(lsBackupInfo[lsBackupInfo.Count - 1]);
                    if (objBackupInfoFromINI != null)
                    {
                        // HaveFTPData defaults to 1 when absent, so a task saved without the key
                        // downloads its FTP data again.
                        boTaskNeedFTPData = Global.Tool.IniReadValue(lsBackupInfo[lsBackupInfo.Count - 1], "HaveFTPData", 1, 2048, strTaskBackupIniPath) == 1;
                        strCurrentStatus = Status.Running.ToString();
                        boRunBackupTask = true;
                        oBackupTaskInfo = objBackupInfoFromINI;
                        boHaveTask = true;
                    }
                }

            }
            else
            {
                //備份dict表用
                vfGetBackupSameDic();
                //備份Item_INFO
                vfGetBackupBuildInfo();
                // The mutex guards queue while it is filled and while its display string is built.
                mutex.WaitOne();
                for (int intBackupTaskCount = 0; intBackupTaskCount < lsBackupInfo.Count; intBackupTaskCount++)
                {
                    object objBackupInfoFromINI = voBackInfo(lsBackupInfo[intBackupTaskCount]);
                    if (objBackupInfoFromINI != null)
                        queue.Enqueue(objBackupInfoFromINI);

                    // This is set for every section, even one voBackInfo cannot parse, so any
                    // section at all makes the method return true.
                    boHaveTask = true;
                }

                string strShowQueue = "";
                // Builds one display line per queued item. A BuildItemInfo with a type other than
                // CloudBuild is labelled Tuning, and items of any other type add an empty line.
                foreach (object objQueue in queue)
                {
                    string strTemp = "";
                    if (objQueue is LineTestInfo)
                    {
                        strTemp = "LineTest: " + ((LineTestInfo)objQueue).strFTPFolderName;
                    }
                    else if (objQueue is BuildItemInfo)
                    {
                        if (((BuildItemInfo)objQueue).stuBuildType != BuildType.CloudBuild)
                            strTemp = "Tuning: ";
                        else
                            strTemp = "CloudBuild: ";

                        strTemp = strTemp + ((BuildItemInfo)objQueue).strPath;
                    }

                    strShowQueue = strShowQueue + strTemp + "\n";

                }
                mutex.ReleaseMutex();

                // The text is assigned after the mutex is released, so the UI update does not hold
                // the lock.
                vfUpdateTextAssign(strShowQueue, m_rtbQueue, true);
            }
            return boHaveTask;

        }

        //依不同的BuildType，取得任務INFO
        private object voBackInfo(string strSection)
        {
            // Returns a BuildItemInfo for the cloud-build and auto-tuning types, a LineTestInfo
            // for the line-test types, and null for a missing or unknown stuBuildType. Enum.Parse
            // is reached only for names produced by BuildType.ToString, so it does not fail on
            // them.
            object objBackupInfoFromINI = null;
            string[] strCloudBuild = { BuildType.CloudBuild.ToString(), BuildType.CloudBuild_Automobile.ToString(), BuildType.AutoTuning.ToString(), BuildType.AutoTuning_OneDragon.ToString() };
            string[] strLineTest = { BuildType.AutoLineTest.ToString(), BuildType.AutoLineTest_OnlyBuildCode.ToString() };

            string strBuildType = Global.Tool.IniReadValue(strSection, "stuBuildType", "", 2048, strTaskBackupIniPath);

            if (strCloudBuild.Contains(strBuildType))
            {
                objBackupInfoFromINI =
                    (m_fmServer.BuildItemInfo)
                    new m_fmServer.BuildItemInfo
                    {
                        strPath = Global.Tool.IniReadValue(strSection, "strPath", "", 2048, strTaskBackupIniPath),
                        stuBuildType = ((m_fmServer.BuildType)Enum.Parse(typeof(m_fmServer.BuildType), Global.Tool.IniReadValue(strSection, "stuBuildType", "", 2048, strTaskBackupIniPath))),
                        strUserFolder = Global.Tool.IniReadValue(strSection, "strUserFolder", "", 2048, strTaskBackupIniPath),
                        strAutoTuningFTP = Global.Tool.IniReadValue(strSection, "strAutoTuningFTP", "", 2048, strTaskBackupIniPath),
                        strFWVersion = Global.Tool.IniReadValue(strSection, "strFWVersion", "", 2048, strTaskBackupIniPath),
                        boAutoTunigForCustomer = Global.Tool.IniReadValue(strSection, "boAutoTunigForCustomer", 0, 2048, strTaskBackupIniPath) == 1,
                    };
            }
            else if (strLineTest.Contains(strBuildType))
            {
                objBackupInfoFromINI =
                    (AutoLineTest.LineTestInfo)
                    new AutoLineTest.LineTestInfo
                    {
                        strAccount = Global.Tool.IniReadValue(strSection, "strAccount", "", 2048, strTaskBackupIniPath),
                        strEndPoint = Global.Tool.IniReadValue(strSection, "strEndPoint", "", 2048, strTaskBackupIniPath),
                        strFTPFolderName = Global.Tool.IniReadValue(strSection, "strFTPFolderName", "", 2048, strTaskBackupIniPath),
                        strStatus = Global.Tool.IniReadValue(strSection, "strStatus", "", 2048, strTaskBackupIniPath),
                        strDPValue = Global.Tool.IniReadValue(strSection, "strDPValue", "", 2048, strTaskBackupIniPath),
                        strMPValue = Global.Tool.IniReadValue(strSection, "strMPValue", "", 2048, strTaskBackupIniPath),
                        strSVNPath = Global.Tool.IniReadValue(strSection, "strSVNPath", "", 2048, strTaskBackupIniPath),
                        strFWVer = Global.Tool.IniReadValue(strSection, "strFWVer", "", 2048, strTaskBackupIniPath),
                        strTimeTicks = Global.Tool.IniReadValue(strSection, "strTimeTicks", "", 2048, strTaskBackupIniPath),
                        buildType = (m_fmServer.BuildType)Enum.Parse(typeof(m_fmServer.BuildType), Global.Tool.IniReadValue(strSection, "stuBuildType", "", 2048, strTaskBackupIniPath)),
                    };
            }
            return objBackupInfoFromINI;
        }
        //備份dict表用
        private void vfGetBackupSameDic()
        {
            // Section names are the variable names of the three dictionaries. The index i decides
            // the target below, so this order must match the if/else chain.
            string[] strSectionName = { Global.Tool.GetVarName(() => dicCurrentSubBuild), Global.Tool.GetVarName(() => dicRuningSVNPath), Global.Tool.GetVarName(() => dicCheckSame) };

            for (int i = 0; i < strSectionName.Length; i++)
            {
                string strSection = strSectionName[i];
                List<string> lsKeys = Global.Tool.GetINI_SectionAllKeys(strSection, strSameDicBackupIniPath, Encoding.UTF8);
                foreach (string strKey in lsKeys)
                {
                    // Each key/value pair of a section is written back into its dictionary. An
                    // empty value is used when a key cannot be read.
                    string strBuildType = Global.Tool.IniReadValue(strSection, strKey, "", 2048, strSameDicBackupIniPath);

                    if (i == 0)
                        Global.Tool.vfSetDicValue(ref dicCurrentSubBuild, strKey, strBuildType);
                    else if (i == 1)
                        Global.Tool.vfSetDicValue(ref dicRuningSVNPath, strKey, strBuildType);
                    else
                        Global.Tool.vfSetDicValue(ref dicCheckSame, strKey, strBuildType);
                }


            }
        }
        //備份Item_INFO
        private void vfGetBackupBuildInfo()
        {
            // The same INI also holds one section per BuildInfo. Any section not named after the
            // three dictionaries is read as account, endpoint and file name and appended to
            // lsBuildInfo.
            List<string> lsBackupBuildInfoSD = Global.Tool.GetAllSectionNames(strSameDicBackupIniPath).ToList();
            string[] strDictionaryName = { Global.Tool.GetVarName(() => dicCurrentSubBuild), Global.Tool.GetVarName(() => dicRuningSVNPath), Global.Tool.GetVarName(() => dicCheckSame) };
            for (int i = 0; i < lsBackupBuildInfoSD.Count; i++)
            {
                if (!strDictionaryName.Contains(lsBackupBuildInfoSD[i]))
                {
                    BuildInfo bi = default(BuildInfo);
                    bi.strAccount = Global.Tool.IniReadValue(lsBackupBuildInfoSD[i], "strAccount", "", 2048, strSameDicBackupIniPath);
                    bi.strEndPoint = Global.Tool.IniReadValue(lsBackupBuildInfoSD[i], "strEndPoint", "", 2048, strSameDicBackupIniPath);
                    bi.strFileName = Global.Tool.IniReadValue(lsBackupBuildInfoSD[i], "strFileName", "", 2048, strSameDicBackupIniPath);

                    lsBuildInfo.Add(bi);
                }
            }
        }
        #endregion

        private void vfOTAMail()
        {
            // Receivers come from the OTAMail section of the mail backup INI. For example, entries
            // a and b give "a, b, ", and the trailing comma and space are trimmed to "a, b".
            List<string> lsOTAMailReceiver = vlsstrGetINISection("OTAMail", strMailBackUpPath);

            string strMailList = "";
            for (int i = 0; i < lsOTAMailReceiver.Count; i++)
            {
                strMailList = strMailList + lsOTAMailReceiver[i] + ", ";
            }

            if (strMailList != "")
            {
                strMailList = strMailList.Substring(0, strMailList.Length - 2);
            }
            else
            {
                // With no configured receivers, the fixed fallback list is used.
                strMailList = strMailList + "ota_admin1@mail.example, ota_admin2@mail.example";
            }

            MailMessage mailMessage = new MailMessage();
            mailMessage.From = new MailAddress("CloudBuildServerOTA@mail.example");
            // MailAddressCollection.Add accepts the whole comma-separated list in one call.
            mailMessage.To.Add(strMailList);
            mailMessage.Subject = "CloudBuildServerOTA升级完成";
            mailMessage.Body = "CloudBuildServer版本已升级至 : V" + Application.ProductVersion;
            mailMessage.IsBodyHtml = true;
            vfMailExchange(mailMessage);
        }

        /// <summary>
        /// Connects to the local TCP server with an empty IP list, the process id and the
        /// executable name. vfConnect is registered as the callback for a successful connection.
        /// </summary>
        private void vfConnectTCPServer()
        {
            NetProtocol transfer = new NetProtocol(true);
            List<string> IP = new List<string>();
            transfer.vfTCPConnect(IP, Process.GetCurrentProcess().Id.ToString(), Path.GetFileNameWithoutExtension(Assembly.GetEntryAssembly().Location), "");
            transfer.vfTCPConnectedTCallBack += new NetProtocol.TCPConnectedTCallBack(vfConnect);
        }

        private void vfConnect()
        {
            // The callback may come from a non-UI thread, so the click is marshalled through
            // Invoke. Checking Enabled means start-up must have finished first.
            this.Invoke(new Action(delegate
            {
                if (m_btSetting.Enabled)
                {
                    m_btSetting.PerformClick();
                }
            }));
        }

        /// <summary>
        /// Finds .bin and .ixbenix files next to the hex file with the same base name, ignoring case.
        /// Any that are missing are created in a per-account temp folder. Returns true only when
        /// both files exist at the end.
        /// </summary>
        public bool vbGetBinAndiliFilePath(string strAccount, string strHexFile, ref string strBinFile, ref string striliFile)
        {
            bool boFunctionResult = false;
            bool boHaveBin = false;
            bool boHaveili = false;

            string strOriginalFilePath = Path.GetDirectoryName(strHexFile);
            string strAccountFilePath = Application.StartupPath + "\\CloudBuildData\\HexTemp\\" + strAccount;
            // Only the hex file's own folder is searched, and not its subfolders.
            string[] strPathHexFolder = Directory.GetFiles(strOriginalFilePath);
            string strFileName = "";
            strBinFile = "";
            striliFile = "";

            // The account temp folder is emptied once per request by its caller, so the files of
            // each hex of one request stay until the request's mail.
            Directory.CreateDirectory(strAccountFilePath);
            foreach (string strFilePath in strPathHexFolder)
            {
                strFileName = Path.GetFileNameWithoutExtension(strFilePath);
                // The extension test uses Contains after upper-casing, so ".bin" and ".BIN" both
                // match, and so does any extension containing those letters.
                if (Path.GetExtension(strFilePath).ToUpper().Contains("bin".ToUpper()))
                {
                    if (strFileName.Equals(Path.GetFileNameWithoutExtension(strHexFile), StringComparison.OrdinalIgnoreCase))
                    {
                        boHaveBin = true;
                        strBinFile = strFilePath;
                    }
                }
                else if (Path.GetExtension(strFilePath).ToUpper().Contains("ixbenix".ToUpper()))
                {
                    if (strFileName.Equals(Path.GetFileNameWithoutExtension(strHexFile), StringComparison.OrdinalIgnoreCase))
                    {
                        boHaveili = true;
                        striliFile = strFilePath;
                    }
                }
                // The scan stops once both files are found. Otherwise the last match of each kind
                // wins.
                if (boHaveili)
                    if (boHaveBin) break;
            }
            if (!boHaveBin)
            {
                // With no .bin beside the hex, the hex file is copied byte for byte under a .bin
                // name into the account folder.
                strBinFile = strAccountFilePath + "\\" + Path.GetFileNameWithoutExtension(strHexFile) + ".bin";
                vfPrintLog("PreBin File Path:" + strBinFile);
                File.Copy(strHexFile, strBinFile, true);
            }
            if (!boHaveili)
            {
                striliFile = strAccountFilePath + "\\" + Path.GetFileNameWithoutExtension(strHexFile) + ".ixbenix";
                vfPrintLog("Preili File Path:" + striliFile);
                string strMSG = "";
                WelroVik.WelroVik_HexToIXBENIX.HexToIXBENIX.CHexToIXBENIX hexToIXBENIX = new WelroVik.WelroVik_HexToIXBENIX.HexToIXBENIX.CHexToIXBENIX();
                // The converter writes the .ixbenix into the account folder. Success is judged only by
                // the existence check below, not by strMSG.
                hexToIXBENIX.vfTransferFile(strHexFile, strAccountFilePath, ref strMSG, false);
                vfPrintLog("hexToIXBENIX. Convert MSG:" + strMSG);
            }
            if (File.Exists(strBinFile) && File.Exists(striliFile))
            {
                boFunctionResult = true;
            }
            return boFunctionResult;
        }

        /// <summary>
        /// Clears the shared work-error flag in NetProtocol.
        /// </summary>
        private void m_btnSetWork_Click(object sender, EventArgs e)
        {
            NetProtocol.boWorkError = false;
        }
    }
}
