/*
 * Dispatches commands that clients send over TCP sockets to per-group handlers: cloud build
 * (02–20), auto tuning (30–40) and main/sub server coordination (101–114). A small set of SVN and
 * Git helpers rename or delete projects. Most handlers reply with a comma-separated message of the
 * form "IXBENIX,<code>,<fields>,<timetick>,END", sent through vfSendMessage to the socket's remote
 * endpoint. The handlers share the work queues, lsBuildInfo, lsSocketInfo and dicRuningSVNPath,
 * guarded by mutex or mutexQuery. When boSubServer is set, build and tuning tasks start at once
 * through vbRunThreadTask instead of being queued and recorded.
 */
using System;
using System.Linq;
using System.Text;
using System.Collections;
using System.Collections.Generic;
using System.Threading;
using System.Timers;
using System.Windows.Forms;
using System.Net.Sockets;
using System.IO;
using SharpSvn;
using Newtonsoft.Json;
using System.Net.Http;

using Ionic.Zip;

namespace TCPServer
{
    public partial class m_fmServer : Form
    {

        #region TCPServer protocol
        #region Common CMD
        /// <summary>
        /// 依照送來的 command 去執行相對應的動作
        /// </summary>
        /// <param name="socket">ClinetSocket</param>
        /// <param name="strCommand">指令(ex: 20, 30)</param>
        /// <param name="strParameter">帶的參數</param>
        private void vfProtocolForCloudBuild(System.Net.Sockets.Socket socket, string strCommand, string[] strParameter, string strTimetick)
        {
            // Command 02 takes no action and sends no reply.
            if (strCommand == "02")    // 02:Log
            {
                return;
            }
            else if (strCommand == "03") //  03:Check Alive , 
            {
                // The reply echoes the caller's timetick with status 00, so the client can match
                // the answer to its request.
                string strRACK = "IXBENIX,03,00," + strTimetick + ",END";
                vfSendMessage(socket.RemoteEndPoint.ToString(), strRACK);
            }
            else if (strCommand == "04")   //  04:資料庫數字統計
            {
                // mutexQuery guards the shared query queues against other handlers that enqueue
                // into them concurrently.
                mutexQuery.WaitOne();

                QueryInfo qi = new QueryInfo();
                // Parameter order is [0] path and [1] account; a message with fewer than two
                // parameters throws IndexOutOfRangeException here while mutexQuery is held.
                qi.strAccount = strParameter[1];
                qi.strPath = strParameter[0];
                queueQuery.Enqueue(qi);

                mutexQuery.ReleaseMutex();

                // m_rtbQuery is cleared and then redrawn with one account name per line for every
                // entry still waiting in queueQuery.
                vfUpdateTextAssign("", m_rtbQuery, true);

                foreach (QueryInfo qii in queueQuery)
                {
                    string strAccount = qii.strAccount;
                    vfUpdateTextAppend(strAccount + "\n", m_rtbQuery, true);
                }

                // DoEvents lets the form process pending window messages, so the panel updates
                // before the reply goes out.
                System.Windows.Forms.Application.DoEvents();

                string strRACK = "IXBENIX,04,00," + strTimetick + ",END";
                vfSendMessage(socket.RemoteEndPoint.ToString(), strRACK);
            }

            else if (strCommand == "05")   //  05:詢問是否在 Bin Queue 與目前 Build 狀態
            {
                // The reply has the form "05,01,<state>". State 00 means the path is the build
                // currently running (strBuildScepter) or, on a main server only, a build currently
                // handed to a sub server (dicCurrentSubBuild).
                if (strParameter[0] == strBuildScepter ||
                    (!boSubServer && dicCurrentSubBuild.ContainsKey(strParameter[0])))
                {
                    string strRACK = "IXBENIX,05,01,00," + strTimetick + ",END";  //發現會自己BUILD自己的Export(Deley太久),回傳Exporting
                    vfSendMessage(socket.RemoteEndPoint.ToString(), strRACK);
                    return;
                }

                // The queue holds both LineTestInfo and BuildItemInfo items, matched on
                // strFTPFolderName and strPath respectively; any other type compares as an empty
                // string. The position is 1-based, so a match on the third item replies
                // "IXBENIX,05,01,03,<tick>,END".
                bool boHaveInQueue = false;
                int index = 0;
                foreach (object o in queue)
                {
                    index++;

                    string sTmp = "";
                    if (o is AutoLineTest.LineTestInfo)
                    {
                        sTmp = ((AutoLineTest.LineTestInfo)o).strFTPFolderName;
                    }
                    else if (o is BuildItemInfo)
                    {
                        sTmp = ((BuildItemInfo)o).strPath;
                    }

                    if (strParameter[0] == sTmp)
                    {
                        boHaveInQueue = true;
                        // "D2" pads the position to at least two digits, so position 7 becomes
                        // "07" and position 120 stays "120".
                        string strRACK = "IXBENIX,05,01," + index.ToString("D2") + "," + strTimetick + ",END";
                        vfSendMessage(socket.RemoteEndPoint.ToString(), strRACK);
                        break;
                    }
                }

                if (!boHaveInQueue)
                {
                    // A path that is not queued is looked up in lsBuildInfo by file name, ignoring
                    // case, and its stored status is returned; entries refused as duplicates by
                    // command 20 carry "FF".
                    int nIndex = lsBuildInfo.FindIndex(x => x.strFileName.ToUpper() == strParameter[0].ToUpper());
                    string strRACK;
                    if (nIndex != -1)
                    {
                        strRACK = "IXBENIX,05,01," + lsBuildInfo[nIndex].strStatus + "," + strTimetick + ",END";
                        vfSendMessage(socket.RemoteEndPoint.ToString(), strRACK);
                        return;
                    }

                    // "NN" means the path is neither running, queued nor recorded in lsBuildInfo.
                    strRACK = "IXBENIX,05,01,NN," + strTimetick + ",END";
                    vfSendMessage(socket.RemoteEndPoint.ToString(), strRACK);
                }
            }

            else if (strCommand == "06")   //  06:檢查目前FW版本
            {
                // The reply carries the TDDI core version and the automobile core version as
                // labelled fields.
                string strRACK = "IXBENIX,06,02,TDDI:" + strFWCoreVersion + ",Automobile:" + automobile.strFWCoreVersion + "," + strTimetick + ",END";
                vfSendMessage(socket.RemoteEndPoint.ToString(), strRACK);
            }
            else if (strCommand == "07")   //  07:SetProject 數字統計
            {
                mutexQuery.WaitOne();

                QueryInfo qi = new QueryInfo();
                // The first parameter is used as the account, and all parameters joined back with
                // commas become strPath, so strPath starts with the account text.
                qi.strAccount = strParameter[0];
                qi.strPath = string.Join(",", strParameter);        //Gitlab 收到空白時，split 後會缺少參數
                qi.strEndPoint = socket.RemoteEndPoint.ToString();
                // strEndPoint is kept with the entry, so whatever later handles this entry knows
                // which client sent it.
                queueSetProject.Enqueue(qi);

                mutexQuery.ReleaseMutex();

                vfUpdateTextAssign("", m_rtbQuery, true);

                foreach (QueryInfo qii in queueSetProject)
                {
                    string strAccount = qii.strAccount + " SetProject";
                    vfUpdateTextAppend(strAccount + "\n", m_rtbQuery, true);
                }

                System.Windows.Forms.Application.DoEvents();

                // The reply reports the queue length after this entry was added; with three
                // entries waiting it reads "IXBENIX,07,01,3,<tick>,END".
                string strRACK = "IXBENIX,07,01," + queueSetProject.Count + "," + strTimetick + ",END";
                vfSendMessage(socket.RemoteEndPoint.ToString(), strRACK);
            }
            else if (strCommand == "08")   //  08:回覆 main Server 的RCAK 組合
            {
                // Each "key=value" line of the ICFWTable section becomes "key:value,". The count
                // field is lsTemp.Count, which also counts lines that do not split into exactly
                // two parts. For example, lines "A=1" and "B=2" give
                // "IXBENIX,08,2,A:1,B:2,<tick>,END".
                List<string> lsTemp = Global.Tool.GetINISection("ICFWTable", strSeverBuildDataINIPath);
                string strRACK = "";

                for (int i = 0; i < lsTemp.Count; i++)
                {
                    string[] strSplit = lsTemp[i].Split(new char[] { '=' });
                    if (strSplit.Length == 2)
                    {
                        strRACK += strSplit[0] + ":" + strSplit[1] + ",";
                    }
                }

                strRACK = "IXBENIX,08," + lsTemp.Count + "," + strRACK + strTimetick + ",END";
                vfPrintLog("08 strRACK=" + strRACK);
                vfSendMessage(socket.RemoteEndPoint.ToString(), strRACK);
            }

            else if (strCommand == "09")   //  09:回覆 main Server 的 admin name
            {
                // Only the key names of the AdminUser section in Setting.ini are read, and they
                // are joined with ';' into a single reply field.
                List<string> strAdminName =
                Global.Tool.GetINI_SectionAllKeys("AdminUser", Application.StartupPath + "\\Setting.ini",
                                                  Encoding.UTF8);
                String strAdminSetting = String.Join(";", strAdminName);
                string strRACK = "IXBENIX,09,01," + strAdminSetting + "," + strTimetick + ",END";
                vfPrintLog("09 strRACK=" + strRACK);
                vfSendMessage(socket.RemoteEndPoint.ToString(), strRACK);
            }

            else if (strCommand == "11")    // 11: Cloud Download Hex via svn path
            {
                // The default reply "IXBENIX,11,01,01,END" carries no timetick. It is sent when
                // vbCheckGetHexFloder rejects the path, or when the download folder was never
                // created.
                var strSVNFolderPath = strParameter[0];
                string strRACK = "IXBENIX,11,01,01,END";
                // The para_version.h path is built from the path as received, before
                // vbCheckGetHexFloder can rewrite strSVNFolderPath through its ref parameter.
                string strCheckSVNFilePath = strSVNFolderPath + "/Trunk_9881H/TDDI/FW/Product/common/para_version.h";

                if (!vbCheckGetHexFloder(ref strSVNFolderPath))
                {
                    vfSendMessage(socket.RemoteEndPoint.ToString(), strRACK);
                    return;
                }

                vfPrintLog("vfSVNOnlyUpdate For Download Hex Path : " + strSVNFolderPath);
                var strDownLoadFloderPath = Application.StartupPath + "\\CloudBuildData" + "\\" + "DownloadHex" + "\\";
                mutexQuery.WaitOne();
                // A millisecond timestamp gives each request its own download folder under
                // CloudBuildData\DownloadHex.
                var strSVNDownLoadPath = strDownLoadFloderPath + System.DateTime.Now.ToString(@"yyyyMMddHHmmssfff");
                try
                {
                    // When the checkout returns true, para_version.h is deleted from the checkout
                    // and exported again from the fixed Trunk_9881H location. Any exception is
                    // swallowed, so mutexQuery is still released on the next step.
                    var vbOnlyLastReversion = autoLineTest.vbSVNCheckOut(strSVNFolderPath, strSVNDownLoadPath, 0);
                    if (vbOnlyLastReversion)
                    {
                        if (!Global.Tool.vbDeleteFiles(Path.Combine(strSVNDownLoadPath, "para_version.h")))
                            vfPrintLog("In vfSVNOnlyUpdate, Delete para_version.h Fail ");
                        autoLineTest.vbSVNExport(strCheckSVNFilePath, strSVNDownLoadPath);
                    }
                }
                catch { }
                mutexQuery.ReleaseMutex();

                if (Directory.Exists(strSVNDownLoadPath))
                {
                    var hexFilePath = Directory.GetFiles(strSVNDownLoadPath, "*.hex");
                    if (hexFilePath != null)
                    {
                        // The count field is the number of hex files plus one, followed by their
                        // full paths. Two files give "IXBENIX,11,3,00,<path1>,<path2>,<tick>,END";
                        // with no files the count is 1 and no paths follow.
                        strRACK = "IXBENIX,11," + (hexFilePath.Length + 1) + ",00,";

                        for (int i = 0; i < hexFilePath.Length; i++)
                        {
                            strRACK += hexFilePath[i] + ",";
                        }

                        strRACK += strTimetick + ",END";
                    }
                }

                vfSendMessage(socket.RemoteEndPoint.ToString(), strRACK);
            }
            else if (strCommand == "12")   //  12:可用手動方式取得指定路徑 Hex 檔案
            {
                mutexQuery.WaitOne();

                // Parameters are [0] mode, [1] account and [2..] file paths; only mode "00" fills
                // strPath, so other modes enqueue an entry with no path.
                QueryInfo qi = new QueryInfo();
                qi.strAccount = strParameter[1];
                try
                {
                    if (strParameter[0] == "00")
                    {
                        //取得該次執行之Hex
                        string strInfo = strParameter[0] + "," + strParameter[1];
                        string strBinPath = "";
                        string strBilPath = "";
                        // The account's HexTemp folder is cleared before bin and ili paths are
                        // resolved for this run.
                        Global.Tool.DeleteDirectory(Application.StartupPath + "\\CloudBuildData\\HexTemp\\" + strParameter[1]);
                        for (int i = 2; i < strParameter.Length; i++)
                        {
                            // The extension test is case-insensitive and uses Contains, so ".hex"
                            // and ".HEX" both match. Each hex file adds "hex,bin,ili" to strInfo,
                            // giving "00,<account>,<hex>,<bin>,<ili>,...".
                            if (Path.GetExtension(strParameter[i]).ToUpper().Contains(("hex").ToUpper())) {
                                vbGetBinAndiliFilePath(strParameter[1], strParameter[i], ref strBinPath, ref strBilPath);
                                strInfo += "," + strParameter[i] + "," + strBinPath + "," + strBilPath;
                            }                                
                        }

                        qi.strPath = strInfo;
                    }
                    queueQuery.Enqueue(qi);
                }
                catch (System.Exception s)
                {
                    // An exception thrown before Enqueue leaves the request out of queueQuery, yet
                    // the client still gets status 00 below.
                    vfPrintLog("取得指定路徑 Hex 檔案 Ex, Log " + s.ToString());
                }
                mutexQuery.ReleaseMutex();

                vfUpdateTextAssign("", m_rtbQuery, true);

                foreach (QueryInfo qii in queueQuery)
                {
                    string strAccount = qii.strAccount;
                    vfUpdateTextAppend(strAccount + "\n", m_rtbQuery, true);
                }

                System.Windows.Forms.Application.DoEvents();

                string strRACK = "IXBENIX,12,00," + strTimetick + ",END";
                vfSendMessage(socket.RemoteEndPoint.ToString(), strRACK);
            }

            else if (strCommand == "20")    // build FW
            {
                
                // strQueNum is "00," unless a sub server fails to start the task, which changes it
                // to "01,".
                string strQueNum = "00,";
                mutex.WaitOne();

                vfPrintLog(strParameter[0] + " Enqueue");

                BuildItemInfo bi = new BuildItemInfo();
                bi.strPath = strParameter[0];
                bi.stuBuildType = BuildType.CloudBuild;
                // A second parameter equal to "Automobile" switches the build to the automobile
                // type; otherwise the build type stays CloudBuild.
                if (  strParameter.Length > 1  && strParameter[1] == "Automobile")
                {
                    bi.stuBuildType = BuildType.CloudBuild_Automobile;
                }
                bi.boAutoTunigForCustomer = false;

                bool boQueueAllow = true;
                // Only a main server checks for a duplicate through vbCheckSameInQueue; a sub
                // server accepts every request.
                if (!boSubServer)
                    boQueueAllow = vbCheckSameInQueue(strParameter[0]);

                if (boSubServer || boQueueAllow)
                {
                    // The task is backed up before it is run or queued.
                    vfBackupTaskInfo(bi);
                    if (boSubServer)
                    {
                        if (!vbRunThreadTask(bi))
                        {
                            strQueNum = "01,";
                        }
                    }
                    else
                    {
                        queue.Enqueue(bi);
                        // The requesting account comes from lsSocketInfo by endpoint. A client
                        // that is not registered there gets no BuildInfo record, so command 05 can
                        // only find its path while it is still queued.
                        int nIndex =
                            lsSocketInfo.FindIndex(x => x.strEndPoint == socket.RemoteEndPoint.ToString());
                        if (nIndex != -1)
                        {
                            BuildInfo buildInfo = new BuildInfo();
                            buildInfo.strAccount = lsSocketInfo[nIndex].strAccount;
                            buildInfo.strEndPoint = socket.RemoteEndPoint.ToString();
                            buildInfo.strFileName = strParameter[0];
                            lsBuildInfo.Add(buildInfo);
                            vfBackupBuildInfo(buildInfo);
                        }

                        vfUpdateTextAppend("CloudBuild: " + bi.strPath + "\n", m_rtbQueue, true);
                    }
                }
                else
                {
                    // A refused duplicate is recorded with status "FF" and not backed up, while
                    // the reply still carries "00,".
                    int nIndex =
                        lsSocketInfo.FindIndex(x => x.strEndPoint == socket.RemoteEndPoint.ToString());
                    if (nIndex != -1)
                    {
                        BuildInfo buildInfo = new BuildInfo();
                        buildInfo.strAccount = lsSocketInfo[nIndex].strAccount;
                        buildInfo.strEndPoint = socket.RemoteEndPoint.ToString();
                        buildInfo.strFileName = strParameter[0];
                        buildInfo.strStatus = "FF";
                        lsBuildInfo.Add(buildInfo);
                    }
                }
                
                mutex.ReleaseMutex();
                System.Windows.Forms.Application.DoEvents();
                string strRACK = "IXBENIX,20," + strQueNum + strTimetick + ",END";
                vfSendMessage(socket.RemoteEndPoint.ToString(), strRACK);
            }

        }

