/*
 * Keeps track of where the firmware source checkouts come from, fetches any SVN folders not yet on
 * disk, and runs the TCP sessions that carry newline-terminated Unicode
 * "IXBENIX,<cmd>,<len>,<data…>,END" lines. vfGetSVNInfo checks that the base-code working copy
 * points at the expected URL. vfCheckOutSVNInfo gathers missing checkout targets, including
 * per-project history folders found by vfGetHistoryInfo, and passes each one to vsGetSVNRevision.
 * Each vfListeners thread owns one connection: an accepted client, or on a sub server the outgoing
 * link to the main server. It routes commands by number and starts a replacement thread when the
 * connection ends. vfCheckAlive never returns, so it needs its own thread; it shares lsSocketInfo
 * (guarded by mutexSocket) and the boRecAA flag with the listener threads.
 */
using Ionic.Zip;
using static TCPServer.MultiBuildTCP;
using Newtonsoft.Json.Linq;
using SharpSvn;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Data.SqlClient;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;

namespace TCPServer
{
    public partial class m_fmServer : Form
    {
        /// <summary>
        /// Decides whether the base-code working copy came from the official URL and stores the
        /// answer in boOfficialFWCode and strCurrentFWCodeSVNPath. boInit only controls whether a
        /// mismatch, in this code or in the automobile fields, is shown to the user in a message
        /// box. Any SVN or ini failure is only logged, and the flags keep their previous values.
        /// </summary>
        void vfGetSVNInfo(bool boInit = false)
        {
            string strFWCheckoutPath = strSVNFolderPath + strBaseCodeName;

            // The checkout folder joins the base code name, the release prefix and the firmware
            // version, with Trunk_9881H below them; this replaces the value set just above.
            strFWCheckoutPath = strSVNFolderPath + strBaseCodeName + strReleaseCodeStartName + strFWVersion + @"\Trunk_9881H";
            vfPrintLog("Get BaseCode SVNInfo Path=" + strFWCheckoutPath);
            AutoLoginSvnClient svnCheckOut = new AutoLoginSvnClient("", "");
            try
            {
                strFWRevisionCheck = Global.Tool.IniReadValue("SVN", "TDDISVNRevision", "0", 1024, strSVNVersionNIPath);
                vfPrintLog("BaseCode SVNCurrentRevision=" + strFWRevisionCheck);
                // Called before the automobile fields are read in the warnings below.
                automobile.vfGetGitFWInfo();
                // The URL this working copy was checked out from; after the literal replacement it
                // is logged and compared in that form.
                string workingPathtext = svnCheckOut.GetUriFromWorkingCopy(strFWCheckoutPath).ToString();
                workingPathtext = workingPathtext.Replace("192.168.1.248", "code-host.example"); // 切換intranet IP
                vfPrintLog("Code Path:" + strFWCheckoutPath);
                vfPrintLog("Working Path:" + workingPathtext);
                // A sub server that already has strMainServerFWCodeURL compares against it instead
                // of the configured official path.
                string strOfficalUrlText = strOfficialFWCodePath;
                if (boSubServer && strMainServerFWCodeURL != "")
                {
                    strOfficalUrlText = strMainServerFWCodeURL;
                }

                if (!workingPathtext.ToLower().Contains(strOfficalUrlText.ToLower()))
                {
                    boOfficialFWCode = false;
                    strCurrentFWCodeSVNPath = workingPathtext;
                    // The automobile mismatch is added to the same text, so one box reports both.
                    if (boInit)
                    {
                        string strWarningMsg = "SVN FW Codebase使用错误\nTDDI未使用Official_Trunk_Release FW Code!!!!\n" + "当前使用SVN FW Codebase :" + workingPathtext;
                        if (!automobile.boOfficialFWCode)
                        {
                            strWarningMsg += "\n\nAutomobile未使用Trunk_Release FW Code!!!!\n" + "当前使用FW Codebase :" + automobile.strCurrentFWCodeSVNPath;
                        }
                        MessageBox.Show(strWarningMsg);
                    }
                }
                else
                {
                    // Even with an official base code, a non-official automobile codebase is still
                    // reported at init.
                    if (boInit && !automobile.boOfficialFWCode)
                    {
                        MessageBox.Show("SVN FW Codebase使用错误\nAutomobile未使用Trunk_Release FW Code!!!!\n" + "当前使用SVN FW Codebase :" + automobile.strCurrentFWCodeSVNPath);
                    }
                    // Only the main server records its own URL here; a sub server keeps the value
                    // it compared against.
                    if (!boSubServer)
                    {
                        strMainServerFWCodeURL = workingPathtext;
                    }
                    boOfficialFWCode = true;
                }
            }
            catch (Exception ex)
            {
                vfPrintLog("Get BaseCode SVNInfo EX\n" + " Path=" + strFWCheckoutPath + "\n" + ex.ToString());
            }
            vfPrintLog("Get BaseCode SVNInfo OK , SVN Revision =" + strFWRevision);
        }

