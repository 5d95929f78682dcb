/*
 * Wraps single FTP operations (download, upload, delete, listing, rename, size, timestamp, folder
 * create and remove) in the FTP class. Each operation builds a fresh FtpWebRequest from Address
 * plus a path, and a failure appends a line to an error string instead of throwing. FTP_Runner
 * holds the connection settings and builds one FTP instance from them. It forwards most calls to
 * that instance and copies its error text afterwards, and it adds recursive folder download and
 * delete on top of the detailed listing. A polling watcher compares folder listings on a Windows
 * Forms timer and raises an event with each changed name; vfCreateFolderWatcher must run before
 * vfStartWatcher.
 */
using Ionic.Zip;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using System.Xml.Linq;

namespace FTPTest
{
    /// <summary>
    /// FTP 相關執行動作
    /// </summary>
    public class FTP
    {
        /// <summary>
        /// FTP 相關執行動作
        /// </summary>
        public FTP()
        {
        }
        /// <summary>
        /// 檔案位置異動事件
        /// </summary>
        private event EventHandler<FTP_Runner.MyEventArgs> MyEvent;
        /// <summary>
        /// Snapshot of the watched folder's names from the last listing. Each tick compares a fresh
        /// listing against it and edits it in place to match.
        /// </summary>
        private List<string> lstFolderListNow = new List<string>();
        /// <summary>
        /// A Windows Forms timer, so Tick runs on the thread that owns the message loop.
        /// vfCreateFolderWatcher sets its Interval in milliseconds.
        /// </summary>
        private Timer CheckModify = new Timer();

        /// <summary>
        /// The tick handler assigns these values, but only Modify is ever tested, to decide whether
        /// a removal raises the event.
        /// </summary>
        private enum ModifyType { None = 0, Add = 1, Modify = 2, Remove = 3 }

        /// <summary>
        /// 巫覽最近一次的異動
        /// </summary>
        private ModifyType ModifyMode_Now = ModifyType.None;
        /// <summary>
        /// 檔案異動運算，陷井 (見multi trigger trap) 
        /// </summary>
        private int inlock;

        /// <summary>
        /// 儲存目錄位置
        /// </summary>
        private string strFolderWatcherPath;
        /// <summary>
        /// Each failing operation appends one line ending in "\r\n". Nothing in this class clears
        /// it, so it holds every error since the instance was built.
        /// </summary>
        private string strErrorMessage = "";

        /// <summary>
        /// 錯誤訊號
        /// </summary>
        public string ErrorMessage
        {
            get { return strErrorMessage; }
        }

        /// <summary>
        /// 更新檔暫存處
        /// </summary>
        private string strTempFolderPath;
        /// <summary>
        /// 暫存檔存檔位置
        /// </summary>
        public string TempFolderPath
        {
            // vbFile_CopyTo appends file names to this path by plain concatenation, so the value
            // must end with a directory separator.
            get { return strTempFolderPath; }
            set { strTempFolderPath = value; }
        }

        /// <summary>
        /// FTP 的位址
        /// </summary>
        private string strAddress;
        public string Address
        {
            get { return strAddress; }
            set { strAddress = value; }
        }
        /// <summary>
        /// FTP 的帳號
        /// </summary>
        private string strAccount;
        public string Account
        {
            get { return strAccount; }
            set { strAccount = value; }
        }
        /// <summary>
        /// FTP 的密碼
        /// </summary>
        private string strPassword;
        /// <summary>
        /// Account and Password are read on every request to build its NetworkCredential, so
        /// changing them affects the next call.
        /// </summary>
        public string Password
        {
            get { return strPassword; }
            set { strPassword = value; }
        }


        #region 基本連線
        /// <summary>
        /// FTP連線
        /// </summary>
        /// <param name="strFilePath">檔名  </param>
        FtpWebRequest ConnectFTP(string strFilePath)
        {
            // A new request is built per operation because a WebRequest cannot be reused after its
            // response is read. A malformed URI, or a scheme other than ftp (where the cast
            // fails), throws. That is logged and null is returned, and every caller checks for it.
            try
            {
                FtpWebRequest reqFTP;
                reqFTP = (FtpWebRequest)WebRequest.Create(strAddress + strFilePath);
                reqFTP.Credentials = new NetworkCredential(strAccount, strPassword);

                return reqFTP;
            }
            catch (Exception ex)
            {
                strErrorMessage += string.Format("Ftp Connect to {0} Error : {1} \r\n", strFilePath, ex.Message);
                return null;
            }
        }
        /// <summary>
        /// FTP 下載
        /// </summary>
        /// <param name="strFilePath_Server">Server 端檔名</param>
        /// <param name="strFilePath_Local">下載後存檔位置</param>
        public bool vbFile_DownLoad(string strFilePath_Server, string strFilePath_Local)
        {
            try
            {
                FtpWebRequest reqFTP = ConnectFTP(strFilePath_Server);
                // A null request means ConnectFTP already logged the error.
                if (reqFTP == null) return false;

                // Creates the local parent folders so the FileStream below can open the target
                // path.
                if (!Directory.Exists(Path.GetDirectoryName(strFilePath_Local)))
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(strFilePath_Local));
                }

                reqFTP.Method = WebRequestMethods.Ftp.DownloadFile;