        #endregion

        #region Automation Line CMD

        /// <summary>
        /// Reads the applicant's UserName from the task folder's Info\BuildInfo.ini and mails the
        /// recipients in Info\Mail.ini. The mail says that server task strTask is already running
        /// this SVN path and asks them to upload again later. Command 31 calls it on a background
        /// thread.
        /// </summary>
        private void vfSVNPathSameMail(string strFTPFolderPath, string strTask)
        {
            var strBuildInfoINIPath = strFTPFolderPath + "\\Info\\BuildInfo.ini";
            var strMailINIPath = strFTPFolderPath + "\\Info\\Mail.ini";
            var strApplicant = Global.Tool.IniReadValue("User Parameter", "UserName", "", 256, strBuildInfoINIPath);

            vfSendMailAutoTuning(strMailINIPath, "AutoTuning Fail", "<p>Hi " + strApplicant + "!</p>" +
                                                            "<p>Server " + strTask + " 正在执行此SVN路径 , 请稍后再次上传</p>", "", "", "");
        }

        /// <summary>
        /// 依照送來的 command 去執行相對應的動作
        /// </summary>
        /// <param name="socket">ClinetSocket</param>
        /// <param name="strCommand">指令(ex: 20, 30)</param>
        /// <param name="strParameter">帶的參數</param>
        private void vfProtocolForAutoTuning(System.Net.Sockets.Socket socket, string strCommand, string[] strParameter, string strTimetick)
        {
            #region Define local variable of Thread

            // newThread2 is local to each call, so it is still null when command 36 checks it, and
            // a new lambda is created every time.
            ThreadStart newThread2 = null;
            #endregion
            // Parameters are [0] path and [1] account, plus an optional [2] whose text may contain
            // "TouchProject" and/or "GetFW" to set the matching flags. The handler also enables
            // timerAutoTuning while holding mutexQuery.
            if (strCommand == "30")    // push auto tuning queue
            {
                mutexQuery.WaitOne();
                timerAutoTuning.Enabled = true;
                QueryInfo qi = new QueryInfo();
                qi.strAccount = strParameter[1];
                qi.strPath = strParameter[0];
                qi.boTouchProject = false;
                qi.boOnlyGetFWVer = false;
                if (strParameter.Length > 2)
                {
                    if (strParameter[2].Contains("TouchProject"))
                        qi.boTouchProject = true;
                    if (strParameter[2].Contains("GetFW"))
                        qi.boOnlyGetFWVer = true;
                }
                qi.strEndPoint = socket.RemoteEndPoint.ToString();
                queueAutoTuning.Enqueue(qi);
                // Copied under mutexQuery: the AutoTuning tick may dequeue while it is shown.
                object[] arrQueue = queueAutoTuning.ToArray();

                mutexQuery.ReleaseMutex();

                vfUpdateTextAssign("", m_rtbQuery, true);

                foreach (QueryInfo qii in arrQueue)
                {
                    string strAccount = qii.strAccount;
                    vfUpdateTextAppend(strAccount + "\n", m_rtbQuery, true);
                }

                System.Windows.Forms.Application.DoEvents();

                // The acknowledgement for command 30 carries the code 35 with status 00.
                string strRACK = "IXBENIX,35,00," + strTimetick + ",END";
                vfSendMessage(socket.RemoteEndPoint.ToString(), strRACK);
            }
            else if (strCommand == "31")      // enqueue auto tuning task
            {
                #region Define local variable

                // Parameters are [0] the FTP task folder, [1] the user folder, [2] the FW version
                // and an optional [3]; the SVN path is read from the task folder's
                // Info\BuildInfo.ini.
                ThreadStart newThread;

                #endregion


                #region Local variable initial
                newThread = null;

                #endregion

                #region Copy SVN to FTP

                string strDowloadSVNPath = Global.Tool.IniReadValue("User Parameter", "SVNPath", "", 1024, strParameter[0] + "\\Info\\BuildInfo.ini");

                BuildItemInfo bi = new BuildItemInfo();
                bi.strUserFolder = "";
                string strReturn = "00,";

                mutex.WaitOne();
                // On a main server, a task whose SVN path is already running is not queued; a mail
                // is sent instead. The reply still reads "00,", and because bi.strUserFolder stays
                // "" the queue panel is not updated.
                if (dicRuningSVNPath.ContainsKey(strDowloadSVNPath) && !boSubServer)
                {
                    #region Local variable initial

                    if (newThread == null)
                    {
                        // The stored value has the form "<task>+<folder>", so the mail names only
                        // the part before '+', for example "AutoTuning". The dictionary is read on
                        // the new thread after mutex has been released.
                        newThread = () =>
                        {
                            vfSVNPathSameMail(strParameter[0],
                                dicRuningSVNPath[strDowloadSVNPath].Split(new char[] {'+'})[0]);
                        };
                    }

                    #endregion

                    #region New thread for send mail

                    new Thread(newThread) { IsBackground = true }.Start();


                    #endregion
                }
                else
                {
                    bi.stuBuildType = BuildType.AutoTuning_OneDragon;
                    bi.strPath = strParameter[1];
                    bi.strAutoTuningFTP = strParameter[0];
                    bi.strUserFolder = strParameter[1];
                    bi.strFWVersion = strParameter[2];
                    bi.boAutoTunigForCustomer = false;
                    // The customer flag is read only when exactly four parameters arrive and the
                    // fourth is "01".
                    if (strParameter.Length == 4)
                    {
                        if (strParameter[3] == "01")
                        {
                            vfPrintLog("(0x31)Run AutoTuning For Customer");
                            bi.boAutoTunigForCustomer = true;
                        }
                    }
                    vfBackupTaskInfo(bi);

                    if (boSubServer)
                    {
                        if (!vbRunThreadTask(bi))
                            strReturn = "01,";
                    }
                    else
                    {
                        queue.Enqueue(bi);

                        // The running SVN path is recorded as "AutoTuning+<user folder>" and the
                        // dictionary is backed up; an empty SVN path is not recorded, so it never
                        // blocks later requests.
                        if (strDowloadSVNPath != "" && !boSubServer)
                        {
                            Global.Tool.vfSetDicValue(ref dicRuningSVNPath, strDowloadSVNPath, "AutoTuning" + "+" + bi.strUserFolder);
                            vfBackupSameDicInfo(dicRuningSVNPath, Global.Tool.GetVarName(() => dicRuningSVNPath));
                        }

                        int nIndex =
                            lsSocketInfo.FindIndex(x => x.strEndPoint == socket.RemoteEndPoint.ToString());
                        if (nIndex != -1)
                        {
                            BuildInfo buildInfo = new BuildInfo();
                            buildInfo.strAccount = lsSocketInfo[nIndex].strAccount;
                            buildInfo.strEndPoint = socket.RemoteEndPoint.ToString();
                            buildInfo.strFileName = bi.strUserFolder;
                            lsBuildInfo.Add(buildInfo);
                            vfBackupBuildInfo(buildInfo);
                        }
                    }
                   
                }
                mutex.ReleaseMutex();

                #endregion

                string strRACK = "IXBENIX,31," + strReturn + strTimetick + ",END";
                vfSendMessage(socket.RemoteEndPoint.ToString(), strRACK);

                // The queue panel lists the task only when it was queued on a main server.
                if (bi.strUserFolder != "" && !boSubServer)
                {
                    vfUpdateTextAppend("Tuning: " + bi.strUserFolder + "\n", m_rtbQueue, true);
                }
                System.Windows.Forms.Application.DoEvents();
            }
            else if (strCommand == "34")    // check AutoTuning version  
            {

                #region variable
                // Parameters are [0] the SVN root and an optional [1] "01" that asks for a fresh
                // copy of the customer XML; a client not found in lsSocketInfo is treated as
                // account "Default".
                string strAutoTuningHeaderComparePath = strParameter[0] + "/Trunk_9881H/Cmodel/Cmodel/Cmodel";
                int nIndex = lsSocketInfo.FindIndex(x => x.strEndPoint == socket.RemoteEndPoint.ToString());
                string strAccount = "Default";
                if (nIndex != -1)
                    strAccount = lsSocketInfo[nIndex].strAccount;

                bool boOnlyGetCosDailyCopyXML = false;
                if (strParameter.Length == 2 && strParameter[1] == "01")
                    boOnlyGetCosDailyCopyXML = true;

                string strRespond = "IXBENIX,34,01,FAIL,END";
                string strReturn = "";
                string strFailMessage = "";
                #endregion variable

                // vbCheckSupportAutoTuning fills strReturn, which later selects the XML version
                // folder, or strFailMessage, which the FAIL reply carries. A path listed in
                // dicRuningSVNPath fails with the name of the task running it.
                if (vbCheckSupportAutoTuning(strParameter[0], strAccount, ref strReturn, ref strFailMessage))
                {
                    if (!dicRuningSVNPath.ContainsKey(strParameter[0]))
                    {
                        var strLastAutoTuningXMLPath = vsGetVerFolder(strReturn, strAutoTuningXMLPath);
                        if (boOnlyGetCosDailyCopyXML)
                        {
                            vfPrintLog("(0x34)GetFTPXmlFolder For Customer");
                            // The customer copy goes to a folder named after the account plus a
                            // minute-level timestamp. When the download succeeds, that folder name
                            // replaces the version folder in the reply.
                            string strDatetime = strAccount + DateTime.Now.ToString("yyyyMMddHHmm");
                            string strLocalPath = strAutoTuningXMLPath + "\\" + strDatetime;
                            var strSVNPath = strAutoTuningHeaderComparePath + "/AutoTuning/AutoTuning.xml";
                            var vboGetXMLFile = vbGetSVNHFile(strSVNPath, strLocalPath, true);
                            if (vboGetXMLFile)
                            {
                                strLastAutoTuningXMLPath = strDatetime;
                            }
                        }
                        // Only the PASS reply carries the timetick; the FAIL replies end right
                        // after their message.
                        strRespond = "IXBENIX,34,02,PASS," + strLastAutoTuningXMLPath + "," + strTimetick + ",END";
                    }
                    else
                        strRespond = "IXBENIX,34,02,FAIL," + "当前SVN路径正在进行" + dicRuningSVNPath[strParameter[0]].Split(new char[] { '+' })[0] + ". 请稍后再试,END";
                }
                else
                    strRespond = "IXBENIX,34,02,FAIL," + strFailMessage + ",END";


                vfSendMessage(socket.RemoteEndPoint.ToString(), strRespond);
                System.Windows.Forms.Application.DoEvents();
            }
            else if (strCommand == "36")    // check XML file active or not(only for testing) 
            {
                // vfUpdatePartXML runs on a foreground thread with the caller's endpoint, while
                // status 00 is sent at once without waiting for it.
                boNeedUpdateNewXML = true;

                if (newThread2 == null)
                {
                    newThread2 = () =>
                    {
                        vfUpdatePartXML("Test", socket.RemoteEndPoint.ToString());
                    };
                }

                new Thread(newThread2).Start();

                string strRACK = "IXBENIX,36,00," + strTimetick + ",END";
                vfSendMessage(socket.RemoteEndPoint.ToString(), strRACK);
            }
            else if (strCommand == "40")    // Delete file form 
            {
                // The queue panel text is replaced with "40". Parameters are [0] the tuning folder
                // and [1] the build name.
                vfUpdateTextAssign("40", m_rtbQueue, true);
                var strBuildName = strParameter[1];
                var strBuildInfoINIPath = strParameter[0] + "\\Info\\BuildInfo.ini";
                var strMailINIPath = strParameter[0] + "\\Info\\Mail.ini";
                var strApplicant = vsIniReadValue("User Parameter", "Applicant", "", 256, strBuildInfoINIPath);
                // UserName falls back to the Applicant value when the key is missing.
                string strApplicantName = vsIniReadValue("User Parameter", "UserName", strApplicant, 50, strBuildInfoINIPath);

                if (boEnableMail)
                {
                    // A pass mail is sent only when boEnableMail is set, with the build name and
                    // tuning folder passed on to the mail routine.
                    vfSendMailAutoTuning(strMailINIPath, "Auto Tuning Tuned Parameter_tuning.h Pass", "<p>Hi " + strApplicantName + "!</p>" +
                                                                    "<p>您透過 Auto Tuning 建置的 Parameter_tuning.h Pass !</p>", strParameter[1], strParameter[0], "");

                }
     
                string source = strParameter[0];
                // The folder is copied to strAutoTuningWorkBackup under its own last path segment
                // before any delete, so the backup exists even when the delete below fails.
                string destinct = strAutoTuningWorkBackup + "\\" + System.IO.Path.GetFileName(strParameter[0]);

                Copy(source, destinct);
                try
                {
                    // Only a tuning folder under AutoTuningWork is removed; any other path is kept.
                    if (vbIsPathInsideFolder(strAutoTuningLocalPath, strParameter[0]))
                        Directory.Delete(strParameter[0], true);
                }
                catch (Exception e)
                {
                    // A failed delete is only logged, and the client still receives status 00.
                    vfPrintLog("Delete directory fail = " + strParameter[0] + ", " + e.ToString());
                }

                string strRACK = "IXBENIX,40,00," + strTimetick + ",END";
                vfSendMessage(socket.RemoteEndPoint.ToString(), strRACK);

            }

        }
        #endregion Automation Line CMD