        /// <summary>
        /// Collects every SVN location that has no local folder yet and hands each URL and target
        /// folder to vsGetSVNRevision. It then clones the automobile Git firmware when running as
        /// the main server. Existing folders are skipped, so repeated calls only handle what is
        /// missing.
        /// </summary>
        void vfCheckOutSVNInfo()
        {
            vfUpdateTextAppend("SVN is checking, please wait.\n", m_rtbLog, true);

            List<SVNCheckOutInfo> svnCheckOutInfo = new List<SVNCheckOutInfo>();

            // SVNCheckOutInfo is a struct, used without new once its fields are set. One local can
            // therefore be refilled and added again, because List.Add stores a copy each time.
            SVNCheckOutInfo baseCodeSVNInfo;
            string strFWSVNUrl = strSVNSourcePath;
            string strFWCheckoutPath = strSVNFolderPath + strBaseCodeName;

            strFWCheckoutPath = strSVNFolderPath + strBaseCodeName + strReleaseCodeStartName + strFWVersion + @"\Trunk_9881H";
            string strAutomobileFWSVNUrl = strAutomobileSVNSourcePath;
            string strAutomobileFWCheckoutPath = strSVNFolderPath + automobile.strBaseCodeName;
            if (!Directory.Exists(strFWCheckoutPath))
            {
                baseCodeSVNInfo.strSVNUrl = strFWSVNUrl;
                baseCodeSVNInfo.strCheckOutPath = strFWCheckoutPath;
                svnCheckOutInfo.Add(baseCodeSVNInfo);
            }
            // The automobile base code is only queued on the main server.
            if (!Directory.Exists(strAutomobileFWCheckoutPath) && !boSubServer)
            {
                baseCodeSVNInfo.strSVNUrl = strAutomobileFWSVNUrl;
                baseCodeSVNInfo.strCheckOutPath = strAutomobileFWCheckoutPath;
                svnCheckOutInfo.Add(baseCodeSVNInfo);
            }
            // History List
            try
            {
                // History folders of the main firmware target go under FW and those of the
                // automobile target under FW\Automobile, each with its own history folder name.
                string strFWSVNUrl1 = strSVNTargerPath;
                string strFWCheckoutPath1 = Application.StartupPath + "\\FW";
                vfGetHistoryInfo(strFWCheckoutPath1, strFWSVNUrl1, "HistoryBuildInfo", ref svnCheckOutInfo);
                strFWSVNUrl1 = strAutomobileSVNTargerPath;
                strFWCheckoutPath1 = Application.StartupPath + "\\FW\\Automobile";
                vfGetHistoryInfo(strFWCheckoutPath1, strFWSVNUrl1, "0_HistoryBuildInfo", ref svnCheckOutInfo);
                // Get SVN RevisionNumber
                for (int i = 0; i < svnCheckOutInfo.Count; i++)
                {
                    vsGetSVNRevision(svnCheckOutInfo[i].strSVNUrl, svnCheckOutInfo[i].strCheckOutPath);
                }
            }
            catch (Exception ex)
            {
                vfPrintLog("CheckOutSVNInfoFail : " + ex.ToString());
            }

            vfUpdateTextAppend("SVN complete CheckOut.\n", m_rtbLog, true);
            // The Git clone happens only on the main server, matching the automobile SVN rule
            // above.
            if (!boSubServer)
            {
                vfUpdateTextAppend("Git is Clone, please wait.\n", m_rtbLog, true);
                automobile.vfCloneGitFW();
                vfUpdateTextAppend("Git is Clone Finish.\n", m_rtbLog, true);
            }
        }

