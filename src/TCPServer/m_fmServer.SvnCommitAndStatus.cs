/*
 * Runs the source-control and status side of the build server form: SVN revert, update and commit
 * of working copies, commit-message assembly, debug mail, socket replies and thread-safe UI text
 * updates. A build's commit path runs from vsGetCommitLog into vbSVNCommit, which retries
 * vbSVNCommitFunc; that call schedules deletes and adds, commits, then records the new revision in
 * strCommitRevision. vsGetCommitLog can later embed that revision when asked. Status updates
 * rewrite entries in the shared lsBuildInfo list and the running-task dictionaries, then persist
 * them through the backup INI helpers. UI writes from worker threads are marshalled onto the
 * form's thread with Invoke before touching controls.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using System.IO;
using System.Text.RegularExpressions;
using CenterControlDll;
using System.Net.Sockets;
using System.Net.Mail;
using System.Threading;
using Ionic.Zip;
using System.Collections.ObjectModel;
using System.Reflection;
using System.Linq.Expressions;
using System.Runtime.InteropServices;
using OTAUpgrade;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using SharpSvn;

namespace TCPServer
{
    public partial class m_fmServer : Form
    {
        #region Mail
        public void vfSendBackUpMail(string strSubject, string strBody, string strFailTask = "", BuildType stuCurrentBuildType = BuildType.CloudBuild, List<string> lsIniSecKeys = null)
        {
            string strEmailTo = "";
            // An empty fail task falls back to the current scepter name, so the body always names
            // a task.
            strFailTask = strFailTask == "" ? strBuildScepter : strFailTask;
            strBody = strBody + "<p>FailTask : " + strFailTask + "</p>";

            // When the caller passes no recipients, they are read as the keys of the Mail section
            // in the backup mail INI.
            if (lsIniSecKeys == null)
            {
                lsIniSecKeys = vlsstrGetINISection("Mail", strMailBackUpPath);
            }

            // Recipients are joined with ", " and the trailing separator is then cut, e.g. keys a
            // and b give "a, b, " and then "a, b".
            for (int index = 0; index < lsIniSecKeys.Count; index++)
            {
                strEmailTo += lsIniSecKeys[index] + ", ";
            }
            if (strEmailTo != "")
            {
                strEmailTo = strEmailTo.Substring(0, strEmailTo.Length - 2);
            }

            System.Net.Mail.Attachment attachment = null;

            if (stuCurrentBuildType == BuildType.CloudBuild && File.Exists(strIniInfoPath))
            {
                // Only cloud builds attach the INI info file; the other build types send the body
                // alone, as does a main server's sub-server crash mail (it has built nothing).
                attachment = new System.Net.Mail.Attachment(strIniInfoPath);
            }


            MailMessage n_MailMessage = new MailMessage();
            n_MailMessage.From = new MailAddress("CloudBuildServer_Debug@buildmail.example");
            n_MailMessage.To.Add(strEmailTo);
            n_MailMessage.Subject = strSubject;
            // The suffix marks every mail sent through this path as a debug copy.
            n_MailMessage.Subject += "_Debug";
            n_MailMessage.Body = strBody;
            n_MailMessage.IsBodyHtml = true;

            if (attachment != null)
            {
                n_MailMessage.Attachments.Add(attachment);
            }

            // Delivery itself, and any failure from it, is left to vfMailExchange.
            vfMailExchange(n_MailMessage);
        }
        #endregion

        #region Method
        /// <summary>
        /// Writes one line to the connected client whose endpoint string matches, and flushes at
        /// once so the line is not held in the writer's buffer.
        /// </summary>
        public void vfSendMessage(string strEndPoint,string strMessage)
        {
            try
            {
                // If no socket matches, FindIndex gives -1 and the indexer throws; the catch then
                // logs it as a disconnect, as it does for write failures on a closed stream.
                StreamWriter sw = lsSocketInfo[lsSocketInfo.FindIndex(x => x.strEndPoint == strEndPoint)].sw;

                sw.WriteLine(strMessage);

                sw.Flush();
            }
            catch (Exception EX)
            {
                vfPrintLog("SendMessageEx : Client " + strEndPoint + " disconnect");
                vfPrintLog(EX.ToString());
            }
        }

        /// <summary>
        /// Appends a line to the command box when command echo is enabled; calls from worker
        /// threads re-enter this method on the UI thread through Invoke.
        /// </summary>
        public void vfSetText(string strText)
        {
            if (!boShowCommand)     //Disable Set Text
            {
                return;
            }

            if (m_rtbCommand.InvokeRequired)        //Forms跨SubThread不可操作權限
            {
                SetTextCallback setTextCallBack = new SetTextCallback(vfSetText);
                this.Invoke(setTextCallBack, new object[] { strText });
            }
            else
            {
                m_rtbCommand.AppendText(strText + System.Environment.NewLine);

                m_rtbCommand.Refresh();
            }
        }

        /// <summary>
        /// Reverts the whole tree under the path, since depth is infinite; any exception is logged
        /// and reported as false instead of thrown.
        /// </summary>
        private bool vbSVNRevert(string strPath)
        {
            try
            {
                AutoLoginSvnClient client = new AutoLoginSvnClient("", "");
                SvnRevertArgs args = new SvnRevertArgs()
                {
                    Depth = SharpSvn.SvnDepth.Infinity
                };
                return client.Revert(strPath, args);
            }
            catch (Exception EX)
            {
                vfPrintLog(EX.ToString());
                return false;
            }
        }

        /// <summary>
        /// Brings every first-level folder of the V2 checkout root up to date, one at a time.
        /// </summary>
        private void vfSyncCommitFolder()
        {
            vfUpdateTextAppend("Sync Commit Folder" + "\n", m_rtbLog);

            string[] strDirs = Directory.GetDirectories(strCheckoutFolderPathV2);
            vfPrintLog("strCheckOutFolderPathV2 : " + strCheckoutFolderPathV2);
            vfPrintLog(strDirs.Length.ToString());

            for (int inI = 0; inI < strDirs.Length; inI++)
            {
                vfPrintLog("strDirsSVN : " + strDirs[inI]);
                // Skips the working copy's own .svn admin folder, matched by a path that ends in
                // ".svn".
                if (Regex.Match(strDirs[inI], @"(\.svn$)").Success)
                {
                    continue;
                }
                // vfSVNUpdate runs a cleanup before the update and, on failure, sets the shared
                // work-error flag without stopping the loop.
                vfSVNUpdate(strDirs[inI]);
            }
        }

        /// <summary>
        /// Builds the commit message from the current build fields; auto-tuning is checked first,
        /// then the SVN type, and any other type starts from an empty message.
        /// </summary>
        private string vsGetCommitLog(bool boCommitHex = false)
        {
            string strCommitLog = "";
            if (stuCurrentBuildType == BuildType.AutoTuning)
            {
                strCommitLog = "----- Cloud Build Server SVN Auto Commit -----" + "\n";
                strCommitLog += "Auto Tuning Update" + "\n";
                strCommitLog += "Applicant: " + strApplicant + "\n";
                strCommitLog += "UserName: " + strUserName + "\n";
                // strCommitRevision is filled in by vbSVNCommitFunc, so this line carries the
                // revision of the last commit made before this call.
                if (boCommitHex)
                {
                    strCommitLog += "SourceCodeRevision: " + strCommitRevision + "\n";
                }

                for (int index = 0; index < lsstrTuningItem.Count; index++)
                {
                    // Only the name before the first '=' is logged, e.g. item "Gamma=2.2" at index
                    // 0 gives "TuningItem1: Gamma".
                    strCommitLog += "TuningItem" + (index + 1) + ": " + lsstrTuningItem[index].Split('=')[0] + "\n";
                }
            }
            else if (strSVNType == "Agent")
            {
                //Chip,Size,GlassFactory,FWInterface,DDIMode,TrunkVersion,TrunkRevision: Need
                //Customer,ProName,Notch: Option
                string strInterfaceFlash = "";
                // Flash is "N" only for the SPI interface; any other interface value, including
                // empty, gives "Y".
                if (strInterface == "SPI")
                {
                    strInterfaceFlash = "N";
                }
                else
                {
                    strInterfaceFlash = "Y";
                }

                // Size turns underscores into dots, e.g. "6_5" becomes "6.5"; LongV/H is the fifth
                // character of the DDI mode, so that string must be at least five characters long.
                strCommitLog = "----- Cloud Build Server SVN Auto Commit -----" + "\n" +
                    "Applicant: " + strApplicant + "\n" +
                    "UserName: " + strUserName + "\n" +
                    "IC: " + strChip + "\n" +
                    "Size: " + strGlassSize.Replace("_", ".") + "\n" +
                    "Glass Factory: " + strGlassFactory + "\n" +
                    "Glass Model: " + strGlassModel + "\n" +
                    "Notch Type: " + strNotchType + "\n" +
                    "Flash: " + strInterfaceFlash + "\n" +
                    "LongV/H: " + strDDIMode.Substring(4, 1) + "\n" +
                    "Trunk Version: " + strFWCoreVersion + "\n" +
                    "Trunk Revision: " + strFWRevision + (boSkipGIP ? "\nNot Upload GIP File" : "");
            }
            else if (strSVNType == "GeneralCustomer" || strSVNType == "ImportantCustomer")
            {
                //Chip,Size,GlassFactory,FWInterface,DDIMode,TrunkVersion,TrunkRevision: Need
                //Customer,ProName,Notch: Option
                string strInterfaceFlash = "";
                if (strInterface == "SPI")
                {
                    strInterfaceFlash = "N";
                }
                else
                {
                    strInterfaceFlash = "Y";
                }

                // Customer builds add customer, project name, module factory and design house to
                // the fields used for agent builds.
                strCommitLog = "----- Cloud Build Server SVN Auto Commit -----" + "\n" +
                    "Applicant: " + strApplicant + "\n" +
                    "UserName: " + strUserName + "\n" +
                    "Customer: " + strBrandName + "\n" +
                    "Project Name: " + strItem + "\n" +
                    "IC: " + strChip + "\n" +
                    "Size: " + strGlassSize.Replace("_", ".") + "\n" +
                    "Glass Factory: " + strGlassFactory + "\n" +
                    "ModuleFactory: " + strModuleFactory + "\n" +
                    "Glass Model: " + strGlassModel + "\n" +
                    "Notch Type: " + strNotchType + "\n" +
                    "Flash: " + strInterfaceFlash + "\n" +
                    "LongV/H: " + strDDIMode.Substring(4, 1) + "\n" +
                    "DesignHouse: " + strDesignHouse + "\n" +
                    "Trunk Version: " + strFWCoreVersion + "\n" +
                    "Trunk Revision: " + strFWRevision + (boSkipGIP ? "\nNot Upload GIP File" : "");
            }

            // Auto-tuning commits never carry a release note; other builds append the readme text
            // when the file exists.
            if (stuCurrentBuildType != BuildType.AutoTuning)
            {
                if (File.Exists(strReadMePath))
                {
                    strCommitLog += "\nRelease Note: " + File.ReadAllText(strReadMePath);
                }
            }
            return strCommitLog;
        }

        /// <summary>
        /// Makes up to three commit attempts and waits ten seconds after each failure, so three
        /// failures take about thirty seconds before returning false.
        /// </summary>
        public bool vbSVNCommit(bool boBuildPass, string strCommitLog, string strCommitFolderPath)
        {
            int inTry = 3;
            bool boResult = false;
            do
            {
                boResult = vbSVNCommitFunc(boBuildPass, strCommitLog, strCommitFolderPath);

                if (!boResult)
                {
                    // The timeout counter is reset before the wait, so the pause is not counted
                    // against that counter.
                    inTimeOutCount = 0;
                    vfPrintLog("vbSVNCommit Retry :" + inTry);
                    System.Threading.Thread.Sleep(10000);
                }
                inTry--;
            } while (!boResult && inTry > 0);

            return boResult;
        }

        /// <summary>
        /// Schedules deletions for missing files and additions for unversioned files found under
        /// the folder, commits, then stores the revision read back from the folder's log.
        /// </summary>
        public bool vbSVNCommitFunc(bool boBuildPass, string strCommitLog, string strCommitFolderPath)
        {
            bool boResult = true;

            vfUpdateTextAppend("SVN Commit " + "\n", m_rtbLog);
            try
            {
                AutoLoginSvnClient client = new AutoLoginSvnClient("", "");
                Collection<SvnStatusEventArgs> list = new Collection<SvnStatusEventArgs>();
                client.GetStatus(strCommitFolderPath, out list);

                foreach (var changedFile in list)
                {
                    // In auto-tuning builds, changes under the Cmodel and Tool folders of the
                    // 9881H trunk are left out of the commit. The doubled backslashes are reduced
                    // to single ones and both sides are upper-cased, so the match ignores case.
                    if (stuCurrentBuildType == BuildType.AutoTuning
                        && (changedFile.Path.ToUpper().Contains(@"\\SourceCode\\Trunk_9881H\\Cmodel\\".Replace(@"\\", @"\").ToUpper())
                        || changedFile.Path.ToUpper().Contains(@"\\SourceCode\\Trunk_9881H\\Tool\\".Replace(@"\\", @"\").ToUpper())))
                    {
                        continue;
                    }

                    // A file deleted on disk but still versioned must be scheduled for deletion,
                    // or it would stay in the repository after the commit.
                    if (changedFile.LocalContentStatus == SharpSvn.SvnStatus.Missing)
                    {
                        client.Delete(changedFile.Path);
                    }
                    else if (changedFile.LocalContentStatus == SharpSvn.SvnStatus.NotVersioned)
                    {
                        client.Add(changedFile.Path);
                        vfPrintLog("SVN Commit Function Add changedFile: " + changedFile.Path);
                    }
                }

                vfPrintLog("SVN Commit Function, strCommitFolderPath: " + strCommitFolderPath);

                // The revision is cleared first, so a commit that throws leaves it empty instead
                // of keeping a stale number.
                strCommitRevision = "";
                client.Commit(strCommitFolderPath, new SvnCommitArgs() { LogMessage = strCommitLog });
                {
                    Collection<SvnLogEventArgs> strLogInfo;
                    client.GetLog(strCommitFolderPath, out strLogInfo);
                    // Takes the first entry of the folder's log as the commit revision.
                    strCommitRevision = strLogInfo[0].Revision.ToString();
                    vfPrintLog("CommitRevision=" + strCommitRevision);
                }
            }
            catch (Exception EXC)
            {
                // Any SVN or file exception makes the attempt fail, and vbSVNCommit then retries
                // it.
                vfPrintLog("Commit EX: Folder=" + strCommitFolderPath + "\n" + EXC.ToString());
                boResult = false;
            }
            return boResult;
        }

        /// <summary>
        /// Commits the Excel folder configured for the given SVN type, using the same delete and
        /// add scheduling as the main commit; exceptions from SVN are not caught here.
        /// </summary>
        private void vfSVNCommitExcel(string strSVNType, string strLog)
        {
            string strExcelSVNCommitPath = "";

            AutoLoginSvnClient client = new AutoLoginSvnClient("", "");
            Collection<SvnStatusEventArgs> list = new Collection<SvnStatusEventArgs>();

            // Each configured entry may list several types separated by commas, e.g. an entry
            // typed "Agent,GeneralCustomer" matches "Agent".
            int inSVNTypeIndex = lsSVNInfo.FindIndex(x => x.strSVNType.Split(',').Contains(strSVNType));
            if (inSVNTypeIndex < 0)
            {
                vfPrintLog("vfSVNCommitExcel lsExcelInfo Not Contains Type: " + strSVNType);
                return;
            }
            strExcelSVNCommitPath = lsSVNInfo[inSVNTypeIndex].strExcelPath;
            client.GetStatus(strExcelSVNCommitPath, out list);

            foreach (var changedFile in list)
            {
                if (changedFile.LocalContentStatus == SharpSvn.SvnStatus.Missing)
                {
                    client.Delete(changedFile.Path);
                }
                else if (changedFile.LocalContentStatus == SharpSvn.SvnStatus.NotVersioned)
                {
                    client.Add(changedFile.Path);
                }
            }

            client.Commit(strExcelSVNCommitPath, new SvnCommitArgs() { LogMessage = strLog });
        }

        /// <summary>
        /// Runs a cleanup before updating, so locks left by an interrupted operation do not block
        /// the update.
        /// </summary>
        public void vfSVNUpdate(string strPath)
        {
            try
            {
                vfPrintLog(strPath);
                AutoLoginSvnClient client = new AutoLoginSvnClient("", "");
                client.CleanUp(strPath);
                client.Update(strPath);
            }
            catch (Exception EX)
            {
                // Failures are only logged and flagged through the shared work-error flag, and
                // callers continue.
                NetProtocol.boWorkError = true; //Error
                vfPrintLog(EX.ToString());
            }
        }

        /// <summary>
        /// Same as vfSVNUpdate but without the cleanup step, so it fails if the working copy is
        /// still locked.
        /// </summary>
        private void vfSVNOnlyUpdate(string strPath)
        {
            try
            {
                AutoLoginSvnClient client = new AutoLoginSvnClient("", "");
                client.Update(strPath);
            }
            catch (Exception EX)
            {
                NetProtocol.boWorkError = true; //Error
                vfPrintLog(EX.ToString());
            }
        }

        /// <summary>
        /// Records a task result in one of two ways, depending on whether this process runs as a
        /// sub server or as the build server.
        /// </summary>
        public void vfUpdateBuildInfo(string strResult, bool boSetSubDone)
        {
            if (boSubServer)
            {
                // Reports only the last backslash segment of the scepter path, e.g. "a\b\task.ini"
                // is reported as "task.ini".
                string bo = strBuildScepter;
                int inSplitLength = strBuildScepter.Split('\\').Length;
                if (inSplitLength > 1)
                {
                    bo = strBuildScepter.Split('\\')[inSplitLength - 1];
                }

                vbUpdateBuildCodeStatus(bo, strResult);
            }
            else    //BuildServer
            {
                // Names are matched ignoring case, and with no match nothing changes.
                int index = lsBuildInfo.FindIndex(x => { return (x.strFileName.ToUpper() == strBuildScepter.ToUpper()); });
                if (index != -1)
                {
                    BuildInfo buildInfo = new BuildInfo();
                    buildInfo.strAccount = lsBuildInfo[index].strAccount;
                    buildInfo.strEndPoint = lsBuildInfo[index].strEndPoint;
                    buildInfo.strFileName = lsBuildInfo[index].strFileName;
                    buildInfo.strStatus = strResult;
                    // The entry is replaced by a copy carrying the new status, so the updated task
                    // moves to the end of the list.
                    lsBuildInfo.RemoveAt(index);
                    lsBuildInfo.Add(buildInfo);
                    vfClearBackupInfo(buildInfo.strFileName, strSameDicBackupIniPath);
                }
            }
            if (boSetSubDone)
            {
                vfSubDone();
            }

        }

        public void vfSubDone()
        {
            strCurrentStatus = Status.Done.ToString();

            // The finished-task prefix is added only once, so repeated calls do not stack it on
            // the runner text.
            if (!strFinalRunner.Contains("已完成任务 "))
            {
                strFinalRunner = "已完成任务 " + strFinalRunner;
            }

            vfUpdateTextAssign("Done: " + strFinalRunner, m_lbScepter);
            vfUpdateTextAppend("Task Finish!!" + "\n" + "\n", m_rtbLog);
        }

        //New Method For Server Build Module
        public bool vbUpdateSubStatus(string strBuildPeople, string strResult)
        {
            // Under mutexUpdateStatus, sets the sub-task's status, removes it from the running and
            // same-check dictionaries, and persists each of them, returning whether a build entry
            // was found.
            vfPrintLog(string.Format("vbUpdateSubStatus, {0}, {1}", strBuildPeople, strResult));
            bool boResult = false;

            mutexUpdateStatus.WaitOne();
            int index = lsBuildInfo.FindIndex(x => { return (x.strFileName.ToUpper() == strBuildPeople.ToUpper()); });
            vfPrintLog(string.Format("vbUpdateSubStatus1, {0}, {1}", lsBuildInfo.Count.ToString(), index.ToString()));
            if (index > -1)
            {
                BuildInfo buildInfo = new BuildInfo();
                buildInfo.strAccount = lsBuildInfo[index].strAccount;
                buildInfo.strEndPoint = lsBuildInfo[index].strEndPoint;
                buildInfo.strFileName = lsBuildInfo[index].strFileName;
                buildInfo.strStatus = strResult;
                lsBuildInfo.RemoveAt(index);
                lsBuildInfo.Add(buildInfo);
                vfClearBackupInfo(buildInfo.strFileName, strSameDicBackupIniPath);

                boResult = true;
            }

            if (dicCurrentSubBuild.ContainsKey(strBuildPeople))
            {
                dicCurrentSubBuild.Remove(strBuildPeople);
            }

            if (dicCheckSame.ContainsKey(strBuildPeople))
            {
                dicCheckSame.Remove(strBuildPeople);
            }

            // Each dictionary is backed up under its own variable name, so the backup always
            // matches the in-memory state after the removal.
            vfBackupSameDicInfo(dicCurrentSubBuild, Global.Tool.GetVarName(() => dicCurrentSubBuild));
            vfBackupSameDicInfo(dicCheckSame, Global.Tool.GetVarName(() => dicCheckSame));

            // Iterates a copy because entries are removed from the live dictionary inside the
            // loop. Values have the form "path+person", so the part after the first '+' is
            // compared, e.g. "x+userA" is released for userA.
            Dictionary<string, string> dicRuningSVNPath2 = new Dictionary<string, string>(dicRuningSVNPath);
            foreach (var runningPath in dicRuningSVNPath2.Keys)
            {
                if (dicRuningSVNPath2[runningPath].Split('+')[1] == strBuildPeople)
                {
                    if (dicRuningSVNPath.ContainsKey(runningPath))
                    {
                        dicRuningSVNPath.Remove(runningPath);
                    }
                }
            }

            vfBackupSameDicInfo(dicRuningSVNPath, Global.Tool.GetVarName(() => dicRuningSVNPath));

            vfClearBackupInfo(strBuildPeople, strTaskBackupIniPath);
            mutexUpdateStatus.ReleaseMutex();

            return boResult;
        }

        public bool vbUpdateGitMainProjectFunc(string strBaseName, string strSVNTree, string strProjectGitURL, string strSetMode)
        {
            // A value that is not an integer leaves the mode at NONE; any integer is cast as is,
            // even one with no named ProjSetMode member.
            ProjSetMode setMode = ProjSetMode.NONE;
            int modeInt = 0;
            if (int.TryParse(strSetMode, out modeInt))
            {
                setMode = (ProjSetMode)modeInt;
            }

            return vbUpdateGitMainProjectFunc(strBaseName, strSVNTree, strProjectGitURL, setMode);
        }

        public bool vbUpdateGitMainProjectFunc(string strBaseName, string strSVNTree, string strProjectGitURL, ProjSetMode setMode)
        {
            vfPrintLog(string.Format("vbUpdateUpdateGitMainProject, {0}, {1}, {2}, {3}", strBaseName, strSVNTree, strProjectGitURL, setMode.ToString()));
            bool boResult = false;

            // The mutex lets only one Git main-project update run at a time across threads.
            mutexUpdateGitMainProject.WaitOne();
            boResult = automobile.vbUpdateGitMainProjectFunc(strBaseName, strSVNTree, strProjectGitURL, setMode);
            mutexUpdateGitMainProject.ReleaseMutex();

            return boResult;
        }

        #endregion

        #region UpdateUI
        /// <summary>
        /// For the main log box, the message also goes to the separate auto-line-test log; it is
        /// then appended without a main-log copy, so it is not written twice.
        /// </summary>
        public void vfUpdateTextAppendAutoLineTest(string strMessage, Control control)
        {
            if (control.Name == "m_rtbLog")
            {
                Global.Tool.STC_Save_tmp_Log(strMessage, "AutoLineTestLog");
            }

            vfUpdateTextAppend(strMessage, control, false);
        }

        /// <summary>
        /// On worker threads this re-invokes itself on the control's thread with the same three
        /// arguments; the work itself is done only on the UI thread.
        /// </summary>
        public void vfUpdateTextAppend(string strMessage, Control control, bool boSaveLog = true)
        {
            if (control.InvokeRequired)        //Forms跨SubThread不可操作權限
            {
                UpdateUI vfFormsSetText = new UpdateUI(vfUpdateTextAppend);
                control.Invoke(vfFormsSetText, new object[] { strMessage, control, boSaveLog });
            }
            else
            {
                // Only the main log box is timestamped as "yyyy-MM-dd HH:mm:ss" plus a tab, and
                // copied with a "**" prefix to the print log unless boSaveLog is false.
                if (control.Name == "m_rtbLog")
                {
                    if (boSaveLog)
                    {
                        vfPrintLog("**" + strMessage);
                    }

                    strMessage = System.DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss\t") + strMessage;
                }
                control.Text = control.Text + strMessage;
            }
        }

        /// <summary>
        /// Replaces the control's text instead of appending; boSaveLog is unused here, but it keeps
        /// the signature compatible with the UpdateUI delegate used for the Invoke.
        /// </summary>
        public void vfUpdateTextAssign(string strMessage, Control control, bool boSaveLog = true)
        {
            if (control.InvokeRequired)        //Forms跨SubThread不可操作權限
            {
                UpdateUI vfFormsSetText = new UpdateUI(vfUpdateTextAssign);
                control.Invoke(vfFormsSetText, new object[] { strMessage, control, boSaveLog });
            }
            else
            {
                control.Text = strMessage;
            }
        }
        #endregion
    }
}