        #region CenterControl CMD

        /// <summary>
        /// 依照送來的 command 去執行相對應的動作
        /// </summary>
        /// <param name="socket">ClinetSocket</param>
        /// <param name="strCommand">指令(ex: 20, 30)</param>
        /// <param name="strParameter">帶的參數</param>
        private void vfProtocolForSubServer(System.Net.Sockets.Socket socket, string strCommand, string[] strParameter, string strMessage)
        {

            // Commands 101 to 106 return the current value of one server field as
            // "IXBENIX,<code>,01,<value>,END", without a timetick.
            if (strCommand == "101") //  101:複製此Server狀態
            {
                string strRACK = "IXBENIX,101,01," + strCurrentStatus + ",END";
                vfSendMessage(socket.RemoteEndPoint.ToString(), strRACK);
            }
            else if (strCommand == "102") //  102:複製此Server的WorkFolder目錄
            {
                string strRACK = "IXBENIX,102,01," + strWorkFolderPath + ",END";
                vfSendMessage(socket.RemoteEndPoint.ToString(), strRACK);
            }
            else if (strCommand == "103") //  103:複製此Server的DataRootPath目錄
            {
                string strRACK = "IXBENIX,103,01," + strDataRootPath + ",END";
                vfSendMessage(socket.RemoteEndPoint.ToString(), strRACK);
            }
            else if (strCommand == "104") //  104:複製此Server執行的FinalType
            {
                string strRACK = "IXBENIX,104,01," + strFinalType + ",END";
                vfSendMessage(socket.RemoteEndPoint.ToString(), strRACK);
            }
            else if (strCommand == "105") //  105:複製此Server執行的BuildResult
            {
                string strRACK = "IXBENIX,105,01," + strBuildResult + ",END";
                vfSendMessage(socket.RemoteEndPoint.ToString(), strRACK);
            }  
            else if (strCommand == "106") //  106:複製此Server執行的FinalRunner
            {
                string strRACK = "IXBENIX,106,01," + strFinalRunner + ",END";
                vfSendMessage(socket.RemoteEndPoint.ToString(), strRACK);
            }
            else if (strCommand == "107") //  107:設定此Server的狀態
            {
                string strRACK = "IXBENIX,107,00,END";
                // 107 overwrites strCurrentStatus with the first parameter, so a later 101 returns
                // that value.
                strCurrentStatus = strParameter[0];
                vfSendMessage(socket.RemoteEndPoint.ToString(), strRACK);
            }
            
            else if (strCommand == "108") //  108:回應Commit
            {
                // Commands 108, 109, 110, 112 and 114 are replies from the other server; each sets
                // boWaitResponse, and none of them sends anything back.
                boWaitResponse = true;
                vfPrintLog("Get Commit Response: " + strMessage);
            }
            else if (strCommand == "109") //  109:回應專案ID
            {
                strProjectID = strParameter[0];
                vfPrintLog("Get Excel ID Response: " + strMessage);
                boWaitResponse = true;
            }
            else if (strCommand == "110") //  110:回應檔案共享完成
            {
                boWaitResponse = true;
            }
            else if (strCommand == "111") //  111:Assign 主port FW SVNPath資料夾 code包去判定
            {
                // 111 stores the main server's FW code URL before vfGetSVNInfo(false) runs.
                strMainServerFWCodeURL = strParameter[0];
                vfGetSVNInfo(false);
            }

            else if (strCommand == "112") //  112:send Announcement success
            {
                boWaitResponse = true;
            }

            else if (strCommand == "113") //  113:Check Ota auto update program
            {
                vfOTAUpdate();
            }

            else if (strCommand == "114") //  114:GetXMLInfo
            {
                // boMainResult becomes true only when the first parameter is exactly "00".
                boMainResult = strParameter[0] == "00" ? true : false;
                boWaitResponse = true;
            }
        }
        #endregion