        /// <summary>
        /// Lists the direct entries under strFWSVNUrl and queues a history subfolder for each one
        /// that is named in lsSVNInfo or called "Internal" and has no local folder. An entry is
        /// queued only if vbCheckSvnPathExist accepts its URL. Example: entry ProjA under C:\App\FW
        /// with HistoryBuildInfo gives URL "&lt;ProjA uri&gt;HistoryBuildInfo" and path
        /// C:\App\FW\ProjA\HistoryBuildInfo.
        /// </summary>
        void vfGetHistoryInfo(string strFWCheckoutPath, string strFWSVNUrl, string strHistoryFolderName, ref List<SVNCheckOutInfo> svnCheckOutInfo)
        {
            SVNCheckOutInfo baseCodeSVNInfo;
            AutoLoginSvnClient svnCheckOut = new AutoLoginSvnClient("", "");
            Collection<SvnListEventArgs> listResults;

            listResults = new Collection<SvnListEventArgs>();

            SvnTarget strFWTarget = SvnTarget.FromString(strFWSVNUrl);
            svnCheckOut.GetList(strFWTarget, out listResults);
            for (int i = 0; i < listResults.Count; i++)
            {
                // Matches the entry name exactly against the strName of each lsSVNInfo item.
                int inLsFind = lsSVNInfo.FindIndex(x => x.strName == listResults[i].Path.ToString());
                if ((inLsFind >= 0) || (listResults[i].Path.ToString() == "Internal"))
                {
                    // The test is on the project folder, not its history subfolder, so a project
                    // with any local folder is not queued.
                    if (!Directory.Exists(strFWCheckoutPath + "\\" + listResults[i].Path))
                    {
                        // "Others" is queued whole, not by its history subfolder; it reaches this
                        // point only when lsSVNInfo lists it.
                        if (listResults[i].Path.ToString() != "Others")
                        {
                            baseCodeSVNInfo.strSVNUrl = listResults[i].Uri.ToString() + strHistoryFolderName;
                            baseCodeSVNInfo.strCheckOutPath = strFWCheckoutPath + "\\" + listResults[i].Path
                                                            + "\\" + strHistoryFolderName;
                        }
                        else
                        {
                            baseCodeSVNInfo.strSVNUrl = listResults[i].Uri.ToString();
                            baseCodeSVNInfo.strCheckOutPath = strFWCheckoutPath + "\\" + listResults[i].Path;
                        }

                        if (vbCheckSvnPathExist(baseCodeSVNInfo.strSVNUrl))
                        {
                            svnCheckOutInfo.Add(baseCodeSVNInfo);
                        }
                    }
                }
            }
        }


