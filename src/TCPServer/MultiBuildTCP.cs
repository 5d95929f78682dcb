/*
 * Runs one connection to a sub-server, exchanging line-based frames of the form
 * IXBENIX,code,count,fields...,END. A receive thread reads each line and drops malformed frames.
 * It hands an awaited reply to the blocked request and queues the rest for a command thread, which
 * answers the sub-server's requests through callbacks set by the owner. Request methods send a
 * frame and poll a shared flag until the receive thread stores the reply in strReturn or about 2.5
 * seconds pass. vfStartRecive starts both threads; the callbacks should be set before the
 * sub-server sends codes 108 to 114.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Net.Sockets;
using System.Threading;
using System.Text.RegularExpressions;
using System.IO;

using Global;


namespace TCPServer
{
    public class MultiBuildTCP
    {
        public Socket socket;
        public NetworkStream networkStream;
        public StreamReader streamReader;
        public StreamWriter streamWriter;
        
        public Thread th_protocol;

        public Thread th_DealWithCommand;

        public int inNotAckCount;

        public int inSortIndex;

        /// <summary>
        /// Fields of the most recent reply matched to an awaited request. The receive thread writes
        /// them, and the request method reads them right after vbWaitResponse returns true.
        /// </summary>
        public string[] strReturn;

        /// <summary>
        /// Handshake flag between vbWaitResponse and the receive thread: 0 while a request is
        /// waiting for its reply, and 1 when idle or once the reply has arrived.
        /// </summary>
        public int inWaitFlag = 1;

        /// <summary>
        /// Command code (the second frame field) that the waiting request expects in its reply.
        /// While inWaitFlag is 0, a received frame with this code is taken as the reply.
        /// </summary>
        public string strWaitCheckCMD = "";

        /// <summary>
        /// Raw received lines waiting for vfDealWithCommand. The receive thread appends and the
        /// command thread drains, so both sides take mutexDealWithCommand around the list.
        /// </summary>
        private List<string> lsstrDealWithCommand = new List<string>();
        private Mutex mutexDealWithCommand = new Mutex();

        /// <summary>
        /// Set to Connect when the receive loop starts and to Close when it ends.
        /// </summary>
        public string strStatus = "";
        public string strSubServerPath = "";
        public string strLastConnectIP = "";
        public string strSubServerToolVer="";
        public string strSubServerCurrentStataus = "";
        public string strSubServerCurrentUser = "";

        /// <summary>
        /// These callbacks run on the command thread for sub-server codes 108, 110 and 109, and
        /// their results become the reply payloads.
        /// </summary>
        public delegate bool vbCallBackCommitFolder(string strCommitTargetPath, string strRelativeCommitPath);
        public delegate bool vbCallBackCommitExcel(string strSVNType2, string[] strWriteData);
        public delegate int viCallBackGetExcelID(string strSVNType);
        
        public vbCallBackCommitFolder vbCommitFolder;
        public vbCallBackCommitExcel vbCommitExcel;
        public viCallBackGetExcelID viGetExcelID;

        /// <summary>
        /// Called for code 112 with its first two keys; its result does not change the reply.
        /// </summary>
        public delegate bool vbCllBackUpdateBuildStatus(string strBuildCodeScepter, string strResult);
        private vbCllBackUpdateBuildStatus vbUpdateStatus;

        /// <summary>
        /// Called for code 114 with its four keys; true is reported back as 00 and false as 01.
        /// </summary>
        public delegate bool vbCllBackUpdateGitMainProject(string strBaseName, string strSVNTree, string strProjectGitURL, string strSetMode);
        private vbCllBackUpdateGitMainProject vbUpdateGitMainProject;

        //Event
        public event EventHandler<SubServerEventArgs> EventSubServerInfo;

        /// <summary>
        /// Endpoint text attached to every SubServerEventArgs. It stays empty until
        /// vbPushAutoLineTest_OnlyBuildCode sets it.
        /// </summary>
        private string strClientEndPoint = "";
        
        enum Status
        {
            Running,
            NeedCommit,
            Done
        }

        /// <summary>
        /// Only stores the accepted socket; nothing is read until vfStartRecive is called.
        /// </summary>
        public MultiBuildTCP(Socket AcceptSocket)
        {
            this.socket = AcceptSocket;
        }

        /// <summary>
        /// Raises EventSubServerInfo on the receive thread. The handler is copied to a local first,
        /// so an unsubscribe from another thread between the null check and the call cannot leave
        /// it null.
        /// </summary>
        protected void vfPostSubServerInfoData(string strData)
        {
            EventHandler<SubServerEventArgs> handler = this.EventSubServerInfo;
            if (handler != null)
            {
                handler(this, new SubServerEventArgs(strData,this.strClientEndPoint));
            }

        }

        public void vfSetExcelIDCallback(viCallBackGetExcelID excelIDcallback)
        {
            viGetExcelID = excelIDcallback;
        }

        public void vfSetCommitFolderCallback(vbCallBackCommitFolder commitFolder)
        {
            this.vbCommitFolder = commitFolder;
        }

        public void vfSetCommitExcelCallback(vbCallBackCommitExcel commitExcel)
        {
            this.vbCommitExcel = commitExcel;
        }

        public void vfSetUpdateStatus(vbCllBackUpdateBuildStatus updateStatus)
        {
            this.vbUpdateStatus = updateStatus;
        }

        public void vfSetUpdateGitMainProject(vbCllBackUpdateGitMainProject updateStatus)
        {
            this.vbUpdateGitMainProject = updateStatus;
        }


        /// <summary>
        /// Runs on th_protocol. It wraps the socket in a UTF-16 reader and writer with 200 KB
        /// buffers, starts the command thread, then reads line by line until an exception ends the
        /// loop. If the socket is not connected on entry, nothing is started and the status goes
        /// straight to Close.
        /// </summary>
        private void vfConnect()
        {
            if (socket.Connected)
            {
                strStatus = "Connect";
                networkStream = new NetworkStream(socket);
                streamReader = new StreamReader(networkStream, System.Text.Encoding.Unicode, false, 204800);
                streamWriter = new StreamWriter(networkStream, System.Text.Encoding.Unicode, 204800);

                // Started from inside th_protocol's own method, so the command loop's condition
                // (th_protocol alive) already holds when it begins.
                th_DealWithCommand = new Thread(new ThreadStart(this.vfDealWithCommand));
                th_DealWithCommand.Start();

                try
                {
                    // The loop has no break. It ends only through an exception, such as a failed
                    // read once the socket is closed, and the catch logs it before the socket is
                    // closed.
                    while (true)
                    {
                        var x = this.streamReader.ReadLine();

                        if (x != null)
                        {
                            Tool.STC_Save_tmp_Log("Rec: " + x, "CloudBuildLog\\MultiNetLog");
                        }
                        
                        string[] strData = Regex.Split(x, ",");

                        // A frame must start with IXBENIX, end with END and have at least four
                        // fields, for example IXBENIX,101,00,END. Anything else, including partial
                        // lines, is skipped.
                        if (!x.Contains("IXBENIX") || strData == null || strData.Length < 4 || 
                            !strData[0].Equals("IXBENIX") || !strData[strData.Length - 1].Equals("END"))
                        {
                            continue;
                        }
                        // Matching is by command code alone: the first frame carrying the awaited
                        // code is consumed as the reply instead of being queued.
                        bool isRel = true;
                        //if the function wait response then ,the log early than wait response.
                        if (inWaitFlag == 0 && strWaitCheckCMD == strData[1])
                        {
                            strReturn = strData;
                            inWaitFlag = 1;
                            isRel = false;
                        }

                        // Every other valid frame is queued for the command thread. Code 96 is
                        // also raised as EventSubServerInfo here, and the command thread has no
                        // case for it.
                        if (isRel)
                        {
                            mutexDealWithCommand.WaitOne();
                            lsstrDealWithCommand.Add(x);
                            mutexDealWithCommand.ReleaseMutex();

                            string strCommand = strData[1];
                            switch (strCommand)
                            {
                                case "96":
                                    {
                                        vfPostSubServerInfoData(x);
                                        break;
                                    }
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    Tool.STC_Save_tmp_Log("Rec Msg Ex: " + ex.ToString(), "CloudBuildLog\\MultiNetLog");
                }
                // Once this method returns, th_protocol is no longer alive, which stops the
                // vfDealWithCommand loop.
                socket.Close();
            }
            strStatus = "Close";
        }

        /// <summary>
        /// Entry point after construction: starts th_protocol, which in turn starts the command
        /// thread.
        /// </summary>
        public void vfStartRecive()
        {
            th_protocol = new Thread(new ThreadStart(this.vfConnect));
            th_protocol.Start();
        }

        /// <summary>
        /// Runs on th_DealWithCommand for as long as th_protocol lives. It takes queued frames in
        /// batches and answers sub-server requests 108 to 114 through the registered callbacks,
        /// sending each answer with vfSendMessage. A command with too few keys is skipped without a
        /// reply.
        /// </summary>
        public void vfDealWithCommand()
        {
            while (th_protocol.IsAlive)
            {

                // Sleeps 300 ms only when the queue looked empty; a non-empty queue is drained on
                // the next pass without waiting.
                if (lsstrDealWithCommand.Count == 0)
                {
                    Thread.Sleep(300);
                }

                List<string> lsstrData = new List<string>();
                // The queue is copied and cleared under the mutex, so callbacks and sends run
                // without holding it and the receive thread is blocked only for the copy.
                mutexDealWithCommand.WaitOne();
                lsstrData.AddRange(lsstrDealWithCommand);
                lsstrDealWithCommand.Clear();
                mutexDealWithCommand.ReleaseMutex();
                for (int i = 0; i < lsstrData.Count; i++)
                {
                    string x = lsstrData[i];

                    if (x.Contains("IXBENIX"))
                    {
                        string[] strData = Regex.Split(x, ",");
                        if (strData[0].Equals("IXBENIX") && strData[strData.Length - 1].Equals("END"))
                        {
                            if (strData.Length < 4) continue;
                            string strReqCommand = strData[1];
                            string strResNumber = strData[2];
                            int inResNumber;
                            // The count field must be a non-negative number no larger than the
                            // number of fields between it and END. For example,
                            // IXBENIX,108,02,a,b,END splits into 6 fields; 2 ≤ 6 − 4, so strReqKey
                            // is [a, b]. A count of 03 in that frame would cause it to be dropped.
                            if (!Int32.TryParse(strResNumber, out inResNumber) || inResNumber < 0 || inResNumber > strData.Length - 4) continue;
                            string[] strReqKey = new string[inResNumber];
                            for (int j = 3; j < 3 + inResNumber; j++)
                            {
                                strReqKey[j - 3] = strData[j];
                            }

                            switch (strReqCommand)
                            {
                                case "108"://CommitFolder
                                    {
                                        if (strReqKey.Length < 2) break;
                                        string strCommitRetrun = "IXBENIX,108,01,00,END";
                                        // The reply's fourth field is 01 when the folder commit
                                        // succeeded and 00 otherwise.
                                        if (vbCommitFolder(strReqKey[0], strReqKey[1]))
                                        {
                                            strCommitRetrun = "IXBENIX,108,01,01,END";
                                        }

                                        vfSendMessage(strCommitRetrun);
                                        break;
                                    }
                                case "109"://GetExcelID
                                    {
                                        if (strReqKey.Length < 1) break;
                                        int intExcelID = viGetExcelID(strReqKey[0]);
                                        // The callback's integer is sent back as decimal text; for
                                        // example, 7 gives IXBENIX,109,01,7,END.
                                        string strExcelIDReturn = string.Format("IXBENIX,109,01,{0},END", intExcelID.ToString());
                                        vfSendMessage(strExcelIDReturn);
                                        break;
                                    }
                                case "110"://CommitExcel
                                    {
                                        if (strReqKey.Length < 1) break;
                                        string strExcelIDReturn = "IXBENIX,110,00,END";
                                        // The first key names the SVN type and the rest are the
                                        // row data. With keys [t, x, y] the callback gets t and
                                        // [x, y]; with one key it gets an empty array. The same
                                        // reply is sent whatever the callback returns.
                                        string[] strCommitData = new string[strReqKey.Length - 1];
                                        Array.Copy(strReqKey, 1, strCommitData, 0, strCommitData.Length);

                                        vbCommitExcel(strReqKey[0], strCommitData);
                                        vfSendMessage(strExcelIDReturn);
                                        break;
                                    }
                                case "111":
                                    {
                                        if (strReqKey.Length < 2) break;
                                        // Records the path and tool version the sub-server reports
                                        // in its first two keys.
                                        strSubServerPath = strReqKey[0];
                                        strSubServerToolVer = strReqKey[1];
                                        string strGetPathReturn = "IXBENIX,111,01," + m_fmServer.strMainServerFWCodeURL + ",END"; // the sub-server checks its FW code against this
                                        vfSendMessage(strGetPathReturn);
                                        break;
                                    }
                                case "112":
                                    {
                                        if (strReqKey.Length < 2) break;
                                        vbUpdateStatus(strReqKey[0], strReqKey[1]);
                                        string strUpdateStatus = "IXBENIX,112,00,END";
                                        vfSendMessage(strUpdateStatus);
                                        break;
                                    }
                                case "114":
                                    {
                                        if (strReqKey.Length < 4) break;
                                        bool ret = vbUpdateGitMainProject(strReqKey[0], strReqKey[1], strReqKey[2], strReqKey[3]);
                                        // The encoding is the reverse of code 108: true is sent as
                                        // 00 and false as 01.
                                        string strSetMainProject = string.Format("IXBENIX,114,01,{0},END", ret ? "00" : "01");
                                        vfSendMessage(strSetMainProject);
                                        break;
                                    }
                            }
                        }

                    }
                }

            }

        }

        public void vfStopConnect()
        {
            // Abort cannot reach a thread blocked in ReadLine; closing the socket ends the read.
            socket.Close();
            if (th_protocol.IsAlive)
            {
                th_protocol.Abort();
            }
        }


        /// <summary>
        /// Writes one line and flushes it, so the frame leaves at once. Any exception is logged and
        /// swallowed, so for callers of vbWaitResponse a failed send shows up only as a timeout.
        /// The finally block logs the message even when the write failed.
        /// </summary>
        private void vfSendMessage(string strMessage)
        {
            try
            {
                // The command thread's replies and a caller's requests share the writer.
                lock (this.streamWriter)
                {
                    this.streamWriter.WriteLine(strMessage);
                    this.streamWriter.Flush();
                }

            }
            catch (Exception ex)
            {
                Tool.STC_Save_tmp_Log("SendEx: " + ex.ToString(), "CloudBuildLog\\MultiNetLog");
                
            }
            finally
            {
                Tool.STC_Save_tmp_Log("Send: " + strMessage, "CloudBuildLog\\MultiNetLog");
            }

        }

        /// <summary>
        /// The request methods share one pattern: build a frame, wait for a reply with the same
        /// code, and return its first payload field, strData[3], or Crash when no matching reply
        /// arrives in time.
        /// </summary>
        public string vsGetCurrentStatus()
        {
            string strRes = "Crash";

            string strSendCommand = "IXBENIX,101,00,END";

            if (this.vbWaitResponse(strSendCommand))
            {
                string[] strData = this.strReturn;

                if (strData[1] == "101")
                {
                    strRes = strData[3];
                }

            }
            return strRes;
        }

        public string vsGetResultFilesPath()
        {
            string strRes = "Crash";

            string strSendCommand = "IXBENIX,102,00,END";

            if (this.vbWaitResponse(strSendCommand))
            {
                string[] strData = this.strReturn;

                if (strData[1] == "102")
                {
                    strRes = strData[3];
                }
            }
            return strRes;
        }

        public string vsGetDataFilesPath()
        {
            string strRes = "Crash";

            string strSendCommand = "IXBENIX,103,00,END";

            if (this.vbWaitResponse(strSendCommand))
            {
                string[] strData = this.strReturn;

                if (strData[1] == "103")
                {
                    strRes = strData[3];
                }
            }
            return strRes;
        }

        public string vsGetTaskType()
        {
            string strRes = "Crash";
            string strSendCommand = "IXBENIX,104,00,END";

            if (this.vbWaitResponse(strSendCommand))
            {
                string[] strData = this.strReturn;

                if (strData[1] == "104")
                {
                    strRes = strData[3];
                }
            }
            return strRes;
        }

        public string vsGetBuildResult()
        {
            string strRes = "Crash";
            string strSendCommand = "IXBENIX,105,00,END";

            if (this.vbWaitResponse(strSendCommand))
            {
                string[] strData = this.strReturn;

                if (strData[1] == "105")
                {
                    strRes = strData[3];
                }
            }
            return strRes;

        }

        public string vsGetBuildUser()
        {
            string strRes = "Crash";
            string strSendCommand = "IXBENIX,106,00,END";


            if (this.vbWaitResponse(strSendCommand))
            {
                string[] strData = this.strReturn;
                if (strData[1] == "106")
                {
                    strRes = strData[3];
                }
            }
            return strRes;
        }

        /// <summary>
        /// Sends the status as the single payload field. Any reply carrying code 107 counts as
        /// success.
        /// </summary>
        public bool vbSetSubStatus(string strSetStatus)
        {
            bool bRes = false;

            string strSendCommand = "IXBENIX,107,01," + strSetStatus + ",END";

            if (this.vbWaitResponse(strSendCommand))
            {
                string[] strData = this.strReturn;
                if (strData[1] == "107")
                {
                    bRes = true;
                }
            }
            return bRes;
        }


        /// <summary>
        /// Unlike the getters, success here also needs the reply's third field to be 00, as in
        /// IXBENIX,20,00,END.
        /// </summary>
        public bool vbPushCloudBuild(string strRunner, string strMode)
        {
            bool bReturn = false;
            // The count field 02 equals the number of values that follow; a comma inside a value
            // would add a field and break that match.
            string strSendCommand = "IXBENIX,20,02," + strRunner + "," + strMode + ",END";

            if (this.vbWaitResponse(strSendCommand))
            {
                string[] strData = this.strReturn;
                if (strData[1] == "20" && strData[2] == "00")
                {
                    bReturn = true;
                }
            }
            return bReturn;
        }

        public bool vbPushAutoTuning(string CodePath)
        {
            bool bReturn = false;
            string strSendCommand = "IXBENIX,32,01," + CodePath + ",END";
            if (this.vbWaitResponse(strSendCommand))
            {
                string[] strData = this.strReturn;
                if (strData[1] == "32")
                {
                    bReturn = true;
                }
            }
            return bReturn;
        }

        public bool vbPushAutoTuning_OneDragon(string strPath, string strAccount, string strNewFWVersion)
        {
            bool bReturn = false;
            string strSendCommand = "IXBENIX,31,03," + strPath + "," + strAccount + "," + strNewFWVersion + ",END";
            if (this.vbWaitResponse(strSendCommand))
            {
                string[] strData = this.strReturn;
                if (strData[1] == "31" && strData[2] == "00")
                {
                    bReturn = true;
                }
            }
            return bReturn;
        }

        public bool vbPushAutoTuning_OneDragonForCustomer(string strPath, string strAccount, string strNewFWVersion)
        {
            bool bReturn = false;
            // Sends four payload fields, the last a fixed 01, so the count is 04, where
            // vbPushAutoTuning_OneDragon sends 03 for the same first three.
            string strSendCommand = "IXBENIX,31,04," + strPath + "," + strAccount + "," + strNewFWVersion + ",01,END";
            if (this.vbWaitResponse(strSendCommand))
            {
                string[] strData = this.strReturn;
                if (strData[1] == "31" && strData[2] == "00")
                {
                    bReturn = true;
                }
            }
            return bReturn;
        }

        public bool vbPushAutoLineTest(string strFTPFolderName,string strDPValue,string strMPValue,string strSVNPath,string strFWFVer,string strTimeTick,string strAccount)
        {
            bool bReturn=false;

            // Seven values follow, matching the count 07.
            string strSendCommand="IXBENIX,81,07,"+strFTPFolderName+","+strDPValue+","+strMPValue+","+strSVNPath+","+
                                    strFWFVer+","+strTimeTick+","+strAccount+",END";

            if (this.vbWaitResponse(strSendCommand))
            {
                string[] strData = this.strReturn;
                if (strData[1] == "81" && strData[2] == "00")
                {
                    bReturn = true;
                }
            }

            return bReturn;
        }
        
        public bool vbPushAutoLineTest_OnlyBuildCode(string strFTPFileName, string strSVNPath, string strAccount, string strFWVer, string strTimeTick,string strClientEndPoint)
        {
            bool bReturn = false;
            // Stores the endpoint so that later EventSubServerInfo events from this connection
            // carry it.
            this.strClientEndPoint = strClientEndPoint;

            // The values go out in a different order from the parameters: SVN path, time tick,
            // file name, firmware version, account.
            string strSendCommand = "IXBENIX,86,05," + strSVNPath + "," + strTimeTick + "," +
                                        strFTPFileName + "," + strFWVer + "," + strAccount + ",END";
            if (this.vbWaitResponse(strSendCommand))
            {
                string[] strData = this.strReturn;
                if (strData[1] == "86" && strData[2] == "00")
                {
                    bReturn = true;
                }
            }

            return bReturn;
        }
        
        /// <summary>
        /// Sends code 113 without waiting. Any frame the sub-server returns goes to the command
        /// queue, where 113 has no case.
        /// </summary>
        public void vfSendOTAUpdateCMD()
        {
            string strCommand = "IXBENIX,113,00,END";
            this.vfSendMessage(strCommand);
        }

        /// <summary>
        /// Sends a request and polls every 50 ms, up to 50 times (about 2.5 s), until the receive
        /// thread sets inWaitFlag back to 1 after storing the reply in strReturn. Returns true only
        /// if that happened. The flag is reset to 1 on every exit, so a late reply is queued rather
        /// than matched. Only one request can wait at a time, because the flag and the awaited code
        /// are single fields.
        /// </summary>
        private bool vbWaitResponse(string SendCommand)
        {
            bool bReturn = false;
            this.inWaitFlag = 0;
            string[] WaitCommands = SendCommand.Split(',');
            // A frame with no comma has no command code to wait for, so nothing is sent.
            if (WaitCommands.Length <= 1)
            {
                this.inWaitFlag = 1;
                return bReturn;
            }
            // The flag and the awaited code are both set before sending, so the receive thread is
            // ready to match even an immediate reply.
            this.strWaitCheckCMD = WaitCommands[1];
            this.vfSendMessage(SendCommand);

            int inTimeOut = 50;
            do
            {
                Thread.Sleep(50);
                inTimeOut--;
            } while (this.inWaitFlag == 0 && 0 < inTimeOut);

            if (this.inWaitFlag == 1)
            {
                bReturn = true;
            }

            this.inWaitFlag = 1;

            return bReturn;
        }

        /// <summary>
        /// Event data for EventSubServerInfo: the raw received line and the endpoint text set on
        /// this connection.
        /// </summary>
        public class SubServerEventArgs : EventArgs
        {
            public string strSubServerData { get; private set; } // readonly
            public string strClientEndPoint { get; private set; } 

            public SubServerEventArgs(string strData,string strEndPoint)
            {
                this.strSubServerData = strData;
                this.strClientEndPoint = strEndPoint;
            }
        }
    }
}