        #region Common Function
        /// <summary>
        /// Adds the current DateTime.Now.Ticks as an extra field. It goes just before the first
        /// ",END" when there is one, otherwise at the end: "IXBENIX,03,END" becomes
        /// "IXBENIX,03,&lt;ticks&gt;,END" and "ABC" becomes "ABC,&lt;ticks&gt;".
        /// </summary>
        private string vsGetTimetick(string strCommand)
        {
            string strRACK = strCommand;
            long timeTick = DateTime.Now.Ticks;
            int Indexof = strCommand.IndexOf(",END");
            if (Indexof < 0)
            {
                strRACK += "," + timeTick.ToString();
            }
            else
            {
                strRACK = strRACK.Insert(Indexof, "," + timeTick.ToString());
            }
            return strRACK;
        }

        /// <summary>
        /// Delete svn path
        /// </summary>
        /// <param name="strSVNPath">Delete Dest Path</param>
        /// <param name="strSVNLogMessage">Message</param>
        /// <returns>result, true/false</returns>
        public bool vbSVNRemoteDelete(string strSVNPath, string strSVNLogMessage)
        {
            // Each call opens its own AutoLoginSvnClient with empty name and password and disposes
            // it afterwards. A malformed URL throws UriFormatException from the Uri constructor
            // before any SVN work starts.
            bool boReturn = false;
            using (AutoLoginSvnClient svnClient = new AutoLoginSvnClient("", ""))
            {
                Uri uriTarget = new Uri(strSVNPath);
                SvnDeleteArgs sda = new SvnDeleteArgs();
                sda.LogMessage = strSVNLogMessage;
                boReturn = svnClient.RemoteDelete(uriTarget, sda);
            }
            return boReturn;
        }