        /// <summary>
        /// Loops forever, waking every 2 s. On odd ticks it broadcasts a status line to every
        /// session; every tenth tick (20 s) it probes each session with strAckCMD and waits for the
        /// reply. Because i returns to 0 at ten, ticks 1, 3, 5, 7 and 9 send status and tick 10
        /// probes, so the two never share a tick.
        /// </summary>
        void vfCheckAlive()
        {
            int i = 0;
            do
            {
                i++;
                if (i > int.MaxValue - 100)
                {
                    i = 0;
                }
                Thread.Sleep(2000);
                mutexSocket.WaitOne();
                // Works on a copy so the writes below, which can block, run without holding
                // mutexSocket; sessions added meanwhile are reached on a later tick.
                List<SocketInfo> list = lsSocketInfo.ToList();
                mutexSocket.ReleaseMutex();

                if (i % 2 == 1)
                {
                    // A running build (strBuildScepter set) with an empty queue is reported as one
                    // job. Example: 3 queued gives "IXBENIX,01,01,03,<ticks>,END", and an empty
                    // queue with a build running gives count 01.
                    int queueCount = queue.Count;
                    if (queueCount == 0 && strBuildScepter != "")
                    {
                        queueCount = 1;
                    }
                    string status = "IXBENIX,01,01,";
                    // Pads to at least two digits; counts above 99 print all their digits.
                    status += queueCount.ToString("D2") + ",";
                    status += DateTime.Now.Ticks + ",END";
                    foreach (SocketInfo mySocket in list)
                    {
                        try
                        {
                            mySocket.sw.WriteLine(status);
                            mySocket.sw.Flush();
                            Console.WriteLine(DateTime.Now.ToString() + ": \tStatusSend: " + strAckCMD + "\tTo: " + mySocket.strEndPoint);
                        }
                        catch (Exception ex)
                        {
                            Console.WriteLine(DateTime.Now.ToString() + ": \tStatusSend: Error, " + ex.Message);
                        }
                    }
                }

                if (i % 10 == 0)   //20s
                {
                    i = 0;
                    foreach (SocketInfo mySocket in list)
                    {
                        try
                        {

                            // boRecAA is one flag for all sessions, set by whichever listener
                            // thread reads strAckCMD. It is cleared before each probe so a reply
                            // read earlier does not count.
                            Thread.Sleep(100);
                            boRecAA = false;
                            mySocket.sw.WriteLine(strAckCMD);
                            mySocket.sw.Flush();
                            Console.WriteLine(DateTime.Now.ToString() + ": \tSend: " + strAckCMD + "\tTo: " + mySocket.strEndPoint);
                            // Polls 25 times at 100 ms, giving about 2.5 s for a reply; each probe
                            // can add that much to the loop.
                            int j = 25; // wait Client Ack 2.5s
                            do
                            {
                                j--;
                                Thread.Sleep(100);
                            }
                            while ((boRecAA == false) && (j > 0));
                            // j reaching 0 counts the probe as one miss for this session.
                            if (j <= 0)
                            {
                                vfNotAckCloseSocket(mySocket);
                            }
                            else if (boRecAA == true)
                            {
                                // A reply clears the miss counter, so only consecutive misses lead
                                // to closing. The entry is found by its stream, read, changed and
                                // stored back at the same index.
                                mutexSocket.WaitOne();
                                int inLsFind = lsSocketInfo.FindIndex(x => x.netStr == mySocket.netStr);
                                if (inLsFind >= 0)
                                {
                                    SocketInfo _oSocketInfo = lsSocketInfo[inLsFind];
                                    _oSocketInfo.inNotAckCount = 0;
                                    lsSocketInfo[inLsFind] = _oSocketInfo;
                                }
                                mutexSocket.ReleaseMutex();
                            }
                        }
                        catch
                        {
                            vfNotAckCloseSocket(mySocket);
                        }
                    }
                }
            } while (true);
        }

        /// <summary>
        /// Adds one miss to the session that uses this stream; nothing happens if it is no longer
        /// listed. From the sixth consecutive miss on, its NetworkStream is closed, which ends the
        /// read in that session's vfListeners loop. With probes 20 s apart, that is about two
        /// minutes without replies. The log line is written after the mutex is released.
        /// </summary>
        void vfNotAckCloseSocket(SocketInfo mySocket)
        {
            string strNotAckDevice = "";
            mutexSocket.WaitOne();
            int inLsFind = lsSocketInfo.FindIndex(x => x.netStr == mySocket.netStr);
            if (inLsFind >= 0)
            {
                SocketInfo _oSocketInfo = lsSocketInfo[inLsFind];
                _oSocketInfo.inNotAckCount++;
                lsSocketInfo[inLsFind] = _oSocketInfo;

                if ((lsSocketInfo[inLsFind].inNotAckCount > 5))
                {
                    strNotAckDevice += lsSocketInfo[inLsFind].strEndPoint + lsSocketInfo[inLsFind].strAccount + "Is Not Work, Close NetStream!!";
                    lsSocketInfo[inLsFind].netStr.Close();
                }
            }
            mutexSocket.ReleaseMutex();
            if (strNotAckDevice != "")
            {
                vfPrintLog(strNotAckDevice);
            }
        }

