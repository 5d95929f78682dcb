/*
 * Runs a main build server that hands queued build, tuning and line-test tasks to connected worker
 * (sub-server) sockets on a timer, and keeps SVN checkouts, FTP copies and an IC-to-firmware
 * version table current. timerMainServer_Tick walks lsMultiBuildTCP under mutexSubSeverConnect. It
 * drops dead workers and sends OTA updates to outdated idle ones. It then gives the next task from
 * the shared queue, or the retried queueFailItem, to the worker after the last one used, tracked
 * in inRunTaskSubServer. vfMultiBuildListener adds and replaces workers under the same mutex, so
 * the list never changes during a tick. m_btSetting_Click must run first, because it opens the
 * listeners, starts their threads and enables the main-server timer.
 */
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Data;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Mail;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;
using System.Linq.Expressions;
using static TCPServer.AutoLineTest;
using Global;
using Ionic.Zip;
using SharpSvn;

namespace TCPServer
{
    public partial class m_fmServer : Form
    {
        /// <summary>
        /// Each tick does one pass over the workers. In that pass it may hand out several tasks,
        /// drop workers and, at the end, start a full OTA update.
        /// </summary>
        void timerMainServer_Tick(object sender, EventArgs e)
        {
            // The timer stays off for the whole tick so ticks cannot overlap. It is switched back
            // on only when no OTA update starts, so after vfOTAUpdate the timer remains off.
            timerMainServer.Enabled = false;

            // The counter resets once it passes 2147483547, which is 100 below int.MaxValue, so
            // the increment that follows cannot overflow.
            if (inCheckOTATimeCount > 2147483547)
            {
                inCheckOTATimeCount = 0;
            }
            inCheckOTATimeCount++;

            // 查看 Client 可否更新
            boUpdateSubReady = false;

            // boUpdateSubReady starts true only when the queue is empty, and any running worker
            // sets it back to false. The update at the end therefore waits until nothing is queued
            // and nothing is running.
            if (queue.Count == 0)
            {
                boUpdateSubReady = true;
            }

            // Sockets are collected here and removed after the loop, because removing entries
            // inside the indexed for would shift the indexes still to be visited.
            List<Socket> lsNeedDisconnect = new List<Socket>();

            // vfMultiBuildListener takes this mutex too before it adds or replaces workers and
            // re-sorts the list, so lsMultiBuildTCP is stable for the whole pass.
            mutexSubSeverConnect.WaitOne();
            try
            {
                // inRunTaskSubServer is the index of the last worker given a task or skipped, and
                // the candidate is the one after it. When it already points at the last worker it
                // wraps to -1. For example, with 3 workers and a value of 2, it becomes -1 and
                // worker 0 is the candidate.
                if (inRunTaskSubServer >= lsMultiBuildTCP.Count - 1)
                {
                    inRunTaskSubServer = -1;
                }


                for (int i = 0; i < lsMultiBuildTCP.Count; i++)
                {
                    // 如果Sub連線中斷則刪除
                    if (!lsMultiBuildTCP[i].socket.Connected || !lsMultiBuildTCP[i].strStatus.Equals("Connect"))
                    {
                        // This also catches workers whose strStatus was set to Crash on an earlier
                        // tick. They are removed after the loop and given nothing now.
                        lsNeedDisconnect.Add(lsMultiBuildTCP[i].socket);
                        continue;
                    }

                    string strSubServerCurrentStataus = lsMultiBuildTCP[i].vsGetCurrentStatus();

                    string strSubServerCurrentUser = lsMultiBuildTCP[i].vsGetBuildUser();

                    // inNotAckCount counts Crash reports seen while the worker is the candidate,
                    // and any other status resets it. Only a run of more than five marks the
                    // worker crashed.
                    if (!strSubServerCurrentStataus.Equals(Status.Crash.ToString()))
                    {
                        lsMultiBuildTCP[i].inNotAckCount = 0;
                    }

                    // 顯示該Sub Server 跑的狀況
                    if (strSubServerCurrentStataus.Equals(Status.Crash.ToString()) == false || (strSubServerCurrentStataus.Equals(Status.Crash.ToString()) && lsMultiBuildTCP[i].inNotAckCount > 5))
                    {
                        // The grid shows the new status unless Crash has been reported five times
                        // or fewer in a row, so short Crash runs keep the previous display.
                        lsMultiBuildTCP[i].strSubServerCurrentStataus = strSubServerCurrentStataus;
                        lsMultiBuildTCP[i].strSubServerCurrentUser = strSubServerCurrentUser;
                        vfSetSubServerDGV();
                    }


                    // The version check runs only after the worker has reported its tool version.
                    // A malformed version string throws from new Version, and the catch below then
                    // ends this tick's pass.
                    if (!string.IsNullOrEmpty(lsMultiBuildTCP[i].strSubServerToolVer))
                    {
                        Version FWVersion = new Version(lsMultiBuildTCP[i].strSubServerToolVer);
                        Version mainVersion = new Version(Application.ProductVersion);

                        // 如果有新版本 且 子服務有在執行則需要等待
                        if (strSubServerCurrentStataus.Equals(Status.Running.ToString()))
                        {
                            // A running worker is never updated in mid-task, and it also holds
                            // back the all-worker update at the end of the tick.
                            boUpdateSubReady = false;
                        }
                        else if (mainVersion > FWVersion)    // 如果有新版本 且 子服務沒有在執行則直接更新
                        {
                            lsMultiBuildTCP[i].vfSendOTAUpdateCMD();
                            lsNeedDisconnect.Add(lsMultiBuildTCP[i].socket);
                            continue;
                        }
                    }

                    // 找下一個有需要的 Server 指派任務
                    if (i == inRunTaskSubServer + 1 || lsMultiBuildTCP.Count <= 1)
                    {
                        // Only the worker after the last-used index is a candidate, or any worker
                        // when there is at most one. It takes a task only when it reports Done or
                        // "NONE".
                        if (strSubServerCurrentStataus.Equals(Status.Done.ToString()) || strSubServerCurrentStataus.Equals("NONE"))
                        {
                            // The key of the build the worker just finished is the text after the
                            // last colon of its user string, trimmed. For example, "user: FolderA"
                            // gives "FolderA", and a string with no colon is used whole.
                            string[] rootSplit = strSubServerCurrentUser.Split(':');
                            string strRootFolderName = strSubServerCurrentUser;
                            if (rootSplit.Length > 0)
                            {
                                strRootFolderName = rootSplit[rootSplit.Length - 1].Trim();
                            }
                            // Removing the key from dicCurrentSubBuild and dicCheckSame marks that
                            // folder as no longer in progress. Each change is saved through
                            // vfBackupSameDicInfo under the dictionary's variable name.
                            if (dicCurrentSubBuild.ContainsKey(strRootFolderName))
                            {
                                dicCurrentSubBuild.Remove(strRootFolderName);
                                vfBackupSameDicInfo(dicCurrentSubBuild, Tool.GetVarName(() => dicCurrentSubBuild));
                            }
                            if (dicCheckSame.ContainsKey(strRootFolderName))
                            {
                                dicCheckSame.Remove(strRootFolderName);
                                vfBackupSameDicInfo(dicCheckSame, Tool.GetVarName(() => dicCheckSame));
                            }

                            bool boHaveNewTask = false;
                            object newTask = null;

                            // A task whose push failed earlier is retried before any new queue
                            // item, so a failed push does not lose it.
                            if (queueFailItem == null)
                            {
                                // 把queue內容印出來
                                string strQData = "";
                                // mutex guards the queue against other threads enqueuing. It is
                                // held only while dequeuing and listing the remaining items.
                                mutex.WaitOne();

                                if (queue.Count != 0)           // 虛擬工作佇列如果有東西則指派給Sub Server
                                {
                                    vfPrintLog("Have NewTask");

                                    boHaveNewTask = true;
                                    newTask = queue.Dequeue();

                                    // The items left after the dequeue are listed one per line for
                                    // m_rtbQueue. Any BuildItemInfo that is not CloudBuild is
                                    // labelled "Tuning: ", and items of other types give an empty
                                    // line.
                                    foreach (object element in queue)
                                    {
                                        string strElementPath = "";
                                        if (element is LineTestInfo)
                                        {
                                            strElementPath = "LineTest: " + ((LineTestInfo)element).strFTPFolderName;
                                        }
                                        else if (element is BuildItemInfo)
                                        {
                                            if (((BuildItemInfo)element).stuBuildType == BuildType.CloudBuild)
                                            {
                                                strElementPath = "CloudBuild: ";
                                            }
                                            else
                                            {
                                                strElementPath = "Tuning: ";
                                            }
                                            strElementPath += ((BuildItemInfo)element).strPath;
                                        }
                                        strQData += strElementPath + "\n";
                                    }
                                }
                                mutex.ReleaseMutex();

                                // When the queue is empty strQData stays "", so the queue box is
                                // cleared.
                                vfUpdateTextAssign(strQData, m_rtbQueue);
                            }
                            else
                            {
                                boHaveNewTask = true;
                                newTask = queueFailItem;
                                queueFailItem = null;
                            }

                            if (boHaveNewTask)
                            {
                                // printBuild holds the task's folder or path, which is both the
                                // in-progress key and the entry removed from the backup ini once
                                // the push succeeds.
                                string printBuild = "";
                                bool boPushOK = false;
                                if (newTask is LineTestInfo)
                                {
                                    LineTestInfo Info;
                                    Info = (LineTestInfo)newTask;
                                    printBuild = Info.strFTPFolderName;
                                    // The task is recorded as in progress before the push. It is
                                    // removed again when a worker reports Done or "NONE" with a
                                    // user string ending in this key.
                                    if (!dicCurrentSubBuild.ContainsKey(Info.strFTPFolderName))
                                    {
                                        dicCurrentSubBuild.Add(Info.strFTPFolderName, "");
                                        vfBackupSameDicInfo(dicCurrentSubBuild, Tool.GetVarName(() => dicCurrentSubBuild));
                                    }
                                    // Any other buildType leaves boPushOK false, so the task is
                                    // kept as queueFailItem.
                                    if (Info.buildType == BuildType.AutoLineTest)
                                    {
                                        boPushOK = lsMultiBuildTCP[i].vbPushAutoLineTest
                                        (Info.strFTPFolderName, Info.strDPValue, Info.strMPValue, Info.strSVNPath, Info.strFWVer,
                                        Info.strTimeTicks, Info.strAccount);
                                    }
                                    else if (Info.buildType == BuildType.AutoLineTest_OnlyBuildCode)
                                    {
                                        boPushOK = lsMultiBuildTCP[i].vbPushAutoLineTest_OnlyBuildCode
                                        (Info.strFTPFolderName, Info.strSVNPath, Info.strAccount, Info.strFWVer,
                                        Info.strTimeTicks, Info.strEndPoint);
                                    }

                                }
                                else if (newTask is BuildItemInfo)
                                {
                                    BuildItemInfo BuildInfo;
                                    BuildInfo = (BuildItemInfo)newTask;
                                    printBuild = BuildInfo.strPath;
                                    if (!dicCurrentSubBuild.ContainsKey(BuildInfo.strPath))
                                    {
                                        dicCurrentSubBuild.Add(BuildInfo.strPath, "");
                                        vfBackupSameDicInfo(dicCurrentSubBuild, Tool.GetVarName(() => dicCurrentSubBuild));
                                    }
                                    if (BuildInfo.stuBuildType == BuildType.CloudBuild)
                                    {
                                        // The second argument picks the "TDDI" or "Automobile"
                                        // kind of cloud build sent to the worker.
                                        boPushOK = lsMultiBuildTCP[i].vbPushCloudBuild(BuildInfo.strPath, "TDDI");
                                    }
                                    else if (BuildInfo.stuBuildType == BuildType.CloudBuild_Automobile)
                                    {
                                        boPushOK = lsMultiBuildTCP[i].vbPushCloudBuild(BuildInfo.strPath, "Automobile");
                                    }
                                    else if (BuildInfo.stuBuildType == BuildType.AutoTuning)
                                    {
                                        boPushOK = lsMultiBuildTCP[i].vbPushAutoTuning(BuildInfo.strPath);
                                    }
                                    else if (BuildInfo.stuBuildType == BuildType.AutoTuning_OneDragon)
                                    {
                                        // boAutoTunigForCustomer is a form-level field overwritten
                                        // by each AutoTuning_OneDragon task. It selects the
                                        // customer variant of the push.
                                        boAutoTunigForCustomer = BuildInfo.boAutoTunigForCustomer;
                                        if (boAutoTunigForCustomer)
                                        {
                                            boPushOK = lsMultiBuildTCP[i].vbPushAutoTuning_OneDragonForCustomer(BuildInfo.strAutoTuningFTP, BuildInfo.strUserFolder, BuildInfo.strFWVersion);
                                        }
                                        else
                                        {
                                            boPushOK = lsMultiBuildTCP[i].vbPushAutoTuning_OneDragon(BuildInfo.strAutoTuningFTP, BuildInfo.strUserFolder, BuildInfo.strFWVersion);
                                        }
                                    }
                                }

                                // On success the task's backup entry in strTaskBackupIniPath is
                                // cleared. On failure the task becomes queueFailItem and is
                                // offered to the next candidate worker.
                                if (boPushOK)
                                {
                                    vfClearBackupInfo(printBuild, strTaskBackupIniPath);
                                    queueFailItem = null;
                                }
                                else
                                {
                                    vfPrintLog("NewTask Set to Sub Fail");
                                    queueFailItem = newTask;
                                }

                                // Because the index now equals i, worker i+1 becomes the candidate
                                // in this same pass, so one tick can hand tasks to several
                                // consecutive idle workers. The index advances even when the push
                                // failed.
                                inRunTaskSubServer = i;
                            }
                        }
                        else
                        {
                            // A busy or crashed candidate is skipped by advancing the index, which
                            // makes the next worker the candidate in this same pass.
                            inRunTaskSubServer++;

                            if (strSubServerCurrentStataus.Equals(Status.Crash.ToString()))
                            {
                                lsMultiBuildTCP[i].inNotAckCount++;

                                if (lsMultiBuildTCP[i].inNotAckCount > 5)
                                {
                                    // Marking strStatus as Crash makes the connection check at the
                                    // top of the loop remove this worker on the next tick. The
                                    // mail below goes out once for that run.
                                    lsMultiBuildTCP[i].strStatus = Status.Crash.ToString();

                                    // The mail body carries the worker's last connected endpoint
                                    // and its reported path as HTML paragraphs.
                                    vfSendBackUpMail("From Cloud Build Main Server, Sub-Server Crash", "<p>IP: " + lsMultiBuildTCP[i].strLastConnectIP + "!</p>" + "<p>Path: " + lsMultiBuildTCP[i].strSubServerPath + "</p>");
                                }
                            }
                        }
                    }
                }

                foreach (Socket disCon in lsNeedDisconnect)
                {
                    int inRemoveIndex = -1;
                    // Workers are looked up by socket reference, since indexes collected during
                    // the pass no longer match once earlier entries are removed.
                    if ((inRemoveIndex = lsMultiBuildTCP.FindIndex(x => x.socket == disCon)) >= 0)
                    {
                        lsMultiBuildTCP.RemoveAt(inRemoveIndex);
                    }
                }
                if (lsNeedDisconnect.Count > 0)
                {
                    vfSetSubServerDGV();
                }
            }
            catch (Exception ex)
            {
                // An exception abandons the rest of the pass, including the removals. The mutex is
                // still released just after.
                vfPrintLog("timerMainServer Exception :  " + ex.ToString());
            }

            mutexSubSeverConnect.ReleaseMutex();

            // SubServer 新版本更新
            if (boUpdateSubReady == true && boHaveNewVer)
            {
                // When the main server has a new version and nothing is queued or running, every
                // remaining worker gets the OTA command before vfOTAUpdate updates the main
                // server.
                for (int i = 0; i < lsMultiBuildTCP.Count; i++)
                {
                    lsMultiBuildTCP[i].vfSendOTAUpdateCMD();
                }

                vfOTAUpdate();
            }
            else timerMainServer.Enabled = true;
        }

