/*
 * Runs the server side of the auto line test. It takes client commands 81 to 87 and 96: it queues
 * line test and build-only tasks, queues FW hex and DP/MP requests for two polling timers, and
 * answers tool versions and SVN path checks. vbBuildFW and vbOnlyBuildFW prepare common_config.h
 * and start the build through the main form, which also sets strMakeFileFolderPath. When make
 * ends, vbBuildCodePassFlow or vbOnlyBuildCodePassFlow picks the _FB hex from that folder's
 * output. The first renames, copies and commits it and mails the result; the second uploads it for
 * command 96. Both then end the task through mainFm.vfEndOfTask. The static m_fmServer.mutex,
 * mutexQuery and mutexGetCodeResult guard the queues and lists shared with the timer threads.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Timers;
using System.Windows.Forms;
using System.Text.RegularExpressions;
using System.IO;
using System.Threading;
using System.Net.Sockets;
using Ionic.Zip;


namespace TCPServer
{
    partial class AutoLineTest
    {
        /// <summary>
        /// The server form. All logging, socket replies, the task queue and the build itself go
        /// through it.
        /// </summary>
        m_fmServer mainFm = null;

        // Build-timeout watch: inTimeOutCount counts 1 s ticks of timerTimeOut up to inTimeOutMax;
        // inLineTestStep names the step a timeout reports (0 tuning, 1 CModel, 2 line test, 3 build, 4 SVN).
        private System.Timers.Timer timerTimeOut = new System.Timers.Timer();
        /// <summary>
        /// Both queue timers tick every second into timerGetFWHex_Tick and timerGetSvnDpMp_Tick,
        /// which take their work from quGetFWHex and quGetDpMp.
        /// </summary>
        private System.Timers.Timer timerGetFWHex = new System.Timers.Timer();
        private System.Timers.Timer timerGetSvnDpMp = new System.Timers.Timer();
        private int inTimeOutCount = 0;
        /// <summary>
        /// With 1 s ticks, 300 gives a build five minutes before the timeout fires.
        /// </summary>
        private int inTimeOutMax = 300;
        /// <summary>
        /// Starts at 99, a value that none of the listed steps uses.
        /// </summary>
        private int inLineTestStep = 99;

        // Requests of commands 83 (FW hex from SVN) and 84 (DP/MP values from SVN), served by the timers.
        private System.Collections.Queue quGetFWHex = new System.Collections.Queue();
        /// <summary>
        /// These are non-generic queues, so they hold plain objects: the foreach loops in the
        /// command handler cast them back to GetFWHexInfo and GetCodeInfo. The handler enqueues
        /// under mutexQuery.
        /// </summary>
        private System.Collections.Queue quGetDpMp = new System.Collections.Queue();
        // Code checked out by vbGetSVNCode, taken back by vfGetAndRemoveGetCodeResult (mutexGetCodeResult).
        private List<GetCodeResult> lsGetCodeResult = new List<GetCodeResult>();

        // Mail contents of the running task, and the tool versions answered by command 85.
        private Dictionary<string, string> dicMailInfo = new Dictionary<string, string>();
        /// <summary>
        /// Keyed by tool file name ("TPTestStudio.exe", "LineTuning.dll"). It is filled once by
        /// vfUpdateQueryVersion, and a missing tool maps to "".
        /// </summary>
        private Dictionary<string, string> dicQueryNameAndVersion = new Dictionary<string, string>();
        private List<string> lsMailFailAttchfiles = new List<string>();

        // The running task.
        private LineTestInfo lineTestInfoBuf = new LineTestInfo();
        /// <summary>
        /// Both pass flows clear these at the end of a task. strCurrentAccount also picks the
        /// account's AutoLineTestSetting.ini when the mail reads the project name.
        /// </summary>
        private string strCurrentAccount = "";
        private string strCurrentSVNPath = "";
        private string strApplicant = "";
        private string strUserName = "";
        /// <summary>
        /// Set by vbGetSVNCode to the account folder plus two SVN path pieces. vbBuildCodePassFlow
        /// asks vsSVNGetSVNVer for the revision of this folder.
        /// </summary>
        private string strCodePath = "";
        /// <summary>
        /// Path of the ini that vbBuildCodePassFlow writes the SVN revision into. vbBuildFW sets it
        /// from its strSVNINI argument.
        /// </summary>
        private string strIniSVNVer = "";
        private string strICType = "";
        /// <summary>
        /// Copied from the main form after vbSetAndesBuild. Its "output" subfolder is where the
        /// pass flows look for the _FB hex.
        /// </summary>
        private string strMakeFileFolderPath = "";
        private string strCommitRevision = "";
        /// <summary>
        /// Dotted versions, for example "1.2.10". vbGetSVNCode fills them only when a FW version
        /// was asked for. vbBuildCodePassFlow rewrites the _V0x tag of the hex name only when both
        /// are non-empty.
        /// </summary>
        private string strAutoTuningFinalFWVer = "";
        private string strAutoTuningFinalMPVer = "";
        private string strLineTestCheckReportPath = "";
        private string strLineTestConfigPath = "";
        /// <summary>
        /// Empty means the line test check passed. A non-empty value makes vbBuildFW skip the merge
        /// and commit, makes the pass flow skip the release note and the hex commit, and chooses
        /// the fail mail.
        /// </summary>
        private string strLineTestCheckErrorMsg = "";
        /// <summary>
        /// When set, the release note says only line tuning ran, and the check report is not
        /// attached to the mails.
        /// </summary>
        private bool boLineTuningOnly = false;
        /// <summary>
        /// When false, vbBuildCodePassFlow neither copies the hex into the SVN hex folder nor
        /// commits it.
        /// </summary>
        private bool boCommit = true;
        private bool boCreateCmodelExe = false;
        private bool boFinishRunCmodel = false;

        // Command 86 (build a new FW only): who asked, answered by command 96 when the build ends.
        private bool boBuildNewFWStart = false;
        private string strBuildNewFWAccount = "";
        private string strBuildNewFWEndPoint = "";

        /// <summary>
        /// The three timers are created disabled, ticking every second with AutoReset. Only the two
        /// queue timers are started here; timerTimeOut is switched by the build flows.
        /// </summary>
        public AutoLineTest(m_fmServer mainFm)
        {
            this.mainFm = mainFm;

            this.timerTimeOut.Enabled = false;
            this.timerTimeOut.Interval = 1000; //1000msec = 1sec
            this.timerTimeOut.Elapsed += new System.Timers.ElapsedEventHandler(this.timerTimeOut_Tick);
            this.timerTimeOut.AutoReset = true;

            this.timerGetFWHex.Enabled = false;
            this.timerGetFWHex.Interval = 1000; //1 sec
            this.timerGetFWHex.Elapsed += new System.Timers.ElapsedEventHandler(this.timerGetFWHex_Tick);
            this.timerGetFWHex.AutoReset = true;

            this.timerGetSvnDpMp.Enabled = false;
            this.timerGetSvnDpMp.Interval = 1000; //1 sec
            this.timerGetSvnDpMp.Elapsed += new System.Timers.ElapsedEventHandler(this.timerGetSvnDpMp_Tick);
            this.timerGetSvnDpMp.AutoReset = true;

            // Tool versions are read once, here. Command 85 answers from this cache, so a tool
            // replaced while the server runs is not seen until the next start.
            vfUpdateQueryVersion();

            // The queue timers poll for the whole life of the server; each tick stops and restarts its timer.
            timerGetFWHex.Enabled = true;
            timerGetSvnDpMp.Enabled = true;
        }

        /// <summary>
        /// Merges and commits the user's code, retrying, unless the line test check failed. It then
        /// switches the AUTO_BUILD flags and starts the build through mainFm.vbSetAndesBuild. True
        /// means the build was started; the pass/fail result arrives later as the tab-separated
        /// data that vbBuildCodePassFlow parses.
        /// </summary>
        private bool vbBuildFW(string strAccount, string strCodePath, string strSVNINI, ref string strErrorMessage)
        {
            // The shared static build counter is set back to 1 and the command box cleared before
            // every build.
            m_fmServer.inFWAutoBuildCount = 1;
            mainFm.vfUpdateTextAssign("", mainFm.m_rtbCommand, true);
            mainFm.vfUpdateTextAppendAutoLineTest("LineTestLog: LineTest LineTestBuild FW Flow Start\n", mainFm.m_rtbLog);

            string strBuildCodePath = strCodePath;
            int intSVNRetry;
            bool boSuccess;

            // Kept in a field because vbBuildCodePassFlow writes the committed SVN revision into
            // this ini after the build.
            strIniSVNVer = strSVNINI;

            //檢查ｆｗ路徑是否存在﹐不存在的話傳送ＦＷ　ｆａｉｌ的message 回client﹐然而不會去傳送ｆａｉｌｂａｃｋ mail
            if (strBuildCodePath.Equals(""))
            {
                mainFm.vfUpdateTextAppendAutoLineTest("LineTestLog: LineTest LineTestFWCodePath not Exists\n", mainFm.m_rtbLog);
                strErrorMessage = "FWCodePath not Exists\n";
                return false;
            }

            // A failed line test check still builds, but it uses the code as checked out, without
            // merging or committing.
            if (strLineTestCheckErrorMsg == "")
            {
                // The diff files of the folder two levels above the code path are backed up before
                // vfMergeCode changes it.
                mainFm.vfBackupSVNDiffFiles(strBuildCodePath + "\\..\\..");

                // At most 10 rounds of merge plus commit. After each failed commit the loop sleeps
                // 10 s, including the last one, so ten failures cost at least 100 s before
                // "SVNCommit Fail" is returned.
                intSVNRetry = 10;
                boSuccess = false;
                do
                {
                    mainFm.vfMergeCode(strBuildCodePath + "\\TDDI\\", strBuildCodePath + "\\..\\..");
                    boSuccess = vbSVNCommit(strBuildCodePath + "\\TDDI\\");
                    if (boSuccess == false)
                    {
                        vfPrintLog("SVNCommit Retry :" + intSVNRetry.ToString());
                        Thread.Sleep(10000);
                    }
                    intSVNRetry--;
                } while ((boSuccess != true) && (intSVNRetry > 0));

                if (boSuccess == false)
                {
                    mainFm.vfUpdateTextAppendAutoLineTest("LineTestLog: LineTest LineTestSVNCommit Fail\n", mainFm.m_rtbLog);
                    strErrorMessage = "SVNCommit Fail\n";
                    return false;
                }
            }

            // Fills strICType by ref; the IC type then chooses the build in vbSetAndesBuild.
            vsGetTEMPLATEPath(strBuildCodePath, ref strICType);

            vfPrintLog(strAccount + "-FWCodePath: " + strBuildCodePath);
            vfPrintLog(strAccount + "-SVNiniPath: " + strIniSVNVer);
            vfPrintLog(strAccount + "-ICType: " + strICType);

            mainFm.vfUpdateTextAppendAutoLineTest("LineTestLog: LineTest LineTestOpen AutoBuild\n", mainFm.m_rtbLog);
            // The build mode is chosen by editing the #define switches in this header before make
            // runs. A missing header skips the edit and the build still starts.
            string strCommonConfig = strBuildCodePath + @"\TDDI\FW\Product\common\common_config.h";
            if (File.Exists(strCommonConfig) == true)
            {
                StreamReader srReadFile = new StreamReader(strCommonConfig);
                string strConfigFile = srReadFile.ReadToEnd();
                srReadFile.Close();

                //先檢查AUTO_BUILD_FOR_SERVER是否為Debug狀態，如果為Debug狀態的話，則將AUTO_BUILD設為Release狀態
                Match m;
                // The pattern matches "#define", one whitespace, the name, spaces, "(" and an
                // optional space. Group 1 is that whole prefix, so a replacement keeps the
                // original spacing. Example: "#define AUTO_BUILD_FOR_SERVER  ( OFF" becomes
                // "#define AUTO_BUILD_FOR_SERVER  ( ON".
                m = Regex.Match(strConfigFile, @"(#define(\s)AUTO_BUILD_FOR_SERVER(\s)+\((|\s))");
                if (m.Success == true)
                {
                    m = Regex.Match(strConfigFile, @"(#define(\s)AUTO_BUILD_FOR_SERVER(\s)+\((|\s))(OFF)");
                    if (m.Success == true)
                    {
                        // string.Replace changes every occurrence of the matched text in the file,
                        // not only the first match.
                        strConfigFile = strConfigFile.Replace(m.Groups[0].ToString(), m.Groups[1].ToString() + "ON");
                    }
                    // AUTO_BUILD must be followed by whitespace, so this pattern never matches the
                    // AUTO_BUILD_FOR_SERVER line, where an underscore follows.
                    m = Regex.Match(strConfigFile, @"(#define(\s)AUTO_BUILD(\s)+\((|\s))(ON)");
                    if (m.Success == true)
                    {
                        strConfigFile = strConfigFile.Replace(m.Groups[0].ToString(), m.Groups[1].ToString() + "OFF");
                    }
                }
                else
                {
                    // Headers without the server switch get AUTO_BUILD itself turned ON.
                    m = Regex.Match(strConfigFile, @"(#define(\s)AUTO_BUILD(\s)+\((|\s))(OFF)");
                    if (m.Success == true)
                    {
                        strConfigFile = strConfigFile.Replace(m.Groups[0].ToString(), m.Groups[1].ToString() + "ON");
                    }
                }
                // The header is written back whole, even when none of the patterns matched.
                StreamWriter swWriteFile = new StreamWriter(strCommonConfig);
                swWriteFile.Write(strConfigFile);
                swWriteFile.Close();
            }
            string strMessage = "";
            // The main form's boFirstFail is set back to true before each build request.
            this.mainFm.boFirstFail = true;
            if (mainFm.vbSetAndesBuild(strICType, strBuildCodePath, strBuildCodePath + @"\TDDI\", false, ref strMessage) == false)
            {
                strErrorMessage = strMessage;
                return false;
            }

            // vbSetAndesBuild leaves the make folder on the main form. It is copied so the pass
            // flow can find the output after this method returns.
            strMakeFileFolderPath = this.mainFm.strMakeFileFolderPath;

            return true;
        }

        /// <summary>
        /// Every line that contains strKeyText is dropped and strInserText is written in its place;
        /// other lines are kept. Lines are rejoined with CRLF, and a final CRLF is always added. It
        /// returns false only when the file cannot be opened.
        /// </summary>
        private bool ModifyFileByInsert(string strModifyFile, string strKeyText, string strInserText)
        {
            StreamReader srReadFile = null;
            string strSaveBuf = string.Empty;
            string strReadLine = string.Empty;
            try
            {
                srReadFile = new StreamReader(strModifyFile);
            }
            catch (Exception ex)
            {
                this.vfPrintLog(ex.Message);
                mainFm.vfUpdateTextAppendAutoLineTest(ex.Message + "\n", mainFm.m_rtbLog);
                return false;
            }
            while ((strReadLine = srReadFile.ReadLine()) != null)
            {
                if (strReadLine.IndexOf(strKeyText) != -1)
                {
                    strSaveBuf = strSaveBuf + strInserText + "\r\n";
                }
                else
                {
                    strSaveBuf = strSaveBuf + strReadLine + "\r\n";
                }
            }
            srReadFile.Close();

            StreamWriter swWriteFile = new StreamWriter(strModifyFile, false);
            swWriteFile.Write(strSaveBuf);
            swWriteFile.Flush();
            swWriteFile.Close();

            return true;
        }
        /// <summary>
        /// Inside each line containing strKeyText, every occurrence of it becomes strReplaceText.
        /// Like the insert variant, the file is rewritten with CRLF endings, and it returns false
        /// only when the open fails.
        /// </summary>
        private bool ModifyFileByReplace(string strModifyFile, string strKeyText, string strReplaceText)
        {
            StreamReader srReadFile = null;
            string strSaveBuf = string.Empty;
            string strReadLine = string.Empty;
            try
            {
                srReadFile = new StreamReader(strModifyFile);
            }
            catch (Exception ex)
            {
                this.vfPrintLog(ex.Message);
                mainFm.vfUpdateTextAppendAutoLineTest(ex.Message + "\n", mainFm.m_rtbLog);
                return false;
            }
            while ((strReadLine = srReadFile.ReadLine()) != null)
            {
                if (strReadLine.IndexOf(strKeyText) != -1)
                {
                    strSaveBuf = strSaveBuf + strReadLine.Replace(strKeyText, strReplaceText) + "\r\n";
                }
                else
                {
                    strSaveBuf = strSaveBuf + strReadLine + "\r\n";
                }

            }
            srReadFile.Close();

            StreamWriter swWriteFile = new StreamWriter(strModifyFile, false);
            swWriteFile.Write(strSaveBuf);
            swWriteFile.Flush();
            swWriteFile.Close();

            return true;
        }

        /// <summary>
        /// Handles only command 96, the answer to a build-new-FW request. Without parameters it
        /// replies "IXBENIX,96,00,,END". Otherwise the first parameter (the hex name) is echoed, as
        /// in "IXBENIX,96,01,A_FB.hex,END".
        /// </summary>
        public void vfProtocolForAutoLineTestSuServerInfo(string strEndPoint, string strCommand, string[] strParameter)
        {
            if (strCommand == "96")
            {
                mainFm.vfUpdateTextAppend("AutoLine RecieveCMD:96\n", mainFm.m_rtbLog,true);
                string strReply = "IXBENIX,96,00,,END";
                if (strParameter.Length > 0)
                {
                    strReply = "IXBENIX,96,01," + strParameter[0] + ",END";
                }
                this.mainFm.vfSendMessage(strEndPoint, strReply);
            }
        }

        /// <summary>
        /// 通知使用者sever正在進行相同的svn路徑的task
        /// </summary>
        private void vfSVNPathSameMail(string strFTPFolderName, string strTask)
        {
            // The user's Mail.ini is downloaded from their FTP folder over the local
            // INISetting\Mail.ini, and vfSendMail is then given that file.
            string strFileType = Application.StartupPath + "\\INISetting\\Mail.ini";

            m_fmServer.ftp.File_DownLoad(@"AutoLineTest\" + strFTPFolderName + @"\" + "Mail.ini", strFileType);
            string strAutoLineTestSetting = Application.StartupPath + "\\INISetting\\" + "AutoLineTestSetting.ini";
            string strUserNamer = Global.Tool.IniReadValue("UserInfo", "UserName", "", 256, strAutoLineTestSetting);
            // strTask is the task type kept in dicRuningSVNPath, the part before '+', for example
            // "AutoLineTest".
            vfSendMail(strFileType, "AutoLineTest Fail", "<p>Hi " + strUserNamer + "!</p>" + "<p>Server " + strTask + " 正在执行此SVN路径 , 请稍后再次上传</p>", null);
        }

        /// <summary>
        /// 處裡AutoLineTest的相關指令
        /// </summary>
        public void vfProtocolForAutoLineTest(Socket socket, string strCommand, string[] strParameter, string strTimetick)
        {
            // Each command is answered on the same socket as "IXBENIX,<command>,<status>,...,END".
            // The caller's endpoint string is looked up in mainFm.lsSocketInfo to find the
            // logged-in account.
            string strReply;
            if (strCommand == "81")
            {
                // Holds only the status field: "00," for accepted, "01," when a sub-server cannot
                // start the task.
                strReply = "00,";
                // m_fmServer.mutex is static. It serializes changes to the task queue,
                // dicRuningSVNPath and lsBuildInfo with the rest of the server.
                m_fmServer.mutex.WaitOne();
                // This local hides the lsGetCodeResult-era field of the same name. An empty
                // strFTPFolderName after the block means nothing was queued, which is checked once
                // the mutex is released.
                LineTestInfo lineTestInfoBuf = new LineTestInfo();
                try
                {

                    lineTestInfoBuf.strFTPFolderName = "";

                    // The task is registered under the SVN path without its last piece. For
                    // example, "repo/prj/code/file" is keyed as "repo/prj/code".
                    string strSVNPath = strParameter[3].Remove(strParameter[3].LastIndexOf('/')).Trim();
                    // The main server lets only one task run per SVN folder. A duplicate is
                    // answered "00" all the same, but nothing is queued, and a background thread
                    // mails the user so the reply is not held up by FTP and mail. A sub-server
                    // skips this check.
                    if (m_fmServer.dicRuningSVNPath.ContainsKey(strSVNPath) && !mainFm.boSubServer)
                    {
                        ThreadStart threadWork = delegate { vfSVNPathSameMail(strParameter[0], m_fmServer.dicRuningSVNPath[strSVNPath].Split('+')[0]); };
                        new Thread(threadWork) { IsBackground = true }.Start();
                    }
                    else
                    {
                        // get the corresponding index within m_srSocket
                        int nIndex = mainFm.lsSocketInfo.FindIndex(
                             delegate (m_fmServer.SocketInfo x)
                             {
                                 return x.strEndPoint == socket.RemoteEndPoint.ToString();
                             }
                        );
                        if (nIndex != -1)
                        {
                            // Parameter order: 0 FTP folder, 1 DP value, 2 MP value, 3 SVN path, 4
                            // FW version, 5 time ticks; 6 is the account, used only on a
                            // sub-server.
                            lineTestInfoBuf = new LineTestInfo();
                            lineTestInfoBuf.strAccount = mainFm.lsSocketInfo[nIndex].strAccount;
                            lineTestInfoBuf.strEndPoint = socket.RemoteEndPoint.ToString();
                            lineTestInfoBuf.strFTPFolderName = strParameter[0];
                            lineTestInfoBuf.strDPValue = strParameter[1];
                            lineTestInfoBuf.strMPValue = strParameter[2];
                            lineTestInfoBuf.strSVNPath = strParameter[3];
                            lineTestInfoBuf.strFWVer = strParameter[4];
                            lineTestInfoBuf.strTimeTicks = strParameter[5];
                            lineTestInfoBuf.buildType = m_fmServer.BuildType.AutoLineTest;

                            // A sub-server runs the task at once instead of queueing it.
                            // vbRunThreadTask returning false is reported as busy ("01").
                            if (this.mainFm.boSubServer)
                            {
                                lineTestInfoBuf.strAccount = strParameter[6];
                                if (this.mainFm.vbRunThreadTask(lineTestInfoBuf) == false)
                                {
                                    //回應客戶端伺服器忙碌中
                                    strReply = "01,";
                                }
                            }
                            else
                            {
                                mainFm.queue.Enqueue(lineTestInfoBuf);

                                // The value has the form "AutoLineTest+<FTP folder>". Commands 81
                                // and 83 split it on '+' to name the running task to other users.
                                Global.Tool.vfSetDicValue(ref m_fmServer.dicRuningSVNPath, strSVNPath, "AutoLineTest+" + strParameter[0]);
                                mainFm.vfBackupSameDicInfo(m_fmServer.dicRuningSVNPath, Global.Tool.GetVarName(() => m_fmServer.dicRuningSVNPath));
                                this.vfPrintLog("dicRuningSVNPath Set " + strSVNPath);

                                // lsBuildInfo records which account and endpoint asked for this
                                // folder name; it is backed up together with the task.
                                m_fmServer.BuildInfo buildInfo = new m_fmServer.BuildInfo();
                                buildInfo.strAccount = mainFm.lsSocketInfo[nIndex].strAccount;
                                buildInfo.strEndPoint = socket.RemoteEndPoint.ToString();
                                buildInfo.strFileName = strParameter[0];
                                mainFm.lsBuildInfo.Add(buildInfo);
                                mainFm.vfBackupBuildInfo(buildInfo);
                            }

                            // The task is backed up on both kinds of server, whether it was queued
                            // or started.
                            mainFm.vfBackupTaskInfo(lineTestInfoBuf);
                        }
                    }
                }
                finally
                {
                    // A malformed request (too few fields, an SVN path without '/') throws to the
                    // caller, which answers FF; the mutex is let go all the same.
                    m_fmServer.mutex.ReleaseMutex();
                }
                // Only a task actually queued on the main server is shown in its queue box.
                if (lineTestInfoBuf.strFTPFolderName != "" && !mainFm.boSubServer)
                {
                    mainFm.vfUpdateTextAppendAutoLineTest("LineTest: " + lineTestInfoBuf.strFTPFolderName + "\n", mainFm.m_rtbQueue);
                }
                // For example "IXBENIX,81,00,END".
                strReply = "IXBENIX,81," + strReply + "END";
                //回應客戶端收到資料
                mainFm.vfSendMessage(socket.RemoteEndPoint.ToString(), strReply);
            }

            else if (strCommand == "83")
            {
                // Command 83 parameters: 0 the SVN path checked against running tasks, 1 and 2 the
                // paths handed to the hex export.
                strReply = "IXBENIX,83,00,END";
                vfPrintLog("CMD 83 In:" + strParameter[0]);

                // While a task runs on this path, the request is refused with "01" and the running
                // task's type. Otherwise it is queued and answered "00".
                if (!m_fmServer.dicRuningSVNPath.ContainsKey(strParameter[0]))
                {
                    vfPrintLog("CMD 83 In2:" + strParameter[0]);

                    string strInfo = "";
                    // mutexQuery keeps the enqueue apart from the timer thread that empties
                    // quGetFWHex.
                    mutexQuery.WaitOne();
                    int nIndex = mainFm.lsSocketInfo.FindIndex(
                        delegate (m_fmServer.SocketInfo x)
                        {
                            return x.strEndPoint == socket.RemoteEndPoint.ToString();
                        }
                    );

                    if (nIndex != -1)
                    {
                        AutoLineTest.GetFWHexInfo fwInfo = new AutoLineTest.GetFWHexInfo();
                        fwInfo.strAccount = mainFm.lsSocketInfo[nIndex].strAccount;
                        fwInfo.strSVNPath1 = strParameter[1];
                        fwInfo.strSVNPath2 = strParameter[2];
                        fwInfo.strEndPoint = socket.RemoteEndPoint.ToString();

                        strInfo += "Add quGetFWHex Account : " + fwInfo.strAccount + "\n";
                        strInfo += "Add quGetFWHex strSVNPath : " + strParameter[0] + "\n";
                        strInfo += "Add quGetFWHex strSVNPath1 : " + fwInfo.strSVNPath1 + "\n";
                        strInfo += "Add quGetFWHex strSVNPath2 : " + fwInfo.strSVNPath2 + "\n";
                        strInfo += "Add quGetFWHex strEndPoint : " + fwInfo.strEndPoint + "\n";

                        // The export and upload happen later, on a timerGetFWHex tick, not on the
                        // socket thread.
                        quGetFWHex.Enqueue(fwInfo);
                    }

                    mutexQuery.ReleaseMutex();
                    vfPrintLog(strInfo);

                    vfPrintLog("timerGetFWHexStatus : " + timerGetFWHex.Enabled.ToString());

                    // The query box is redrawn with the account of every waiting request, and
                    // DoEvents lets the form repaint before the reply.
                    mainFm.vfUpdateTextAssign("", mainFm.m_rtbQuery, true);
                    foreach (GetFWHexInfo info in this.quGetFWHex)
                    {
                        string strAccount = info.strAccount;
                        mainFm.vfUpdateTextAppendAutoLineTest(strAccount + "\n", mainFm.m_rtbQuery);
                    }
                    Application.DoEvents();
                }
                else
                {
                    strReply = "IXBENIX,83,01," + "当前SVN路径正在进行" + m_fmServer.dicRuningSVNPath[strParameter[0]].Split('+')[0] + ". 请稍后再试,END";
                }
                mainFm.vfSendMessage(socket.RemoteEndPoint.ToString(), strReply);
            }

            else if (strCommand == "84")
            {
                // Command 84 parameters: 0 SVN path, 1 time ticks. The request is served by
                // timerGetSvnDpMp.
                mutexQuery.WaitOne();
                int nIndex = mainFm.lsSocketInfo.FindIndex(
                 delegate (m_fmServer.SocketInfo x)
                 {
                     return x.strEndPoint == socket.RemoteEndPoint.ToString();
                 }
                );
                if (nIndex != -1)
                {
                    AutoLineTest.GetCodeInfo codeInfo = new AutoLineTest.GetCodeInfo();
                    codeInfo.strAccount = mainFm.lsSocketInfo[nIndex].strAccount;
                    codeInfo.strSVNPath = strParameter[0];
                    codeInfo.strEndPoint = socket.RemoteEndPoint.ToString();
                    codeInfo.strTimeTicks = strParameter[1];

                    this.quGetDpMp.Enqueue(codeInfo);
                }
                mutexQuery.ReleaseMutex();

                mainFm.vfUpdateTextAssign("", mainFm.m_rtbQuery, true);
                foreach (GetCodeInfo info in this.quGetDpMp)
                {
                    string strAccount = info.strAccount;
                    mainFm.vfUpdateTextAppendAutoLineTest(strAccount + "\n", mainFm.m_rtbQuery);
                }
                Application.DoEvents();

                // Always "00", even when the socket had no account and nothing was queued.
                strReply = "IXBENIX,84,00,END";
                mainFm.vfSendMessage(socket.RemoteEndPoint.ToString(), strReply);
            }

            else if (strCommand == "85")
            {
                // Command 85: parameter 0 is a tool name. An unknown name or a missing tool gives
                // an empty version, "IXBENIX,85,00,,END".
                vfPrintLog("Request " + strParameter[0] + " Version");
                mainFm.vfUpdateTextAssign("Request " + strParameter[0] + " Version", mainFm.m_rtbQuery, true);

                string strVersion = "";
                if (dicQueryNameAndVersion.ContainsKey(strParameter[0]))
                {
                    strVersion = dicQueryNameAndVersion[strParameter[0]];
                }

                Application.DoEvents();
                strReply = "IXBENIX,85,00," + strVersion + ",END";
                mainFm.vfSendMessage(socket.RemoteEndPoint.ToString(), strReply);
            }

            else if (strCommand == "86")
            {
                // Command 86 parameters: 0 SVN path, 1 time ticks, 2 FTP folder, 3 FW version, 4
                // account (sub-server only). Unlike 81, the SVN path is not checked against
                // running tasks.
                strReply = "00,";
                m_fmServer.mutex.WaitOne();
                int nIndex = mainFm.lsSocketInfo.FindIndex(
                     delegate (m_fmServer.SocketInfo x)
                     {
                         return x.strEndPoint == socket.RemoteEndPoint.ToString();
                     }
                 );
                if (nIndex != -1)
                {
                    LineTestInfo lineTestInfoBuf = new LineTestInfo();
                    lineTestInfoBuf.strAccount = mainFm.lsSocketInfo[nIndex].strAccount;
                    lineTestInfoBuf.strSVNPath = strParameter[0];
                    lineTestInfoBuf.strFTPFolderName = strParameter[2];
                    lineTestInfoBuf.strEndPoint = socket.RemoteEndPoint.ToString();
                    lineTestInfoBuf.strFWVer = strParameter[3];
                    lineTestInfoBuf.strTimeTicks = strParameter[1];
                    lineTestInfoBuf.buildType = m_fmServer.BuildType.AutoLineTest_OnlyBuildCode;

                    if (this.mainFm.boSubServer)
                    {
                        lineTestInfoBuf.strAccount = strParameter[4];
                    }
                    // The task enters the main queue on both kinds of server; a sub-server also
                    // starts it at once below.
                    mainFm.queue.Enqueue(lineTestInfoBuf);
                    mainFm.vfBackupTaskInfo(lineTestInfoBuf);
                    if (this.mainFm.boSubServer)
                    {
                        if (this.mainFm.vbRunThreadTask(lineTestInfoBuf) == false)
                        {
                            strReply = "01,";
                        }
                    }
                }
                m_fmServer.mutex.ReleaseMutex();

                Application.DoEvents();
                strReply = "IXBENIX,86" + "," + strReply + "END";
                mainFm.vfSendMessage(socket.RemoteEndPoint.ToString(), strReply);
                // Kept in one field for the command 96 reply at the end of the build, so a later
                // command 86 replaces the endpoint of an earlier one.
                strBuildNewFWEndPoint = socket.RemoteEndPoint.ToString();
            }

            else if (strCommand == "87")
            {
                // Command 87 always replies with status 01. The next field is "00" when
                // vbSVNPathCheck passes and its message otherwise, as in "IXBENIX,87,01,00,END".
                string strResult = "00,";
                string strSVNPathCehckResult = "";
                if (!mainFm.vbSVNPathCheck(strParameter[0], ref strSVNPathCehckResult))
                {
                    strResult = strSVNPathCehckResult + ",";
                }
                strReply = "IXBENIX,87,01," + strResult + "END";
                mainFm.vfSendMessage(socket.RemoteEndPoint.ToString(), strReply);
            }
        }

        /// <summary>
        /// Finishes a build-only task. strData is tab separated, and field 1 must read "Pass". It
        /// closes the build processes, looks for the _FB hex and, when a new-FW request is pending,
        /// uploads the hex and answers command 96. It always ends the task.
        /// </summary>
        public void vfOnlyBuildCodePassFlow(string strData)
        {
            bool boAddtoServerInfo = false;
            mainFm.vfProcessClose();
            mainFm.vfKillOccupyProcess();
            string strMessage = "";
            string strFileName = "";
            // pList[1] needs at least two tab-separated fields in strData.
            string[] pList = Regex.Split(strData, "\t");
            if (pList[1] == "Pass")
            {
                mainFm.vfUpdateTextAppendAutoLineTest("LineTestLog: LineTest LineTestBuild FW Flow Success\n\n", mainFm.m_rtbLog);
                string[] strFiles = System.IO.Directory.GetFiles(strMakeFileFolderPath + "\\output");
                for (int nLoop = 0; nLoop < strFiles.Length; nLoop++)
                {
                    // The match is case-insensitive. With several _FB hex files, the last one
                    // listed wins, and Directory.GetFiles does not promise any order.
                    if (strFiles[nLoop].ToUpper().Contains(("_FB.hex".ToUpper())))
                    {
                        strFileName = strFiles[nLoop];
                        this.vfPrintLog("HEX File:  " + strFileName + "\n");
                    }
                }
                // If no hex matched, strFileName is still "" and File.Exists("") is false, so the
                // flow reports a missing hex.
                if (File.Exists(strFileName) == false)
                {
                    mainFm.vfUpdateTextAppendAutoLineTest("LineTestLog: LineTest LineTestBuild FW Flow Fail: HEX File not Exists\n\n", mainFm.m_rtbLog);
                    strMessage = strMessage + "Build FW Flow Fail: HEX File not Exists\n";
                }
            }
            else
            {
                mainFm.vfUpdateTextAppendAutoLineTest("LineTestLog: LineTest LineTestBuild FW Flow Fail: Merge Fail\n\n", mainFm.m_rtbLog);
                strMessage = strMessage + "Build FW Flow Fail: Merge Fail\n";
            }

            this.vfPrintLog("BuildPass FailMessage:" + strMessage +
                "   isNewFWStart: " + boBuildNewFWStart + "\n");
            //2013/06/21 Modify to Support New FW Build
            if (boBuildNewFWStart == true)
            {
                // The flag is cleared before the upload, so each request gets one 96 answer,
                // success or failure.
                boBuildNewFWStart = false;
                if (strMessage == "")
                {
                    boAddtoServerInfo = true;
                    // The FTP folders AutoLineTest\account and its Hex subfolder are created
                    // before the upload.
                    m_fmServer.ftp.vbCreateDirectory(m_fmServer.ftp.PathTo_FTP_Stlye(@"AutoLineTest\" + strBuildNewFWAccount));
                    m_fmServer.ftp.vbCreateDirectory(m_fmServer.ftp.PathTo_FTP_Stlye(@"AutoLineTest\" + strBuildNewFWAccount + @"\Hex"));
                    m_fmServer.ftp.File_UpLoad(strFileName, m_fmServer.ftp.PathTo_FTP_Stlye(@"AutoLineTest\" + strBuildNewFWAccount + @"\Hex\" + Path.GetFileName(strFileName)));
                    vfSendBuildNewFWResult(true, strBuildNewFWEndPoint, Path.GetFileName(strFileName));
                }
                else
                {
                    vfSendBuildNewFWResult(false, strBuildNewFWEndPoint, "");
                }
            }

            // The timeout watch is stopped and counted back to 0. vfEndOfTask gets true in its
            // first argument only after a successful new-FW upload.
            strCurrentAccount = "";
            strCurrentSVNPath = "";
            inTimeOutCount = 0;
            timerTimeOut.Enabled = false;
            mainFm.vfEndOfTask(boAddtoServerInfo, true);
        }

        /// <summary>
        /// Finishes a full line test build. It picks the _FB hex and, when boCommit is set, copies
        /// it into the project's SVN hex folder under a stamped and versioned name, writes a
        /// release note and commits it. It then appends the SVN revision to the name and mails the
        /// result before ending the task.
        /// </summary>
        public void vfBuildCodePassFlow(string strData)
        {

            string strMessage = "";
            bool boAddtoServerInfo = false;
            mainFm.vfProcessClose();
            mainFm.vfKillOccupyProcess();
            DateTime date = DateTime.Now;
            string[] pList = Regex.Split(strData, "\t");
            string strRLNoteTaskID = "NA";
            string strHexReleaseNoteXmlName = "";
            string strFileName = "";
            if (pList[1] == "Pass")//paser from andes main Pass or Fail from
            {
                mainFm.vfUpdateTextAppendAutoLineTest("LineTestLog: LineTest LineTestBuild FW Flow Success\n\n", mainFm.m_rtbLog);
                string[] strFiles = System.IO.Directory.GetFiles(strMakeFileFolderPath + "\\output");
                for (int nLoop = 0; nLoop < strFiles.Length; nLoop++)
                {
                    if (strFiles[nLoop].ToUpper().Contains(("_FB.hex".ToUpper())))
                    {
                        strFileName = strFiles[nLoop];
                        this.vfPrintLog("HEX File:  " + strFileName + "\n");
                    }
                }
                if (File.Exists(strFileName) == false)
                {
                    mainFm.vfUpdateTextAppendAutoLineTest("LineTestLog: LineTest LineTestBuild FW Flow Fail: HEX File not Exists\n\n", mainFm.m_rtbLog);
                    strMessage = strMessage + "Build FW Flow Fail: HEX File not Exists\n";
                }
            }
            else
            {
                mainFm.vfUpdateTextAppendAutoLineTest("LineTestLog: LineTest LineTestBuild FW Flow Fail: Merge Fail\n\n", mainFm.m_rtbLog);
                strMessage = strMessage + "Build FW Flow Fail: Merge Fail\n";
            }

            // The stamp is year, month, day, hour and minute with two-digit padding. Month 3, day
            // 2 at 9:05 give the year followed by "03020905".
            string strLineTestBuiledHex = date.Year.ToString() + date.Month.ToString("D2") + date.Day.ToString("D2") +
                                           date.Hour.ToString("D2") + date.Minute.ToString("D2");
            if (boCommit == true && strMessage == "")
            {
                // Split on both separators (Mono's paths mix them); the root of an absolute path stays.
                List<string> strSplitCodeBank = this.strMakeFileFolderPath.Split(new char[] { '\\', '/' }).ToList();
                // The last three path pieces are dropped. For example, "D:\W\Code\Prj\Make\X" has
                // six pieces, and the first three give "D:\W\Code".
                string strHexFolderPath = string.Join(Path.DirectorySeparatorChar.ToString(), strSplitCodeBank.GetRange(0, strSplitCodeBank.Count - 3));
                // An empty result jumps straight to the mail. The copy, the release note, the
                // commit and the revision rename are then skipped, and the non-empty strMessage
                // sends the build fail mail.
                strHexFolderPath = vsFindHexFolder(strHexFolderPath);
                //test a empty hex path, abort hex release
                if (strHexFolderPath == "")
                {
                    strMessage = "Get Hex Path Faile";
                    goto END;
                }
                // The flow waits up to about 11 s for the build hex to be unlocked. The
                // post-decrement lets the body run with the counter at 10, 9, down to 0. The flow
                // then goes on whether or not the file is free.
                int nLockCountDown = 10;
                do
                {
                    Global.Tool.vfCancelableDelay_ms(1000);
                    this.mainFm.vfUpdateTextAppendAutoLineTest("LineTestLog: LineTest LineTest" + "\n\n" + "Check File Lock " + nLockCountDown + "\n\n" + strFileName, mainFm.m_rtbLog);

                    if (!IsFileLocked(strFileName))
                        break;

                } while (nLockCountDown-- > 0);

                // The name of the first .hex already in the hex folder is used as the template for
                // the new file name.
                string strMpFileName = Path.GetFileName(Directory.GetFiles(strHexFolderPath, "*.hex")[0]);
                strSplitCodeBank = strMpFileName.Split(new char[] { '\\' }, StringSplitOptions.RemoveEmptyEntries).ToList();
                // Group 1 is the text between "_MP_" and the extension, and it becomes
                // "AutoLineTest_" plus the stamp. For example,
                // "P_V0x01.0x02.0x03_AP_0x04_MP_old.hex" becomes
                // "P_V0x01.0x02.0x03_AP_0x04_MP_AutoLineTest_<stamp>.hex".
                Match m = Regex.Match(strSplitCodeBank[strSplitCodeBank.Count - 1], @"_MP_([\s\S]{0,}).hex|.HEX");
                if (m.Success == true)
                {
                    strSplitCodeBank[strSplitCodeBank.Count - 1] = strSplitCodeBank[strSplitCodeBank.Count - 1].Replace(m.Groups[1].ToString(), "AutoLineTest_" + strLineTestBuiledHex);
                    strHexFolderPath = strHexFolderPath + "\\" + string.Join("\\", strSplitCodeBank.ToArray());
                }
                else
                {
                    // Without the "_MP_" pattern, the file is simply named "AutoLineTest_" plus
                    // the stamp plus ".hex".
                    strHexFolderPath = strHexFolderPath + "\\" + "AutoLineTest_" + strLineTestBuiledHex + ".hex";
                }

                // The pattern matches a version tag: "_V0x" and three two-digit hex fields, then
                // "_AP_0x" and one more before "_MP".
                string strFWPattern = @"(_V0x([0-9a-fA-F,]{2})\.0x([0-9a-fA-F,]{2})\.0x([0-9a-fA-F,]{2})_AP_0x([0-9a-fA-F,]{2})_MP)";
                Match mFWVer = Regex.Match(strHexFolderPath, strFWPattern);
                if (mFWVer.Success == true && !strAutoTuningFinalFWVer.Equals("") && !strAutoTuningFinalMPVer.Equals(""))
                {
                    // With FW "1.2.10" and MP "0.0.5", the new tag is
                    // "_V0x01.0x02.0x0A_AP_0x05_MP". Only the third MP field is used, so each
                    // version needs at least three dotted integers.
                    int[] intFW = Array.ConvertAll(strAutoTuningFinalFWVer.Split('.'), s => Convert.ToInt32(s));
                    int[] intMP = Array.ConvertAll(strAutoTuningFinalMPVer.Split('.'), s => Convert.ToInt32(s));

                    string NewFW = "_V0x" + intFW[0].ToString("X2") + ".0x" + intFW[1].ToString("X2") + ".0x" + intFW[2].ToString("X2") + "_AP_0x" + intMP[2].ToString("X2") + "_MP";
                    strHexFolderPath = strHexFolderPath.Replace(mFWVer.Groups[0].ToString(), NewFW);
                }

                // From here on, strFileName names the copy in the SVN hex folder, which is what
                // gets the revision suffix and is attached to the mail.
                CopyTheFile(strFileName, strHexFolderPath);
                strFileName = strHexFolderPath;
                //test skip lineTest result, then does not generate report
                if (strLineTestCheckErrorMsg == "")
                {
                    strMakeFileFolderPath.Remove(strMakeFileFolderPath.Length - 5);
                    // The release note goes beside the hex and shares its name. Its returned path
                    // is attached to the mail.
                    if (boLineTuningOnly == true)
                    {
                        string strReleaseNote = "Auto Line Test Version, Only Line Tuning.";
                        strHexReleaseNoteXmlName = vsWriteHexReleaseNoteExcel(Path.GetDirectoryName(strHexFolderPath), strReleaseNote, Path.GetFileNameWithoutExtension(strHexFolderPath));
                    }
                    else
                    {
                        string strReleaseNote = "Auto Line Test Version, Line Test Pass Item: \n";
                        vfPrintLog(strReleaseNote);
                        string path = System.Windows.Forms.Application.StartupPath + "\\Data\\LineTestCheck\\CheckResult.ini";
                        vfPrintLog(path);
                        // When AllItem is 1, every other key of ItemResult is listed as a passed
                        // item. Keys AllItem, Short and Open add "1: Short" and "2: Open".
                        if (Global.Tool.IniReadValue("ItemResult", "AllItem", 0, 256, path) == 1)
                        {
                            List<string> strListitem = Global.Tool.GetINI_SectionAllKeys("ItemResult", path, Encoding.UTF8).FindAll(x => x != "AllItem");
                            for (int i = 0; i < strListitem.Count; i++)
                            {
                                vfPrintLog(strListitem[i]);
                                strReleaseNote += (i + 1).ToString() + ": " + strListitem[i] + "\n";
                            }
                        }
                        strHexReleaseNoteXmlName = vsWriteHexReleaseNoteExcel(Path.GetDirectoryName(strHexFolderPath), strReleaseNote, Path.GetFileNameWithoutExtension(strHexFolderPath));
                    }
                    // The make folder is deleted, the hex folder is committed, and the field
                    // lineTestInfoBuf is replaced with an empty task.
                    DeleteAllDirectory(strMakeFileFolderPath);
                    vfSVNCommit_Hex(Path.GetDirectoryName(strHexFolderPath));
                    lineTestInfoBuf = new LineTestInfo();
                }
            }
            // This step also runs when boCommit is false, but not after the jump for a missing hex
            // folder. The revision is written into the SVN ini first, and "0" means no revision,
            // which leaves the file name as it is.
            string strSVNVer = vsSVNGetSVNVer(strCodePath);
            string strFileContaineSVNVer = "";
            Global.Tool.IniWriteValue("SVN", "Version", strSVNVer, strIniSVNVer);
            if (strSVNVer != "0")
            {
                strRLNoteTaskID = strSVNVer;
                // For stamp S and revision 1234, "..._AutoLineTest_S.hex" is copied to
                // "..._AutoLineTest_S_SVN1234.hex", and the mail attaches the new copy.
                strSVNVer = strLineTestBuiledHex + "_SVN" + strSVNVer + ".hex";
                strFileContaineSVNVer = strFileName.Replace(strLineTestBuiledHex + ".hex", strSVNVer);
                CopyTheFile(strFileName, strFileContaineSVNVer);
                strFileName = strFileContaineSVNVer;
            }
        END:
            if (m_fmServer.boEnableMail == true)
            {
                if (strMessage == "" && strLineTestCheckErrorMsg == "")
                {
                    List<string> strLinkData;
                    string strMailData;
                    mainFm.vfUpdateTextAppendAutoLineTest("LineTestLog: LineTest LineTestSend Mail\n", mainFm.m_rtbLog);
                    string strItem = vsGetLineTestItem();
                    // The body is an HTML greeting and a one-row table of account, project name,
                    // SVN revision and test items, followed by the main form's notice text.
                    strMailData = string.Format(@"<p>Hi {0},</p>", strUserName) + "<p>AutoLineTest Complete, Hex and report as attached!</p>" + "<p>Line Test Info:</p>" +
                                          " <table border=" + 2 + " cellpadding=" + 2 + " cellspacing=" + 2 + " width = " + 300 + ">" + "<tr bgcolor='#2DA648'>";
                    strMailData += "<td><b> User ID </b></td>" + "<td><b> 專案名稱 </b></td>" + "<td><b> SVN 版本號 </b></td>" + "<td><b> 測項 </b></td>";
                    strMailData += "</tr>";

                    // The project name comes from the account's AutoLineTestSetting.ini, which
                    // vbDownloadFTPFiles placed under Data\FTPData, with a fixed default name.
                    string strPrjectName = Global.Tool.IniReadValue("MainUI", "m_txtProjectName", "未命名專案", 256, Application.StartupPath + @"\Data\FTPData\" + strCurrentAccount + @"\AutoLineTestSetting.ini");
                    strMailData += "<tr>" + "<td> " + strCurrentAccount + " </td>" + "<td> " + strPrjectName + " </td>" 
                                        + "<td> " + strRLNoteTaskID + " </td>" + "<td> " + strItem + " </td>";
                    strMailData += "</tr>";
                    strMailData += "</table>";
                    strMailData += mainFm.vsNotice(false, "", "");
                    strLinkData = new List<string>();
                    strLinkData.Add(strFileName);
                    if (!strLineTestConfigPath.Equals(""))
                    {
                        strLinkData.Add(strLineTestConfigPath);
                    }
                    if (strLineTestCheckReportPath != "" && boLineTuningOnly == false)
                    {
                        strLinkData.Add(strLineTestCheckReportPath);
                    }
                    if (!strHexReleaseNoteXmlName.Equals(""))
                    {
                        strLinkData.Add(strHexReleaseNoteXmlName);
                    }

                    // Only this branch marks the task as added to the server info. With mail
                    // disabled, vfEndOfTask gets false even after a good build.
                    boAddtoServerInfo = true;
                    vfSendMail(strMailPath, "AutoLineTest Complete", strMailData, strLinkData);
                }
                else if (strMessage != "")
                {
                    // The build-failure mail carries the error text and no attachments.
                    vfSendMail(strMailPath, "AutoLineTest Build Firmware Fail", string.Format(@"<p>Hi {0},</p>", strUserName) + "<p>Fail原因如下:</p><p>Error Message：" + strMessage + "</p>", null);
                }
                else if (strLineTestCheckErrorMsg != "")
                {
                    // A failed line test check still mails the built hex, the config and the
                    // release note; the check report is attached only when the task did more than
                    // tuning.
                    List<string> strLinkData = new List<string>(); ;
                    strLinkData.Add(strFileName);
                    if (!strLineTestConfigPath.Equals(""))
                    {
                        strLinkData.Add(strLineTestConfigPath);
                    }
                    if (strLineTestCheckReportPath != "" && boLineTuningOnly == false)
                    {
                        strLinkData.Add(strLineTestCheckReportPath);
                    }
                    if (!strHexReleaseNoteXmlName.Equals(""))
                    {
                        strLinkData.Add(strHexReleaseNoteXmlName);
                    }
                    vfSendMail(strMailPath, "AutoLineTest Fail", string.Format(@"<p>Hi {0},</p>", strUserName) + "<p>Hex and report as attached!</p>" + "<p>Fail原因如下:</p><p>Error Message：" + strLineTestCheckErrorMsg + "</p>", strLinkData);
                }
            }

            // This is the same reset as in the build-only flow. It runs on every path, including
            // the jump to END.
            strCurrentAccount = "";
            strCurrentSVNPath = "";
            inTimeOutCount = 0;
            timerTimeOut.Enabled = false;
            mainFm.vfEndOfTask(boAddtoServerInfo, true);
        }

        /// <summary>
        /// Builds the FW of a checked-out code folder (the folder holding TDDI) without merging or
        /// committing it, as command 86 asks; vfOnlyBuildCodePassFlow takes the hex when make ends.
        /// </summary>
        private bool vbOnlyBuildFW(string strAccount, string strCodePath, ref string strErrorMessage)
        {
            m_fmServer.inFWAutoBuildCount = 1;
            mainFm.vfUpdateTextAssign("", mainFm.m_rtbCommand, true);
            mainFm.vfUpdateTextAppendAutoLineTest("LineTestLog: LineTest LineTestOnly Build FW Flow Start\n", mainFm.m_rtbLog);
            // An empty code path fails before any file is touched.
            if (strCodePath.Equals(""))
            {
                strErrorMessage = "FWCodePath not Exists\n";
                return false;
            }
            // The IC type found here is what vbSetAndesBuild uses to choose the build.
            vsGetTEMPLATEPath(strCodePath, ref strICType);
            vfPrintLog(strAccount + "-FWCodePath: " + strCodePath);
            vfPrintLog(strAccount + "-ICType: " + strICType);

            // The same AUTO_BUILD switch as vbBuildFW: AUTO_BUILD_FOR_SERVER ON and AUTO_BUILD OFF where
            // the first exists, else AUTO_BUILD ON.
            string strCommonConfig = strCodePath + @"\TDDI\FW\Product\common\common_config.h";
            if (File.Exists(strCommonConfig))
            {
                string strConfigFile = File.ReadAllText(strCommonConfig);
                // These patterns are the same as in vbBuildFW. Group 1 ("#define", spaces, "(", an
                // optional space) is written back through ${1}, so only the ON/OFF word changes.
                // Regex.Replace changes every matching line.
                if (Regex.IsMatch(strConfigFile, @"#define\sAUTO_BUILD_FOR_SERVER\s+\(\s?"))
                {
                    strConfigFile = Regex.Replace(strConfigFile, @"(#define\sAUTO_BUILD_FOR_SERVER\s+\(\s?)OFF", "${1}ON");
                    strConfigFile = Regex.Replace(strConfigFile, @"(#define\sAUTO_BUILD\s+\(\s?)ON", "${1}OFF");
                }
                else
                {
                    strConfigFile = Regex.Replace(strConfigFile, @"(#define\sAUTO_BUILD\s+\(\s?)OFF", "${1}ON");
                }
                // Written back whole, even when no pattern matched.
                File.WriteAllText(strCommonConfig, strConfigFile);
            }
            string strMessage = "";
            this.mainFm.boFirstFail = true;
            if (mainFm.vbSetAndesBuild(strICType, strCodePath, strCodePath + @"\TDDI\", false, ref strMessage) == false)
            {
                strErrorMessage = strMessage;
                return false;
            }
            // Saved so vfOnlyBuildCodePassFlow finds the output folder of this build.
            strMakeFileFolderPath = this.mainFm.strMakeFileFolderPath;
            return true;
        }

        /// <summary>
        /// Checks out the folder above strSVNPath (revision inVer, 0 = head) into
        /// SVNFWCode\account\..., sets the FW version asked for (unless "-1,-1") and keeps the result
        /// under account and time ticks for vfGetAndRemoveGetCodeResult.
        /// </summary>
        private bool vbGetSVNCode(string strSVNPath, int inVer, string strAccount, string strFWVer, string strTimeTicks, ref string strErrorMsg)
        {
            // Each account gets its own checkout root under SVNFWCode, with SVNVer.ini kept beside
            // its code.
            string strAccountFolder = Application.StartupPath + "\\SVNFWCode\\" + strAccount + "\\";
            string[] temps = strSVNPath.Split('/');
            // The two SVN path pieces before the last one become the local folder. "a/b/c/d/e"
            // splits into five pieces, and GetRange(2, 2) gives account\c\d. The path needs at
            // least three pieces.
            strCodePath = strAccountFolder + String.Join("\\", temps.ToList().GetRange(temps.Length - 3, 2).ToArray());
            // One host in the URL is swapped for another before checkout.
            strSVNPath = strSVNPath.Replace("192.168.1.248", "svnhost.example");
            // The last piece is dropped, so the folder that holds the named item is checked out.
            strSVNPath = strSVNPath.Remove(strSVNPath.LastIndexOf('/'));

            mainFm.vfUpdateTextAppend("SVN Delete All Data" + "\n", mainFm.m_rtbLog);
            // A code path that would leave SVNFWCode, for example through an account name with
            // "..", is refused before anything is deleted.
            if (!vbIsPathUnderFolder(strCodePath, Application.StartupPath + "\\SVNFWCode\\"))
            {
                strErrorMsg = "Invalid Account or SVN Path";
                return false;
            }
            // The target folder is emptied and recreated, so each checkout starts from nothing.
            if (!vbCreateAfterDeleteFolder(strCodePath))
            {
                strErrorMsg = "SVN Delete All Data Failed";
                return false;
            }
            mainFm.vfUpdateTextAppend("SVN Folder CheckOut" + "\n", mainFm.m_rtbLog);
            if (!vbSVNCheckOut(strSVNPath, strCodePath, inVer))
            {
                strErrorMsg = "DownLoad SVN Code Fail";
                return false;
            }
            // Only the first TDDI folder found is used.
            List<string> TDDI_FolderList = mainFm.DirSearch(strCodePath, "TDDI");
            if (TDDI_FolderList.Count == 0)
            {
                strErrorMsg = "SVN Path Error , Not Exist TDDI Folder";
                return false;
            }
            // Removing the last five characters ("\TDDI") leaves the folder above it. For example,
            // "X\prj\TDDI" becomes "X\prj", the path the build methods expect.
            string strPath = TDDI_FolderList[0].Remove(TDDI_FolderList[0].Length - 5);

            strAutoTuningFinalFWVer = "";
            strAutoTuningFinalMPVer = "";
            // "-1,-1" means keep the version that is in the code. Otherwise the version is written
            // into the template, and both versions are read back for the hex name.
            if (!strFWVer.Equals("-1,-1"))
            {
                string strIC = "";
                string strTemplatePath = mainFm.vsGetTEMPLATEPath(strPath, ref strIC);
                mainFm.vfSetCodeFWVersion(strTemplatePath, strFWVer);
                strAutoTuningFinalFWVer = mainFm.vsGetCodeFWVersion(strTemplatePath, false, strPath + "\\TDDI\\FW\\Product\\common");
                strAutoTuningFinalMPVer = mainFm.vsGetCodeFWVersion(strTemplatePath, true, strPath + "\\TDDI\\FW\\Product\\common");
            }

            GetCodeResult getCodeResult = new GetCodeResult();
            getCodeResult.strAccount = strAccount;
            getCodeResult.strSVNPath = strSVNPath;
            getCodeResult.strSVNLocalCheckoutPath = strPath;
            getCodeResult.strSVNiniPath = strAccountFolder + "SVNVer.ini";
            getCodeResult.strTimeTicks = strTimeTicks;
            // The result list is shared with other threads that read it through
            // vfGetAndRemoveGetCodeResult, so it is changed only under mutexGetCodeResult.
            mutexGetCodeResult.WaitOne();
            lsGetCodeResult.Add(getCodeResult);
            mutexGetCodeResult.ReleaseMutex();
            mainFm.vfUpdateTextAppend("SVN Folder CheckOut Finish" + "\n", mainFm.m_rtbLog);
            return true;
        }

        /// <summary>
        /// Gives the code folder (holding TDDI) and the SVN version ini that vbGetSVNCode kept for
        /// this account and time ticks, and forgets them; the refs stay as they are when none is kept.
        /// </summary>
        private void vfGetAndRemoveGetCodeResult(string strAccount, string strTimeTicks, ref string strCodePath, ref string strCodeLocalPath)
        {
            mutexGetCodeResult.WaitOne();
            // Account and time ticks together pick the result. If two match, the first added is
            // returned and removed.
            int nIndex = lsGetCodeResult.FindIndex(x => x.strAccount == strAccount && x.strTimeTicks == strTimeTicks);
            if (nIndex != -1)
            {
                strCodePath = lsGetCodeResult[nIndex].strSVNLocalCheckoutPath;
                strCodeLocalPath = lsGetCodeResult[nIndex].strSVNiniPath;
                lsGetCodeResult.RemoveAt(nIndex);
            }
            mutexGetCodeResult.ReleaseMutex();
        }

        /// <summary>
        /// Downloads the files the user uploaded to the FTP folder AutoLineTest\strFTPFolderName
        /// (settings, CModel inputs, line test config) into a fresh Data\FTPData\account folder.
        /// </summary>
        private bool vbDownloadFTPFiles(string strAccount, string strFTPFolderName)
        {
            string strLocalPath = Application.StartupPath + "\\Data\\FTPData\\" + strAccount;
            mainFm.vfUpdateTextAppendAutoLineTest("LineTestLog: LineTest LineTestDownload FTP Files\n", mainFm.m_rtbLog);
            // The path check runs first, and because of the short circuit nothing is deleted for a
            // path outside Data\FTPData.
            if (!vbIsPathUnderFolder(strLocalPath, Application.StartupPath + "\\Data\\FTPData\\") || !vbCreateAfterDeleteFolder(strLocalPath))
            {
                return false;
            }
            // Everything in the user's FTP folder is downloaded. A failure is logged with the FTP
            // error text and returned as false.
            bool boResult = m_fmServer.ftp.vbDirDownLoad(m_fmServer.ftp.PathTo_FTP_Stlye(@"AutoLineTest\" + strFTPFolderName + @"\"), strLocalPath);
            if (!boResult)
            {
                vfPrintLog("Download FTP Files Fail: " + m_fmServer.ftp.strErrorMessage);
            }
            return boResult;
        }

        /// <summary>
        /// Reads the versions of the line test tools (keys as command 85 asks for them; "" when a
        /// tool is missing).
        /// </summary>
        private void vfUpdateQueryVersion()
        {
            Dictionary<string, string> dicToolPath = new Dictionary<string, string>();
            dicToolPath.Add("TPTestStudio.exe", Application.StartupPath + "\\TPTestStudio\\TP Test Studio.exe");
            dicToolPath.Add("LineTuning.dll", Application.StartupPath + "\\TPTestStudio\\LineTest\\LineTuning.dll");
            foreach (string strName in dicToolPath.Keys)
            {
                string strVersion = "";
                if (File.Exists(dicToolPath[strName]))
                {
                    // FileVersion can be null for a file without version info; it is stored as "".
                    strVersion = System.Diagnostics.FileVersionInfo.GetVersionInfo(dicToolPath[strName]).FileVersion ?? "";
                }
                // This overwrites any earlier entry, so calling it again refreshes the cache.
                Global.Tool.vfSetDicValue(ref dicQueryNameAndVersion, strName, strVersion);
            }
        }

        /// <summary>
        /// Command 83: exports the SVN paths (strSVNPath1 holds two, split by ';'; empty ones are
        /// skipped), uploads every hex found to the FTP folder AutoLineTest\account\Hex and gives
        /// their names, comma separated, in strMessage (else the error).
        /// </summary>
        private bool vbUploadFWHexToFTP(string strSVNPath1, string strSVNPath2, string strAccount, ref string strMessage)
        {
            string strLocalPath = Application.StartupPath + "\\SVNFWHex\\" + strAccount;
            // The account's export folder is emptied first, so only hex files from this request
            // get uploaded.
            if (!vbIsPathUnderFolder(strLocalPath, Application.StartupPath + "\\SVNFWHex\\") || !vbCreateAfterDeleteFolder(strLocalPath))
            {
                strMessage = "Invalid Account or Local Folder";
                return false;
            }
            // "a;b" plus strSVNPath2 give three exports. Blank entries, such as an empty
            // strSVNPath2, are skipped. The first failing export stops the whole upload.
            List<string> lsSVNPath = strSVNPath1.Split(';').ToList();
            lsSVNPath.Add(strSVNPath2);
            foreach (string strSVNPath in lsSVNPath)
            {
                if (strSVNPath.Trim() != "" && !vbSVNExport(strSVNPath.Trim(), strLocalPath))
                {
                    strMessage = "SVN Export Fail: " + strSVNPath;
                    return false;
                }
            }
            List<string> lsHexName = new List<string>();
            m_fmServer.ftp.vbCreateDirectory(m_fmServer.ftp.PathTo_FTP_Stlye(@"AutoLineTest\" + strAccount));
            m_fmServer.ftp.vbCreateDirectory(m_fmServer.ftp.PathTo_FTP_Stlye(@"AutoLineTest\" + strAccount + @"\Hex"));
            // Hex files in all subfolders are uploaded flat into one Hex folder, under their file
            // names.
            foreach (string strHexFile in Directory.GetFiles(strLocalPath, "*.hex", SearchOption.AllDirectories))
            {
                string strHexName = Path.GetFileName(strHexFile);
                if (!m_fmServer.ftp.File_UpLoad(strHexFile, m_fmServer.ftp.PathTo_FTP_Stlye(@"AutoLineTest\" + strAccount + @"\Hex\" + strHexName)))
                {
                    strMessage = "Upload Hex Fail: " + strHexName;
                    return false;
                }
                lsHexName.Add(strHexName);
            }
            // Finding no hex at all counts as failure, even when every export succeeded.
            if (lsHexName.Count == 0)
            {
                strMessage = "No Hex File";
                return false;
            }
            // For example "A.hex,B.hex"; this is the text the requester receives.
            strMessage = String.Join(",", lsHexName.ToArray());
            return true;
        }

        /// <summary>
        /// Exports one file of SVN (strSVNFileUrl) into strLocalPath, emptied first when
        /// boNewFolder is set; true when the file is there.
        /// </summary>
        private bool vbGetSVNDPMPFile(string strSVNFileUrl, string strLocalPath, bool boNewFolder)
        {
            // Without boNewFolder, files from earlier exports stay in the folder.
            if (boNewFolder && !vbCreateAfterDeleteFolder(strLocalPath))
            {
                return false;
            }
            // Success needs both the export and the file itself. For example, ".../cfg/MP.ini"
            // must end up as strLocalPath\MP.ini.
            return vbSVNExport(strSVNFileUrl, strLocalPath) && File.Exists(strLocalPath + "\\" + strSVNFileUrl.Substring(strSVNFileUrl.LastIndexOf('/') + 1));
        }
    }
}