        /// <summary>
        /// Handles a line relayed from a sub server with the same IXBENIX framing checks as
        /// vfListeners. Only commands 80 to 99 go to autoLineTest, together with the sub server's
        /// end point; every other line is dropped. There is no catch here, so a non-numeric head or
        /// length makes int.Parse throw out of this handler.
        /// </summary>
        public virtual void vfDealWithSubServerInfo(object sender, SubServerEventArgs e)
        {
            string data = e.strSubServerData;
            vfUpdateTextAppend("vfDealWithSubServerInfo:" + data + "\n", m_rtbLog, true);
            if (data.Contains("IXBENIX"))
            {
                string[] sagment = Regex.Split(data, ",");
                if ((!sagment[0].Equals("IXBENIX"))
                        || (!sagment[sagment.Length - 1].Equals("END"))
                        || (sagment.Length < 4))
                {
                    return;
                }
                string strCMDhead = sagment[1];
                string strCMDLen = sagment[2];
                int inCMDData = int.Parse(strCMDhead);
                int inCMDLen = int.Parse(strCMDLen);
                // The declared length must fit between the three header fields and END. Example:
                // "IXBENIX,85,02,a,b,END" splits into 6 parts; 2 <= 3, so the data is {a, b},
                // while a length of 4 is rejected.
                if (inCMDLen < 0 || inCMDLen > sagment.Length - 3)
                {
                    return;
                }
                string[] CMDDataSeg = new string[inCMDLen];
                for (int i = 3; i < (3 + inCMDLen); i++)
                {
                    CMDDataSeg[i - 3] = sagment[i];
                }

                if (inCMDData >= 80 && inCMDData <= 99)
                {
                    autoLineTest.vfProtocolForAutoLineTestSuServerInfo(e.strClientEndPoint, strCMDhead, CMDDataSeg);
                    return;
                }
                else
                {
                    return;
                }
            }
        }