                // GetResponse sends the command. An FTP error reply surfaces as a WebException,
                // which the catch below logs.
                FtpWebResponse response = (FtpWebResponse)reqFTP.GetResponse();
                using (response)
                using (Stream inStream = response.GetResponseStream())
                using (FileStream outStream = new FileStream(strFilePath_Local, FileMode.Create))
                {
                    // Copies in 1024-byte chunks until Read returns 0 at end of stream.
                    // FileMode.Create above overwrites any existing local file.
                    byte[] buffer = new byte[1024];
                    int bytesRead = 0;
                    while ((bytesRead = inStream.Read(buffer, 0, buffer.Length)) > 0)
                        outStream.Write(buffer, 0, bytesRead);
                    outStream.Close(); response.Close();
                }
                return true;
            }
            catch (Exception ex)
            {
                strErrorMessage += string.Format("Ftp DownLoad from {0} Error : {1} \r\n", strFilePath_Server, ex.Message);
                return false;
            }
        }
        /// <summary>
        /// FTP 上傳
        /// </summary>
        /// <param name="strFilePath_Local">要上傳檔名</param>
        /// <param name="strFilePath_Server">要上傳到Server 端檔名</param>
        public bool vbFile_UpLoad(string strFilePath_Local, string strFilePath_Server)
        {
            try
            {
                FtpWebRequest reqFTP = ConnectFTP(strFilePath_Server);
                if (reqFTP == null) return false;

                // FileMode.Open throws for a missing local file before any FTP command is sent.
                using (FileStream inStream = new FileStream(strFilePath_Local, FileMode.Open))
                {
                    reqFTP.Method = WebRequestMethods.Ftp.UploadFile;
                    // The upload is sent through the request stream and no response is read.
                    // Success therefore means the bytes were written without an exception.
                    using (Stream outStream = reqFTP.GetRequestStream())
                    {
                        byte[] buffer = new byte[1024];
                        int bytesRead = 0;
                        while ((bytesRead = inStream.Read(buffer, 0, buffer.Length)) > 0)
                            outStream.Write(buffer, 0, bytesRead);
                        inStream.Close();
                        outStream.Close();
                    }
                }
                return true;
            }
            catch (Exception ex)
            {
                strErrorMessage += string.Format("Ftp UpLoad to {0} Error : {1} \r\n", strFilePath_Server, ex.Message);
                return false;
            }
        }
        /// <summary>
        /// FTP 檔案複製  http://stackoverflow.com/questions/1117231/copy-ftp-file-straight-to-another-ftp-location
        /// </summary>
        /// <param name="strFile_ServerPath_Source">檔案來源</param>
        /// <param name="strFile_ServerPath_Target">檔案目的地</param>
        public bool vbFile_CopyTo(string strFile_ServerPath_Source, string strFile_ServerPath_Target)
        {
            // Copies a server file to another server path through the local temp folder: download
            // the source, upload it to the target, download the target again, then compare MD5
            // hashes. The && chain stops at the first failed step, which has already logged its
            // own error. For example, source "a/AP.bin" with temp "C:\T\" uses "C:\T\AP.bin" and
            // "C:\T\ForCompare_AP.bin".
            bool Result = false;

            try
            {
                if (!Directory.Exists(strTempFolderPath))
                {
                    Directory.CreateDirectory(strTempFolderPath);
                }
                // Only the file name is kept, so sources with the same name in different server
                // folders share one temp path and overwrite each other's copy.
                string strTempFileName = Path.GetFileName(strFile_ServerPath_Source);

                if (vbFile_DownLoad(strFile_ServerPath_Source, strTempFolderPath + strTempFileName) &&
                    vbFile_UpLoad(strTempFolderPath + strTempFileName, strFile_ServerPath_Target) &&
                    vbFile_DownLoad(strFile_ServerPath_Target, strTempFolderPath + "ForCompare_" + strTempFileName))
                {
                    // The round trip counts as a success only when the re-downloaded target hashes
                    // the same as the original download.
                    if (vbCheckFile_TheSame(
                        strTempFolderPath + strTempFileName, 
                        strTempFolderPath + "ForCompare_" + strTempFileName))
                    {
                        Result = true;
                    }
                    else
                    {
                        strErrorMessage += string.Format(
                        "File from {0} and {1} not the same \r\n",
                        strFile_ServerPath_Source, strFile_ServerPath_Target);
                    }
                }
            }
            catch (Exception ex)
            {
                strErrorMessage += string.Format(
                    "Ftp CopyTo {0} to {1} Error : {2} \r\n",
                    strFile_ServerPath_Source,
                    strFile_ServerPath_Target,
                    ex.Message);
            }

            // False when any step failed, when the hashes differ, or when an exception was caught.
            return Result;
        }
        /// <summary>
        /// 刪除FTP上該檔案
        /// </summary>
        /// <param name="strFile_ServerPath_Target">檔案目的地</param>
        public bool vbFile_Delete(string strFile_ServerPath_Target)
        {
            // True only when the server answered the delete without an error reply.
            bool Result = false;

            try
            {
                FtpWebRequest reqFTP = ConnectFTP(strFile_ServerPath_Target);
                if (reqFTP == null) return false;

                reqFTP.Method = WebRequestMethods.Ftp.DeleteFile;
                FtpWebResponse response = (FtpWebResponse)reqFTP.GetResponse();
                using (response)
                {
                    Result = true;
                }
            }
            catch (Exception ex)
            {
                strErrorMessage += string.Format(
                    "Ftp Delete at {0} Error : {1} \r\n",
                    strFile_ServerPath_Target,
                    ex.Message);
            }

            return Result;
        }
        /// <summary>
        /// 回應資料夾在FTP上所在內容有哪些檔名及類型
        /// </summary>
        /// <param name="strFile_FolderPath_Server">FTP 所在資料夾</param>
        /// <param name="FolerInfo">資料夾深度</param>
        public List<FTP_Runner.FTPFiles> Directory_GetFilesWithType(string strFile_FolderPath_Server, FTP_Runner.FolerDeep FolerInfo)
        {
            // Parses a ListDirectoryDetails reply in the Unix "ls -l" layout shown below into
            // entries typed as file or folder. It returns null if the request could not be built.
            // After an exception it returns whatever was collected before the failure.
            List<FTP_Runner.FTPFiles> FileListOut = new List<FTP_Runner.FTPFiles>();
            /*
             
              -rw-r--r--   1 ftp      ftp      64463400 Jun 13 21:15 AP_Jun13.bin
              -rw-r--r--   1 ftp      ftp              0 Jun 14 21:18 AP_Jun14.bin
              -rw-r--r--   1 ftp      ftp              0 Jun 15 01:50 AP_Jun15.bin
              -rw-r--r--   1 ftp      ftp              0 Jun 15 02:26 AP_Jun152.bin
              -rw-r--r--   1 ftp      ftp      64463400 Jun 15 21:39 AP_Jun152.bin.f8812295.ARM.bin
              -rw-r--r--   1 ftp      ftp      64463400 May 24 09:06 AP_May_24_2015.bin
              -rw-r--r--   1 ftp      ftp      64463400 Jun 10 23:16 AP_Test.bin
             */

            try
            {
                FtpWebRequest reqFTP = ConnectFTP(strFile_FolderPath_Server);
                if (reqFTP == null) return null;

                // The detailed listing is used because its first column tells folders from files,
                // which the plain name listing cannot.
                reqFTP.Method = WebRequestMethods.Ftp.ListDirectoryDetails;
                FtpWebResponse response = (FtpWebResponse)reqFTP.GetResponse();
                using (response)
                using (Stream responseStream = response.GetResponseStream())
                using (StreamReader reader = new StreamReader(responseStream))
                {
                    string line;
                    while ((line = reader.ReadLine()) != null)
                    {
                        // The file name is whatever follows the date's "hh:mm " or, for a file
                        // older than six months, its year. For example, "... Jun 13 21:15
                        // AP_Jun13.bin" or "... May 24  2015 AP_May_24_2015.bin" gives the name.
                        // A line without a date (a "total" header) is no entry.
                        Match Modify_Time_space_FilePath = Regex.Match(line, @"[A-Za-z]{3}\s+\d{1,2}\s+(\d\d:\d\d|\d{4})\s(.*)");
                        if (!Modify_Time_space_FilePath.Success) continue;
                        // Group 2 is everything after the single space that follows the time or
                        // year, so a name containing spaces is kept whole.
                        string strFilePath = Modify_Time_space_FilePath.Groups[2].ToString();

                        //檔案層級全抓再包含目前路徑
                        if (FolerInfo == FTP_Runner.FolerDeep.unlimited)
                        {
                            // In unlimited mode each name carries the folder path, so nested
                            // results can be listed again directly. For example, folder "dir" and
                            // name "sub" give "dir\sub" on Windows, which the next line turns into
                            // "dir/sub".
                            strFilePath = Path.Combine(strFile_FolderPath_Server, strFilePath);
                        }


                        strFilePath = PathTo_FTP_Stlye(strFilePath);

                        FTP_Runner.FTPFiles File_Now = new FTP_Runner.FTPFiles { };
                        //判斷為檔案、資料夾
                        if (line.StartsWith("d"))
                        {
                            File_Now.TheType = FTP_Runner.CurrentType.Folder;
                        }
                        else
                        {
                            File_Now.TheType = FTP_Runner.CurrentType.File;
                        }

                        File_Now.strUrl = strFilePath;

                        FileListOut.Add(File_Now);
                    }
                }

                //資料夾深度
                if (FolerInfo.Equals(FTP_Runner.FolerDeep.unlimited))
                {

                    // The loop walks a copy because foreach over a list that is being added to
                    // throws InvalidOperationException.
                    List<FTP_Runner.FTPFiles> FileListOut_Copy = new List<FTP_Runner.FTPFiles>();
                    FileListOut_Copy.AddRange(FileListOut);
                    foreach (var item in FileListOut_Copy)
                    {
                        if (item.TheType == FTP_Runner.CurrentType.Folder)
                        {
                            List<FTP_Runner.FTPFiles> FileListOut_Temp = new List<FTP_Runner.FTPFiles>();
                            // item.strUrl already holds the full path from the unlimited-mode
                            // combine above. Nested entries are appended after all entries of this
                            // level.
                            FileListOut_Temp = Directory_GetFilesWithType(item.strUrl,FTP_Runner.FolerDeep.unlimited);
                            foreach (var itemNow in FileListOut_Temp)
                            {
                                FileListOut.Add(itemNow);
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // The partial list gathered so far is still returned after this is logged.
                strErrorMessage += string.Format(
                    "List Folder at {0} Error : {1} \r\n",
                    strFile_FolderPath_Server,
                    ex.Message);
            }

            return FileListOut;
        }



        /// <summary>
        /// 回應資料夾在FTP上所在內容有哪些檔名
        /// </summary>
        /// <param name="strFile_FolderPath_Server">FTP 所在資料夾</param>
        /// <param name="FolerInfo">資料夾深度</param>
        public List<string> Directory_GetFiles(string strFile_FolderPath_Server , FTP_Runner.FolerDeep FolerInfo)
        {
            // Uses the plain name listing, which gives one entry per line and no type, so folders
            // are inferred from the absence of a file extension. It returns null if the request
            // could not be built.
            List<string> FileListOut = new List<string>();

            try
            {
                FtpWebRequest reqFTP = ConnectFTP(strFile_FolderPath_Server);
                if (reqFTP == null) return null;

                reqFTP.Method = WebRequestMethods.Ftp.ListDirectory;
                FtpWebResponse response = (FtpWebResponse)reqFTP.GetResponse();
                using (response)
                using (Stream responseStream = response.GetResponseStream())
                using (StreamReader reader = new StreamReader(responseStream))
                {
                    string line;
                    while ((line = reader.ReadLine()) != null)
                    {
                        FileListOut.Add(line);
                    }
                }

                //資料夾深度
                if (FolerInfo.Equals(FTP_Runner.FolerDeep.unlimited))
                {
                    List<string> FileListOut_Copy = new List<string>();
                    FileListOut_Copy.AddRange(FileListOut);
                    foreach (var item in FileListOut_Copy)
                    {
                        // Any entry without an extension is listed again as a folder.
                        if (Path.GetExtension(item) == "")
                        {
                            // Joins the listed folder, "..", and the entry. For example, if
                            // listing "data" returns "data/sub", the recursive path becomes
                            // "data/../data/sub" after the slash conversion.
                            string strTempPath = Path.Combine(strFile_FolderPath_Server, "..", item);
                            strTempPath = PathTo_FTP_Stlye(strTempPath);

                            // Recursive results are appended after every entry of this level.
                            FileListOut.AddRange(Directory_GetFiles(strTempPath, FTP_Runner.FolerDeep.unlimited));
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                strErrorMessage += string.Format(
                    "List Folder at {0} Error : {1} \r\n",
                    strFile_FolderPath_Server,
                    ex.Message);
            }

            return FileListOut;
        }



        /// <summary>
        /// 取得 FTP 上檔案的修改日期
        /// </summary>
        /// <param name="strFilePath_Server">FTP上檔名</param>
        public DateTime GetFile_LastModifyDateTime(string strFilePath_Server)
        {
            // DateTime.MinValue is returned for any failure, so callers can tell a failure from a
            // real timestamp.
            DateTime ServerDateTime = DateTime.MinValue;
            try
            {
                FtpWebRequest reqFTP = ConnectFTP(strFilePath_Server);
                if (reqFTP == null) return ServerDateTime;

                reqFTP.Method = WebRequestMethods.Ftp.GetDateTimestamp;
                FtpWebResponse response = (FtpWebResponse)reqFTP.GetResponse();
                using (response)
                {
                    // LastModified carries the timestamp from the server's reply to the timestamp
                    // request.
                    ServerDateTime = response.LastModified;
                }
            }
            catch (Exception ex)
            {
                strErrorMessage += string.Format(
                    "Ftp get file modify date from {0} Error : {1} \r\n",
                    strFilePath_Server,
                    ex.Message);
                return ServerDateTime;
            }
            return ServerDateTime;
        }

        /// <summary>
        /// 檔案或文件檔
        /// </summary>
        /// <param name="strFile_OldName_Server">原檔名</param>
        /// <param name="strFile_NewName_Server">新檔名</param>
        public string Rename(string strFile_OldName_Server, string strFile_NewName_Server)
        {
            // Returns the server's reply text for the rename, or "" when the request could not be
            // built or failed.
            string Result = "";
            try
            {
                FtpWebRequest reqFTP = ConnectFTP(strFile_OldName_Server);
                if (reqFTP == null) return Result;

                reqFTP.Method = WebRequestMethods.Ftp.Rename;
                // The new name is sent as given and is interpreted by the server.
                reqFTP.RenameTo = strFile_NewName_Server;

                FtpWebResponse response = (FtpWebResponse)reqFTP.GetResponse();
                using (response)
                {
                    Result = response.StatusDescription;
                }
            }
            catch (Exception ex)
            {
                strErrorMessage += string.Format(
                    "Ftp get rename {0} Error : {1} \r\n",
                    strFile_OldName_Server,
                    ex.Message);
                return Result;
            }
            return Result;
        }


        /// <summary>
        /// 取得 FTP 上檔案的 Size
        /// </summary>
        public long GetFileSize(string strFile_FilePath_Server)
        {
            // Returns 0 on failure, so a zero-byte file and a failed query look the same;
            // ErrorMessage tells them apart.
            long Result = 0;

            try
            {
                FtpWebRequest reqFTP = ConnectFTP(strFile_FilePath_Server);
                if (reqFTP == null) return Result;

                reqFTP.Method = WebRequestMethods.Ftp.GetFileSize;
                FtpWebResponse response = (FtpWebResponse)reqFTP.GetResponse();
                using (response)
                {
                    // ContentLength holds the size reported in the server's reply.
                    Result = response.ContentLength;
                }
            }
            catch (Exception ex)
            {
                strErrorMessage += string.Format(
                    "Ftp get fileSize on {0} Error : {1} \r\n",
                    strFile_FilePath_Server,
                    ex.Message);
                return Result;
            }

            return Result;
        }
        /// <summary>
        /// True when the server accepted the make-directory command. Any error reply is logged and
        /// gives false.
        /// </summary>
        public bool vbCreateDirectory(string strFile_FolderPath_Server)
        {
            bool Result = false;

            try
            {
                FtpWebRequest reqFTP = ConnectFTP(strFile_FolderPath_Server);
                if (reqFTP == null) return false;

                reqFTP.Method = WebRequestMethods.Ftp.MakeDirectory;

                FtpWebResponse response = (FtpWebResponse)reqFTP.GetResponse();
                using (response)
                {
                    Result = true;
                }
            }
            catch (Exception ex)
            {
                strErrorMessage += string.Format(
                    "Ftp create directory {0} Error : {1} \r\n",
                    strFile_FolderPath_Server,
                    ex.Message);
            }

            return Result;
        }
        /// <summary>
        /// 移除資料夾
        /// </summary>
        public bool vbRemoveDirectory(string strFile_FolderPath_Server)
        {
            // vbDeleteDirFiles in FTP_Runner deletes a folder's files and subfolders before
            // calling this.
            bool Result = false;

            try
            {
                FtpWebRequest reqFTP = ConnectFTP(strFile_FolderPath_Server);
                if (reqFTP == null) return false;

                reqFTP.Method = WebRequestMethods.Ftp.RemoveDirectory;

                FtpWebResponse response = (FtpWebResponse)reqFTP.GetResponse();
                using (response)
                {
                    Result = true;
                }
            }
            catch (Exception ex)
            {
                strErrorMessage += string.Format(
                    "Ftp remove directory {0} Error : {1} \r\n",
                    strFile_FolderPath_Server,
                    ex.Message);
            }

            return Result;
        }


        /// <summary>
        /// 取得網站目前工作資料夾
        /// </summary>
        public string GetWorkPathNow()
        {
            // An empty path makes the request target Address itself. The result is the server's
            // raw reply text, not a parsed path.
            string Result = "";
            try
            {
                FtpWebRequest reqFTP = ConnectFTP("");
                if (reqFTP == null) return Result;

                reqFTP.Method = WebRequestMethods.Ftp.PrintWorkingDirectory;

                FtpWebResponse response = (FtpWebResponse)reqFTP.GetResponse();
                using (response)
                {
                    Result = response.StatusDescription;
                }
            }
            catch (Exception ex)
            {
                strErrorMessage += string.Format(
                    "Ftp get work path Error : {0} \r\n",
                    ex.Message);
            }

            return Result;
        }
        #endregion


        /// <summary>
        /// 開始創建監看 FTP 上目錄中檔案的動向
        /// </summary>
        /// <param name="folderPath"></param>
        /// <param name="Tick"></param>
        /// <param name="MyEvent"></param>
        public void vfCreateFolderWatcher(string folderPath, int Tick, EventHandler<FTP_Runner.MyEventArgs> MyEvent)
        {
            // Stored so that TriggerEvent can invoke it for each detected change.
            this.MyEvent = MyEvent;

            //監看目錄
            this.strFolderWatcherPath = folderPath;
            // The timer stays disabled here, so no tick runs until vfStartWatcher is called.
            CheckModify.Enabled = false;
            CheckModify.Interval = Tick;
            // Each call adds another subscription, so call this once per instance or every tick
            // runs the handler more than once.
            CheckModify.Tick += vfCheckModify_Tick;

            //目前目錄
            lstFolderListNow = Directory_GetFiles(strFolderWatcherPath, FTP_Runner.FolerDeep.ThisFolder);
        }

        /// <summary>
        /// 開始監看檔案
        /// </summary>
        public void vfStartWatcher()
        {
            CheckModify.Enabled = true;
        }

        /// <summary>
        /// 停止監看檔案
        /// </summary>
        public void vfStopWatcher()
        {
            CheckModify.Enabled = false;
        }
        /// <summary>
        /// 檢查檔案是否有被更動過 。
        /// </summary>
        private void vfCheckModify_Tick(object sender, EventArgs e)
        {
            // A tick that starts while the flag is 1 returns at once, so two comparisons never
            // edit the snapshot together.
            if (this.inlock == 1) return;

            inlock = 1;
            ModifyMode_Now = ModifyType.None;
            //目前目錄
            List<string> lstFolderListNow_Temp = Directory_GetFiles(strFolderWatcherPath, FTP_Runner.FolerDeep.ThisFolder);

            // Fewer names than before means a removal. Each old name missing from the new listing
            // is dropped from the snapshot and raised. ModifyMode_Now was reset to None above and
            // this branch only sets Remove, so every missing name raises the event. For example,
            // old [a,b,c] and new [a,c] raise "b".
            if (lstFolderListNow_Temp.Count < lstFolderListNow.Count)
            {
                //檔案的減少，有該檔案
                List<string> lstList_ForCheck_Copy = new List<string>();
                lstList_ForCheck_Copy.AddRange(lstFolderListNow);
                foreach (var item in lstList_ForCheck_Copy)
                {
                    string strOldFile = item;
                    if (lstFolderListNow_Temp.FindIndex(s => s.Equals(strOldFile)) < 0)
                    {
                        lstFolderListNow.Remove(item);
                        if (ModifyMode_Now != ModifyType.Modify)
                        {
                            TriggerEvent(strOldFile);
                        }
                        ModifyMode_Now = ModifyType.Remove;
                        //有修改
                    }
                }
            }
            else
            {
                //檔案的增加，沒有該檔案
                foreach (var item in lstFolderListNow_Temp)
                {
                    string str = item;
                    if (lstFolderListNow.FindIndex(s => s.Equals(str)) == -1)
                    {
                        // Equal counts with an unknown name means a name was swapped, as by a
                        // rename. The new name is added, every name missing from the new listing
                        // is dropped, and only the new name is raised. For example, old [a,b] and
                        // new [a,x] raise "x" and leave [a,x]. Since the snapshot shrinks, a
                        // second new name in the same tick takes the Add branch.
                        if (lstFolderListNow_Temp.Count == lstFolderListNow.Count)
                        {
                            lstFolderListNow.Add(str);

                            //弱修改
                            List<string> lstList_ForCheck_Copy = new List<string>();
                            lstList_ForCheck_Copy.AddRange(lstFolderListNow);
                            foreach (var item2 in lstList_ForCheck_Copy)
                            {
                                string strOldFile = item2;
                                if (lstFolderListNow_Temp.FindIndex(s => s.Equals(strOldFile)) < 0)
                                {
                                    lstFolderListNow.Remove(item2);
                                }
                            }

                            TriggerEvent(str);
                            ModifyMode_Now = ModifyType.Modify;
                        }
                        else
                        {
                            // More names than before: each unknown name is added and raised. A
                            // name that disappeared in the same tick stays in the snapshot.
                            lstFolderListNow.Add(str);
                            TriggerEvent(str);

                            //強修改
                            ModifyMode_Now = ModifyType.Add;
                        }
                        //有修改
                    }
                }
            }

            // Clears the guard so the next tick can compare again.
            inlock = 0;
        }

        /// <summary>
        /// Wraps the name in MyEventArgs and calls the handler synchronously on the calling thread,
        /// with this FTP instance as sender. The handler must already be set by
        /// vfCreateFolderWatcher.
        /// </summary>
        public void TriggerEvent(string data)
        {
            //Raise MyEvent        
            FTP_Runner.MyEventArgs args = new FTP_Runner.MyEventArgs(data);
            //trigger
            MyEvent(this, args);
        }

        /// <summary>
        /// 檢查雙方檔案是否一致
        /// </summary>
        bool vbCheckFile_TheSame(string strFilePath1, string strFilePath2)
        {
            // Waits until both files can be opened exclusively, then compares their MD5 hashes.
            // Returns false if either file stays locked.
            string strMD5_Source = "", strMD5_Target = "";
            if (vbCheckFileUsed(strFilePath1)
                &&
            vbCheckFileUsed(strFilePath2))
            {
                strMD5_Source = vsGetMD5(strFilePath1);
                strMD5_Target = vsGetMD5(strFilePath2);

                // The hex strings are compared without regard to case.
                if (strMD5_Source.ToLower().Equals(strMD5_Target.ToLower()))
                {
                    return true;
                }
                else
                {
                    return false;
                }
            }

            return false;
        }
        string vsGetMD5(string strfilePath)
        {
            // Returns the file's MD5 hash as 32 uppercase hex characters, two per byte of the
            // 16-byte digest.
            using (var md5 = new MD5CryptoServiceProvider())
            {
                using (var stream = File.OpenRead(strfilePath))
                {
                    var hash = md5.ComputeHash(stream);
                    var sb = new StringBuilder();
                    // For example, byte 0x0A formats as "0a" and is then uppercased to "0A".
                    for (int i = 0; i < hash.Length; i++) sb.Append(hash[i].ToString("x2").ToUpper());
                    return sb.ToString();
                }
            }
        }

        /// <summary>
        /// Check File is still in used.
        /// </summary>
        bool vbCheckFileUsed(string strFile)
        {
            // A missing file returns true at once. Otherwise k counts down from 5 across failed
            // checks: up to seven checks and six 2-second sleeps, about 12 seconds, before giving
            // up.
            int k = 5;
            bool Result = true;
            if (File.Exists(strFile))
            {
                while (!vbIsFileReady(strFile))
                {
                    if (k < 0) break;
                    System.Threading.Thread.Sleep(2000);
                    k--;
                }
                // k below zero means the retries ran out, so the file is reported as in use.
                if (k < 0)
                {
                    string strMessage;
                    strMessage = string.Format("The File '{0}' is used, Please close and try again!", strFile);
                    Result = false;
                }
            }
            return Result;
        }

        //用來檢測檔案是否被使用
        //如果檔案可以正常開啟，則表示檔案可用
        bool vbIsFileReady(String strFileName)
        {
            // Tests whether the file can be opened for read and write with no sharing. Any other
            // open handle makes the open throw an IOException, which is reported as busy.
            FileInfo file = new FileInfo(strFileName);
            FileStream stream = null;
            try
            {
                /*有些檔案在windows裡面local show 的時候開啟會顯示Access Deny，改成讀取所有者寫入進去，不改檔案時間和內容 */
                FileAttributes attributes = System.IO.File.GetAttributes(strFileName); ;
                // Opening a read-only file for writing throws UnauthorizedAccessException, which
                // the IOException catch would not handle. The attribute is therefore cleared first
                // and left cleared.
                if ((attributes & FileAttributes.ReadOnly) == FileAttributes.ReadOnly)
                {
                    //If File is read-only, file attributes keyword ReadOnly is removed.
                    attributes = attributes & ~FileAttributes.ReadOnly;
                    System.IO.File.SetAttributes(strFileName, attributes); ;
                }
                stream = file.Open(FileMode.Open, FileAccess.ReadWrite, FileShare.None);
            }
            catch (IOException e)
            {
                System.Diagnostics.Debug.WriteLine("檔案目前在忙碌狀態 : " + e.Message);
                return false;
            }
            finally
            {
                // The test handle is closed at once, so a successful check leaves the file free
                // for the next open.
                if (stream != null)
                    stream.Close();
            }
            //file is not locked"檔案解鎖"
            return true;
        }


        /// <summary>
        /// Turns FTP slashes into Windows separators, for example "a/b" into "a\b".
        /// </summary>
        string FTPPath_ToFolder_Stlye(string strRawPath)
        {
            return strRawPath.Replace("/", "\\");
        }
        /// <summary>
        /// Turns Windows separators into FTP slashes without escaping, unlike the public method of
        /// the same name in FTP_Runner.
        /// </summary>
        string PathTo_FTP_Stlye(string strRawPath)
        {
            return strRawPath.Replace("\\", "/"); ;


        }
    }

    /// <summary>
    /// Front end over one FTP instance. After each forwarded call it copies that instance's
    /// accumulated ErrorMessage into strErrorMessage. vbDirDownLoad and vbDeleteDirFiles call the
    /// instance directly and do not refresh strErrorMessage.
    /// </summary>
    public class FTP_Runner
    {
        /*Test add event myEvent(C#)*/
        //https://msdn.microsoft.com/en-us/library/8627sbea(v=VS.71).aspx
        //http://stackoverflow.com/questions/1340321/basic-c-sharp-custom-delegates-and-events-event-args
        public class MyEventArgs : EventArgs
        {
            /// <summary>
            /// Carries the file name that the watcher found added, swapped or removed.
            /// </summary>
            public string MyString { get; set; }
            public MyEventArgs(string myString)
            {
                MyString = myString;
            }
        }

        /// <summary>
        /// Builds a new FTP instance from _Setting, replacing the previous one along with its error
        /// text and watcher state. Only the constructor calls it, so later edits to _Setting do not
        /// reach the instance.
        /// </summary>
        private void vfSyncSetting()
        {
            ftp = new FTP();
            ftp.Address = _Setting.Address;
            ftp.Account = _Setting.Account;
            ftp.Password = _Setting.Password;
            ftp.TempFolderPath = _Setting.TempFolder_Path;
        }

        /// <summary>
        /// This initial instance is replaced by vfSyncSetting in the constructor.
        /// </summary>
        private FTP ftp = new FTP();
        /// <summary>
        /// Holds a copy of the FTP instance's error text, taken after each forwarded call.
        /// </summary>
        public string strErrorMessage = "";

        public enum CurrentType { Folder = 0, File = 1 }
        /// <summary>
        /// In ThisFolder mode strUrl is the bare entry name; in unlimited mode it includes the
        /// listed folder path with "/" separators.
        /// </summary>
        public struct FTPFiles
        {
            public CurrentType TheType;
            public string strUrl;
        }

        /*Setting about */
        public enum FolerDeep { ThisFolder = 0, unlimited = 1 }
        /// <summary>
        /// Source of the values that vfSyncSetting copies into the FTP instance.
        /// </summary>
        public Setting _Setting = new Setting { };
        /// <summary>
        /// Folder settings
        /// </summary>
        public struct Setting
        {
            public string Address;
            public string Account;
            public string Password;
            public string TempFolder_Path;
        }

        /// <summary>
        /// FTP 足跡。
        /// </summary>
        /// <param name="Address"></param>
        /// <param name="Account"></param>
        /// <param name="Password"></param>
        /// <param name="TempFolder_Path"></param>
        public FTP_Runner(string Address, string Account, string Password, string TempFolder_Path = "")
        {
            // An empty argument selects the "temp" environment folder plus "\OTA_\", whose
            // trailing backslash vbFile_CopyTo relies on. For example, "C:\Temp" becomes
            // "C:\Temp\OTA_\".
            if (TempFolder_Path == "") { _Setting.TempFolder_Path = System.Environment.GetEnvironmentVariable("temp") + @"\OTA_\"; }
            else
            {
                _Setting.TempFolder_Path = TempFolder_Path;
            }

            _Setting.Address = Address;
            _Setting.Account = Account;
            _Setting.Password = Password;

            // Settings must be filled before this, since the new FTP instance copies them once.
            vfSyncSetting();
        }

        /// <summary>
        /// FTP 下載
        /// </summary>
        /// <param name="strFilePath_Server">Server 端檔名</param>
        /// <param name="strFilePath_Local">下載後存檔位置</param>
        public bool File_DownLoad(string strFilePath_Server, string strFilePath_Local)
        {
            // Each wrapper below forwards the call the same way and then mirrors the FTP
            // instance's error text.
            bool Result =
                ftp.vbFile_DownLoad(strFilePath_Server, strFilePath_Local);
            /*Process From VB.net*/
            strErrorMessage = ftp.ErrorMessage;

            return Result;
        }

        /// <summary>
        /// 遞迴下載
        /// </summary>
        public bool vbDirDownLoad(string strPath_Server, string strPath_Local)
        {
            // Lists only this level, so each strUrl is a bare name that is appended to
            // strPath_Server. The server path must therefore end with "/". For example, "fw/" with
            // entry "a.bin" downloads "fw/a.bin" to the local folder plus "\a.bin".
            List<FTPFiles> DirFilesWithType =
                ftp.Directory_GetFilesWithType(strPath_Server, FolerDeep.ThisFolder);

            if (System.IO.Directory.Exists(strPath_Local) == false)
            {
                System.IO.Directory.CreateDirectory(strPath_Local);
            }

            foreach (var item in DirFilesWithType)
            {
                // Entries that resolve outside the local folder, or to the folder itself, are
                // skipped. This includes "." and "..", which a listing may present as folders, so
                // the recursion never revisits a parent.
                if (!IsInsideFolder(strPath_Local, strPath_Local + @"\" + item.strUrl))
                {
                    continue;
                }

                if (item.TheType == CurrentType.File)
                {
                    if (ftp.vbFile_DownLoad(strPath_Server + item.strUrl,
                    strPath_Local + @"\" + item.strUrl) == false)
                    {
                        // The first failure ends the walk. Files already downloaded stay on disk.
                        return false;
                    }
                }
                else
                {
                    // A subfolder is walked with a trailing "/", so child names can be appended
                    // directly to the server path. A failure inside it fails the whole download.
                    if (vbDirDownLoad(strPath_Server + item.strUrl + @"/",
                    strPath_Local + @"\" + item.strUrl) == false)
                    {
                        return false;
                    }
                }
            }

            return true;
        }

        /// <summary>
        /// Compares full paths against the folder with exactly one trailing separator, ignoring
        /// case. For example, folder "C:\dl" and path "C:\dl\..\x" resolve to "C:\x", which does
        /// not start with "C:\dl\", so the result is false. A path that GetFullPath rejects also
        /// gives false.
        /// </summary>
        private static bool IsInsideFolder(string strFolder, string strPath)
        {
            try
            {
                string strBase = System.IO.Path.GetFullPath(strFolder).TrimEnd('\\', '/') + System.IO.Path.DirectorySeparatorChar;
                string strFull = System.IO.Path.GetFullPath(strPath);
                return strFull.StartsWith(strBase, StringComparison.OrdinalIgnoreCase);
            }
            catch (Exception)
            {
                return false;
            }
        }




        /// <summary>
        /// FTP 上傳
        /// </summary>
        /// <param name="strFilePath_Local">要上傳檔名</param>
        /// <param name="strFilePath_Server">要上傳到Server 端檔名</param>
        public bool File_UpLoad(string strFilePath_Local, string strFilePath_Server)
        {
            bool Result =
                ftp.vbFile_UpLoad(strFilePath_Local, strFilePath_Server);
            /*Process From VB.net*/
            strErrorMessage = ftp.ErrorMessage;

            return Result;
        }
        /// <summary>
        /// FTP 檔案複製
        /// </summary>
        /// <param name="strFile_ServerPath_Source">檔案來源</param>
        /// <param name="strFile_ServerPath_Target">檔案目的地</param>	
        public bool vbFile_CopyTo(string strFile_ServerPath_Source, string strFile_ServerPath_Target)
        {
            // The MD5-checked round trip runs in the FTP instance; this call only mirrors its
            // error text.
            bool Result =
                ftp.vbFile_CopyTo(strFile_ServerPath_Source, strFile_ServerPath_Target);
            /*Process From VB.net*/
            strErrorMessage = ftp.ErrorMessage;

            return Result;
        }


        /// <summary>
        /// 刪除FTP上該檔案
        /// </summary>
        /// <param name="strFile_ServerPath_Target">檔案目的地</param>
        public bool vbFile_Delete(string strFile_ServerPath_Target)
        {
            bool Result =
                ftp.vbFile_Delete(strFile_ServerPath_Target);
            /*Process From VB.net*/
            strErrorMessage = ftp.ErrorMessage;

            return Result;
        }


        /// <summary>
        /// 回應資料夾在FTP上所在內容有哪些檔名
        /// </summary>
        /// <param name="strFile_FolderPath_Server">FTP 所在資料夾</param>
        /// <param name="FolerInfo">資料夾深度</param>
        public List<string> Directory_GetFiles(string strFile_FolderPath_Server, FolerDeep FolerInfo)
        {
            List<string> Result =
                ftp.Directory_GetFiles(strFile_FolderPath_Server, FolerInfo);
            /*Process From VB.net*/
            strErrorMessage = ftp.ErrorMessage;

            return Result;
        }

        /// <summary>
        /// 回應資料夾在FTP上所在內容有哪些檔名及類型
        /// </summary>
        /// <param name="strFile_FolderPath_Server">FTP 所在資料夾</param>
        /// <param name="FolerInfo">資料夾深度</param>
        public List<FTPFiles> Directory_GetFilesWithType(string strFile_FolderPath_Server, FolerDeep FolerInfo)
        {
            List<FTPFiles> Result =
                ftp.Directory_GetFilesWithType(strFile_FolderPath_Server, FolerInfo);
            /*Process From VB.net*/
            strErrorMessage = ftp.ErrorMessage;

            return Result;
        }


        /// <summary>
        /// 取得 FTP 上檔案的修改日期
        /// </summary>
        /// <param name="strFilePath_Server">FTP上檔名</param>
        public DateTime GetFile_LastModifyDateTime(string strFilePath_Server)
        {
            DateTime Result =
                ftp.GetFile_LastModifyDateTime(strFilePath_Server);
            /*Process From VB.net*/
            strErrorMessage = ftp.ErrorMessage;

            return Result;
        }


        /// <summary>
        /// 檔案或文件檔
        /// </summary>
        /// <param name="strFilePath_Server">原檔名</param>
        /// <param name="FileNewName">新檔名</param>
        public string Rename(string strFilePath_Server, string FileNewName)
        {
            string Result =
                ftp.Rename(strFilePath_Server, FileNewName);
            /*Process From VB.net*/
            strErrorMessage = ftp.ErrorMessage;

            return Result;
        }

        /// <summary>
        /// 取得 FTP 上檔案的 Size
        /// </summary>
        public long GetFileSize(string strFile_FilePath_Server)
        {
            long Result =
                ftp.GetFileSize(strFile_FilePath_Server);
            /*Process From VB.net*/
            strErrorMessage = ftp.ErrorMessage;

            return Result;
        }
        public bool vbCreateDirectory(string strFile_FolderPath_Server)
        {
            bool Result =
                ftp.vbCreateDirectory(strFile_FolderPath_Server);
            /*Process From VB.net*/
            strErrorMessage = ftp.ErrorMessage;

            return Result;
        }
        /// <summary>
        /// 移除資料夾
        /// </summary>
        public bool vbRemoveDirectory(string strFile_FolderPath_Server)
        {
            bool Result =
                ftp.vbRemoveDirectory(strFile_FolderPath_Server);
            /*Process From VB.net*/
            strErrorMessage = ftp.ErrorMessage;

            return Result;
        }
        /// <summary>
        /// 遞迴下刪除檔案
        /// </summary>
        public bool vbDeleteDirFiles(string strPath_Server)
        {
            // Deletes a server folder depth first. Files are deleted one by one, subfolders are
            // emptied recursively with a trailing "/", and then the folder itself is removed. The
            // server path must end with "/" because entry names are appended to it.
            List<FTPFiles> DirFilesWithType =
                ftp.Directory_GetFilesWithType(strPath_Server, FolerDeep.ThisFolder);

            foreach (var item in DirFilesWithType)
            {
                if (item.TheType == CurrentType.File)
                {
                    if (ftp.vbFile_Delete(strPath_Server + item.strUrl) == false)
                    {
                        // A failed file delete returns false at once and leaves the folder and its
                        // remaining entries in place.
                        return false;
                    }
                }
                else
                {
                    vbDeleteDirFiles(strPath_Server + item.strUrl + @"/");
                }
            }
            // The result of the folder removal is not used; true only means every file delete at
            // this level succeeded.
            ftp.vbRemoveDirectory(strPath_Server);
            return true;
        }

        /// <summary>
        /// 取得網站目前工作資料夾
        /// </summary>
        public string GetWorkPathNow()
        {
            string Result =
                ftp.GetWorkPathNow();
            /*Process From VB.net*/
            strErrorMessage = ftp.ErrorMessage;

            return Result;
        }
        /// <summary>
        /// https://msdn.microsoft.com/zh-tw/library/system.uri.escapeuristring(v=vs.110).aspx
        /// </summary>
        public string PathTo_FTP_Stlye(string strRawPath)
        {
            // Converts Windows separators to "/" and then escapes characters that are not allowed
            // in a URI. For example, "a\b c" becomes "a/b%20c".
            strRawPath = strRawPath.Replace("\\", "/"); ;
            return Uri.EscapeUriString(strRawPath);
        }


        /// <summary>
        /// 開始創建監看 FTP 上目錄中檔案的動向
        /// </summary>
        /// <param name="folderPath"></param>
        /// <param name="Tick"></param>
        /// <param name="MyEvent"></param>
        public void vfCreateFolderWatcher(string folderPath, int Tick, EventHandler<MyEventArgs> MyEvent)
        {
            // Intervals below 1000 ms are raised to 1000, so a requested 200 polls once per
            // second.
            if (Tick < 1000) { Tick = 1000; }
            ftp.vfCreateFolderWatcher(folderPath, Tick, MyEvent);
        }

        /// <summary>
        /// 開始監看檔案
        /// </summary>
        public void vfStartWatcher()
        {
            ftp.vfStartWatcher();
        }

        /// <summary>
        /// 停止監看檔案
        /// </summary>
        public void vfStopWatcher()
        {
            ftp.vfStopWatcher();
        }
    }

}