        /// <summary>
        /// Upload folder contents
        /// </summary>
        /// <param name="strSVNPath">Upload Dest Path</param>
        /// <param name="strLocalPath">Uplaod Path</param>
        /// <param name="strSVNLogMessage">Message</param>
        private bool vbSVNRemoteImport(string strSVNPath, string strLocalPath, string strSVNLogMessage)
        {
            // Imports the local folder's contents to the SVN URL in a single commit carrying the
            // given log message, and returns the client's result.
            bool boReturn = false;
            using (AutoLoginSvnClient svnClient = new AutoLoginSvnClient("", ""))
            {
                Uri uriTarget = new Uri(strSVNPath);
                SvnImportArgs sia = new SvnImportArgs();
                sia.LogMessage = strSVNLogMessage;
                boReturn = svnClient.RemoteImport(strLocalPath, uriTarget, sia);
            }
            return boReturn;
        }

        /// <summary>
        /// Rename SVN path
        /// </summary>
        /// <param name="strOldSVNPath">Old Path</param>
        /// <param name="strNewSVNPath">New Path</param>
        /// <param name="strSVNLogMessage">Message</param>
        /// <returns>result, true/false</returns>
        public bool vbSVNRemoteMove(string strOldSVNPath, string strNewSVNPath, string strSVNLogMessage)
        {
            // Moves the SVN path to the new URL in a single commit with the given log message;
            // both strings must be absolute URLs for the Uri constructor.
            bool boReturn = false;
            using (AutoLoginSvnClient svnClient = new AutoLoginSvnClient("", ""))
            {
                Uri uriSourcePath = new Uri(strOldSVNPath);
                Uri uriDestPath = new Uri(strNewSVNPath);
                SvnMoveArgs sma = new SvnMoveArgs();
                sma.LogMessage = strSVNLogMessage;
                boReturn = svnClient.RemoteMove(uriSourcePath, uriDestPath, sma);
            }
            return boReturn;
        }

