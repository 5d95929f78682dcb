/*
 * Runs a command shell that drives firmware builds, logs build progress, appends rows to a
 * release-note spreadsheet and mails results with attachments. vfProcessInit starts a hidden shell
 * with redirected streams, routes each output and error line into vfParsingProcessMessage and
 * vfSetText, and saves the shell's id. Commands such as those from vfRunAndesToolchain are written
 * through vfProcessSend, and vfCloseCMD ends the shell by sending exit, closing it, and then
 * killing it by the saved id. vfPrintLog is static and takes a shared writer lock, so handler
 * threads and the UI append one at a time to one file per build name per day. vfSendMail and
 * vfSendMailAutoTuning read recipients from INI sections and collect attachments, and
 * vfMailExchange sends the message over SMTP and disposes it whether or not the send succeeds.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net.Mail;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Threading;
using System.Timers;
using System.Windows.Forms;
using Ionic.Zip;
using Microsoft.Office.Interop.Excel;
using CenterControlDll;
using System.Linq;
using System.Runtime.Serialization.Formatters.Binary;
using OTAUpgrade;
using System.Net.Http;
using System.Net.Http.Headers;

namespace TCPServer
{
    public partial class m_fmServer : Form
    {
        /// <summary>
        /// Copy HexReleaseNote.xlsx to strExcelPath
        /// </summary>
        /// <param name="strExcelPath"></param>
        public void vfWriteHexReleaseNoteExcel(string strExcelPath, string strChangeList, string strHexName,string strUserName,string strLog)
        {
            vfPrintLog("vfWriteHexReleaseNoteExcel");

            // The template sits under the common data root, and the working copy inside
            // strExcelPath keeps the template's file name.
            string strReleaseNoteFormatPath = strComDataRootPath + "\\Hex_Release_Note.xlsx";
            string strNewReleaseNotePath = Path.Combine(strExcelPath, Path.GetFileName(strReleaseNoteFormatPath));

            // Returns only when both files are missing. An existing copy is reused even without
            // the template, and the template is copied only when the copy is absent.
            if (!File.Exists(strReleaseNoteFormatPath) && !File.Exists(strNewReleaseNotePath))
                return;

            Microsoft.Office.Interop.Excel.Application XlsApp = null;
            Workbook xlws = null;
            _Worksheet jpsheet = null;
            Range userange = null;

            try
            {
                if (!File.Exists(strNewReleaseNotePath))
                {
                    if (!Directory.Exists(strExcelPath))
                        Directory.CreateDirectory(strExcelPath);

                    File.Copy(strReleaseNoteFormatPath, strNewReleaseNotePath, true);
                    vfPrintLog("Copy ReleaseNoteExcel");
                }

                // A separate Excel instance is started for each call, so every path out of the try
                // must reach the finally below.
                XlsApp = new Microsoft.Office.Interop.Excel.Application();
                xlws = XlsApp.Workbooks.Open(strNewReleaseNotePath);

                // Sheets is 1-based, so index 1 is the first worksheet.
                jpsheet = xlws.Sheets[1];
                userange = jpsheet.UsedRange;
                // The default insert row is the one just below the used range, which is the answer
                // when no data row is found in the scan.
                int intRowsCount = userange.Rows.Count;
                int intInsertRow = intRowsCount + 1;

                // Scans from the bottom up through row 2, so header row 1 is never tested, and
                // checks columns 1 to 11. Formatted but empty rows at the bottom are skipped. For
                // example, with 20 used rows and data last in row 14, the new entry lands in row
                // 15. Indices are relative to the used range's top-left cell.
                for (int i = intRowsCount; i > 1; i--)
                {
                    bool isFound = false;
                    for (int j = 1; j < 12; j++)
                    {
                        if (userange.Cells[i, j] != null && userange.Cells[i, j].Value != null)
                        {
                            intInsertRow = i + 1;
                            isFound = true;
                            break;
                        }
                    }
                    if (isFound)
                        break;
                }

                // Only columns 2, 3, 6, 9 and 11 are written, and the cells between them keep
                // whatever formatting the template gives.
                userange.Cells[intInsertRow, 2].Value = DateTime.Now.ToString("yyyy/MM/dd"); //Change Date
                userange.Cells[intInsertRow, 3].Value = strUserName; //Change By
                userange.Cells[intInsertRow, 6].Value = strChangeList; //ChangeList
                userange.Cells[intInsertRow, 9].Value = strHexName; //HexName
                userange.Cells[intInsertRow, 11].Value = strLog; //Log

                // Row heights are fitted to the wrapped text before saving.
                XlsApp.Rows.AutoFit();
                xlws.Save();

                //释放内存
                GC.Collect();
                // Forcing a collection and waiting for finalizers lets any loose COM wrappers from
                // the chained Cells and Value calls release their references before Excel is quit.
                GC.WaitForPendingFinalizers();
            }
            catch (Exception ex)
            {
                // Errors are only logged and swallowed, so the caller cannot tell whether the row
                // was written.
                vfPrintLog("vfOpenInfoToExcel Error:" + ex.Message);
            }
            finally
            {
                // COM objects are released in reverse order of acquisition, and the workbook is
                // closed (unsaved changes dropped, no prompt) before Excel quits so no EXCEL.EXE
                // instance stays alive holding the file. Excel is quit also when opening the
                // workbook failed.
                if (userange != null)
                    Marshal.FinalReleaseComObject(userange);
                if (jpsheet != null)
                    Marshal.FinalReleaseComObject(jpsheet);
                if (xlws != null)
                {
                    xlws.Close(false);
                    Marshal.FinalReleaseComObject(xlws);
                }
                if (XlsApp != null)
                {
                    XlsApp.Quit();
                    Marshal.FinalReleaseComObject(XlsApp);
                }
            }
        }

        /// <summary>
        /// Close CMD
        /// </summary>
        public void vfCloseCMD(bool boBuildPass = false)
        {
            // Waits longer after a passing build (10 s against 5 s) so the shell can finish
            // printing output before it is told to exit.
            Global.Tool.vfCancelableDelay_ms(boBuildPass ? 10000 : 5000);
            vfProcessSend("exit");
            Global.Tool.vfCancelableDelay_ms(2000);
            // Closing first detaches the handlers and disposes the Process, and the kill by saved
            // id then ends a shell that ignored exit.
            vfProcessClose();
            vfKillOccupyProcess();
        }

        /// <summary>
        /// CMD Kill Occupy Process
        /// </summary>
        public void vfKillOccupyProcess()
        {
            // The shell is the one vfProcessInit saved by id (cmd.exe on Windows; Mono names the
            // %ComSpec% stand-in after its interpreter, so it is not looked up by the name cmd).
            Process[] pro = Process.GetProcesses();

            // Matches on the id saved by vfProcessInit. Kill failures, such as a process that has
            // already ended, are ignored.
            foreach (Process p in pro)
            {
                if (p.Id == inPocessID)
                {
                    try
                    {
                        p.Kill();
                    }
                    catch
                    {
                    }
                }
            }
        }

        /// <summary>
        /// Collect Build Log
        /// </summary>
        /// <param name="strMessage"></param>
        public static void vfPrintLog(string strMessage)
        {
            // Waits with no timeout, because output and error handlers run on pool threads and may
            // log at the same time as the UI.
            readerWriterLock.AcquireWriterLock(Timeout.Infinite);

            try
            {
                if (!Directory.Exists(strLogFolderPath)) //判断文件夹是否存在, 不存在创建
                {
                    Directory.CreateDirectory(strLogFolderPath);
                }

                DateTime dt = DateTime.Now;
                string strPrintTime = dt.ToString("yyyy-MM-dd HH:mm:ss");
                string strDateTime = dt.ToString("yyyy-MM-dd");

                // Uses only the last backslash-separated segment of strBuildScepter as the file
                // prefix. For example, "D:\Build\ProjA" gives "ProjA-yyyy-MM-dd.txt".
                string strScepterName = strBuildScepter;
                var arr = strBuildScepter.Split('\\');

                if (arr.Length > 1)
                    strScepterName = strBuildScepter.Split('\\')[arr.Length - 1];

                // Each entry is the timestamp, a full-width colon and the message. Any I/O error
                // is swallowed, so logging never throws to the caller.
                File.AppendAllText(strLogFolderPath + "\\" + strScepterName + "-" + strDateTime + ".txt", strPrintTime + "：" + strMessage + "\r\n");
            }
            catch
            {
            }
            finally
            {
                // Released in finally so a failed write cannot leave other loggers blocked
                // forever.
                readerWriterLock.ReleaseWriterLock();
            }

        }

        /// <summary>
        /// Collect Build Log
        /// </summary>
        /// <param name="strMessage"></param>
        void vfPrintTuningLog(string strMessage)
        {
            // The fixed prefix lets tuning entries be picked out of the shared daily build log.
            vfPrintLog("----Auto Tuning Log----" + strMessage);
        }

        /// <summary>
        /// Execuse CMD Process
        /// </summary>
        public void vfProcessInit(DataReceivedEventHandler OutputDataReceived, DataReceivedEventHandler ErrorDataReceived)
        {
            // The field is replaced outright, so callers are expected to have closed any earlier
            // shell through vfProcessClose.
            process = new Process();
            process.StartInfo = new ProcessStartInfo(Environment.GetEnvironmentVariable("ComSpec") ?? "C:\\Windows\\System32\\cmd.exe");
            // UseShellExecute must be false for stream redirection. With CreateNoWindow the shell
            // runs without a console window.
            process.StartInfo.UseShellExecute = false;
            process.StartInfo.RedirectStandardInput = true;
            process.StartInfo.RedirectStandardOutput = true;
            process.StartInfo.RedirectStandardError = true;
            process.StartInfo.CreateNoWindow = true;
            process.StartInfo.Arguments = "";
            ThreadFun = null;

            // The handlers are kept so vfProcessClose can detach the same delegates later.
            OutDataReceivedEventHandlerbuf = OutputDataReceived;
            ErrDataReceivedEventHandlerbuf = ErrorDataReceived;

            process.OutputDataReceived += new DataReceivedEventHandler(OutputDataReceived);
            process.ErrorDataReceived += new DataReceivedEventHandler(ErrorDataReceived);
            process.Start();

            process.StandardInput.WriteLine(""); //Process不改变编码时，执行cd命令后,不换行会导致cp18287命令终端死机
            process.StandardInput.WriteLine("echo Open Process OK.");
            // Switches the shell to drive D before any build command, so relative paths resolve
            // there.
            process.StandardInput.WriteLine("D:");

            // Async reads start after the first writes, and lines already produced stay in the
            // pipe and are still delivered to the handlers.
            process.BeginOutputReadLine();
            process.BeginErrorReadLine();

            process.Refresh();
            // vfKillOccupyProcess relies on this id to find the shell.
            inPocessID = process.Id;
            boHaveBuildResult = false;
        }

        /// <summary>
        /// Close CMD Process
        /// </summary>
        public void vfProcessClose()
        {
            if (process != null)
            {
                // Delegates built over the same target and method compare equal, so these new
                // wrappers remove the handlers added in vfProcessInit.
                process.OutputDataReceived -= new DataReceivedEventHandler(OutDataReceivedEventHandlerbuf);
                process.ErrorDataReceived -= new DataReceivedEventHandler(ErrDataReceivedEventHandlerbuf);

                // Sent before Close so an inner bash shell started by vfRunAndesToolchain also
                // gets an exit.
                // A shell that already ended on its own "exit" (vbRunCmodel) takes no more input.
                if (!process.HasExited)
                    process.StandardInput.WriteLine("exit 1"); //避免bash shell卡住没有close

                // Close releases the handle and streams without ending the child, which is why
                // vfCloseCMD kills by id afterwards.
                process.Close();
                process.Dispose();

                // With the field null, vfProcessSend does nothing until the next vfProcessInit.
                process = null;

                Global.Tool.vfCancelableDelay_ms(1000);
            }
        }

        /// <summary>
        /// Parsing Process Message
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        public void vfProcessErrorMonitor(object sender, DataReceivedEventArgs e)
        {
            // Runs once per stderr line on a pool thread. A null or empty Data, which includes the
            // end-of-stream signal, is ignored.
            try
            {
                if (!string.IsNullOrEmpty(e.Data))
                {
                    vfParsingProcessMessage(e.Data);
                    vfSetText(e.Data);
                }
            }
            catch (Exception ex)
            {
                // A parsing failure on the error stream aborts the whole build: it closes the
                // shell, marks the log box, sends a backup mail and ends the task as failed.
                vfCloseCMD();

                vfUpdateTextAppend("Build FW Flow Fail\n\n", m_rtbLog, true);
                vfSendBackUpMail("Build Firmware Parsing Message Exception", "<p>Exception Message：" + ex.ToString() + "</p>", "", BuildType.CloudBuild);
                vfPrintLog(ex.ToString());
                vfEndOfTask(false);
            }
        }

        /// <summary>
        /// /Parsing Process Message
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        public void vfProcessReadMonitor(object sender, DataReceivedEventArgs e)
        {
            // Standard-output counterpart of vfProcessErrorMonitor. Here a parsing exception is
            // only logged and the build keeps going.
            try
            {
                if (!string.IsNullOrEmpty(e.Data))
                {
                    vfParsingProcessMessage(e.Data);
                    vfSetText(e.Data);
                }
            }
            catch (Exception ex)
            {
                vfPrintLog(ex.ToString());
            }
        }

        /// <summary>
        /// Process输入命令
        /// </summary>
        /// <param name="str"></param>
        public void vfProcessSend(string str)
        {
            if (process != null)
            {
                // WriteLine already ends the line, so the appended NewLine also sends an empty
                // line after every command.
                process.StandardInput.WriteLine(str + process.StandardInput.NewLine);
            }
        }

        /// <summary>
        /// 执行Andes相关代码
        /// </summary>
        /// <param name="strMakeFileFolderPath"></param>
        /// <param name="strAndesToolchain"></param>
        /// <param name="bFirstRun"></param>
        public void vfRunAndesToolchain(string strMakeFileFolderPath, string strAndesToolchain, bool bFirstRun)
        {
            // The shared field boFirstRun, not the parameter, decides whether the toolchain's
            // batch file is launched. The parameter bFirstRun only controls the clean step.
            string strCmd;
            strCmd = string.Format("cd {0}", strAndesToolchain);
            vfProcessSend(strCmd);
            // The short sleeps pace the writes so the shell takes each command before the next
            // arrives. Nothing waits for any output.
            System.Threading.Thread.Sleep(10);

            if (!boFirstRun)
            {
                boFirstRun = true;
                vfProcessSend("cygwin-andes.bat"); //只有第一次需要再启动shell, 之后就不能导致cp18287命令终端死机
            }
            else
            {
                //当第一次make clean -j100送出后，CMD已经切换到Cygnus Shell终端了
                //这时候还要强制Run cygwin-andes.bat, 有些命令会无法执行
                //报错make.bat文件无法执行，应该是搞错终端环境

                vfProcessSend("set CYGPATH=cygpath");
                // The path is relative to the toolchain folder entered by the cd above, and starts
                // an interactive login shell directly.
                vfProcessSend("\"..\\..\\cygwin\\bin\\bash.exe\" --login -i");
            }

            System.Threading.Thread.Sleep(100);

            // Turns a Windows path into the shell's drive form. For example, "D:\FW\proj" becomes
            // "D:/FW/proj" and then "/cygdrive/D/FW/proj". Quotes keep spaces intact, and a path
            // without a drive letter only has its slashes flipped.
            strCmd = string.Format("cd \"{0}\"", Regex.Replace(strMakeFileFolderPath.Replace("\\", "/"), @"(\w):/(.*)", @"/cygdrive/$1/$2"));
            vfProcessSend(strCmd);

            if (bFirstRun)
            {
                // A clean is sent only when the caller asks for it. The build command itself is
                // not sent here.
                vfProcessSend("make -j clean");
                System.Threading.Thread.Sleep(100);
            }
        }



        /// <summary>
        /// 传送邮件
        /// </summary>
        /// <param name="strMailTo"></param>
        /// <param name="strSubject"></param>
        /// <param name="strBody"></param>
        /// <param name="strHexPath"></param>
        /// <param name="strErrorFilePath"></param>
        public void vfSendMail(string strMailTo, string strSubject, string strBody, string strHexPath, string strErrorFilePath,bool boNewDownLoadHex=false, bool boUseAutoTunigMail = false)
        {
            string strMailToListChar = "";
            string strCCMailToListChar = "";
            // Recipients come from the Mail section read through vlsstrGetINISection, and the CC
            // list from the CloudBuildMailCC section of strMailCCPath.
            List<string> lstr = vlsstrGetINISection("Mail", strMailTo);
            List<string> lstrCCs = vlsstrGetINISection("CloudBuildMailCC", strMailCCPath);
            for (int i = 0; i < lstr.Count; i++)
            {
                strMailToListChar = strMailToListChar + lstr[i] + ", ";
            }

            for (int i = 0; i < lstrCCs.Count; i++)
            {
                strCCMailToListChar = strCCMailToListChar + lstrCCs[i] + ", ";
            }

            // Drops the trailing ", ". For example, entries a and b give "a, b, " and then "a, b".
            // An empty list falls back to the default recipients and adds a red warning to the top
            // of the body.
            if (strMailToListChar != "")
                strMailToListChar = strMailToListChar.Substring(0, strMailToListChar.Length - 2);
            else
            {
                strMailToListChar += "build.owner@buildserver.example, build.admin@buildserver.example";
                strBody = "<strong  style=\"background:red\">Mail Address Error, Use Default Setting</strong ><br>" + strBody;
            }


            // The CC list goes out as Bcc, so those recipients are hidden from the others.
            if (strCCMailToListChar != "")
                strCCMailToListChar = strCCMailToListChar.Substring(0, strCCMailToListChar.Length - 2);

            vfPrintLog("SendMailUser :  " + strMailToListChar);

            Attachment data = null;
            MailMessage mailMessage = new System.Net.Mail.MailMessage();

            if (boNewDownLoadHex)
            {
                // Files listed in lsstrNeedDownLoadFiles that do not exist are logged and skipped.
                foreach (var strDownLoadFile in lsstrNeedDownLoadFiles)
                {
                    vfPrintLog("SendMail : NeedDownLoadFiles : " + strDownLoadFile);

                    if (File.Exists(strDownLoadFile))
                    {
                        Attachment attachData = null;
                        attachData = new Attachment(strDownLoadFile);
                        vfPrintLog("SendMail : Attachment : " + strDownLoadFile);

                        if (attachData != null)
                        {
                            mailMessage.Attachments.Add(attachData);
                        }
                    }
                }
            }

            //================以下為個別郵件差異性=================

            if (boExistReadMe) //CM18顯示READMEfile.txt
            {
                // The readme is attached without an existence check, so this path must point to an
                // existing file whenever boExistReadMe is set.
                vfPrintLog("SendMail : Mail attach file: " + strReadMePath);
                Attachment attachData = new Attachment(strReadMePath); //1.0 撈source/Release_Note
                mailMessage.Attachments.Add(attachData);
            }

            if (strHexPath != "") //檔案格式uia
            {
                // By default every top-level file in strHexPath is attached.
                string[] arrHexFiles = Directory.GetFiles(strHexPath);

                if (stuCurrentBuildType == BuildType.AutoTuning)
                {
                    // For a customer tuning run, only top-level files whose names contain the run
                    // timestamp are attached.
                    if (boAutoTunigForCustomer)
                        arrHexFiles = Directory.GetFiles(strHexPath, "*" + strAutoTuningDataTime + "*");
                    else
                    {
                        // Otherwise the search covers all subfolders and matches substrings of the
                        // full path, so any folder whose name contains the timestamp brings in
                        // every file under it.
                        arrHexFiles = Directory.EnumerateFiles(strHexPath, "*.*", SearchOption.AllDirectories)
                                       .Where(s =>
                                       s.Contains(strAutoTuningDataTime) || s.Contains("Result.ini") ||
                                       s.Contains("parameter_tuning.h") || s.Contains("AutoTuningPassRate.ini") ||
                                       s.Contains("BestParaInsightTestResult.txt") || s.Contains("BestTunningPara.txt") ||
                                       s.Contains("Hex_Release_Note.xlsx"))
                                       .ToArray();

                        vfPrintLog("SendMail : AutoTuning Attach Files Count: " + arrHexFiles.Count().ToString());
                    }
                }

                for (int i = 0; i < arrHexFiles.Length; i++)
                {
                    Attachment fileData = null;
                    vfPrintLog("SendMail : Mail attach file: " + arrHexFiles[i]);
                    fileData = new Attachment(arrHexFiles[i]);

                    if (fileData != null)
                    {
                        mailMessage.Attachments.Add(fileData);
                    }
                }


            }

            // The log file is created here but added last, after the recipients and body are set,
            // so it is the final attachment.
            if (strErrorFilePath != "" && File.Exists(strErrorFilePath))
            {
                data = new System.Net.Mail.Attachment(strErrorFilePath);//Log
            }

            // The red codebase banners appear only on ordinary build mails. Tuning and
            // download-hex mails never show them.
            if (!boUseAutoTunigMail && !boNewDownLoadHex) //自动调参机制，通知邮件不附加Debug模式提示
            {
                if (stuCurrentBuildType == BuildType.CloudBuild && !boOfficialFWCode)
                {
                    strBody = "<strong  style=\"background:red\">" +
                              "当前Server使用的TDDI FW Codebase: " + strCurrentFWCodeSVNPath +
                              ", 未使用Official_Trunk_Release!" +
                              "</strong ><br>" + strBody;
                }

                // The automobile build type checks the automobile object's own official-codebase
                // flag and SVN path.
                if (stuCurrentBuildType == BuildType.CloudBuild_Automobile && !automobile.boOfficialFWCode)
                {
                    strBody = "<strong  style=\"background:red\">" +
                              "当前Server使用的Automobile FW Codebase: " + automobile.strCurrentFWCodeSVNPath +
                              ", 未使用Trunk_Release!" +
                              "</strong ><br>" + strBody;
                }
            }

            string strDebugFlag = "_Debug225";

            // The debug flag is added to the sender's local part, so mail from this server can be
            // told apart by sender.
            mailMessage.From = new MailAddress("CloudBuildServer" + strDebugFlag + "@buildserver.example");
            mailMessage.Subject += strDebugFlag;
            // To.Add takes the comma-separated list built above as several addresses.
            mailMessage.To.Add(strMailToListChar);
            if (strCCMailToListChar != "")
                mailMessage.Bcc.Add(strCCMailToListChar);
            mailMessage.Subject = strSubject;
            mailMessage.Body = strBody;
            mailMessage.IsBodyHtml = true; //正文Html标签

            if (data != null)
            {
                mailMessage.Attachments.Add(data); //Log
            }

            // vfMailExchange sends the message and disposes it and its attachments, so the message
            // must not be used after this call.
            vfMailExchange(mailMessage);
        }

        /// <summary>
        /// Shared by both mail builders. Host and port come from strSMTPHost and inSMTPPort, and no
        /// credentials are sent.
        /// </summary>
        void vfMailExchange(MailMessage mailMessage)
        {
            try
            {
                SmtpClient client = new SmtpClient();
                client.UseDefaultCredentials = false;
                client.Host = strSMTPHost;
                client.Port = inSMTPPort; //设置服务器的端口，默认25

                client.Send(mailMessage);
                // Disposing the attachments closes the file handles they hold, so the attached hex
                // and log files can be moved or deleted afterwards.
                mailMessage.Attachments.Dispose();
                mailMessage.Dispose();
            }
            catch (Exception ex)
            {
                // A failed send is logged rather than thrown, and NetProtocol.boWorkError is set
                // so the failure is visible to other code.
                vfPrintLog(ex.ToString());
                mailMessage.Attachments.Dispose();
                mailMessage.Dispose();
                NetProtocol.boWorkError = true;
            }
        }

        /// <summary>
        /// Tuning version of vfSendMail. Here strHexPath is a single file, and best-parameter files
        /// are gathered from a result folder.
        /// </summary>
        void vfSendMailAutoTuning(string strMailTo, string strSubject, string strBody, string strHexPath, string strTuningResultPath, string strErrorFilePath)
        {
            string strMailToListChar = "";
            string strCCMailToListChar = "";
            List<string> lstr = vlsstrGetINISection("Mail", strMailTo);
            List<string> lstrCCs = vlsstrGetINISection("CloudBuildMailCC", strMailCCPath);
            for (int i = 0; i < lstr.Count; i++)
            {
                strMailToListChar = strMailToListChar + lstr[i] + ", ";
            }
            for (int i = 0; i < lstrCCs.Count; i++)
            {
                strCCMailToListChar = strCCMailToListChar + lstrCCs[i] + ", ";
            }

            // As in vfSendMail, an empty list falls back to the default recipients with a
            // warning in the body.
            if (strMailToListChar != "")
                strMailToListChar = strMailToListChar.Substring(0, strMailToListChar.Length - 2);
            else
            {
                strMailToListChar += "build.owner@buildserver.example, build.admin@buildserver.example";
                strBody = "<strong  style=\"background:red\">Mail Address Error, Use Default Setting</strong ><br>" + strBody;
            }

            if (strCCMailToListChar != "")
                strCCMailToListChar = strCCMailToListChar.Substring(0, strCCMailToListChar.Length - 2);

            Attachment data = null;
            MailMessage mailMessage = new System.Net.Mail.MailMessage();
            //================以下為個別郵件差異性=================


            if (strHexPath != "") //檔案格式uia
            {
                Attachment fileData = null;
                // One file is attached as-is, unlike vfSendMail, which attaches the contents of a
                // folder.
                fileData = new Attachment(strHexPath);
                if (fileData != null)
                {
                    mailMessage.Attachments.Add(fileData);
                }
            }

            if (strTuningResultPath != "")
            {
                // Searches every subfolder for files whose names contain BestTunningPara.
                string[] arrHexFiles = Directory.GetFiles(strTuningResultPath, "*BestTunningPara*", SearchOption.AllDirectories);
                for (int i = 0; i < arrHexFiles.Length; i++)
                {
                    Attachment fileData = null;
                    fileData = new Attachment(arrHexFiles[i]);
                    if (fileData != null)
                    {
                        mailMessage.Attachments.Add(fileData);
                    }
                }
            }

            // As in vfSendMail, a missing error file is left out.
            if (strErrorFilePath != "" && File.Exists(strErrorFilePath))
            {
                data = new System.Net.Mail.Attachment(strErrorFilePath);//Log
            }

            // Fixed tuning sender with no debug flag. No codebase banner or download files are
            // added.
            mailMessage.From = new MailAddress("AutoTuningServer@buildserver.example");
            mailMessage.To.Add(strMailToListChar);
            if (strCCMailToListChar != "")
                mailMessage.Bcc.Add(strCCMailToListChar);
            mailMessage.Subject = strSubject;
            mailMessage.Body = strBody;
            mailMessage.IsBodyHtml = true; //正文Html标签
            if (data != null)
            {
                mailMessage.Attachments.Add(data); //Log
            }
            vfMailExchange(mailMessage);
        }

    }
}