        /// <summary>
        /// Serves one TCP connection on this thread, then starts a new thread running this method,
        /// so each listening thread replaces itself. On the main server the connection is the next
        /// accepted client. On a sub server it is an outgoing connection to the main server,
        /// retried after a random pause if it fails.
        /// </summary>
        void vfListeners()
        {

            // Marks the session as logged in; until it is set, only a "00" login and the plain
            // GetLastStatus line are handled.
            bool boFirstMessage = false;
            Socket socket = null;

            if (boSubServer)
            {
                try
                {
                    socket = new Socket(ipAddress.AddressFamily,
                        SocketType.Stream, ProtocolType.Tcp);
                    // The port comes from the NetSet section of Setting.ini, with 11223 passed as
                    // the fallback.
                    socket.Connect(strMainServerIP, Global.Tool.IniReadValue("NetSet", "SubServerPort", 11223, 64, Application.StartupPath + "\\Setting.ini"));
                    // A pending oBackupTaskInfo is restarted once the link is up. It is cleared
                    // only if the restart succeeds; otherwise it stays for the next connection.
                    if (boRunBackupTask && oBackupTaskInfo != null)
                    {
                        if (vbRunThreadTask(oBackupTaskInfo))
                        {
                            boRunBackupTask = false;
                            oBackupTaskInfo = null;
                        }
                        else
                        {
                            MessageBox.Show("未完成任务重新开始失败, 请重启Tool再次尝试");
                        }
                    }
                }
                catch (Exception)
                {
                    // This attempt's socket is closed; the retry below makes its own.
                    if (socket != null) socket.Close();
                    Random devNum = new Random();
                    // Counts consecutive failed connects; a successful connection resets it to
                    // zero further down.
                    inMainDisconnetCount++;

                    // Find Run MainServer Exe Path
                    if (inMainDisconnetCount > 5)
                    {
                        IPAddress thisIPAddress = Array.Find(Dns.GetHostAddresses(Dns.GetHostName()), address => address.AddressFamily == AddressFamily.InterNetwork);
                        if (thisIPAddress.ToString() == strMainServerIP)
                        {
                            string strMainServerExePath = vsIniReadValue("MainServer", "RunPath", "", 2048, Application.StartupPath + "\\MainServer.ini");
                            if (strMainServerExePath != "")
                            {
                                if (File.Exists(strMainServerExePath))
                                {

                                    System.Diagnostics.Process.Start(strMainServerExePath);
                                    Thread.Sleep(devNum.Next(100000, 120000));  // 1.67 min~2 min
                                }
                            }
                        }
                    }
                    // A random 5 to 10 s pause; the retry runs on a fresh thread and this one
                    // returns.
                    Thread.Sleep(devNum.Next(5000, 10000));  // 5~10s
                    vfUpdateTextAppend(string.Format("Connect to Main Server: {0}, failed\n", strMainServerIP), m_rtbLog, true);
                    thread = new Thread(vfListeners);
                    thread.Start();
                    GC.Collect();
                    return;
                }
            }
            else
            {
                // Blocks until a client connects.
                socket = tcpListener.AcceptSocket();
            }

            // Mono gives no RemoteEndPoint once the client has gone: the key of this session is kept.
            string strRemoteEndPoint = socket.RemoteEndPoint.ToString();
            if (socket.Connected)
            {
                vfUpdateTextAppend("Client (" + socket.RemoteEndPoint + ") now connected to Server.\n", m_rtbLog, true);
                Application.DoEvents();
                NetworkStream networkStream = new NetworkStream(socket);

                // Both directions use UTF-16 (Encoding.Unicode) with 204800 buffers, and each
                // message is one line, so peers must use the same encoding.
                StreamReader sr = new StreamReader(networkStream, Encoding.Unicode, false, 204800);
                StreamWriter sw = new StreamWriter(networkStream, Encoding.Unicode, 204800);
                string oldClientCMD = "";
                // The link to the main server needs no login. It is registered at once as "Main
                // Server", and this sub server announces itself with command 111.
                if (boSubServer)
                {
                    inMainDisconnetCount = 0;
                    boFirstMessage = true;
                    SocketInfo oSocketInfo = new SocketInfo();
                    oSocketInfo.strAccount = "Main Server";
                    oSocketInfo.strEndPoint = socket.RemoteEndPoint.ToString();
                    oSocketInfo.sw = sw;
                    oSocketInfo.netStr = networkStream;
                    mutexSocket.WaitOne();
                    lsSocketInfo.Add(oSocketInfo);
                    String strUser = "";
                    int inSocketInfoCount = lsSocketInfo.Count;
                    for (int i = 0; i < inSocketInfoCount; i++)
                    {
                        strUser += lsSocketInfo[i].strAccount + "\t" + lsSocketInfo[i].strEndPoint + "\n";
                    }
                    mutexSocket.ReleaseMutex();
                    vfUpdateTextAssign("User Online Count: " + inSocketInfoCount, m_lbUserCount, true);
                    vfUpdateTextAssign("", m_rtbUser, true);
                    vfUpdateTextAppend(strUser, m_rtbUser, true);
                    // The two data fields are the entry assembly path and the product version; the
                    // version sits in the slot receivers read as the MAC ID.
                    String strInfo = "IXBENIX,111,02," + Assembly.GetEntryAssembly().Location + "," + Application.ProductVersion + ",END";
                    vfSendMessage(socket.RemoteEndPoint.ToString(), strInfo);
                }
                while (true)
                {
                    try
                    {
                        string socketData = sr.ReadLine();
                        // null means the peer closed the stream, which ends the session.
                        if (socketData == null)
                        {
                            break;
                        }
                        // A probe reply only sets the flag vfCheckAlive polls and is not processed
                        // further.
                        if (socketData == strAckCMD)
                        {
                            boRecAA = true;
                        }
                        else
                        {
                            // Commands 01, 05 and 82 are not logged, and a sub server logs nothing
                            // here.
                            if (
                                !socketData.StartsWith("IXBENIX,01") && 
                                !socketData.StartsWith("IXBENIX,05") && !socketData.StartsWith("IXBENIX,82") && !boSubServer)
                            {
                                vfPrintLog("Client (" + socket.RemoteEndPoint + "): " + socketData + "\n");
                            }
                            // The disconnect command is raised as an exception so the outer catch
                            // removes the session and leaves the loop.
                            if (socketData.Equals("IXBENIX,10,00,END"))
                            {
                                throw new Exception("Client DisConnect");
                            }
                            // While boHaveNewVer is set, the main server answers every line with
                            // ServerUpdating and processes nothing.
                            if (boHaveNewVer && !boSubServer)
                            {
                                sw.WriteLine("ServerUpdating");
                                sw.Flush();
                                continue;
                            }
                            try
                            {
                                if (socketData.Contains("IXBENIX"))
                                {
                                    string[] sagment = Regex.Split(socketData, ",");
                                    if ((!sagment[0].Equals("IXBENIX"))
                                        || (!sagment[sagment.Length - 1].Equals("END"))
                                        || (sagment.Length < 4))
                                    {
                                        continue;
                                    }
                                    string strCMDhead = sagment[1];
                                    string strCMDLen = sagment[2];
                                    // The MAC ID is the field just before END, outside the counted
                                    // data. Example: "IXBENIX,00,02,acc,ver,MAC,END" has 7 parts,
                                    // data {acc, ver} and MAC ID "MAC".
                                    string strMACID = sagment[sagment.Length - 2];
                                    int inCMDData = int.Parse(strCMDhead);
                                    int inCMDLen = int.Parse(strCMDLen);
                                    // An out-of-range length goes to the inner catch, which
                                    // answers with the FF error line.
                                    if (inCMDLen < 0 || inCMDLen > sagment.Length - 3)
                                    {
                                        throw new FormatException("Command length out of range: " + strCMDLen);
                                    }
                                    string[] CMDDataSeg = new string[inCMDLen];
                                    for (int i = 3; i < (3 + inCMDLen); i++)
                                    {
                                        CMDDataSeg[i - 3] = sagment[i];
                                    }

                                    // Before login, any IXBENIX command other than 00 is ignored
                                    // without a reply.
                                    if (!boFirstMessage)
                                    {
                                        if (strCMDhead == "00")
                                        {
                                            String strModuleInfo = "IXBENIX,00,00," + strMACID + ",END";
                                            SocketInfo oSocketInfo = new SocketInfo();
                                            oSocketInfo.strAccount = CMDDataSeg[0];
                                            oSocketInfo.strEndPoint = socket.RemoteEndPoint.ToString();
                                            oSocketInfo.sw = sw;
                                            oSocketInfo.netStr = networkStream;
                                            oSocketInfo.inNotAckCount = 0;
                                            bool boSuccessLogin = false;
                                            // A login needs an account and a client version. With
                                            // no data fields, CMDDataSeg[0] above already throws;
                                            // with only the account, the old-tool exception is
                                            // raised. Both end in the FF reply, not a disconnect.
                                            if (CMDDataSeg.Length == 1)
                                            {
                                                throw new Exception("Old Tool, Can't Login");
                                            }
                                            else if (CMDDataSeg.Length > 1)
                                            {
                                                string strSupport_Ver = Global.Tool.IniReadValue("Client", "SupportVer", "2.0.0.0", 256, Application.StartupPath + "\\Setting.ini");
                                                Version objSupport_Ver = new Version(strSupport_Ver);
                                                Version objClient_Ver = new Version(CMDDataSeg[1]);
                                                if (objClient_Ver >= objSupport_Ver)
                                                {
                                                    boSuccessLogin = true;
                                                }
                                            }
                                            if (boSuccessLogin)
                                            {
                                                // Only an accepted login opens the session to the other commands.
                                                boFirstMessage = true;
                                                // The session is added and the online list text is
                                                // built under the mutex; the controls are updated
                                                // after it is released.
                                                mutexSocket.WaitOne();
                                                lsSocketInfo.Add(oSocketInfo);
                                                String strUser = "";
                                                int inSocketInfoCount = lsSocketInfo.Count;
                                                for (int i = 0; i < inSocketInfoCount; i++)
                                                {
                                                    strUser += lsSocketInfo[i].strAccount + "\t" + lsSocketInfo[i].strEndPoint + "\n";
                                                }
                                                mutexSocket.ReleaseMutex();
                                                vfUpdateTextAssign("User Online Count: " + inSocketInfoCount, m_lbUserCount, true);
                                                vfUpdateTextAssign("", m_rtbUser, true);
                                                vfUpdateTextAppend(strUser, m_rtbUser, true);
                                                Application.DoEvents();
                                            }
                                            else
                                            {
                                                // A refused login gets status 01 with a message and
                                                // leaves boFirstMessage false, so the client may
                                                // send 00 again.
                                                strModuleInfo = "IXBENIX,00,01" + ",当前版本过旧.请更新Tool后再使用," + strMACID + ",END";
                                            }
                                            sw.WriteLine(strModuleInfo);
                                            sw.Flush();
                                        }
                                    }
                                    else
                                    {
                                        // After login, commands are routed by number: 0–29 to
                                        // vfProtocolForCloudBuild, 30–49 to
                                        // vfProtocolForAutoTuning, 80–99 to autoLineTest and
                                        // 100–119 to vfProtocolForSubServer. Numbers 50–79, those
                                        // above 119 and negative ones are dropped.
                                        if (inCMDData >= 0 && inCMDData <= 29)
                                        {
                                            vfProtocolForCloudBuild(socket, strCMDhead, CMDDataSeg, strMACID);
                                        }
                                        else if (inCMDData >= 30 && inCMDData <= 49)
                                        {
                                            vfProtocolForAutoTuning(socket, strCMDhead, CMDDataSeg, strMACID);
                                        }
                                        else if (inCMDData >= 80 && inCMDData <= 99)
                                        {
                                            autoLineTest.vfProtocolForAutoLineTest(socket, strCMDhead, CMDDataSeg, strMACID);
                                        }
                                        else if (inCMDData >= 100 && inCMDData <= 119)
                                        {
                                            vfProtocolForSubServer(socket, strCMDhead, CMDDataSeg, socketData);
                                        }
                                        // Status commands (01) do not replace the remembered line,
                                        // so GetLastStatus returns the last other command.
                                        if (!socketData.StartsWith("IXBENIX,01"))
                                        {
                                            oldClientCMD = socketData;
                                        }
                                    }
                                }
                                else if (socketData.Equals("GetLastStatus"))
                                {
                                    // This branch does not test boFirstMessage, so it also answers
                                    // before login. With no command remembered, the reply is the
                                    // bare word.
                                    vfSendMessage(socket.RemoteEndPoint.ToString(), "GetLastStatus" + oldClientCMD);
                                }
                            }
                            catch (Exception ex)
                            {
                                vfPrintLog("Format Error Message" + socketData);
                                vfPrintLog("Ex: " + ex.ToString());
                                // Any parse or handler failure is answered with FF after
                                // vsGetTimetick is applied to it; the session stays open.
                                String strMsg = "IXBENIX,FF,00,END";
                                strMsg = vsGetTimetick(strMsg);
                                vfSendMessage(socket.RemoteEndPoint.ToString(), strMsg);
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        // Read failures, including a stream closed by vfNotAckCloseSocket, and the
                        // disconnect command end the session here.
                        vfPrintLog("Socket Exception Close ExLog: " + ex.ToString());
                        vfRemoveOffLineSocket(strRemoteEndPoint);
                        break;
                    }
                }
                try
                {
                    sr.Close();
                    sw.Close();
                    networkStream.Close();
                }
                catch (Exception ex)
                {
                    vfPrintLog("Stream Close Exception  ExLog: " + ex.ToString());
                }
            }
            // Runs for every ending, including a socket that was never connected. Removing again
            // does nothing when the end point is no longer listed.
            vfRemoveOffLineSocket(strRemoteEndPoint);
            vfUpdateTextAssign("User Online Count: " + lsSocketInfo.Count, m_lbUserCount, true);
            vfUpdateTextAppend("Client (" + strRemoteEndPoint + ") offline. \n", m_rtbLog, true);
            socket.Close();
            vfUpdateTextAppend("Open new thread. \n", m_rtbLog, true);
            Application.DoEvents();
            // Replaces this thread before it exits, so the server keeps accepting or, on a sub
            // server, reconnects.
            thread = new Thread(vfListeners);
            thread.Start();
            GC.Collect();
        }

        /// <summary>
        /// Removes the first session whose end point string matches and redraws the online user
        /// list; if none matches, only the redraw happens. The text is built under mutexSocket and
        /// shown after the mutex is released.
        /// </summary>
        void vfRemoveOffLineSocket(string strRemoteEndPoint)
        {
            mutexSocket.WaitOne();
            int inLsFind = lsSocketInfo.FindIndex(x => x.strEndPoint == strRemoteEndPoint);
            if (inLsFind != -1)
            {
                lsSocketInfo.RemoveAt(inLsFind);
            }
            string strUser = "";
            for (int i = 0; i < lsSocketInfo.Count; i++)
            {
                strUser += lsSocketInfo[i].strAccount + "\t" + lsSocketInfo[i].strEndPoint + "\n";
            }
            mutexSocket.ReleaseMutex();
            vfUpdateTextAssign("", m_rtbUser, true);
            vfUpdateTextAppend(strUser, m_rtbUser, true);
            Application.DoEvents();
        }
    }
}