        #region SetProject
        // set/delete/rename git project
        private bool vbSetGitProject(string strSVNPath, string[] strReProjNameInfo, ref string strNewProjecURL, ProjSetMode setMode)
        {
            // set/delete/rename git project
            bool boReturn = false;
            // An SVN path with no ProjectGitURL.url counts as success, since there is then no Git
            // project to change. Otherwise the file is downloaded into SetProject\Git under
            // strDataRootPath.
            string strGetURLFilePath = strSVNPath + "/ProjectGitURL.url";
            string strDownLoadPath = strDataRootPath + "\\SetProject\\Git\\ProjectGitURL.url";
            if (!vbCheckSvnPathExist(strGetURLFilePath))
            {
                vfPrintLog("vbSetGitProject SVN Not Exist GitURL, Not Set Git");
                return true;
            }

            if (vbGetSVNHFile(strGetURLFilePath, Path.GetDirectoryName(strDownLoadPath), true))
            {
                // Line breaks are removed and the text after the first '=' is trimmed, so "URL =
                // <git url>\r\n" yields "<git url>".
                string strProjectGitURL = File.ReadAllText(strDownLoadPath).Replace("\r", "").Replace("\n", "").Split('=')[1].Trim();
                strNewProjecURL = "";
                // Only RENAME builds a new URL, by replacing the old name [1] with the new name
                // [2]; other modes pass an empty new URL.
                if(setMode == ProjSetMode.RENAME)
                    strNewProjecURL = strProjectGitURL.Replace(strReProjNameInfo[1], strReProjNameInfo[2]);
                boReturn = automobile.vbSetGitProject(strProjectGitURL, strNewProjecURL, setMode);
                // The main project update runs only after automobile.vbSetGitProject succeeds; a
                // failed download leaves the result false.
                if(boReturn)
                    boReturn &= vbUpdateGitMainProjectFunc("", strSVNPath, strNewProjecURL , setMode);
            }

            return boReturn;
        }