        /// <summary>
        /// Reads the log of the local working copy. If that throws, for example because nothing is
        /// checked out yet, it checks out strSVNUrl into that path and reads the log again. It
        /// returns the first log entry's revision, and a second failure is not caught here.
        /// </summary>
        string vsGetSVNRevision(string strSVNUrl,string strCheckoutPath)
        {
            AutoLoginSvnClient client = new AutoLoginSvnClient("", "");

            Collection<SvnLogEventArgs> logColl;
            try
            {
                vfPrintLog("GetSVNRevision SVNUrl:  "+ strSVNUrl+ " CheckoutPath:  "+  strCheckoutPath);
                client.GetLog(strCheckoutPath, out logColl);
            }
            catch (Exception)
            {
                client.CheckOut(new SvnUriTarget(strSVNUrl), strCheckoutPath);           
                client.GetLog(strCheckoutPath, out logColl);
            }
            return logColl[0].Revision.ToString();
        }

        /// <summary>
        /// Returns true only when the local folder exists and every delete and upload completes. A
        /// missing folder or any exception is logged and returns false.
        /// </summary>
        bool vbSycnSVNDataToFTP(string strShareBasePathFTP, string strLocalSVNDataPath, bool boHaveNew)
        {
            bool boResult = false;
            try
            {
                if (Directory.Exists(strLocalSVNDataPath))
                {
                    if (boHaveNew)
                    {
                        // With boHaveNew set, the files in the remote folder are deleted first, so
                        // files removed from SVN do not linger on the share.
                        ftp.vbDeleteDirFiles(strShareBasePathFTP + @"\");
                    }

                    vfUploadFolderToFTP(strShareBasePathFTP, strLocalSVNDataPath);
                    // vfUploadFolderToFTP takes the files of the subfolders; the top folder's own go here.
                    foreach (string file in Directory.GetFiles(strLocalSVNDataPath))
                    {
                        ftp.File_UpLoad(file, Path.Combine(strShareBasePathFTP, Path.GetFileName(file)));
                    }
                    boResult = true;
                }
                else
                {
                    vfPrintLog("Error : " + strLocalSVNDataPath + " path not exists!");
                }
            }
            catch (Exception ex)
            {
                vfPrintLog("GetSVNClientSettingNew fail: " + ex.ToString());
            }
            return boResult;
        }

        /// <summary>
        /// Creates the remote folder and then, for each local subfolder, creates its remote
        /// counterpart, uploads its files and recurses into it. The remote path is built by
        /// swapping the local prefix for the remote one. For example, local C:\Data, remote
        /// \\share\FW and subfolder C:\Data\A give \\share\FW\A.
        /// </summary>
        void vfUploadFolderToFTP(string strShareBasePathFTP, string strLocalSVNDataPath)
        {
            ftp.vbCreateDirectory(strShareBasePathFTP);
            string[] strDirs = System.IO.Directory.GetDirectories(strLocalSVNDataPath);
            foreach (string dir in strDirs)
            {
                // A folder whose path ends in ".svn" is skipped with everything under it, so SVN's
                // admin data is never uploaded.
                if (!System.Text.RegularExpressions.Regex.Match(dir, @"(\.svn$)").Success)
                {
                    string[] files = System.IO.Directory.GetFiles(dir);
                    // Replace swaps every occurrence of the local root in the path string, not
                    // only the leading one.
                    string strFWPath = dir.Replace(strLocalSVNDataPath, strShareBasePathFTP);

                    ftp.vbCreateDirectory(strFWPath);

                    foreach (string file in files)
                    {
                        string strCloudDataNewPath = System.IO.Path.Combine(strFWPath, System.IO.Path.GetFileName(file));
                        ftp.File_UpLoad(file, strCloudDataNewPath);
                    }

                    // Recrusive Folder
                    vfUploadFolderToFTP(strFWPath, dir);
                }
            }
        }

        void vfGetSVNAllVersion(string strSVNPath, ref List<string> lsAllVersion)
        {
            bool boResult = false;
            using (AutoLoginSvnClient client = new AutoLoginSvnClient("", ""))
            {
                Collection<SvnListEventArgs> states;
                boResult = client.GetList(strSVNPath, out states);

                if (boResult)
                {
                    foreach (SvnListEventArgs compare in states)
                    {
                        if (compare.Path != "" && System.Text.RegularExpressions.Regex.Match(compare.Path, @"([0-9]+)\.([0-9]+)\.([0-9]+)$").Success)
                        {
                            lsAllVersion.Add(compare.Path);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Any checkout error, including a malformed URL thrown by new Uri, is logged and returns
        /// false.
        /// </summary>
        public bool vbSVNCheckOut(string strUrl, string strPath)
        {
            try
            {
                AutoLoginSvnClient client = new AutoLoginSvnClient("", "");
                Uri test = new Uri(strUrl);
                client.CheckOut(test, strPath);
                return true;
            }
            catch (Exception ex)
            {
                vfPrintLog(ex.ToString());
                return false;
            }
        }

        /// <summary>
        /// Returns the highest version found among the folder names under strPath, not a path. It
        /// starts from "0.0.0" for length 3, so "0.0.0" comes back when no folder qualifies. new
        /// Version needs two to four parts, which limits inVesionLength to that range.
        /// </summary>
        public string vsGetMaxVersionCodePath(string strPath,int inVesionLength=3)
        {
            List<string> ReleaseCode = Directory.GetDirectories(strPath).ToList();

            string strMaxVersion = "";

            for(int i = 0; i < inVesionLength; i++)
            {
                strMaxVersion += "0.";
            }

            // The loop leaves a trailing dot ("0.0.0."), which is removed here.
            strMaxVersion = strMaxVersion.Remove(strMaxVersion.Length - 1);
            int inMaxIndex = 0;

            for (int i = 0; i < ReleaseCode.Count; i++)
            {
                vfPrintLog("ReleaseCode Folder: " + ReleaseCode[i]);

                Match m = System.Text.RegularExpressions.Regex.Match(Path.GetFileName(ReleaseCode[i]) , @"((\d+\.)+\d+)$");
                if (m.Success)
                {
                    string strVer = m.Groups[1].ToString(); // 版本號
                    string[] strCheckCount = strVer.Split(new char[] { '.' });

                    // Folders whose version has a different number of parts are ignored, so with
                    // length 4 a folder ending "1.2.3" does not count.
                    if (strCheckCount.Length == inVesionLength)
                    {
                        int intCheck = 0;
                        bool boCanConvert = true;

                        for (int j = 0; j < strCheckCount.Length; j++)
                        {
                            // The &= makes one unparseable part, such as a number too large for
                            // int, reject the whole folder.
                            boCanConvert &= int.TryParse(strCheckCount[j], out intCheck);
                        }

                        if (boCanConvert)
                        {
                            Version FWVersion = new Version(strVer);
                            Version MaxVersion = new Version(strMaxVersion);

                            // The comparison is numeric per part, so "1.10.0" beats "1.9.0",
                            // though as strings it would sort lower.
                            if (FWVersion > MaxVersion)
                            {
                                strMaxVersion = strVer;
                                inMaxIndex = i;
                            }
                        }
                    }
                }
            }

            return strMaxVersion;
        }

        /// <summary>
        /// Example : ClientSetting/SVNClientDebug or Release/CloudBuild/Ver
        /// SM6751 IC TDDI_FW_SM6751_04-30 All Folder Use Same Client Setting No Need CloudBuild, Buit it needs Ver
        /// </summary>
        /// <param name="strClientVersion"></param>
        string vsGetClientSettingFolder(string strClientVersion)
        {
            // The result is this root plus the subfolder name that vsGetVerFolder picks for the
            // given version.
            string strClientSettingRootFolder = strCommonFolder + @"\ClientSetting\SVNClientSettingDebug\CloudBuild\";
            string strClientSettingFolder = vsGetVerFolder(strClientVersion, strClientSettingRootFolder);
            return strClientSettingRootFolder + strClientSettingFolder;
        }

        /// <summary>
        /// Builds a table of every "Product" folder under strSVNFolderPath with the firmware
        /// version in its path and the IC folders it holds. For each IC key in the [ICType]
        /// sections of the two client ini files, it writes the highest firmware version that
        /// supports it, plus its mode, into strSeverBuildDataINIPath.
        /// </summary>
        public void vfGenICFWTable()
        {
            List<string> lsAllProductPath = Directory.GetDirectories(strSVNFolderPath, @"Product", SearchOption.AllDirectories).ToList();
            List<ICFWTable> lsICFWTable = new List<ICFWTable>();
            foreach (string strAProductPath in lsAllProductPath)
            {
                Match m = System.Text.RegularExpressions.Regex.Match(strAProductPath, @"((\d+\.)+\d+)[\\/]");
                if (m.Success)
                {
                    // ICFWTable is filled field by field without new, so it is a struct, and Add
                    // stores a copy.
                    ICFWTable stuICFWTable;
                    stuICFWTable.FWVer = new Version(m.Groups[1].ToString());
                    // Supported IC names are the Product folder's subfolder names in upper case,
                    // matched below against the trimmed, upper-cased IC type.
                    stuICFWTable.lsSupIC = Directory.GetDirectories(strAProductPath).ToList().Select(x => Path.GetFileName(x).ToUpper()).ToList();
                    stuICFWTable.strProductPath = strAProductPath;
                    lsICFWTable.Add(stuICFWTable);
                }
            }

            string strClientSettingFolderPath = vsGetClientSettingFolder("9.9.9.9");   //SVNClientSettingDebug or Release/v1.0.x.x

            // 1.先抓 Info_Debug_V2.ini 和 Info_Automobile_Debug.ini 兩邊的 ICType 達到 IC跟FW相對應
            List<string> Path2 = new List<string> {
                strClientSettingFolderPath + "\\Info_Debug_V2.ini",
                strClientSettingFolderPath + "\\Info_Automobile_Debug.ini"
            };

            List<string> lsAllNewIC = new List<string>();
            foreach (string a in Path2)
            {
                // Keys from both files go into one list, so a key present in both is processed
                // twice and writes the same values twice.
                lsAllNewIC.AddRange(Tool.GetINI_SectionAllKeys("ICType", a, Encoding.UTF8));
            }

            foreach (string strNewIC in lsAllNewIC)
            {
                string strNewICType = vsGetNewICType(strNewIC);
                List<ICFWTable> lsSupICFW = lsICFWTable.FindAll(x => x.lsSupIC.Contains(strNewICType.Trim().ToUpper()));

                string strMaxFWVer = "NoSup";
                string strICProductFolderPath = "";
                // The highest FWVer among matching entries wins, along with its Product path. On
                // equal versions the first one found is kept.
                if (lsSupICFW.Count >= 1)
                {
                    Version strTemp = lsSupICFW[0].FWVer;
                    strICProductFolderPath = lsSupICFW[0].strProductPath;
                    foreach (ICFWTable stuRecord in lsSupICFW)
                    {
                        if (stuRecord.FWVer > strTemp)
                        {
                            strTemp = stuRecord.FWVer;
                            strICProductFolderPath = stuRecord.strProductPath;
                        }
                    }
                    strMaxFWVer = strTemp.ToString();
                }

                // With no match the path is only the IC type name, resolved against the current
                // directory. When that folder is absent the mode comes back as "NoSup".
                string strICMode = vsGetProductICDDIMode(Path.Combine(strICProductFolderPath, strNewICType));

                // IC type 6600A is given both modes regardless of which folders exist.
                if (strNewICType.ToUpper() == "6600A")
                    strICMode = "LONGHLONGV";

                // 紀錄IC對應版號
                Tool.IniWriteValue(@"ICFWVerTable", strNewIC, strMaxFWVer, strSeverBuildDataINIPath);
                Tool.IniWriteValue(@"ICFWTable", strNewIC, strMaxFWVer + ":" + strICMode, strSeverBuildDataINIPath);
            }
            // 2.建立IC type 相對應到版號的Table
        }

        /// <summary>
        /// Returns "NoSup" when the folder is missing. Otherwise it returns "LONGH", "LONGV",
        /// "LONGHLONGV", or "" depending on which of those words appear, case-insensitively, in the
        /// full paths of its subfolders.
        /// </summary>
        string vsGetProductICDDIMode(string strProductICPath)
        {
            if (!Directory.Exists(strProductICPath))
            {
                return "NoSup";
            }

            string strICMode = "";
            List<string> lsPath = Directory.GetDirectories(strProductICPath).ToList();
            bool boH = false;
            bool boV = false;
            foreach (string path in lsPath)
            {
                bool boXOR = path.ToUpper().Contains("AGENT");
                boXOR = true;
                // Each subfolder's full path is searched, so a match in a parent folder name sets
                // the flag too.
                if (path.ToUpper().Contains("LONGH"))
                    if (boXOR) { boH = true; }

                if (path.ToUpper().Contains("LONGV"))
                    if (boXOR) { boV = true; }  ;
            }

            if (boH)
                strICMode += "LONGH";
            if (boV)
                strICMode += "LONGV";

            return strICMode;
        }

        /// <summary>
        /// Returns the working copy's last-changed revision, or "" with a log entry when the path
        /// is not a working copy or the call fails.
        /// </summary>
        public string vsGetPathRevision(string strPath)
        {
            string strRevision = "";
            try
            {
                AutoLoginSvnClient client = new AutoLoginSvnClient("", "");
                SvnInfoEventArgs eventArgs;
                client.GetInfo(strPath, out eventArgs);
                strRevision = eventArgs.LastChangeRevision.ToString();
            }
            catch (Exception ex)
            {
                vfPrintLog("vsGetPathRevision Exception : " + ex.ToString());
            }

            return strRevision;
        }

        /// <summary>
        /// Compares the checkout's log revision with the stored strFWRevisionCheck and acts only
        /// when they differ. It updates the working copy and, on the main server, re-picks and
        /// saves strFWVersion and the core version. It then rebuilds the IC table and stores the
        /// new revision. It returns false only on an exception.
        /// </summary>
        bool vbUpdateSVNFW(bool boForceUpdate = false)
        {
            bool boResult;

            try
            {
                string strCheckOutPath = strSVNFolderPath + strBaseCodeName;
                // The path depends on strFWVersion, so a new version picked below changes the
                // checkout path used on the next call.
                strCheckOutPath = strSVNFolderPath + strBaseCodeName + strReleaseCodeStartName + strFWVersion + @"\Trunk_9881H";
                AutoLoginSvnClient client = new AutoLoginSvnClient("", "");
                Collection<SvnLogEventArgs> logColl;
                client.GetLog(strCheckOutPath, out logColl);
                string strFWRevision = logColl[0].Revision.ToString();

                vfPrintLog("CheckOutPath = " + strCheckOutPath);
                vfPrintLog(string.Format("FWR_Old:{0}, FWR_New:{1}", strFWRevisionCheck, strFWRevision));

                if (strFWRevisionCheck != strFWRevision)
                {
                    vfSVNUpdate(strCheckOutPath);

                    if (!boSubServer)
                    {
                        int inIndex = 3;    //預設.Remove(strFWVersion.IndexOf(".")
                        inIndex = 4;        //但版本號改為(4)
                        // Versions are chosen among four-part folder names under the base code
                        // folder.
                        strFWVersion = vsGetMaxVersionCodePath((strSVNFolderPath + strBaseCodeName), inIndex);
                        Tool.IniWriteValue("Server Parameter", "FWVersion", strFWVersion, strIniDefaultPath);

                        vsGetFWCoreVersion("", false, true);
                        vfPrintLog(string.Format("SVN Update New FWCoreVersion:{0}", strFWCoreVersion));
                    }

                    // R14.27 Change Release to Trunk, Need a Ver Folder to distinguish different Ver

                    vfGenICFWTable();

                    // The stored revision is re-read after the update and written to the SVN ini,
                    // so the next call compares against it and stays idle until SVN changes again.
                    strFWRevisionCheck = vsGetPathRevision(strCheckOutPath);
                    Tool.IniWriteValue("SVN", "TDDISVNRevision", strFWRevisionCheck, strSVNVersionNIPath);
                }

                boResult = true;
            }
            catch (Exception ex)
            {
                vfPrintLog("UpdateSVNFW Exception : " + ex.ToString());
                boResult = false;
            }

            return boResult;
        }

        /// <summary>
        /// On a sub-server the timer is switched off and never switched back on here. On the main
        /// server it is re-enabled only after both updates finish, so ticks do not overlap.
        /// </summary>
        void timerUpdate_Tick(object sender, EventArgs e)
        {
            timerUpdate.Enabled = false;

            if (!boSubServer)
            {
                // The Git update runs under mutexUpdateGitMainProject so it cannot overlap other
                // code that holds that mutex.
                mutexUpdateGitMainProject.WaitOne();
                automobile.vbUpdateGitFW();
                mutexUpdateGitMainProject.ReleaseMutex();

                vbUpdateSVNFW();
                timerUpdate.Enabled = true;
            }
        }

        /// <summary>
        /// Takes at most one query from queueAutoTuning per tick. It shows the remaining accounts
        /// in m_rtbQuery and starts vfGetAutoTuningSourceCode on a new thread without waiting for
        /// it.
        /// </summary>
        private void timerAutoTuning_Tick(object sender, EventArgs e)
        {
            timerAutoTuning.Enabled = false;

            bool boGetNewAccount = false;
            string strAccount = "";
            string strPath = "";
            string strEndPoint = "";
            bool boTouchProject = false;
            bool boOnlyGetFWVer = false;

            mutexQuery.WaitOne();
            if (queueAutoTuning.Count != 0)
            {
                vfPrintLog("AutoTunig Query Queue Hava Data");
                boGetNewAccount = true;
                // The query's fields are copied into locals first, so the thread started below
                // captures this tick's values.
                QueryInfo info = (QueryInfo)queueAutoTuning.Dequeue();
                strAccount = info.strAccount;
                strPath = info.strPath;
                strEndPoint = info.strEndPoint;
                boTouchProject = info.boTouchProject;
                boOnlyGetFWVer = info.boOnlyGetFWVer;
                vfPrintLog("AutoTuning Account: " + strAccount);
                vfPrintLog("AutoTuning Path: " + strPath);
            }
            // The queue is copied under mutexQuery: a client thread may enqueue while it is shown.
            object[] arrQueue = queueAutoTuning.ToArray();
            mutexQuery.ReleaseMutex();

            if (boGetNewAccount)
            {
                // The box is cleared and refilled with the accounts still queued after this
                // dequeue.
                vfUpdateTextAssign("", m_rtbQuery);
                // The copy is read here outside mutexQuery, for display only.
                foreach (QueryInfo info in arrQueue)
                {

                    string strStart = info.strAccount;

                    vfUpdateTextAppend(strStart + "\n", m_rtbQuery);
                }
                Application.DoEvents();

                Thread t1 = new Thread(() => vfGetAutoTuningSourceCode(strPath, strAccount, strEndPoint, boTouchProject, boOnlyGetFWVer));
                t1.Start();
            }
            else
            {
                // With nothing queued, the box is cleared.
                vfUpdateTextAssign("", m_rtbQuery);
                Application.DoEvents();
            }

            timerAutoTuning.Enabled = true;
        }

        #region ---- User push Setting Button ----
        /// <summary>
        /// On the main server this opens the client listener and starts ConnectCount listener
        /// threads on it. It then starts the alive-check thread, enables the timers, and opens the
        /// worker listener. A sub-server starts one listener thread only. The button is disabled,
        /// so this runs once.
        /// </summary>
        private void m_btSetting_Click(object sender, EventArgs e)
        {
            if (!boSubServer)
            {
                // IPAddress.Parse and short.Parse throw on malformed text.
                ipAddress = IPAddress.Parse(m_txbIP.Text);
                int inTemp = 9998;
                // If the port text does not parse, TryParse sets inTemp to 0, and a TcpListener on
                // port 0 takes any free port.
                int.TryParse(m_txbPoint.Text, out inTemp);
                tcpListener = new TcpListener(ipAddress, inTemp);
                tcpListener.Start();
                m_txbConnectCount.Enabled = false;
                short ConnectCount = short.Parse(m_txbConnectCount.Text);

                for (short i = 0; i < ConnectCount; i++)
                {
                    thread = new Thread(vfListeners);
                    thread.Start();
                }

                Thread CheckAlive = new Thread(() => vfCheckAlive());
                CheckAlive.Start();

                vfUpdateTextAppend("Create " + ConnectCount + " connect thread success.\n", m_rtbLog);
                m_btSetting.Enabled = false;

                timerMainServer.Enabled = true;
                timerQuery.Enabled = true;
                timerSetProject.Enabled = true;

                // Workers connect on port 11223 (Setting.ini [NetSet] SubServerPort), apart from the client port.
                tcpMultiBuild = new TcpListener(ipAddress, Global.Tool.IniReadValue("NetSet", "SubServerPort", 11223, 64, Application.StartupPath + "\\Setting.ini"));
                tcpMultiBuild.Start();
                Thread MultiBuild = new Thread(vfMultiBuildListener);
                MultiBuild.Start();
            }
            else
            {
                m_btSetting.Enabled = false;
                boTaskRuning = false;
                thread = new Thread(vfListeners);
                thread.Start();
            }
        }

        void vfMultiBuildListener()
        {
            while (true)
            {
                // AcceptSocket blocks until a worker connects, and the loop never exits.
                Socket con = tcpMultiBuild.AcceptSocket();

                mutexSubSeverConnect.WaitOne();

                // Below inMultiBuildNumber the new worker is appended. Otherwise it replaces the
                // first entry whose status is neither "Connect" nor "Crash", or its socket is
                // closed when no such entry exists.
                if (lsMultiBuildTCP.Count < inMultiBuildNumber)
                {
                    MultiBuildTCP temp = new MultiBuildTCP(con);
                    // The handler and every callback are wired before vfStartRecive is called.
                    temp.EventSubServerInfo += new EventHandler<MultiBuildTCP.SubServerEventArgs>(vfDealWithSubServerInfo);
                    temp.strLastConnectIP = con.RemoteEndPoint.ToString();
                    temp.vfSetExcelIDCallback(viGetExcelID);
                    temp.vfSetCommitFolderCallback(vbOnlyCommitFolder);
                    temp.vfSetCommitExcelCallback(boWriteAndCommitExcel);
                    temp.vfSetUpdateStatus(vbUpdateSubStatus);
                    temp.vfSetUpdateGitMainProject(vbUpdateGitMainProjectFunc);
                    temp.vfStartRecive();

                    lsMultiBuildTCP.Add(temp);

                    // Re-sorting happens under the mutex, so the tick never sees a half-built
                    // list.
                    vfsortListByIP();
                }
                else
                {
                    int inIndex = lsMultiBuildTCP.FindIndex(x => !x.strStatus.Equals("Connect") && !x.strStatus.Equals("Crash"));

                    if (inIndex == -1)
                    {
                        con.Close();
                    }
                    else
                    {
                        MultiBuildTCP temp = new MultiBuildTCP(con);
                        temp.EventSubServerInfo += new EventHandler<MultiBuildTCP.SubServerEventArgs>(vfDealWithSubServerInfo);
                        temp.strLastConnectIP = con.RemoteEndPoint.ToString();
                        temp.vfSetExcelIDCallback(viGetExcelID);
                        temp.vfSetCommitFolderCallback(vbOnlyCommitFolder);
                        temp.vfSetCommitExcelCallback(boWriteAndCommitExcel);
                        temp.vfSetUpdateStatus(vbUpdateSubStatus);
                        temp.vfSetUpdateGitMainProject(vbUpdateGitMainProjectFunc);
                        temp.vfStartRecive();
                        lsMultiBuildTCP[inIndex] = temp;

                        vfsortListByIP();
                    }
                }

                mutexSubSeverConnect.ReleaseMutex();
            }
        }

        /// <summary>
        /// Gives the first worker of each host the numbers 1, 2, 3, and so on, in order of
        /// appearance. Each further worker on the same host gets its host's previous number plus
        /// inMultiBuildNumber. For example, with inMultiBuildNumber 10 and hosts A, A, B, the
        /// numbers are 1, 11 and 2, sorting to A, B, A, so round-robin assignment spreads tasks
        /// across machines first.
        /// </summary>
        void vfsortListByIP()
        {
            Dictionary<string, int> dict = new Dictionary<string, int>();

            for (int i = 0; i < lsMultiBuildTCP.Count; i++)
            {
                // The host is the endpoint text before the first colon, as in "hostA:port".
                string[] IP = lsMultiBuildTCP[i].strLastConnectIP.Split(':');
                string m = IP[0];
                {
                    if (dict.Keys.Contains(m))
                    {
                        MultiBuildTCP element = lsMultiBuildTCP[i];
                        element.inSortIndex = dict[m] + inMultiBuildNumber;
                        dict[m] = element.inSortIndex;
                        lsMultiBuildTCP[i] = element;
                    }
                    else
                    {
                        dict.Add(m, dict.Count + 1);
                        MultiBuildTCP element = lsMultiBuildTCP[i];
                        element.inSortIndex = dict[m];
                        lsMultiBuildTCP[i] = element;
                    }
                }
            }

            // The field is replaced by a new sorted list. Callers hold mutexSubSeverConnect, so no
            // pass is iterating the old one.
            lsMultiBuildTCP = lsMultiBuildTCP.OrderBy(x => x.inSortIndex).ToList();
            vfSetSubServerDGV();
        }

        private void m_btSend_Click(object sender, EventArgs e)
        {
            vfUpdateTextAppend(m_txbMessage.Text + "\n", m_rtbLog);
            // The message text is passed through vsGetTimetick before being sent to the endpoint
            // typed in m_txbEndPoint.
            vfSendMessage(m_txbEndPoint.Text, vsGetTimetick(m_txbMessage.Text));
        }
        #endregion

        void m_fmServer_FormClosing(object sender, FormClosingEventArgs e)
        {
            if (tcpListener != null)
                tcpListener.Stop();

            // Threads made with new Thread are foreground threads, so the listener and accept
            // loops would keep the process alive. Environment.Exit ends them all.
            Environment.Exit(0);
            Process.GetCurrentProcess().Kill();
        }

        void m_rtb_User_TextChanged(object sender, EventArgs e)
        {
            // Moves the caret to the end so the box keeps showing its newest text.
            m_rtbUser.SelectionStart = m_rtbUser.TextLength;
            m_rtbUser.ScrollToCaret();
        }

        void m_rtb_Queue_TextChanged(object sender, EventArgs e)
        {
            m_rtbQueue.SelectionStart = m_rtbQueue.TextLength;
            m_rtbQueue.ScrollToCaret();
        }

        void m_rtb_Log_TextChanged(object sender, EventArgs e)
        {
            // The log box is emptied once it exceeds 50,000 characters, and otherwise it scrolls
            // to the end.
            if (m_rtbLog.TextLength > 50000)
            {
                m_rtbLog.Clear();
            }
            else
            {
                m_rtbLog.SelectionStart = m_rtbLog.TextLength;
                m_rtbLog.ScrollToCaret();
            }
        }

        void m_rtb_Reciver_TextChanged(object sender, EventArgs e)
        {
            // The receive box allows ten times as much, 500,000 characters, before it is emptied.
            if (m_rtbReciver.TextLength > 500000)
            {
                m_rtbReciver.Clear();
            }
            else
            {
                m_rtbReciver.SelectionStart = m_rtbReciver.TextLength;
                m_rtbReciver.ScrollToCaret();
            }
        }
    }
}