        // set/delete/rename svn project
        private bool vbSetSVNProject(string strSVNPath, string[] strReProjNameInfo, string strProjecGitNewURL, ProjSetMode setMode)
        {
            // set/delete/rename svn project
            bool boReturn = false;
            // A missing SVN path counts as success. RENAME and DELETE act on it, and any other
            // mode returns false.
            if (!vbCheckSvnPathExist(strSVNPath))
            {
                return true;
            }

            if (setMode == ProjSetMode.RENAME)
            {
                // Every occurrence of the old name [1] in the path is replaced by [2];
                // ".../OldName/Trunk" becomes ".../NewName/Trunk".
                string strNewPath =  strSVNPath.Replace(strReProjNameInfo[1], strReProjNameInfo[2]);
                boReturn = vbSVNRemoteMove(strSVNPath, strNewPath, "CloudBuildServer Rename Project");
                if (boReturn)
                {
                    // The code item rename runs only after the SVN move succeeds, under
                    // mutexUpdateGitMainProject.
                    mutexUpdateGitMainProject.WaitOne();
                    boReturn = automobile.vbRenameCodeItem(strProjecGitNewURL, strReProjNameInfo);
                    mutexUpdateGitMainProject.ReleaseMutex();
                    if (!boReturn)
                        vfPrintLog("vbRenameCodeItem Fail!");
                }
            }
            else if (setMode == ProjSetMode.DELETE)
                boReturn = vbSVNRemoteDelete(strSVNPath, "CloudBuildServer Delete Project");

            return boReturn;
        }
        #endregion
        #endregion
        #endregion
    }
}
