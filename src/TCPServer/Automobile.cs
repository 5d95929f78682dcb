/*
 * Runs firmware builds for the automobile code line: it prepares a product copy of the firmware
 * source, commits it to SVN, pushes it as a GitLab project, follows the pipeline, collects the hex
 * and mails the result. Git commands go through a redirected cmd shell: vfProcessInit starts it,
 * vbProcessQuerySend writes a command plus an echo of strFinishAck and waits until
 * vfProcessReadMonitorGit sees that marker, and vfProcessClose ends it. The wait flag and
 * collected output are static and shared by every instance, so commands go one at a time.
 * vfSetSVNInfo must fill svnInfo before the product, tree and log helpers run.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.IO;
using System.IO.Ports;
using System.Diagnostics;
using System.Threading;
using System.Windows.Forms;

namespace TCPServer
{
    /// <summary>
    /// Instances hold the per-build paths and versions, while the command-exchange state and the
    /// GitLab client are static; the main form passed to the constructor supplies logging, mail,
    /// SVN helpers and UI updates used throughout.
    /// </summary>
    class Automobile
    {
        /// <summary>
        /// Marker echoed after every shell command; an output line exactly equal to this text is
        /// how vfProcessReadMonitorGit knows the command before it has finished.
        /// </summary>
        public static readonly string strFinishAck = "FFFF-AAAA";
        /// <summary>
        /// True from the moment a command is sent until its marker line comes back; vbPollingFlag
        /// waits on it, so a send that times out leaves it true until the next send sets it again.
        /// </summary>
        public static bool boRevFlag = false;
        /// <summary>
        /// While true, output lines are neither added to strRevData nor shown on the sub-server
        /// form; vfCreateGitProj raises it around the bulk add and commit.
        /// </summary>
        public static bool boStopShowFlag = false;
        /// <summary>
        /// Last command sent; output lines containing it, such as the shell's echo of the command,
        /// are left out of strRevData.
        /// </summary>
        public static string strSendData = "";
        /// <summary>
        /// Output of the current command, one line per entry, each ending in a newline; cleared on
        /// every send, so callers must read it before sending the next command.
        /// </summary>
        public static string strRevData = "";

        #region Git Param
        /// <summary>
        /// Account and password are put into the userinfo part of every http clone and remote URL
        /// built here; vfProcessReadMonitorGit masks the password in logged output.
        /// </summary>
        public static string strAccount = "CloudBuildServer%40company.example";
        public static string strPW = "<GIT_PASSWORD>";
        #endregion

        #region Previously
        /// <summary>
        /// Main form supplying logging, UI text updates, SVN helpers and mail; set once by the
        /// constructor.
        /// </summary>
        m_fmServer mainFm = null;
        /// <summary>
        /// Build settings read from the info ini by vfSetSVNInfo; later steps take product naming,
        /// IC type and upload type from it, so it must be filled first.
        /// </summary>
        stuSVNInfo svnInfo = default(stuSVNInfo);
        // search from ini
        public string strFWVersion = "";       // FW new version from server
        /// <summary>
        /// In the git flow this is the 40-character commit hash read after checkout; in the older
        /// flow it is the SVN revision of the template path.
        /// </summary>
        public string strFWRevision = "";       // FW commit ID from local 
        public string strGitFWBranchName = "";  // FW Git Branch Name

        /// <summary>
        /// Last SVN revision stored in the revision ini; vbUpdateSVNFW updates the checkout only
        /// when the newest log revision differs from it.
        /// </summary>
        public string strFWRevisionCheck = "";     // FWR check for SVN update
        /// <summary>
        /// Root of the code being built; the constructor points it at the SVN release template,
        /// vbBuildFWGit at a fresh git clone.
        /// </summary>
        public string strBaseCodePath = "";         // code 
        public string strFWCoreVersion = "";        // para_version.h FW_VER_CORE

        /// <summary>
        /// Set only when the base code is not the official release, to the URL it actually comes
        /// from.
        /// </summary>
        public string strCurrentFWCodeSVNPath = "";         // array SVN  path
        public string strBaseCodeName = "\\Automobile";     // work code folder name 
        public string strReleaseCodeStartName = "\\Official_Automobile_Release_v";  //template code folder name 

        /// <summary>
        /// Local parent of the SVN working copies made by boSetSVNCommit; mail and Excel paths swap
        /// this prefix for the server target path.
        /// </summary>
        public string strLocalFWPath = Application.StartupPath + "\\AutomobileFW";  // array local path
        public string strCodeFolderName = "\\Automobile_Release";                   // template code name


        /// <summary>
        /// Read once when the instance is built; vfGetSVNInfo treats the checkout as official when
        /// its URL contains this path.
        /// </summary>
        private readonly string strOfficialFWCodePath = Global.Tool.IniReadValue("SVN Path", "AutomobileOfficialFWCodePath", "https://svn01.example/svn/SA-S/trunk/Automobile_Series/Official_Automobile_Release", 256, m_fmServer.strIniDefaultPath); //svn server main code official path

        //setting
        public bool boOfficialFWCode = true;        // is use offical code ? 
        #endregion

        #region Git CloudBuild Codebase
        /// <summary>
        /// GitLab REST client shared by all instances, aimed at the v4 API of strGitLabHost over
        /// plain http; a result of "-1" from its lookups is treated here as not found.
        /// </summary>
        public static GitLabApi gitLabApi = new GitLabApi("<GITLAB_TOKEN>", "http://" + m_fmServer.strGitLabHost + "/api/v4/");

        /// <summary>
        /// Project, pipeline and ProductBuild job ids of the build being followed;
        /// vbPollingGitResult fills the first two, vbGitAddInfo and vbPushGitBuildCode the third,
        /// and vbBuildFWGit resets it at its start.
        /// </summary>
        public static stuGitHttpInfo gitHttpInfo = default(stuGitHttpInfo);

        public struct stuGitHttpInfo
        {
            public string strProjectID;
            public string strPapilinesID;
            public string strPBJobID;
        }
        #endregion

        #region Git
        /// <summary>
        /// Id of the last shell started by vfProcessInit; vfKillOccupyProcess ends only a cmd
        /// process with this id.
        /// </summary>
        public int inPocessID = -1;
        /// <summary>
        /// Standing clone used by vfCloneGitFW, vbUpdateGitFW and vfGetGitFWCoreVersion.
        /// </summary>
        private string strGitFWCheckPath = Application.StartupPath + @"\GitFW\Automoblie"; //Auto base GitPath
        /// <summary>
        /// Parent of the per-build clones; vbCloneGitFWCode deletes it whole before each clone, so
        /// only the newest build folder survives.
        /// </summary>
        private string strProjBasePath = Application.StartupPath + @"\GitFW\AM\";
        /// <summary>
        /// Download and extract folder for pipeline artifacts, emptied before each download.
        /// </summary>
        private string strArtifactsBasePath = Application.StartupPath + @"\GitFW\AF\";

        /// <summary>
        /// Repository cloned by vbCloneGitFWCode; while it equals strReleaseFWURL and tags are
        /// used, vfGetGitFWInfo reports the code as official.
        /// </summary>
        private string strFWURL = m_fmServer.strGitLabHost + @"/fw_owner/IC_6600A.git";
        /// <summary>
        /// boUseTags chooses tags over remote branches in vsGetFWMaxVerName; boOnlyUseGitBuildCode
        /// marks a build that reuses the sub-server build project instead of creating a named one,
        /// and vfSetSVNInfo sets it for test uploads.
        /// </summary>
        private bool boUseTags = true; private bool boOnlyUseGitBuildCode = true; //SelfBuild
        private readonly string strReleaseFWURL = m_fmServer.strGitLabHost + @"/fw_owner/IC_6600A.git";

        #endregion

        /// <summary>
        /// Shell of the current command session, null when none is open; vbProcessQuerySend returns
        /// false while it is null.
        /// </summary>
        public Process process = null;
        /// <summary>
        /// Handlers kept so vfProcessClose can detach them.
        /// </summary>
        DataReceivedEventHandler OutDataReceivedEventHandlerbuf;
        DataReceivedEventHandler ErrDataReceivedEventHandlerbuf;
        /// <summary>
        /// Example: with AutomobileFWVersion 1.2 the base path becomes the SVN folder plus
        /// \Automobile\Official_Automobile_Release_v1.2; when the key is missing the version stays
        /// empty and the path ends in _v.
        /// </summary>
        public Automobile(m_fmServer mainFm)
        {
            this.mainFm = mainFm;
            strCodeFolderName = "\\Trunk";
            strFWVersion = Global.Tool.IniReadValue("Server Parameter", "AutomobileFWVersion", "", 256, m_fmServer.strIniDefaultPath);    //AP Setting : FW release version
            strBaseCodePath = m_fmServer.strSVNFolderPath + strBaseCodeName + strReleaseCodeStartName + strFWVersion;
        }
        /// <summary>
        /// Decides whether the local \Automobile working copy comes from the official release path
        /// by asking SVN for the checkout's URL; any failure is only logged and leaves
        /// boOfficialFWCode as it was. boInit is not read.
        /// </summary>
        public void vfGetSVNInfo(bool boInit = false)
        {
            string strWorkPath = m_fmServer.strSVNFolderPath + strBaseCodeName;
            m_fmServer.vfPrintLog("Get BaseCode SVNInfo Path=" + strWorkPath);
            AutoLoginSvnClient client = new AutoLoginSvnClient("", "");

            try
            {
                // Defaults to "0" when the revision ini has no entry, so the next vbUpdateSVNFW
                // sees a different revision and updates.
                strFWRevisionCheck = Global.Tool.IniReadValue("SVN", "AutomobileSVNRevision", "0", 1024, m_fmServer.strSVNVersionNIPath);     //check last SVN revision
                vfPrintLog("BaseCode SVNCurrentRevision=" + strFWRevisionCheck);

                // Asks SVN for the repository URL the local working copy was checked out from.
                string strWorkingCopyFromPath = client.GetUriFromWorkingCopy(strWorkPath).ToString();
                strWorkingCopyFromPath = strWorkingCopyFromPath.Replace("192.168.1.248", "svn01.example");
                vfPrintLog("Code Path:" + strWorkPath);
                vfPrintLog("Working Path:" + strWorkingCopyFromPath);
                string strOfficialPath = strOfficialFWCodePath;
                // Both sides are lowered first, so a URL differing only in case still counts as
                // official.
                if (!strWorkingCopyFromPath.ToLower().Contains(strOfficialPath.ToLower()))
                {
                    boOfficialFWCode = false;
                    strCurrentFWCodeSVNPath = strWorkingCopyFromPath;
                }
                else
                {
                    boOfficialFWCode = true;       //default code is release code =true
                }
            }
            catch (Exception exp)
            {
                vfPrintLog("Get BaseCode SVNInfo EX\n Path=" + strWorkPath + "\n" + exp.ToString());
            }
            vfPrintLog("Get BaseCode SVNInfo OK , SVN Revision =" + strFWRevisionCheck);
        }
        /// <summary>
        /// Reads the core version from para_version.h under the current template base path;
        /// strBaseCodePath must have been set by the constructor or vbBuildFW.
        /// </summary>
        public void vfGetFWCoreVersion()
        {
            strFWCoreVersion = mainFm.vsGetFWCoreVersion(strBaseCodePath + strCodeFolderName + "\\TDDI\\FW\\Product\\common\\para_version.h", false, false);
        }
        /// <summary>
        /// Updates the SVN base code only when its newest log revision differs from the stored one,
        /// then refreshes the IC table, the newest release version and the stored revision. An
        /// unchanged revision returns true without doing anything; false comes only from an
        /// exception.
        /// </summary>
        public bool vbUpdateSVNFW()
        {
            bool boResult = true;

            try
            {
                string strFWCheckPath = m_fmServer.strSVNFolderPath + strBaseCodeName; //svn path ,not DOS

                AutoLoginSvnClient client = new AutoLoginSvnClient("", "");
                Collection<SharpSvn.SvnLogEventArgs> logs;
                client.GetLog(strFWCheckPath, out logs);

                // Taken from the first log entry as text, so the comparison below is a string
                // comparison.
                string strCheckRevision = logs[0].Revision.ToString();
                vfPrintLog("CheckOutPath = " + strFWCheckPath);
                vfPrintLog(string.Format("FWR_Old:{0}, FWR_New:{1}", strFWRevisionCheck, strCheckRevision));
                if (strFWRevisionCheck != strCheckRevision) //公司網路環境特殊，有時會出現IP重複的問題，導致SVN Update抓到的FW版本號為0，故做此判斷
                {
                    mainFm.vfSVNUpdate(strFWCheckPath);
                    mainFm.vfGenICFWTable();  //客戶信息導致锁定FW版本時需要刷新  

                    if (!mainFm.boSubServer) //SubServory 不修改FWver,直接用
                    {
                        // Length handed to vsGetMaxVersionCodePath when it picks the newest
                        // release folder.
                        int inSearchLength = 3; //OLED of 5  ,]LCD of 3 
                        //Check Newest FW Version and FWCoreVesion from SVN
                        strFWVersion = mainFm.vsGetMaxVersionCodePath(strFWCheckPath, inSearchLength);
                        // Written back so the next instance's constructor starts from this
                        // version.
                        Global.Tool.IniWriteValue("Server Parameter", "AutomobileFWVersion", strFWVersion, m_fmServer.strIniDefaultPath);
                        strFWCoreVersion = mainFm.vsGetFWCoreVersion(strFWCheckPath + strReleaseCodeStartName + strFWVersion + strCodeFolderName + "\\TDDI\\FW\\Product\\common\\para_version.h", false,false);
                        vfPrintLog(string.Format("SVN Update New FWCoreVersion:{0}", strFWCoreVersion));
                    }
                    // Any value other than "ON" marks the code as not official.
                    if (mainFm.strOfficialRelease != "ON") //AutobuildMode is SelfBuild=OFF
                    {
                        boOfficialFWCode = false;       //default code is release code =true
                    }
                    // Read from the updated path rather than reusing strCheckRevision, and stored
                    // so the next call compares against it.
                    strFWRevisionCheck = mainFm.vsGetPathRevision(strFWCheckPath);
                    Global.Tool.IniWriteValue("SVN", "AutomobileSVNRevision", strFWRevisionCheck, m_fmServer.strSVNVersionNIPath);  //update last SVN revision
                }
            }
            catch (Exception e)
            {
                vfPrintLog("UpdateSVNFW Exception : " + e.ToString());
                boResult = false;
            }
            return boResult;
        }
        /// <summary>
        /// Splits strGitFWCheckPath into parent and folder name so the clone lands on that path;
        /// because vbCloneGitFWCode deletes its base path first, the whole GitFW parent goes,
        /// including the AM clones and AF artifacts kept there.
        /// </summary>
        public void vfCloneGitFW()
        {
            vbCloneGitFWCode(Path.GetDirectoryName(strGitFWCheckPath), Path.GetFileName(strGitFWCheckPath));
        }
        /// <summary>
        /// Brings the standing clone to the newest release tag and shows its core version; each
        /// command waits at most about 20 seconds and none is checked, so it always returns true.
        /// </summary>
        public bool vbUpdateGitFW()
        {
            vfProcessInit(new DataReceivedEventHandler(vfProcessReadMonitorGit), new DataReceivedEventHandler(vfProcessReadMonitorGit));

            //--po AP fetch code
            string strSend = "cd " + strGitFWCheckPath;
            vbProcessQuerySend(strSend, 200);

            //taginfo
            strSend = "git tag --list";
            vbProcessQuerySend(strSend, 200);
            // Copied right after the list command, before the next send clears strRevData.
            string strTaginfo = strRevData;
            //del tag
            strSend = "git tag -d " + strTaginfo.Replace("\n"," ");
            vbProcessQuerySend(strSend, 200);

            //prone , pull
            strSend = "git fetch --prune";
            vbProcessQuerySend(strSend, 200);
            strSend = "git pull";
            vbProcessQuerySend(strSend, 200);
                      
            //pull tag
            string strMaxTag = vsGetFWMaxVerName();
            strSend = "git checkout " + strMaxTag;
            vbProcessQuerySend(strSend, 200);
            strSend = "git pull";
            vbProcessQuerySend(strSend, 200);
            strSend = "git rev-parse HEAD";
            // The hash lands in strRevData but is not stored here.
            vbProcessQuerySend(strSend, 200);


            strFWCoreVersion = mainFm.vsGetFWCoreVersion(strGitFWCheckPath + strCodeFolderName + "\\TDDI\\FW\\Product\\common\\para_version.h", false, false);
             mainFm.vfUpdateTextAssign("汽车:" + strFWCoreVersion, mainFm.m_lbFWVersion_AM, true);

           vfProcessClose();
          
            return true; 
        }
        /// <summary>
        /// Reads the core version from the standing clone and shows it on the automobile label,
        /// without fetching.
        /// </summary>
        public void vfGetGitFWCoreVersion()
        { 
            strFWCoreVersion = mainFm.vsGetFWCoreVersion(strGitFWCheckPath + strCodeFolderName + "\\TDDI\\FW\\Product\\common\\para_version.h", false ,false);
            mainFm.vfUpdateTextAssign("汽车:" + strFWCoreVersion, mainFm.m_lbFWVersion_AM, true);
        }
        /// <summary>
        /// Reports the code as official only when the clone URL is the release URL and tags are in
        /// use; otherwise records the clone URL as the current code path.
        /// </summary>
        public void vfGetGitFWInfo()
        {
            if (strFWURL != strReleaseFWURL || !boUseTags)     //default code is release code =true
            {
                boOfficialFWCode = false;
                strCurrentFWCodeSVNPath = strFWURL;
            }
            else
            {
                boOfficialFWCode = true;
            } 
        }

        /// <summary>
        /// Creates strNewFolder with an empty .gitkeep, then does the same for each parent,
        /// stopping once the parent equals the full form of strBaseFolder; git keeps no empty
        /// folders, so every new level reaches the commit. Example: base ...\Git\Automobile and new
        /// ...\Git\Automobile\Product\GF get .gitkeep in GF and Product, not in Automobile. The
        /// walk ends only for a folder below the base.
        /// </summary>
        private void vfCreatFolderHaveGitKeep(string strBaseFolder, string strNewFolder)
        {
            string strNewGitKeep = Path.Combine(strNewFolder, ".gitkeep");
            if (!Directory.Exists(strNewFolder))
            {
                Directory.CreateDirectory(strNewFolder);
            }
            if (!File.Exists(strNewGitKeep))
            {
                File.Create(strNewGitKeep).Close();
            }
            if (Path.GetDirectoryName(strNewFolder) != Path.GetFullPath(strBaseFolder)) // both in the system's separators
            {
                vfCreatFolderHaveGitKeep(strBaseFolder, Path.GetDirectoryName(strNewFolder)); //recursion
            }
        }
        /// <summary>
        /// Adds, deletes or renames one entry in the project list repository: recreates a local
        /// clone, edits the folder tree that mirrors SVN paths, then stages the top-level folders,
        /// commits and pushes. The result reflects only the clone and the push.
        /// </summary>
        public bool vbUpdateGitMainProjectFunc(string strBaseName, string strSVNTree, string strProjectGitURL, m_fmServer.ProjSetMode setMode)
        {
            bool boResult = true;

            vfProcessInit(new DataReceivedEventHandler(vfProcessReadMonitorGit), new DataReceivedEventHandler(vfProcessReadMonitorGit));

            //--po clone code
            string strURL = m_fmServer.strGitLabHost + "/cloudbuild_debug/cloudbuildproject_debug.git";
            string strProjectPath = Application.StartupPath + "\\GitProject";
            string strCloneFolderName = "Git";
            if (Directory.Exists(strProjectPath))
            {
                // Removed every time so the clone starts in an empty folder.
                Global.Tool.DeleteDirectory(strProjectPath);
            }
            Directory.CreateDirectory(strProjectPath);

            string strSend = "cd " + strProjectPath;
            vbProcessQuerySend(strSend, 200);
            strSend = string.Format("git clone \"http://{0}:{1}@{2}\" \"{3}\"", strAccount, strPW, strURL, strCloneFolderName);
            // Waits up to about 300 seconds for the clone.
            boResult &= vbProcessQuerySend(strSend, 3000);
            if (boResult)
            {
                strSend = "cd " + strCloneFolderName;
                vbProcessQuerySend(strSend, 200);
                string[] strList = strSVNTree.Split('/');
                string[] res = strList.Where(s => !string.IsNullOrEmpty(s)).ToArray();
                // The entry name is the last non-empty segment of the SVN tree, e.g. NAME for
                // /Product/GF/6P5/NAME; a tree with no segments makes this index -1 and throw.
                string strName = res[res.Length - 1];

                if (setMode == m_fmServer.ProjSetMode.ADD)
                {
                    // Slashes in the tree become folder levels under strBaseName, e.g. Automobile
                    // plus /Product/GF/6P5/NAME gives Git\Automobile\Product\GF\6P5\NAME.
                    string strNewGitPath = strProjectPath + "\\" + strCloneFolderName + "\\" + strBaseName + strSVNTree.Replace("/", "\\");
                    vfCreatFolderHaveGitKeep(strProjectPath + "\\" + strCloneFolderName + "\\" + strBaseName, strNewGitPath);

                    string strAddInfo = string.Format("[点击访问项目: {0}]({1})", strName, strProjectGitURL);
                    // The README holds a markdown link from the entry name to the project URL,
                    // written as UTF-16.
                    File.WriteAllText(Path.Combine(strNewGitPath, "README.md"), strAddInfo, Encoding.Unicode);
                }
                else
                {
                    // Searches the whole local clone by folder name and acts on the first match
                    // only.
                    List<string> getDirList = mainFm.DirSearch(strProjectPath, strName);
                    if (getDirList.Count > 0)
                    {
                        if (setMode == m_fmServer.ProjSetMode.DELETE)
                        {
                            Global.Tool.DeleteDirectory(getDirList[0]);
                        }
                        else if (setMode == m_fmServer.ProjSetMode.RENAME)
                        {
                            string[] strGetList = strProjectGitURL.Split('/');
                            string[] gettedNameStr = strGetList.Where(s => !string.IsNullOrEmpty(s)).ToArray();
                            string strGetName = gettedNameStr[gettedNameStr.Length - 1]; ;
                            // Drops the first two characters of the last URL segment; with the Z_
                            // prefix vbBuildFWGit gives project names, a link ending in Z_ABC
                            // yields ABC.
                            strGetName = strGetName.Substring(2);  //remove IC
                            string strMDInfo = string.Format("[点击访问项目: {0}]({1})", strGetName, strProjectGitURL);
                            File.WriteAllText(Path.Combine(getDirList[0], "README.md"), strMDInfo, Encoding.Unicode);
                            // Every occurrence of the old name in the full path is replaced; the
                            // README is written before the move so it travels with the folder.
                            Directory.Move(getDirList[0], getDirList[0].Replace(strName, strGetName));//重命名文件夹
                        }
                    }
                }

                //AP 新增就直接上傳New

                string[] strGitFWfolders = Directory.GetDirectories(strProjectPath + "\\" + strCloneFolderName);
                strSend = "git add -f ";
                for (int i = 0; i < strGitFWfolders.Length; i++)
                {
                    strSend += Path.GetFileName(strGitFWfolders[i]) + " ";
                }
                vbProcessQuerySend(strSend, 3000);

                // The entry name passes through vsQuotedPart before going inside the second -m
                // text.
                strSend = "git commit -m \"[main] by CloudBuildServer  \" -m \"1.     Update Project : " + vsQuotedPart(strName) + "\"";
                vbProcessQuerySend(strSend, 3000);
                //AP pass token
                strSend = "git push -u origin main";
                // Only the push result joins the clone result in the return value.
                boResult &= vbProcessQuerySend(strSend, 3000);
            }
            vfProcessClose();
            return boResult;
        }
        /// <summary>
        /// Runs the git-based build: downloads the request data, prepares a product copy of a fresh
        /// git clone, commits the SVN folder, pushes a new GitLab project and waits for its
        /// pipeline. Once the project is created, vfGitFinish reports pass or fail and the method
        /// returns true; false comes only from failures before that, with the reason logged and put
        /// in strFailMailBody.
        /// </summary>
        public bool vbBuildFWGit(bool boDownloadFromFTP, ref string strFailMailBody)
        {
            mainFm.vfUpdateTextAssign("", mainFm.m_rtbCommand, true);
            mainFm.vfUpdateTextAppend("Build FW Flow Start\n", mainFm.m_rtbLog, true);
            bool boResult = false;
            string strErrorCode = "";
            m_fmServer.strErrorMessagePath = "";
            // Reset here and possibly set again by vfSetSVNInfo for test uploads, so each build
            // decides afresh.
            boOnlyUseGitBuildCode = false;
            boStopShowFlag = false;

            gitHttpInfo = default(stuGitHttpInfo);

            //DownLoad Excel&IniInfo in SVN server
            if (!mainFm.vbDownloadFTPData(boDownloadFromFTP, ref strFailMailBody))
            {
                strErrorCode = "DownloadFTPData Fail";
            }
            else
            {
                // Fills svnInfo and may switch the build to the sub-server project, so it must
                // come before the tree and name checks below.
                vfSetSVNInfo();
             

                // Backslashes become slashes and spaces dashes, so the tree fits URLs and GitLab
                // project names.
                string strSVNTree = vsGetSVNTree(true).Replace("\\", "/").Replace(" ", "-"); //sapce to -

                //git not example to main time 
                string[] strList = strSVNTree.Split('/');
                string[] res = strList.Where(s => !string.IsNullOrEmpty(s)).ToArray();
                string strProjectName = res[res.Length - 1];
                // Example: a tree /Product/GF/6P5/IC1_GF_6P5 gives the project
                // CloudBuild_Debug/Z_IC1_GF_6P5.
                string strProjectAllName = "CloudBuild_Debug/Z_" + strProjectName;

                //check GitBaseCode is Exsit Project 
                if (!boOnlyUseGitBuildCode)
                {
                    // A named build refuses to run when a project with the same name exists;
                    // builds reusing the sub-server project skip the check.
                    string strProjectID = gitLabApi.GetProjectId(strProjectAllName);
                    if (strProjectID != "-1")
                    {
                        strErrorCode = "Git上已存在此项目";
                        goto EndBuild;
                    }
                }

                //Git Clone Project
                Random rmd = new Random();
                // Random.Next excludes the upper bound, so the folder name is a number from 90000
                // to 99998.
                string strCloneFolderName = rmd.Next(90000, 99999).ToString(); 
                strBaseCodePath = strProjBasePath + strCloneFolderName;

                mainFm.vfUpdateTextAppend("Clone GitBaseCode To " + strBaseCodePath + "\n", mainFm.m_rtbLog, true);
                // vbCloneGitFWCode recreates strProjBasePath first, so the clone of any earlier
                // build is removed.
                if (!vbCloneGitFWCode(strProjBasePath, strCloneFolderName))
                {
                    strErrorCode = "Clone Git FW Code Fail";
                }
                else
                {

                    //下SVN TEMPLATE 修改INI 之後傳GIT
                    string strWorkFolder = strBaseCodePath + strCodeFolderName;  //ap work folder
                    string strProductPath = "";   //front: \\Product\\... -  back
                    string strProductSelDef = ""; //PRODUCT_CBQ61_A1AB_TIANMA_P0P43B_T8_GLASS

                    //Set Product Folder
                    if (!vbSetProductFolder(strWorkFolder, ref strProductPath, ref strProductSelDef))
                    {
                        strErrorCode = "Set Product Folder Fail";
                        goto EndBuild;
                    }

                    //copy mapping file & gip timing file
                    if (!vbSetProductFiles(strProductPath))
                    {
                        strErrorCode = "Set Product Files Fail";
                        goto EndBuild;
                    }

                    //modify define value in module_config_common.h
                    if (!vbSetDefineValue(strProductPath))
                    {
                       strErrorCode = "Set Define Value Fail";
                        goto EndBuild;
                    }

                    //set special func  
                    if (!vbSetSpecialFunc(strWorkFolder))
                    {
                        strErrorCode = "Set Special Func Fail";
                        goto EndBuild;
                    }

                    //Set product Setting Parament
                    mainFm.vfSetCodeSettingPara(strProductPath, strWorkFolder + "\\TDDI");

                    //modify common_config_h 
                    mainFm.vbModifyAutoBuild(strWorkFolder + "\\TDDI\\FW\\Product\\common\\common_config.h", false, ref strErrorCode);

                    //SVN Upload
                    // FW URL using in subForm.cs, so create first 
                    string strTargetPath = mainFm.strAutomobileSVNTargerPath;
                    string strSVNCodePath = "SW"; //SubFolder "SW" lead jenkin auto build , modfy to /CE/SW 

                    // Kept on the main form as the SVN location of this build; vbPushGitInfo
                    // writes it into ReadMe.txt.
                    mainFm.strCommitPath = strTargetPath + strSVNTree;

                    strFWCoreVersion = mainFm.vsGetFWCoreVersion( strWorkFolder + "\\TDDI\\FW\\Product\\common\\para_version.h", false, false); //set to global now code
                    mainFm.vfUpdateTextAssign("BuildFWVer: " + strFWCoreVersion, mainFm.m_lbFWVersion, true);

                    // The target SVN folder with its SW subfolder is created before the git
                    // project is pushed; vbSetYml passes the same paths into the pipeline
                    // variables.
                    if (!mainFm.boCommitFolder(strTargetPath, strSVNTree + "/" + strSVNCodePath))
                    {
                        strErrorCode = "Commit Folder Fail";
                        goto EndBuild;
                    }

                    //modify .project name  
                    vfModifyAndsProjName(strBaseCodePath + @"\Trunk\TDDI\.project", strProjectName);

                    //Scipt Modify  
                    vfCreateScipt(strBaseCodePath + @"\Trunk\Tool\QTServer\Script\ProductBuild\ProductBuild.scp", strProductSelDef);

                    // The saved commit log is later folded into ReadMe.txt and removed from the
                    // repository by vbPushGitInfo.
                    vfCreateSVNLog(strBaseCodePath + @"\SVNCommit_Log.txt");

                    //Git Create Project
                    if (vbSetYml(strBaseCodePath + "\\.gitlab-ci.yml", strTargetPath + strSVNTree, strSVNCodePath, strProjectName, ref strErrorCode))
                    {
                        if (boOnlyUseGitBuildCode)
                        {
                            // Builds reusing the sub-server project take its configured name,
                            // which must contain CloudBuildServer/; the old project is deleted so
                            // a fresh one with that name can be pushed.
                            strProjectAllName = m_fmServer.strSubGitBuildCodeProjectName;
                            if (!strProjectAllName.Contains("CloudBuildServer/") || !vbDelGitProject(strProjectAllName))
                            {
                                strErrorCode = "Clear Git Build Project Fail";
                                goto EndBuild;
                            }
                        }
                        mainFm.vfUpdateTextAppend("CreateGitProject :  " + strProjectAllName + "\n", mainFm.m_rtbLog, true);

                        // Its outcome is not checked here; the polling below fails when the
                        // project cannot be found.
                        vfCreateGitProj(strBaseCodePath, strProjectAllName);

                       //wait GIT AutoBuild,
                        boResult = vbPollingGitResult(strProjectAllName, ref strErrorCode, true);

                        //Build PASS Push Info To Git
                        string strHexPath = "";
                        if (boResult)
                        {
                            //SVN Reversion
                            mainFm.strCommitRevision = vsGetSVNRevision(strTargetPath + strSVNTree);
                            // Downloads the artifacts, fills the Info folder and pushes it.
                            boResult &= vbGitAddInfo(strBaseCodePath ,strProjectAllName, boResult, ref strHexPath, ref strErrorCode);
                        }
                        //Build Pass Update Main CloudBuildServer Project List
                        if (boResult && !boOnlyUseGitBuildCode)
                        {
                            // Only named builds are added to the main project list.
                            boResult &= vbUpdateGitProjectLink(strProjectAllName, strSVNTree, ref strErrorCode);
                       }
                        if (!boResult)
                        {
                            // On any failure the SVN folder is removed and the code re-pushed
                            // under a CloudBuildFail name; strProjectAllName then holds that name
                            // for the mail.
                            vbBuildFailMoveCode(strBaseCodePath, strTargetPath, strSVNTree, ref strProjectAllName);
                        }
                        vfGitFinish(boResult, strHexPath, strErrorCode, strProjectAllName);
                        // Set true because vfGitFinish has already mailed the outcome, so EndBuild
                        // adds no second failure message.
                        boResult = true;
                    }
                }
            }   
        // Reached on early failures, where boResult is still false.
        EndBuild:
            if (!boResult)
            {
                mainFm.vfUpdateTextAppend("BuildFW Fail :" + strErrorCode + " \n", mainFm.m_rtbLog, true);

                strFailMailBody = "<p>您透過 Cloud Build Server 建置的 Firmware 失敗 !</p>" +
                                        "<p>Error Message：" + strErrorCode + "</p>";
            }
            return boResult;
        }
        /// <summary>
        /// Cleans up after a failed git build: deletes the SVN project folder, pushes the local
        /// code to a project under CloudBuildFail and deletes the original. Example:
        /// CloudBuild_Debug/Z_ABC becomes CloudBuildFail/CloudBuild_Debug_Fail_ABC. Errors are
        /// gathered into one backup mail, and the ref name is switched to the new path in every
        /// case.
        /// </summary>
        private bool vbBuildFailMoveCode(string strBaseCodePath, string strSVNBase, string strSVNTree, ref string strProjectAllName)
        {
            bool boResult = true;
            string strErrorMsg = "";
            string strNewGitPath = "CloudBuildFail/"+ strProjectAllName.Replace("/Z_", "_Fail_");

            mainFm.vfUpdateTextAppend("BuildFail Delete SVN\n", mainFm.m_rtbLog, true);
            if (!mainFm.vbSVNRemoteDelete(strSVNBase + strSVNTree,  "CloudBuildServer Build Fail Delete Project"))
            {
                strErrorMsg = "Build Fail Del SVN Fail, ";
                boResult = false;
            }
            mainFm.vfUpdateTextAppend("BuildFail Move Git Project\n", mainFm.m_rtbLog, true);
            // The new project is pushed before the old one is deleted, so the code stays on the
            // server throughout; the push result is not checked.
            vfCreateGitProj(strBaseCodePath, strNewGitPath);

            if (!vbDelGitProject(strProjectAllName))
            {
                strErrorMsg += "Build Fail Del GitProject Fail, ";
                boResult = false;
            }

            if (!boResult)
            {
                mainFm.vfUpdateTextAppend("BuildFail Backup Fail NG: " + strErrorMsg + "\n", mainFm.m_rtbLog, true);
                mainFm.vfSendBackUpMail("Cloud Build Fail Backup Error!",
                                        "GitFWCodeURL=" +
                                                    strProjectAllName +
                                                        "    ErrorMsg: " + strErrorMsg, "", m_fmServer.BuildType.CloudBuild);
            }
            else
            {
               mainFm.vfUpdateTextAppend("BuildFail Backup Fail OK\n", mainFm.m_rtbLog, true);
            }
            strProjectAllName = strNewGitPath; //change projectName to new
            return boResult;
        }
        /// <summary>
        /// Returns the revision of the first log entry for the URL as text, or an empty string when
        /// the log cannot be read.
        /// </summary>
        private string vsGetSVNRevision(string strSVNURL)
        {
            string strSvnRevision;
            try
            {
                 AutoLoginSvnClient client = new AutoLoginSvnClient("", "");
                Collection<SharpSvn.SvnLogEventArgs> logs;
                client.GetLog(new Uri(strSVNURL), out logs);
                strSvnRevision = logs[0].Revision.ToString();
            }
            catch (Exception exp)
            {
                vfPrintLog("GetSVNRevision SVNUrl:  " + strSVNURL  + " Exception:  " + exp.ToString());

                strSvnRevision = "";
            }

            return strSvnRevision;
        }
        /// <summary>
        /// Adds the project link to the main project list under Automobile through the main form; a
        /// failure sets a fixed message.
        /// </summary>
        private bool vbUpdateGitProjectLink(string strProjectAllName, string strTree, ref string strErrorMsg)
        {
            bool boResult = false;
            mainFm.vfUpdateTextAppend("Main Server Update Git Project Link\n", mainFm.m_rtbLog, true);

            string strLink = string.Format("http://{0}/{1}", m_fmServer.strGitLabHost, strProjectAllName);

            if (mainFm.vbUpdateGitMainProject("Automobile", strTree, strLink, m_fmServer.ProjSetMode.ADD))
            {
                boResult = true;
            }
            else
            {
                boResult = false;
                strErrorMsg = "Update Git Project Link Fail!";
            }
            return boResult;
        }

        /// <summary>
        /// Finds the project, records its id and latest pipeline id in gitHttpInfo, then reads the
        /// status once a second until success, failed or canceled, or about 20 minutes pass. With
        /// boNeedCheckSVN the pipeline must also contain a Sync_to_SVN job. True only for success
        /// with every requested check passing; strErrorMsg holds the last reason set.
        /// </summary>
        public bool vbPollingGitResult(string strProjectAllName, ref string strErrorMsg, bool boNeedCheckSVN = false)
        {
            bool reFlag = false;
            string strProjectId = gitLabApi.GetProjectId(strProjectAllName);
            if (strProjectId != "-1")
            {
                gitHttpInfo.strProjectID = strProjectId;
                gitHttpInfo.strPapilinesID = gitLabApi.GetPipelinesID(strProjectId);

                //check result pass or fail
                bool boCheckFalg = false;
                // Counted in one-second polls; the loop runs at most 1201 times and leaves the
                // counter at -1 when it expires.
                int inTimeout = 1200;
                mainFm.vfUpdateTextAppend(string.Format("Wait Git Server Build Code, Timeout: {0} minutes\n", inTimeout / 60), mainFm.m_rtbLog, true);
                do
                {
                    Thread.Sleep(1000);
                    // Lowercased, so running, pending or any other value keeps the loop waiting.
                    string strStatus = gitLabApi.GetPipelinesStatus(strProjectId).ToLower();
                    if (strStatus == "success")
                    {
                        boCheckFalg = true;
                        reFlag = true;
                    }
                    if (strStatus == "failed" || strStatus == "canceled")
                    {
                        boCheckFalg = true;
                        reFlag = false;
                        strErrorMsg = "Git Pipelines Fail";
                    };
                    if (boCheckFalg)
                    {
                        break;
                    }
                } while (inTimeout-- > 0);

                // When no pipeline existed at the start, the id is read again now that one has
                // finished.
                if (boCheckFalg && gitHttpInfo.strPapilinesID == "-1")
                {
                    gitHttpInfo.strPapilinesID = gitLabApi.GetPipelinesID(strProjectId); //get First pipelines ID afger pass
                }

                //check svn update sucess
                if (boNeedCheckSVN)
                {
                    // Looks the job up by name in the recorded pipeline; its absence counts as a
                    // failed sync.
                    string jobId = gitLabApi.GetJobId(gitHttpInfo.strProjectID, gitHttpInfo.strPapilinesID, "Sync_to_SVN");
                    if (jobId == "-1")
                    {
                        reFlag = false;
                        strErrorMsg = "Git Sycn To SVN Fail";
                    }
                }

                // A counter at zero or below overrides the result and message set above.
                if (inTimeout <= 0)
                {
                    reFlag = false;
                    strErrorMsg = "Check Git Pipelines Timeout";
                }
            }
            else
            {
                strErrorMsg = "Not Exists Git Project";
            }
            return reFlag;
        }
        /// <summary>
        /// Sends the outcome mails and ends the task on the main form; after a pass it waits for a
        /// newer pipeline of the project and checks its SVN sync, alerting a fixed admin list when
        /// that fails. vfSubDone runs in every case as the last step.
        /// </summary>
        private void vfGitFinish(bool boBuildPass, string strHexPath, string strErrorMsg, string strProjectAllName)
        {
            if (boBuildPass)
            {
                vbWriteToExcel(strHexPath);
                mainFm.vfUpdateTextAppend("Send Mail\n", mainFm.m_rtbLog, true);

                string strMailBody = mainFm.vsGetMailBody(strFWCoreVersion);
                string strParaPath = strBaseCodePath + strCodeFolderName + @"\TDDI\FW\Product\common\para_version.h";
                // Appends a notice built from the core and tool versions read from para_version.h
                // under the build's base path.
                strMailBody += mainFm.vsNotice(true, mainFm.vsGetFWCoreVersion(strParaPath, false, false), mainFm.vsGetToolVersion(strParaPath));

                mainFm.vfSendMail(m_fmServer.strMailPath, "Cloud Build Firmware Complete", strMailBody, Path.GetDirectoryName(strHexPath), "", false, false);
            }
            else
            {
                //Send Mail
                string strSubject = "Cloud Build Firmware Fail";

                // The failure mail includes the Git URL of the project, which after
                // vbBuildFailMoveCode is the CloudBuildFail copy.
                string strMailBody = "<p>Hi " + mainFm.strUserName + "!</p>" +
                                    "<p>您透過 Cloud Build Server 建置的 Firmware 失敗 !</p>" +
                                        "<p>Firmware 相關資訊如下：</p>" +
                                        "<p>Error Message：" + strErrorMsg + "</p>" +
                                        "<p>Git URL：http://" + m_fmServer.strGitLabHost + "/" + strProjectAllName + ".git</p>";

                mainFm.vfSendMail(m_fmServer.strMailPath, strSubject, strMailBody, "", m_fmServer.strErrorMessagePath, false, false);
                // The same failure text also goes to the backup recipients.
                mainFm.vfSendBackUpMail(strSubject, strMailBody, "", m_fmServer.BuildType.CloudBuild);
            }
            mainFm.vfUpdateTextAppend("Build FW Flow Finish : " + (boBuildPass ? "Success\n\n" : "Fail\n\n"), mainFm.m_rtbLog, true);
            mainFm.vfEndOfTask(boBuildPass, false);

            if (boBuildPass)
            {
                // Waits up to about 12 seconds, in 100 ms steps, for the project's latest pipeline
                // id to differ from the recorded one.
                int inTimeout = 120;
                string fistPipID;
                do
                {
                    Thread.Sleep(100);
                    fistPipID = gitLabApi.GetPipelinesID(gitHttpInfo.strProjectID);
                    if (fistPipID != gitHttpInfo.strPapilinesID)
                    {
                        break;
                    }
                } while (inTimeout-- > 0);
                // Reuses the polling with the SVN check; strErrorMsg is a local copy here, so its
                // message only affects the alert below.
                bool boResult = vbPollingGitResult(strProjectAllName, ref strErrorMsg, true);
                if (!boResult)
                {
                    string strTitle = "Cloud Build Sync Info to SVN Fail";
                    string strBody = "<p>Git Papilines Fail ! PapilinesID : " + gitHttpInfo.strPapilinesID + "</p>" +
                                        "<p>Git URL：http://" + m_fmServer.strGitLabHost + "/" + strProjectAllName + ".git</p>";

                    //not Send Owner
                    List<string> lsAdd = new List<string>();
                    lsAdd.Add("build.admin1@company.example");
                    lsAdd.Add("build.admin2@company.example");
                    lsAdd.Add("build.admin3@company.example");
                    lsAdd.Add("build.admin4@company.example");
                    mainFm.vfSendBackUpMail(strTitle, strBody, "", m_fmServer.BuildType.CloudBuild, lsAdd);
                }
            }
            mainFm.vfSubDone();
        }
        /// <summary>
        /// After a passing pipeline, downloads the ProductBuild job's artifacts, finds the hex,
        /// copies hex and side files into Info through vbSetInfoFiles and pushes them with
        /// vbPushGitInfo. A missing hex still pushes but returns false; any exception returns false
        /// with a generic message.
        /// </summary>
        private bool vbGitAddInfo(string strResultPath, string strProjectAllName, bool boBuildPass, ref string strHexPath, ref string strErrorMsg)
        {
            bool reFlag = true;
            string strOutputFolderPath = strResultPath;
            List<string> lsNoToGitFiles = new List<string>();

            try
            {
                if (boBuildPass)
                {

                    // The job is found by name in the pipeline recorded by vbPollingGitResult,
                    // which must have run first.
                    gitHttpInfo.strPBJobID = gitLabApi.GetJobId(gitHttpInfo.strProjectID, gitHttpInfo.strPapilinesID, "ProductBuild");
                    Global.Tool.DeleteDirectory(strArtifactsBasePath);
                    Directory.CreateDirectory(strArtifactsBasePath);
                    string strJobID = string.Format("projects/{0}/jobs/{1}/artifacts", gitHttpInfo.strProjectID, gitHttpInfo.strPBJobID);
                    string strZipFolder = strArtifactsBasePath + "PBR";
                    string strDownLoadPath = strZipFolder + ".zip";

                    // The download result is not checked here.
                    gitLabApi.vbDownloadFile(strJobID, strDownLoadPath);
                    Global.Tool.DeleteDirectory(strZipFolder);

                    Global.Tool.ExtractZip(strZipFolder, strDownLoadPath);

                    //find Hex path
                    string[] strHexFiles = Directory.GetFiles(strZipFolder, "*.hex", SearchOption.AllDirectories);
                    if (strHexFiles != null && strHexFiles.Length > 0)
                    {
                        // Without any hex the output folder stays the code base path.
                        strOutputFolderPath = Path.GetDirectoryName(strHexFiles[0]);
                    }

                    string[] strHexPaths = Directory.GetFiles(strOutputFolderPath);
                    for (int i = 0; i < strHexPaths.Length; i++)
                    {
                        vfPrintLog("Have File:  " + strHexPaths[i] + "\n");
                        // Matches names with an underscore and digits before hex, such as
                        // FW_12.hex, or any name containing HEX in capitals; the dots match any
                        // character. The first matching file returned wins.
                        Match M = Regex.Match(strHexPaths[i], @"_(\d+).hex|.HEX");
                        if (M.Success)
                        {
                            strHexPath = strHexPaths[i];
                            break;
                        }
                    }
                }
                // Only a pass with an existing hex counts as real; the Excel id is fetched before
                // vbSetInfoFiles prefixes the hex name with mainFm.strProjectID.
                bool boRealPass = false;
                if (boBuildPass && File.Exists(strHexPath))
                {
                    mainFm.vfUpdateTextAppend("Get Excel ID\n\n", mainFm.m_rtbLog, true);
                    mainFm.vbGetExcelIDFromServer(svnInfo.SVNType.ToString());
                    boRealPass = true;
                }
                if (!vbSetInfoFiles(strOutputFolderPath, boRealPass, ref strHexPath))
                {
                    strErrorMsg = "Set Info Files Fail!";
                    return false;
                }
                if (boBuildPass)
                {
                    if (!File.Exists(strHexPath))
                    {
                        strErrorMsg = "Hex Not Exist!\n";
                        mainFm.vfUpdateTextAppend(strErrorMsg, mainFm.m_rtbLog, true);
                        reFlag = false;
                    }
                }

                // lsNoToGitFiles is empty here, so every root file is staged.
                if (!vbPushGitInfo(lsNoToGitFiles, strProjectAllName))
                {
                    strErrorMsg += "Push Info To Git Fail!";
                    return false;
                }
            }
            catch (Exception s)
            {
                vfPrintLog(s.ToString());
                strErrorMsg = "Update Info To Git Fail!";
                mainFm.vfUpdateTextAppend(strErrorMsg + "\n\n", mainFm.m_rtbLog, true);
                return false;
            }
            return reFlag;
        }
        /// <summary>
        /// Writes an internet shortcut file holding the given URL, replacing any existing file.
        /// </summary>
        public void vfWriterURL(string strFile,string strURL)
        {
            StreamWriter streamWriter = new StreamWriter(strFile, false);
            streamWriter.WriteLine("[InternetShortcut]");
            streamWriter.WriteLine("URL= " + strURL);
            streamWriter.Flush();
            streamWriter.Close();
        }
        /// <summary>
        /// Builds ReadMe.txt from the release note, the saved SVN commit log and the SVN path, adds
        /// the project shortcut for named builds, then stages the root files and Info, commits and
        /// pushes. No command result is checked and it always returns true.
        /// </summary>
        private bool vbPushGitInfo(List<string> lsNoToGitFiles,string strProjectAllName)
        {
            vfProcessInit(new DataReceivedEventHandler(vfProcessReadMonitorGit), new DataReceivedEventHandler(vfProcessReadMonitorGit));
            string strSend = "cd " + strBaseCodePath;
            vbProcessQuerySend(strSend, 200);

            string strReadFinalStr = "";
            if (File.Exists(m_fmServer.strReadMePath))
            {
                strReadFinalStr = File.ReadAllText(m_fmServer.strReadMePath) + "\n\n";
            }
            if (File.Exists(strBaseCodePath + @"\SVNCommit_Log.txt"))
            {
                strReadFinalStr += File.ReadAllText(strBaseCodePath + @"\SVNCommit_Log.txt") + "\n";
                // The log file leaves disk and index, since its text now lives in ReadMe.txt.
                strSend = "rm SVNCommit_Log.txt";
                vbProcessQuerySend(strSend, 3000);

                strSend = "git rm SVNCommit_Log.txt";
                vbProcessQuerySend(strSend, 3000);
            }
            //輸出SVN 路徑 - 本機路徑
            strReadFinalStr += "SVNPath:" + mainFm.strCommitPath;
            // Written as UTF-16, overwriting any earlier ReadMe.txt.
            File.WriteAllText(strBaseCodePath + @"\ReadMe.txt", strReadFinalStr, Encoding.Unicode);

            if (!boOnlyUseGitBuildCode)
            {
                vfWriterURL(@strBaseCodePath + "\\ProjectGitURL.url", string.Format(@"http://{0}/{1}", m_fmServer.strGitLabHost, strProjectAllName));
            }

            string[] strPathList = new string[] { "Info" };
            // Only root files plus Info are staged; the other folders went in with the first
            // commit from vfCreateGitProj.
            List<string> folderFileList = Directory.GetFiles(strBaseCodePath).ToList();
            folderFileList.AddRange(strPathList);
            strSend = "git add -f ";

            for (int i = 0; i < folderFileList.Count; i++)
            {
                // Compared against full file paths, while Info is a bare name.
                if (!lsNoToGitFiles.Contains(folderFileList[i]))
                {
                    strSend += Path.GetFileName(folderFileList[i]) + " ";
                }
            }
            // Each of these commands may wait up to about 50 minutes.
            vbProcessQuerySend(strSend, 30000);
            strSend = "git commit -m \"[main] by CloudBuildServer   \" -m \"1.      CloudBuild Add Info\"";
            vbProcessQuerySend(strSend, 30000);

            strSend = "git push -u origin main";
            vbProcessQuerySend(strSend, 30000);
            vfProcessClose();
            return true;
        }
        /// <summary>
        /// Collects source-to-destination pairs under the base code's Info folder, then copies them
        /// with overwrite, creating folders as needed. A real pass renames the hex with the project
        /// id, adds objdump.txt and afterwards writes a .bin copy, an IXBENIX conversion and, for
        /// named builds, a release note workbook beside it; otherwise a .gitkeep keeps Info\Hex
        /// present. A source listed twice makes Dictionary.Add throw.
        /// </summary>
        private bool vbSetInfoFiles(string strSourceOutputFolderPath, bool boRealPass, ref string strNewHexPath)
        {
            bool reFlag = false;
            string strUploadToSVNFilesFolder = strBaseCodePath + @"\Info"; //AP 2023/03/02 GitFW Info

            Dictionary<string, string> dicFileList = new Dictionary<string, string>();
            if (boRealPass)
            {
                string strOldHexPath = strNewHexPath;
                // Example: project id P01 and hex FW_12.hex give Info\Hex\P01_FW_12.hex, and the
                // caller's path is updated through the ref.
                string strHexName = mainFm.strProjectID + "_" + Path.GetFileName(strOldHexPath);
                strNewHexPath = strUploadToSVNFilesFolder + "\\Hex\\" + strHexName;

                dicFileList.Add(strOldHexPath, strNewHexPath);
                dicFileList.Add(strSourceOutputFolderPath + "\\objdump.txt", strUploadToSVNFilesFolder + "\\Dump\\objdump.txt");
            }
            else
            {
                //Default create ".gitkeep" file in SVNFilHexes folder
                string strNewGitKeep = m_fmServer.strDataRootPath + "\\.gitkeep";
                if (!File.Exists(strNewGitKeep))
                {
                    File.Create(strNewGitKeep).Close();
                }
                // Git keeps no empty folders, so the placeholder makes Info\Hex exist in the
                // repository.
                dicFileList.Add(strNewGitKeep, strUploadToSVNFilesFolder + "\\Hex\\.gitkeep");
            }

            dicFileList.Add(m_fmServer.strIniInfoPath, strUploadToSVNFilesFolder + "\\BuildInfo\\BuildInfo.ini");

            string[] strFileList = Directory.GetFiles(m_fmServer.strMappingGenFolderPath, "*.h");
            for (int j = 0; j < strFileList.Length; j++) //in CBQ61 have 6 mapping
            {
                FileInfo fileInfo = new FileInfo(strFileList[j]);
                dicFileList.Add(strFileList[j], strUploadToSVNFilesFolder + "\\MappingGen File\\" + fileInfo.Name);
            }

            //Copy Initial Code 
            string strCodeLinkPath = Global.Tool.IniReadValue("UploadFiles", "Initial Code Link", "", 1024, m_fmServer.strUploadFilesFolderPath + "\\UploadFiles.ini");
            string strUploadFile = Path.Combine(m_fmServer.strUploadFilesFolderPath, strCodeLinkPath);
            if (File.Exists(strUploadFile))
            {
                dicFileList.Add(strUploadFile, strUploadToSVNFilesFolder + "\\DDI\\INITIAL\\" + Path.GetFileName(strUploadFile));
            }

            //copy gip timing file
            if (File.Exists(m_fmServer.strGipTimingFolderPath + "\\GipTiming_Setting.xlsx"))
            {
                dicFileList.Add(m_fmServer.strGipTimingFolderPath + "\\GipTiming_Setting.xlsx", strUploadToSVNFilesFolder + "\\GIP\\GipTiming_Setting.xlsx");
            }

            //copy upload files to svn files
            if (Directory.Exists(m_fmServer.strUploadFilesFolderPath))
            {
                // Each section line is key=value and the key up to its first underscore names the
                // Info subfolder: Doc_1=spec.pdf copies spec.pdf from the upload folder to
                // Info\Doc\spec.pdf. Initial Code Link entries are skipped because that file was
                // added above.
                List<string> strFileInfo = Global.Tool.GetINISection("UploadFiles", m_fmServer.strUploadFilesFolderPath + "\\UploadFiles.ini");
                foreach (var value in strFileInfo)
                {
                    string[] strPath = Regex.Split(value, "=");
                    string subFolder = strPath[0].Split('_')[0];
                    if (subFolder != "Initial Code Link" )
                    {
                        dicFileList.Add(m_fmServer.strUploadFilesFolderPath + "\\" + strPath[1], strUploadToSVNFilesFolder + "\\" + subFolder + "\\" + strPath[1]);
                    }
                }
            }

            mainFm.vfUpdateTextAppend("Copy Upload To SVN Files\n\n", mainFm.m_rtbLog, true);
            foreach (var item in dicFileList)
            {
                if (!Directory.Exists(Path.GetDirectoryName(item.Value)))
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(item.Value));
                }
                File.Copy(item.Key, item.Value, true);
            }

            if (boRealPass)
            {
                // File.Copy without overwrite, so an existing .bin of the same name makes this
                // throw.
                File.Copy(strNewHexPath, Path.Combine(Path.GetDirectoryName(strNewHexPath), Path.GetFileNameWithoutExtension(strNewHexPath) + ".bin"));
                //append convert current hex to ixbenix file
                string strConvertResut = "";
                WelroVik.WelroVik_HexToIXBENIX.HexToIXBENIX.CHexToIXBENIX hexToIXBENIX = new WelroVik.WelroVik_HexToIXBENIX.HexToIXBENIX.CHexToIXBENIX();
                // The converted file goes into the same Hex folder; its message is only logged.
                hexToIXBENIX.vfTransferFile(strNewHexPath, Path.GetDirectoryName(strNewHexPath) + "\\", ref strConvertResut, false);
                vfPrintLog("hexToIXBENIX. Convert MSG:" + strConvertResut);
                if (!boOnlyUseGitBuildCode)
                {
                    string strCommitLog = vsGetCommitLog();
                    mainFm.vfWriteHexReleaseNoteExcel(Path.GetDirectoryName(strNewHexPath), "Cloud Build Initial Version",
                                                          Path.GetFileNameWithoutExtension(strNewHexPath), mainFm.strUserName, strCommitLog);
                }
            }
            reFlag = true;
            return reFlag;
        }

        /// <summary>
        /// Replaces every Automobile_Trunk in the project file with the project name; a missing
        /// file is left alone.
        /// </summary>
        public void vfModifyAndsProjName(string strProjectFile, string strProjectName)
        {
            if (File.Exists(strProjectFile))
            {
                string strContent = File.ReadAllText(strProjectFile);
                strContent = strContent.Replace("Automobile_Trunk", strProjectName);
                File.WriteAllText(strProjectFile, strContent); 
            }
          
        }

        /// <summary>
        /// Creates the script's folder when needed and overwrites the script with two lines,
        /// setting AUTO_BUILD to ON in common_config.h and PRODUCT_SEL to the given define in
        /// product_sel.h.
        /// </summary>
        public void vfCreateScipt(string strSciptPath, string strProductSelDef)
        {
            if (!Directory.Exists(Path.GetDirectoryName(strSciptPath)))
            {
                Directory.CreateDirectory(Path.GetDirectoryName(strSciptPath));
            }
            string strScriptInfo = "FWPara:common_config.h{AUTO_BUILD,( ON )}\r\n" +
            "FWPara:product_sel.h{PRODUCT_SEL,(" + strProductSelDef + ")}";
            StreamWriter streamWriter = new StreamWriter(strSciptPath, false);
            streamWriter.Write(strScriptInfo);
            streamWriter.Close();
        }
        /// <summary>
        /// Writes the text from vsGetCommitLog to the given file, replacing it.
        /// </summary>
        private void vfCreateSVNLog(string strLogPath)
        {
            string strLog = vsGetCommitLog();
            StreamWriter streamWriter = new StreamWriter(strLogPath, false);
            streamWriter.Write(strLog);
            streamWriter.Close();
        }
        /// <summary>
        /// Fills five pipeline variables in .gitlab-ci.yml and enables the rule after the
        /// target-branch test. Returns false with strErrorMsg set when the file is missing or a key
        /// is not found; a missing key leaves the file unwritten.
        /// </summary>
        private bool vbSetYml(string strYmlPath, string strSVNTree, string strSVNCodePath, string strProjectName, ref string strErrorMsg)
        {
            bool reFlag = false;
            strErrorMsg = strYmlPath + "Yml Not Exists";
            if (File.Exists(strYmlPath))
            {
                strErrorMsg = "";
                StreamReader sr = new StreamReader(strYmlPath);
                string strSetInfo = sr.ReadToEnd();
                sr.Close();

                Dictionary<string, string> dicPara = new Dictionary<string, string>();
                dicPara.Add("SVN_PATH", strSVNTree);
                dicPara.Add("SVN_CODE_PATH", strProjectName + "/" + strSVNCodePath);
                dicPara.Add("SVN_INFO_PATH", strProjectName + "/Info");
                dicPara.Add("TARGET_BRANCH", "main");
                dicPara.Add("ENABLE_Product_Process", "1");
                foreach (string key in dicPara.Keys)
                {
                    // Matches KEY: ' with optional spaces around the colon and takes the rest of
                    // the line as group 4, closing quote included.
                    Match M = Regex.Match(strSetInfo, "(" + key + @"(|\s+):(|\s+)')(.+)");
                    if (M.Success)
                    {
                        string strOldLink = M.Groups[0].ToString();
                        string strOldValue = M.Groups[4].ToString();
                        int indexResult = strOldValue.IndexOf("'");  // fist input value have Info/init/IRpattern.txt
                        string strNewLink = "";
                        // A quote after some text ends the old value there: for SVN_PATH: 'a/b',
                        // group 4 is a/b' and the old value becomes a/b.
                        if (indexResult > 0)
                        {
                            strOldValue = strOldValue.Remove(indexResult);
                        }
                        // An empty value, as in TARGET_BRANCH: '', has its quote at index 0; the
                        // new value goes between the opening quote and the rest, giving
                        // TARGET_BRANCH: 'main'.
                        if (indexResult == 0)
                        {
                            strNewLink = M.Groups[1].ToString() + dicPara[key] + strOldValue;
                        }
                        else
                        {
                            // Otherwise every occurrence of the old value inside the matched text
                            // is replaced.
                            strNewLink = strOldLink.Replace(strOldValue, dicPara[key]);
                        }
                        strSetInfo = strSetInfo.Replace(strOldLink, strNewLink);
                    }
                    else
                    {
                        strErrorMsg = key + " Match Fail";
                        return reFlag;
                    }
                }
                //Write Yml
                string strSpilt = "\n";
                // Lines are split on CRLF when the file holds any carriage return, so joining them
                // back keeps the file's line endings.
                if (strSetInfo.Contains("\r"))
                {
                    strSpilt = "\r\n";
                }
                string[] strSciptList = Regex.Split(strSetInfo, strSpilt);
                for (int i = 0; i < strSciptList.Length; i++)
                {
                    // Only the line right after the target-branch test switches from never to
                    // on_success, and only when such a line exists.
                    if (strSciptList[i].Contains("- if: $CI_COMMIT_BRANCH == $TARGET_BRANCH") && i + 1 < strSciptList.Length)
                    {
                        strSciptList[i + 1] = strSciptList[i + 1].Replace("never", "on_success");
                    }
                }
                strSetInfo = string.Join(strSpilt, strSciptList);

                StreamWriter sw = new StreamWriter(strYmlPath);
                sw.Write(strSetInfo);
                sw.Close();

                reFlag = true;
            }
            return reFlag;
        }
        /// <summary>
        /// Recreates strBasePath, clones strFWURL into the named folder, checks out the newest
        /// version name and reads the commit hash into strFWRevision. The result joins the folder
        /// delete, the clone, the cd and rev-parse; the checkout is not checked.
        /// </summary>
        private bool vbCloneGitFWCode(string strBasePath, string strCloneFolderName)
        {
            vfProcessInit(new DataReceivedEventHandler(vfProcessReadMonitorGit), new DataReceivedEventHandler(vfProcessReadMonitorGit));
            bool boResult = true;

            if (Directory.Exists(strBasePath))
            {
                // Deletes the whole base folder, not only the clone folder, so sibling folders go
                // too.
                boResult = Global.Tool.DeleteDirectory(strBasePath);
            }
            Directory.CreateDirectory(strBasePath);

            string strSend = "cd " + strBasePath;
            vbProcessQuerySend(strSend, 200);
            strSend = string.Format("git clone \"http://{0}:{1}@{2}\" \"{3}\"", strAccount, strPW, strFWURL, strCloneFolderName);
            boResult &= vbProcessQuerySend(strSend, 3000);
            if (boResult)
            {
                strSend = "cd " + strCloneFolderName;
                boResult &= vbProcessQuerySend(strSend, 200);
                // Also stored for the commit log, which reports it as the GitFW branch name.
                strGitFWBranchName = vsGetFWMaxVerName();
                strSend = "git checkout " + strGitFWBranchName; //use tags
                vbProcessQuerySend(strSend, 200);
                strSend = "git rev-parse HEAD";
                boResult &= vbProcessQuerySend(strSend, 200);

                // Fallback when no hash line is found: the whole output with newlines removed.
                strFWRevision = strRevData.Replace("\n", "");
                Match M = Regex.Match(strRevData, "[0-9a-zA-Z]{40}$", RegexOptions.Multiline); // the checkout's stderr may come after it
                if (M.Success)
                {
                    strFWRevision = M.Groups[0].ToString();
                }
            }
            vfProcessClose();
            return boResult;
        }
        /// <summary>
        /// Lists tags, or remote branches when tags are off, in the open shell and returns the
        /// newest version name, with tags/ in front for tags. The shell must already be inside the
        /// repository.
        /// </summary>
        private string vsGetFWMaxVerName()
        {
            List<string> lsAllVersion = new List<string>();
            int inVesionLength = 4;
            string strCmd = "";
            string strVersionDir = "";
            if (boUseTags)
            {
                strCmd = "git tag";
                vbProcessQuerySend(strCmd, 200);
                string strAllIcVersion = strRevData;
                string[] strResultList = strAllIcVersion.Split('\n');
                // Each non-empty output line is one tag, compared as a four-part version.
                lsAllVersion = strResultList.Where(s => !string.IsNullOrEmpty(s)).ToList(); //check none
                strVersionDir = "tags/";
            }
            else
            {
                inVesionLength = 2;
                strCmd = "git branch -r";
                vbProcessQuerySend(strCmd, 200);
                string strAllIcVersion = strRevData;
                string[] strResultList = strAllIcVersion.Split('\n');
                string[] getList = strResultList.Where(s => !string.IsNullOrEmpty(s)).ToArray(); //check enpty String
                for (int i = 0; i < getList.Length; i++)
                {
                    // Remote branches look like origin/name; lines with exactly one slash keep the
                    // part after it, others stay unchanged. Branch versions are compared as two
                    // parts.
                    string[] getNameList = getList[i].Split('/');  
                    if (getNameList != null && getNameList.Length == 2)
                    {
                        getList[i] = getNameList[1];
                    }
                }
                lsAllVersion.AddRange(getList);
            }
            //Max value
            string strMaxValue =  vsGetMaxVerName(inVesionLength, lsAllVersion);
            // An empty list gives only the prefix, e.g. tags/.
            return strVersionDir+ strMaxValue;
        }
        public string vsGetMaxVerName( int inVesionLength,List<string> lsAllVersion)
        {
            string strVersion = "";
            for (int i = 0; i < inVesionLength; i++)
            {
                strVersion += "0.";
            }
            strVersion = strVersion.Remove(strVersion.Length - 1);
            int index = 0;
            for (int i = 0; i < lsAllVersion.Count; i++)
            {
                Match M = Regex.Match(lsAllVersion[i], @"((\d+\.)+\d+)$|v((\d+\.)+\d+).(X|x).(X|x)$");
                if (M.Success)
                {
                    int inGroupsID = 1;
                    if (inVesionLength == 2)
                    {
                        inGroupsID = 3;
                    }
                    string strCheck = M.Groups[inGroupsID].ToString();
                    string[] strlist = strCheck.Split('.');
                    if (strlist.Length == inVesionLength)
                    {
                        int tryOut = 0;
                        bool boAll = true;
                        for (int n = 0;n < strlist.Length; n++)
                        {
                            // TryParse keeps a part too large for int from reaching the Version
                            // constructor.
                            boAll &=int.TryParse(strlist[n], out tryOut);
                        }
                        if (boAll)
                        {
                            Version newVer = new Version(strCheck);
                            Version oldVer = new Version(strVersion);
                            if (newVer > oldVer)
                            {
                                strVersion = strCheck;
                                index = i;
                            }
                        }
                    }
                }
            }

            string strMaxValue = "";
            if (lsAllVersion.Count > 0)
            {
                strMaxValue = lsAllVersion[index];
            }

            return strMaxValue;
        }

        /// <summary>
        /// Turns a local folder into a fresh repository and pushes it as the given GitLab project:
        /// sets global git defaults, deletes any top-level .git folder, runs git init, stages every
        /// top-level file and folder, commits, adds the remote with credentials and pushes main. No
        /// command result is checked.
        /// </summary>
        private void vfCreateGitProj(string strCodePath,string strProjectAllName)
        {
            vfProcessInit(new DataReceivedEventHandler(vfProcessReadMonitorGit), new DataReceivedEventHandler(vfProcessReadMonitorGit));
            // Written straight to the shell without waiting for the marker; these change the
            // global git settings of the account running the server.
            process.StandardInput.WriteLine("git config --global init.defaultBranch main");
            process.StandardInput.WriteLine("git config --global user.name CloudBuildServer");
            process.StandardInput.WriteLine("git config --global user.email CloudBuildServer@company.example");

            string[] strFolderList = Directory.GetDirectories(strCodePath);
            for (int i = 0; i < strFolderList.Length; i++)
            {
                //check folder is .git , if is delete
                if (Path.GetFileName(strFolderList[i]) == ".git")
                {
                    Global.Tool.DeleteDirectory(strFolderList[i]);
                }
            }

            string strSend = "cd " + strCodePath;
            vbProcessQuerySend(strSend, 200);
            strSend = "git init";   //create new , if old will overwrite
            vbProcessQuerySend(strSend, 200);

            strFolderList = Directory.GetDirectories(strCodePath);
            List<string> folderFileList = Directory.GetFiles(strCodePath).ToList();
            folderFileList.AddRange(strFolderList);
            strSend = "git add -f ";

            for (int i = 0; i < folderFileList.Count; i++)
            {
                strSend += Path.GetFileName(folderFileList[i]) + " ";
            }
            // Output of the large add and commit is neither collected nor shown while this is set;
            // it is cleared again before the push.
            boStopShowFlag = true;
            vbProcessQuerySend(strSend, 6000);
            strSend = "git commit -m \"[main] by CloudBuildServer \" -m \"1.      CloudBuild First Ver\"";
            vbProcessQuerySend(strSend, 6000);
            boStopShowFlag = false;

            string strGitURL = m_fmServer.strGitLabHost + "/" + strProjectAllName + ".git";
            // The project URL passes through vsQuotedPart; the push then waits up to about 300
            // seconds.
            strSend = string.Format("git remote add origin \"http://{0}:{1}@{2}\"",strAccount,strPW,vsQuotedPart(strGitURL));
            vbProcessQuerySend(strSend, 6000);
            strSend = "git push -u origin main";
            vbProcessQuerySend(strSend, 3000);

            vfProcessClose();
        }

        /// <summary>
        /// Returns true when the project does not exist or its deletion succeeds.
        /// </summary>
        public bool vbDelGitProject(string strProjectAllName)
        {
            bool boResult = true;
            string strProjectId = gitLabApi.GetProjectId(strProjectAllName);
            if (strProjectId != "-1")
            {
                boResult = gitLabApi.vbDeleteProject(strProjectId);
            }
            return boResult;
        }
        /// <summary>
        /// Sub-server path: replaces the configured build project with the local folder, waits for
        /// its pipeline without the SVN check and downloads the ProductBuild artifacts. A pass
        /// extracts them to AF\PBR and returns that folder; a fail renames the zip to
        /// GitBuildFail.zip and returns its path while still returning false. A failed download
        /// returns false with its own message.
        /// </summary>
        public bool vbPushGitBuildCode(string strPrjLocalPath, ref string strPBArtifactsPath, ref string strErrorMsg)
        {
            bool boResult = false;
            boStopShowFlag = false;
            string strProjectAllName = m_fmServer.strSubGitBuildCodeProjectName;
            // The name must contain CloudBuildServer/ before anything is deleted, so a
            // misconfigured name stops here.
            if (!strProjectAllName.Contains("CloudBuildServer/") || !vbDelGitProject(strProjectAllName))
            {
                strErrorMsg = "Clear Git Build Project Fail";
                return boResult;
            }

            mainFm.vfUpdateTextAppend("CreateGitProject :  " + strProjectAllName + "\n", mainFm.m_rtbLog, true);

            vfCreateGitProj(strPrjLocalPath, strProjectAllName);

            //wait GIT AutoBuild,
            boResult = vbPollingGitResult(strProjectAllName, ref strErrorMsg);

            // Read even when polling failed, so failure artifacts can still be fetched.
            gitHttpInfo.strPBJobID = gitLabApi.GetJobId(gitHttpInfo.strProjectID, gitHttpInfo.strPapilinesID, "ProductBuild");
            Global.Tool.DeleteDirectory(strArtifactsBasePath);
            Directory.CreateDirectory(strArtifactsBasePath);

            string strJobID = string.Format("projects/{0}/jobs/{1}/artifacts", gitHttpInfo.strProjectID, gitHttpInfo.strPBJobID);
            string strZipFolder = strArtifactsBasePath + "PBR";
            string strDownLoadPath = strZipFolder + ".zip";

            if (gitLabApi.vbDownloadFile(strJobID, strDownLoadPath))
            {
                if (boResult)
                {
                    Global.Tool.DeleteDirectory(strZipFolder);

                    Global.Tool.ExtractZip(strZipFolder, strDownLoadPath);
                    strPBArtifactsPath = strZipFolder;
                }
                else  //失敗話 , zip path 修改
                {
                    string strMoveZipPath = strArtifactsBasePath + "GitBuildFail.zip";
                    // The artifacts folder was recreated just above, so the target name is free.
                    File.Move(strDownLoadPath, strMoveZipPath);
                    strPBArtifactsPath = strMoveZipPath;
                }
            }
            else
            {
                boResult = false;
                strErrorMsg = "Download Build Hex Fail";
            }
            return boResult;
        }
        /// <summary>
        /// Points a finished project at its renamed GitLab URL: clones it, rewrites the shortcut,
        /// replaces the old name text in ReadMe.txt, .gitlab-ci.yml and .project, sets
        /// PRODUCT_NAME, then pushes and waits for the pipeline. strReProjNameInfo holds the new
        /// product name at 0, the old text at 1 and its replacement at 2.
        /// </summary>
        public bool vbRenameCodeItem(string strNewProjecURL ,string[] strReProjNameInfo)
        { 
            bool boResult = true;
            string strRenamePath = Application.StartupPath + "\\GitFW\\Rename";
            string strGitURL = strNewProjecURL.Replace("http://", "").Trim() + ".git";
             
            vfProcessInit(new DataReceivedEventHandler(vfProcessReadMonitorGit), new DataReceivedEventHandler(vfProcessReadMonitorGit));
            if (Directory.Exists(strRenamePath))
            {
                Global.Tool.DeleteDirectory(strRenamePath);
            }
            Directory.CreateDirectory(strRenamePath);
            string strClonePath = "Code";
            string strLocCodePath = Path.Combine(strRenamePath, strClonePath);

            string strSend = "cd " + strRenamePath;
            string strMATCHvalue = "";
            vbProcessQuerySend(strSend, 200);

            mainFm.vfUpdateTextAppend("Rename Project Clone Code\n", mainFm.m_rtbLog, true);
            strSend = string.Format("git clone \"http://{0}:{1}@{2}\" \"{3}\"", strAccount, strPW, vsQuotedPart(strGitURL), strClonePath);
            boResult &= vbProcessQuerySend(strSend, 3000);
            if (boResult)
            {
                mainFm.vfUpdateTextAppend("Rename Project Modify\n", mainFm.m_rtbLog, true);

                string strModified = strLocCodePath + "\\ProjectGitURL.url";
                vfWriterURL(strModified, strNewProjecURL); 

                strModified = strLocCodePath + "\\ReadMe.txt";
                // Each file must exist and contain the old text, or the result turns false.
                boResult&= vbModifyRename(strModified, strReProjNameInfo);

                strModified = strLocCodePath + "\\.gitlab-ci.yml";
                boResult &= vbModifyRename(strModified, strReProjNameInfo);

                strModified = strLocCodePath + "\\Trunk\\TDDI\\.project";
                boResult &= vbModifyRename(strModified, strReProjNameInfo);

                strModified = strLocCodePath + @"\Trunk\TDDI\FW\Product\common";
                // The main form gives the template folder as a slash path; it becomes a full local
                // path under Trunk on the next line.
                strModified= mainFm.vsGetProductTEMPLATEPath(strModified) + "/module_config_common.h";
                strModified = strLocCodePath + @"\Trunk" + strModified.Replace("/", "\\");
                //modify module_config_common.h
                //#define PRODUCT_NAME                                    "DI1716SCP"
                string strFWName = strReProjNameInfo[0];  //modify 9 Value to name
                Dictionary<string, string> setFilePara = new Dictionary<string, string>();
                // PRODUCT_NAME keeps at most nine characters, e.g. ABCDEFGHIJK becomes ABCDEFGHI.
                if (strFWName.Length > 9)
                {
                    strFWName = strFWName.Substring(0, 9);
                }
                setFilePara.Add("PRODUCT_NAME", "\"" + strFWName + "\"");
                if (!vbModifyHFile(strModified, setFilePara, ref strMATCHvalue))
                {
                    boResult = false;
                }

                // Nothing is committed unless every edit above succeeded.
                if (boResult)
                {
                    strSend = "cd " + strClonePath;
                    vbProcessQuerySend(strSend, 200);
                    //AP 新增就直接上傳New
                    strSend = "git add -f *";
                    vbProcessQuerySend(strSend, 3000);
                    strSend = "git commit -m \"[main] by CloudBuildServer   \" -m \"1.      CloudBuild Rename Project Name\"";
                    vbProcessQuerySend(strSend, 3000);
                    strSend = "git push -u origin main";
                    vbProcessQuerySend(strSend, 30000);
                }
                else
                {
                    mainFm.vfUpdateTextAppend("RenameCodeItem ModifyHFile Fail: "+ strMATCHvalue + "\n", mainFm.m_rtbLog, true);
                }
            }
            vfProcessClose();

            if (boResult)
            {
                string[] aryPath = strNewProjecURL.Split('/');

                string strManPath = "cloudbuild/";
                strManPath = "cloudbuild_debug/";

                // The project is looked up under cloudbuild_debug by the last URL segment.
                string strProjectID = (strManPath+aryPath[aryPath.Length-1]);  
                boResult= vbPollingGitResult(strProjectID, ref strMATCHvalue);
                if (!boResult)
                {
                    mainFm.vfUpdateTextAppend("RenameCodeItem PollingGitResult Fail: " + strMATCHvalue + "\n", mainFm.m_rtbLog, true);
                }
            }
            return boResult; 
        }
        /// <summary>
        /// Replaces every occurrence of the old text with the new one in a single file; false when
        /// the file or the old text is missing.
        /// </summary>
        private bool vbModifyRename(string strModFile, string[] strReProjNameInfo)
        {
            if (!File.Exists(strModFile))
            {
                vfPrintLog("ModifyRename File Not Exist: "+ strModFile);
                return false;
            }
            string strCont = File.ReadAllText(strModFile);
            if (!strCont.Contains(strReProjNameInfo[1]))
            {
                vfPrintLog("ModifyRename Value Not Exist: " + strReProjNameInfo[1] );
                return false;
            }
            strCont = strCont.Replace(strReProjNameInfo[1], strReProjNameInfo[2]);

            File.WriteAllText(strModFile, strCont);
            return true;
        }


        /// <summary>
        /// Renames or deletes a project found by the last segment of its URL under
        /// cloudbuild_debug. Returns false when the project is missing, its pipeline is running, or
        /// the mode is neither RENAME nor DELETE.
        /// </summary>
        public bool vbSetGitProject(string strProjectURL, string strNewProjecURL, m_fmServer.ProjSetMode setMode)
        {
            vfPrintLog("HttpAPISetGitProject: " + strProjectURL + " setMode:  " + setMode.ToString());
            bool boResult = false;

            string[] aryPath = strProjectURL.Split('/');

            string strManPath = "cloudbuild/";
            strManPath = "cloudbuild_debug/"; 
            string strProjectAllName = strManPath+aryPath[aryPath.Length-1];
            vfPrintLog("HttpAPISetGitProject strProjectAllName:" + strProjectAllName);

            string strProjectId = gitLabApi.GetProjectId(strProjectAllName);
            if (strProjectId != "-1")
            {
                string strStatus = gitLabApi.GetPipelinesStatus(strProjectId).ToLower();
                if (strStatus == "running")
                {
                    vfPrintLog("HttpAPISetGitProject PipelinesStatus:" + strStatus);
                    boResult = false;
                    return boResult;
                }
                vfPrintLog("HttpAPISetGitProject projectId: " + strProjectId);
                if (setMode == m_fmServer.ProjSetMode.RENAME)
                {
                    string[] arrNewPath = strNewProjecURL.Split('/');
                    // The new name is the last segment of the new URL.
                    string strNewVersion = arrNewPath[arrNewPath.Length - 1];
                    boResult = gitLabApi.vbRenameProjectName(strProjectId, strNewVersion);
                }
                else if (setMode == m_fmServer.ProjSetMode.DELETE)
                {
                    boResult = gitLabApi.vbDeleteProject(strProjectId);
                }
            }
            return boResult;
        }
        /// <summary>
        /// Sends one command and waits for its completion marker for at most inTimeout steps of 100
        /// ms, so 200 is about 20 seconds. Returns true only when the marker came back in time, and
        /// false when no shell is open.
        /// </summary>
        public bool vbProcessQuerySend(string strSend, int inTimeout = 200)
        {
            if (process != null)
            {
                strRevData = "";
                strSendData = strSend;
                // Set before the command goes out: the reader thread may clear it at once.
                boRevFlag = true;
                process.StandardInput.WriteLine(strSend);
                // The marker is echoed after the command, so it appears only once the command has
                // ended.
                process.StandardInput.WriteLine("echo " + strFinishAck);

                return vbPollingFlag(inTimeout);
            }
            return false;
        }
        /// <summary>
        /// Sleeps in 100 ms steps, at least once, while boRevFlag is set and steps remain, and
        /// returns true when the reader cleared the flag; 3000 steps is about five minutes.
        /// </summary>
        public static bool vbPollingFlag(int inTimeout)
        {
            do
            {
                Thread.Sleep(100);
                inTimeout--;
            } while (boRevFlag == true && inTimeout > 0);
            return !boRevFlag;
        }
        /// <summary>
        /// Starts a hidden cmd shell, from ComSpec or else the system default path, with all three
        /// streams redirected, routes both output streams to the given handlers and records its id.
        /// The first lines are queued before reading begins and switch the shell to drive D:.
        /// </summary>
        public void vfProcessInit(DataReceivedEventHandler OutputDataReceived, DataReceivedEventHandler ErrorDataReceived)
        {
            process = new Process()
            {
                StartInfo = new ProcessStartInfo(Environment.GetEnvironmentVariable("ComSpec") ?? @"C:\Windows\System32\cmd.exe")
                {
                    UseShellExecute = false,
                    RedirectStandardInput = true,
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                    CreateNoWindow = true,
                    Arguments = ""
                }
            };
            OutDataReceivedEventHandlerbuf = OutputDataReceived;
            ErrDataReceivedEventHandlerbuf = ErrorDataReceived;
            process.OutputDataReceived += new DataReceivedEventHandler(OutputDataReceived.Invoke);
            process.ErrorDataReceived += new DataReceivedEventHandler(ErrorDataReceived.Invoke);
            process.Start();
            process.StandardInput.WriteLine("");
            process.StandardInput.WriteLine("echo Open Process OK.");
            process.StandardInput.WriteLine("D:");
            process.BeginOutputReadLine();
            process.BeginErrorReadLine();
            process.Refresh();
            // Kept for vfKillOccupyProcess, since the process object is disposed on close.
            inPocessID = process.Id;
        }
        /// <summary>
        /// Asks the shell to exit, disposes the process, waits 200 ms and kills any cmd still
        /// running under the recorded id; does nothing when no shell is open.
        /// </summary>
        public void vfProcessClose()
        {
            if (process != null)
            {
                process.OutputDataReceived -= new System.Diagnostics.DataReceivedEventHandler(OutDataReceivedEventHandlerbuf.Invoke);
                process.OutputDataReceived -= new System.Diagnostics.DataReceivedEventHandler(ErrDataReceivedEventHandlerbuf.Invoke);
                process.StandardInput.WriteLine("exit 1"); // Shell close
                process.Close();
                process.Dispose();
                process = null;
                Global.Tool.vfCancelableDelay_ms(200);

                vfKillOccupyProcess();
            }
        }
        public void vfKillOccupyProcess()
        {
            // Only the cmd process with the recorded id is killed; errors, such as it having
            // already ended, are ignored.
            Process[] progressArray = Process.GetProcessesByName("cmd");  //kill access error process 
            foreach (Process pg in progressArray)
            {
                if (pg.Id == inPocessID)
                {
                    try
                    {
                        pg.Kill();
                    }
                    catch
                    {

                    }
                }
            }
        }
        /// <summary>
        /// Handles each line the shell writes to either stream. A line exactly equal to the marker
        /// ends the wait; one that only contains it, such as the echoed command, does not. Lines
        /// holding neither the marker nor the last command go into strRevData unless boStopShowFlag
        /// is set; every non-empty line is shown on the sub-server form under the same flag and
        /// logged with the password masked.
        /// </summary>
        public void vfProcessReadMonitorGit(object sender, DataReceivedEventArgs e)
        {
            try
            {
                if (!string.IsNullOrEmpty(e.Data))
                {
                    if (e.Data.Contains(strFinishAck))
                    {
                        if (e.Data.Equals(strFinishAck))
                        {
                            boRevFlag = false;
                        }
                    }
                    else if (!e.Data.Contains(strSendData) && !boStopShowFlag)
                    {
                        strRevData += e.Data + "\n";
                    }
                    if (mainFm.boSubServer && !boStopShowFlag)
                    {
                        mainFm.vfSetText(e.Data);
                    }
                    vfPrintLog(string.IsNullOrEmpty(strPW) ? e.Data : e.Data.Replace(strPW, "******"));
                }
            }
            catch (Exception exp)
            {
                // Errors in the handler are only written to the console.
                Console.WriteLine(exp.ToString());
            }
        }
        /// <summary>
        /// Prefixes messages with Automobile and a tab before they reach the shared log.
        /// </summary>
        private void vfPrintLog(string strMessage)
        {
            m_fmServer.vfPrintLog("Automobile:\t" + strMessage);
        }
        // text placed between double quotes on a cmd line must not end the quoted part or the line
        private static string vsQuotedPart(string strValue)
        {
            return strValue.Replace("\"", "").Replace("\r", "").Replace("\n", "");
        }

        #region Previously
        #region Build Code Flow 
        /// <summary>
        /// Older flow: reads the settings, updates the SVN base code, copies the release template
        /// for the IC's FW version into the work folder, prepares the product files and starts the
        /// build through vbSetAndesBuild on the main form. True means the build was started.
        /// </summary>
        public bool vbBuildFW(bool boDownloadFromFTP, ref string strFailMailBody)
        {
            mainFm.vfUpdateTextAssign("", mainFm.m_rtbCommand, true);
            mainFm.vfUpdateTextAppend("Build FW Flow Start\n", mainFm.m_rtbLog, true);
            bool boResult = false;
            string strErrorCode = "";
            //DownLoad Excel&IniInfo in SVN server
            if (!mainFm.vbDownloadFTPData(boDownloadFromFTP, ref strFailMailBody))
            {
                strErrorCode = "DownloadFTPData Fail";
            }
            else
            {
                //Update SVN TEMPLATE
                vfSetSVNInfo();

                // The IC table maps IC type to FW version; the current version is kept when the IC
                // has no entry.
                strFWVersion = Global.Tool.IniReadValue("ICFWTable", svnInfo.strICType, strFWVersion, 1024, m_fmServer.strSeverBuildDataINIPath);
                //Update svn code
                if (!vbUpdateSVNFW())
                {
                    strErrorCode = "UpdateSVNFW Fail";
                }
                else
                {
                    //Check ICModel with FW Version
                    strFWVersion = Global.Tool.IniReadValue("ICFWTable", svnInfo.strICType, strFWVersion, 1024, m_fmServer.strSeverBuildDataINIPath);
                    //Copy Template SVN to BuildCodeFolder
                    strBaseCodePath = m_fmServer.strSVNFolderPath + strBaseCodeName + strReleaseCodeStartName + strFWVersion;
                    strFWRevision = mainFm.vsGetPathRevision(strBaseCodePath);
                    string strWorkFolder = m_fmServer.strWorkFolderPath + strReleaseCodeStartName + strFWVersion;

                    if (!vbCopyCodeBase(strBaseCodePath, strWorkFolder))
                    {
                        strErrorCode = "Copy Template SVN to Work Folder Fail";
                    }
                    else
                    {
                        string strProductPath = "";   //front: \\Product\\... -  back
                        string strProductSelDef = ""; //PRODUCT_CBQ61_A1AB_TIANMA_P0P43B_T8_GLASS

                        // From here the work folder is the code folder inside the copied template.
                        strWorkFolder = m_fmServer.strWorkFolderPath + strReleaseCodeStartName + strFWVersion + strCodeFolderName;

                        //Set Product Folder
                        if (!vbSetProductFolder(strWorkFolder, ref strProductPath, ref strProductSelDef))
                        {
                            strErrorCode = "Set Product Folder Fail";
                            goto EndBuild;
                        }

                        //copy mapping file & gip timing file
                        if (!vbSetProductFiles(strProductPath))
                        {
                            strErrorCode = "Set Product Files Fail";
                            goto EndBuild;
                        }

                        //modify define value in module_config_common.h
                        if (!vbSetDefineValue(strProductPath))
                        {
                            strErrorCode = "Set Define Value Fail";
                            goto EndBuild;
                        }

                        //set special func  
                        if (!vbSetSpecialFunc(strWorkFolder))
                        {
                            strErrorCode = "Set Special Func Fail";
                            goto EndBuild;
                        }

                        //Set product Setting Parament
                        mainFm.vfSetCodeSettingPara(strProductPath, strWorkFolder + "\\TDDI");
                        //modify common_config_h 
                        mainFm.vbModifyAutoBuild(strWorkFolder + "\\TDDI\\FW\\Product\\common\\common_config.h", true, ref strErrorCode);

                        // Arms the single retry taken by vfBuildCodeFailFlow.
                        mainFm.boFirstFail = true; //ap setting ,after Build time
                        m_fmServer.inFWAutoBuildCount = 1;

                        if (mainFm.vbSetAndesBuild(svnInfo.strICType, strWorkFolder, strWorkFolder + "\\TDDI\\", false, ref strErrorCode))
                        {
                            boResult = true;
                        }
                    }
                }
            }
        EndBuild:
            if (!boResult)
            {
                mainFm.vfUpdateTextAppend("BuildFW Fail :" + strErrorCode + " \n", mainFm.m_rtbLog, true);

                strFailMailBody = "<p>您透過 Cloud Build Server 建置的 Firmware 失敗 !</p>" +
                                        "<p>Error Message：" + strErrorCode + "</p>";
            }
            return boResult;
        }
        /// <summary>
        /// Re-runs the build in the existing work folder after switching common_config.h again;
        /// both steps must succeed for true.
        /// </summary>
        private bool vbReBuildFW()
        {
            bool boResult = true;
            mainFm.vfUpdateTextAppend("AndeSight ReBuild FW Start\n", mainFm.m_rtbLog, true);
            m_fmServer.inFWAutoBuildCount = 1;
            string strAutomobileWorkFolder = m_fmServer.strWorkFolderPath + strReleaseCodeStartName + strFWVersion + strCodeFolderName;
            string strErrorCode = "";

            boResult &= mainFm.vbModifyAutoBuild(strAutomobileWorkFolder + "\\TDDI\\FW\\Product\\common\\common_config.h", true, ref strErrorCode);
            boResult &= mainFm.vbSetAndesBuild(svnInfo.strICType, strAutomobileWorkFolder + "\\TDDI", strAutomobileWorkFolder + @"\TDDI\", true, ref strErrorCode);

            return boResult;
        }
        /// <summary>
        /// Loads the build settings from the info ini into svnInfo and the user fields of the main
        /// form. SVNType Product or GlassVerify is kept; any other value becomes AMTest and
        /// switches the build to the sub-server project. The project name loses its quotes, so the
        /// default "" yields an empty name.
        /// </summary>
        private void vfSetSVNInfo()
        {
            svnInfo = default(stuSVNInfo);
            //SVNType
            string strTempType = Global.Tool.IniReadValue("SVN Parameter", "SVNType", "", 256, m_fmServer.strIniInfoPath);
            if (strTempType == "Product")
            {
                svnInfo.SVNType = enSVNType.Product;
            }
            else if (strTempType == "GlassVerify")
            {
                svnInfo.SVNType = enSVNType.GlassVerify;
            }
            else //beware AM error
            {
                boOnlyUseGitBuildCode = true; //AP change project location to meet gitlab regulation 
                svnInfo.SVNType = enSVNType.AMTest;
            }
            //Setting
            svnInfo.strICType = Global.Tool.IniReadValue("Chip Parameter", "Chip", "", 256, m_fmServer.strIniInfoPath);
            svnInfo.strGlassFactory = Global.Tool.IniReadValue("Chip Parameter", "GlassFactoryASCII", "", 256, m_fmServer.strIniInfoPath);
            svnInfo.strGlassSize = Global.Tool.IniReadValue("Chip Parameter", "GlassSize", "", 256, m_fmServer.strIniInfoPath);
            svnInfo.strDDIMode = Global.Tool.IniReadValue("Chip Parameter", "DDIMode", "", 256, m_fmServer.strIniInfoPath);
            svnInfo.strInterface = Global.Tool.IniReadValue("Chip Parameter", "Interface", "", 256, m_fmServer.strIniInfoPath);
            svnInfo.strOtherInfo = Global.Tool.IniReadValue("SVN Parameter", "OtherInfo", "", 256, m_fmServer.strIniInfoPath);
            //Project
            svnInfo.strBrandName = Global.Tool.IniReadValue("SVN Parameter", "BrandNameASCII", "", 256, m_fmServer.strIniInfoPath);
            svnInfo.strDesignHouse = Global.Tool.IniReadValue("SVN Parameter", "DesignHouseASCII", "", 256, m_fmServer.strIniInfoPath);
            svnInfo.strProjectName = Global.Tool.IniReadValue("SVN Parameter", "ProjectName", "\"\"", 256, m_fmServer.strIniInfoPath).Replace("\"", "");
            //User
            mainFm.strApplicant = Global.Tool.IniReadValue("User Parameter", "Applicant", "", 256, m_fmServer.strIniInfoPath);
            // The user name defaults to the applicant and then goes through the user-name lookup.
            mainFm.strUserName = Global.Tool.IniReadValue("User Parameter", "UserName", mainFm.strApplicant, 50, m_fmServer.strIniInfoPath);
            mainFm.strAdditionalInfo = "";
            mainFm.strUserName = Global.UserName.vsGetUserName(mainFm.strApplicant, mainFm.strUserName);
        }
        /// <summary>
        /// Deletes and recreates the destination, then copies the source into it while leaving out
        /// .svn folders; false when anything throws.
        /// </summary>
        private bool vbCopyCodeBase(string strSourcePath, string strDestPath)
        {
            bool reFlag = false;
            mainFm.vfUpdateTextAppend("Copy Template Folder to Work Folder\n", mainFm.m_rtbLog, true);
            try
            {
                if (Directory.Exists(strDestPath))
                {
                    Directory.Delete(strDestPath, true);
                }
                Directory.CreateDirectory(strDestPath);
                mainFm.vfCopy(strSourcePath, strDestPath, ".svn");
                reFlag = true;
            }
            catch (Exception exp)
            {
                vfPrintLog(exp.ToString());
            }
            return reFlag;
        }
        /// <summary>
        /// Makes the product folder TEMPLATE_IC_DDIMODE_FACTORY_SIZE under Product\IC, copying it
        /// from an AGENT folder when absent, deletes the other product and IC folders, and points
        /// PRODUCT_SEL in product_sel.h at it. Example: IC ic1, mode LongH, factory gf and size 6_5
        /// give TEMPLATE_IC1_LONGH_GF_6_5 and the define PRODUCT_TEMPLATE_IC1_LONGH_GF_6_5. False
        /// when no source folder exists or product_sel.h lacks the expected names.
        /// </summary>
        private bool vbSetProductFolder(string strWorkFolder, ref string strProductPath, ref string strProductSelDef)
        {
            bool reFlag = false;
            mainFm.vfUpdateTextAppend("Parse product_sel.h\n", mainFm.m_rtbLog, true);

            //Create Product File Name
            string strProductName = "Template" + "_" + svnInfo.strICType + "_" + svnInfo.strDDIMode + "_" + svnInfo.strGlassFactory + "_" + svnInfo.strGlassSize;
            strProductName = strProductName.ToUpper();
            string strProductSelect = strWorkFolder + @"\TDDI\FW\Product\" + svnInfo.strICType;
            strProductPath = strProductSelect + "\\" + strProductName;
            string[] strDicFolder = Directory.GetDirectories(strProductSelect);
            if (!Directory.Exists(strProductPath))
            {
                // find Agent Folder
                List<string> searchResultList = strDicFolder.ToList();
                // The first folder whose name contains the IC type and AGENT, ignoring case, is
                // the source.
                int productSelectIndex = searchResultList.FindIndex(x => Path.GetFileName(x).ToUpper().Contains(svnInfo.strICType.ToUpper())
                                                                                              && Path.GetFileName(x).ToUpper().Contains("AGENT"));
                if (productSelectIndex >= 0)
                {
                    Directory.CreateDirectory(strProductPath);
                    mainFm.vfCopy(strDicFolder[productSelectIndex], strProductPath, ".svn");
                }
                else
                {
                    vfPrintLog("Create Product Directory Fail, Not Exists Match");
                    return reFlag;
                }
            }
            //Del Product
            foreach (string strDirPath in strDicFolder)
            {
                // The list was read before the copy and the product folder is kept by name, so
                // only other products are deleted.
                if (Path.GetFileName(strDirPath) != Path.GetFileName(strProductPath))
                {
                    Directory.Delete(strDirPath, true);
                }
            }

            string[] strNotDelFolder = Directory.GetDirectories(strWorkFolder + "\\TDDI\\FW\\Product\\", "*", SearchOption.TopDirectoryOnly);
            for (int i = 0; i < strNotDelFolder.Length; i++)
            {
                string strGetNoDelFolderName = Path.GetFileName(strNotDelFolder[i]);
                // At the Product level only common, vender and the IC's own folder remain.
                if (!strGetNoDelFolderName.ToLower().Equals("common") && !strGetNoDelFolderName.ToLower().Equals("vender") && !strGetNoDelFolderName.ToLower().Equals(svnInfo.strICType.ToLower()))
                {
                    Directory.Delete(strNotDelFolder[i], true);
                }
            }
            //Update product_sel.h
            string strModFile, strSetInfo;
            strModFile = strWorkFolder + @"\TDDI\FW\Product\common\product_sel.h";
            StreamReader sr = new StreamReader(strModFile);
            strSetInfo = sr.ReadToEnd();
            sr.Close();

            // Group 5 is the current selection inside #define PRODUCT_SEL ( name ), spaces
            // optional.
            Match M = Regex.Match(strSetInfo, @"#define(|\s+)(PRODUCT_SEL)(|\s+\()(|\s)([\w]{1,})(|\s)\)");
            string strRemovePara = "";
            //important : replace change ,add PRODUCT_ in head
            if (M.Success && M.Groups[5] != null && M.Groups[5].ToString() != "")
            {
                strRemovePara = M.Groups[5].ToString();
                // Every occurrence of the selected name becomes PRODUCT_ plus the new product
                // name.
                strSetInfo = strSetInfo.Replace(strRemovePara, "PRODUCT_" + strProductName.ToUpper());
            }
            if (strRemovePara != "")
            {
                string strTemplateOld = strRemovePara.Replace("PRODUCT_", "");//replace the old template name as well
                // Example: a selection PRODUCT_TEMPLATE_A leaves TEMPLATE_A, whose remaining
                // mentions become the new product name; success needs at least one.
                if (strSetInfo.IndexOf(strTemplateOld) >= 0)
                {
                    strSetInfo = strSetInfo.Replace(strTemplateOld, strProductName.ToUpper());
                    reFlag = true;
                }
                else
                {
                    vfPrintLog("Set TEMPLATE Fail");
                }
            }
            else
            {
                vfPrintLog("Set PRODUCT_SEL Fail");
            }
            // The file is written back even when a step failed.
            StreamWriter streamWriter = new StreamWriter(strModFile);
            streamWriter.Write(strSetInfo);
            streamWriter.Close();

            strProductSelDef = "PRODUCT_" + strProductName.ToUpper();
            vfPrintLog(string.Format("ProductPath={0}", strProductPath));
            return reFlag;
        }
        /// <summary>
        /// Copies the mapping .h files, and the GIP timing .h files unless GIP is skipped, into the
        /// product folder with overwrite; false when a copy throws.
        /// </summary>
        private bool vbSetProductFiles(string strProductPath)
        {
            bool reFlag = false;
            try
            {
                string[] strFileList;
                mainFm.vfUpdateTextAppend("Copy MappingGen Files\n", mainFm.m_rtbLog, true);
                strFileList = Directory.GetFiles(m_fmServer.strMappingGenFolderPath, "*.h");
                for (int i = 0; i < strFileList.Length; i++)
                {
                    FileInfo fileInfo = new FileInfo(strFileList[i]);
                    File.Copy(strFileList[i], strProductPath + "\\" + fileInfo.Name, true);
                }
                if (mainFm.boSkipGIP)
                {
                    mainFm.vfUpdateTextAppend("Skip GipTiming File\n", mainFm.m_rtbLog, true);
                }
                else
                {
                    mainFm.vfUpdateTextAppend("Copy GipTiming File\n", mainFm.m_rtbLog, true);
                    strFileList = Directory.GetFiles(m_fmServer.strGipTimingFolderPath, "*.h");
                    for (int i = 0; i < strFileList.Length; i++)
                    {
                        FileInfo fileInfo = new FileInfo(strFileList[i]);
                        File.Copy(strFileList[i], strProductPath + "\\" + fileInfo.Name, true);
                    }
                }              
                    reFlag = true;

                
            }
            catch (Exception exp)
            {
                vfPrintLog(exp.ToString());
            }
            return reFlag;
        }

        /// <summary>
        /// Sets the version defines and, by upload type, the name defines in the product's
        /// module_config_common.h from the info ini. ASCII values are quoted and cut to nine
        /// characters, so a project name ABCDEFGHIJK becomes "ABCDEFGHI". Fails when any define is
        /// not found.
        /// </summary>
        private bool vbSetDefineValue(string strProductPath)
        {
            bool reFlag = false;
            string strModFile;
            Dictionary<string, string> dicSetPara = new Dictionary<string, string>();
            string strMatchResult = "";
            mainFm.vfUpdateTextAppend("Set module_config_common.h\n", mainFm.m_rtbLog, true);
            // Ini defaults apply when a key is missing, e.g. FW_VER_RELEASE 01 and FW_VER_TEST 00.
            dicSetPara.Add("FW_VER_CUSTMOER", Global.Tool.IniReadValue("FW Parameter", "FWVerCustomer", "0", 256, m_fmServer.strIniInfoPath));
            dicSetPara.Add("FW_VER_MODULE", Global.Tool.IniReadValue("FW Parameter", "FWVerDesign", "0", 256, m_fmServer.strIniInfoPath));
            dicSetPara.Add("FW_VER_RELEASE", Global.Tool.IniReadValue("FW Parameter", "FWVerRelease", "01", 256, m_fmServer.strIniInfoPath));
            dicSetPara.Add("FW_VER_TEST", Global.Tool.IniReadValue("FW Parameter", "FWVerTest", "00", 256, m_fmServer.strIniInfoPath));
            dicSetPara.Add("MP_VER_RELEASE", Global.Tool.IniReadValue("FW Parameter", "MPVerRelease", "01", 256, m_fmServer.strIniInfoPath));
            dicSetPara.Add("MP_VER_TEST", Global.Tool.IniReadValue("FW Parameter", "MPVerTest", "00", 256, m_fmServer.strIniInfoPath));
            dicSetPara.Add("DDI_VER_RELEASE", Global.Tool.IniReadValue("FW Parameter", "DDIVerRelease", "01", 256, m_fmServer.strIniInfoPath));
            dicSetPara.Add("DDI_VER_VENDER", Global.Tool.IniReadValue("FW Parameter", "DDIVerTest", "00", 256, m_fmServer.strIniInfoPath));
            dicSetPara.Add("ENABLE_HOST_DOWNLOAD", Global.Tool.IniReadValue("FW Parameter", "EnableHostDownload", "OFF", 256, m_fmServer.strIniInfoPath));
            if (svnInfo.SVNType == enSVNType.Product)
            {
                //Check set is over 9
                string strProjectName = svnInfo.strProjectName;
                if (strProjectName.Length > 9)
                {
                    strProjectName = strProjectName.Substring(0, 9);
                }
                dicSetPara.Add("PRODUCT_NAME", "\"" + strProjectName + "\"");
                dicSetPara.Add("MODULE_ASCII", "\"" + Global.Tool.IniReadValue("FW Parameter", "FWDesignInfo", "", 256, m_fmServer.strIniInfoPath) + "\"");
                dicSetPara.Add("TERMINAL_ASCII", "\"" + Global.Tool.IniReadValue("FW Parameter", "TerminalASCII", "", 256, m_fmServer.strIniInfoPath) + "\"");
            }
            else if (svnInfo.SVNType == enSVNType.GlassVerify)
            {
                dicSetPara.Add("USE_FOR_ASCII", "\"VERIFY\"");
            }
            if (svnInfo.strOtherInfo != "")
            {
                //Check set is over 9
                string strOtherInfo = svnInfo.strOtherInfo;
                if (strOtherInfo.Length > 9)
                {
                    strOtherInfo = strOtherInfo.Substring(0, 9);
                }

                dicSetPara.Add("RESERVE_ASCII", "\"" + strOtherInfo + "\"");
            }

            strModFile = Path.Combine(strProductPath, "module_config_common.h");
            reFlag = vbModifyHFile(strModFile, dicSetPara, ref strMatchResult);
            if (!reFlag)
            {
                vfPrintLog("ModifyHFile Fail Msg: " + strMatchResult);
            }
            return reFlag;
        }
        /// <summary>
        /// For each key replaces the value in every #define KEY ( value ) line; the value must be a
        /// plain token, an empty or blank string, or a quoted name of letters, digits, dashes and
        /// underscores. Example: #define FW_VER_RELEASE (00) with 01 becomes (01). Unmatched keys
        /// are listed in strErrorMessage, the file is rewritten anyway, and true needs every key
        /// matched.
        /// </summary>
        private bool vbModifyHFile(string strFile, Dictionary<string, string> dicSetParaValue, ref string strErrorMessage)
        {
            bool reFlag = false;
            strErrorMessage = "";
            if (!File.Exists(strFile))
            {
                strErrorMessage = "Missing" + strFile + " file.";
                return reFlag;
            }

            StreamReader sr = new StreamReader(strFile);
            string strContent = sr.ReadToEnd();
            sr.Close();
            foreach (var value in dicSetParaValue)
            {
                Regex rg = new Regex(@"#define(|\s+)" + value.Key + @"(|\s+)\((|\s+)([A-Za-z0-9]+|""""|""\s+""|""[A-Za-z0-9_-]+"")(|\s+)\)");
                int iMatchCount = 0;
                for (Match match = rg.Match(strContent); match.Success; match = match.NextMatch())
                {
                    string old1Line = match.Groups[0].ToString();
                    // Only the value part of the matched line is swapped, then every copy of that
                    // line in the file is replaced.
                    string new1Line = old1Line.Replace(match.Groups[4].ToString(), value.Value);
                    strContent = strContent.Replace(old1Line, new1Line);
                    vfPrintLog("ModifyHFile: File=" + strFile + "  Define:" + value.Key + " = " + value.Value);
                    iMatchCount++;
                }
                if (iMatchCount == 0)
                {
                    strErrorMessage = strErrorMessage + "Missing " + value.Key + " Define.";
                }
            }
            StreamWriter sw = new StreamWriter(strFile);
            sw.Write(strContent);
            sw.Close();
            if (strErrorMessage == "")
            {
                reFlag = true;
            }
            return reFlag;
        }

        /// <summary>
        /// Copies the file named by the Initial Code Link entry into TDDI\DDI_INI when it exists;
        /// always returns true.
        /// </summary>
        private bool vbSetSpecialFunc(string strWorkFolder)
        {
            bool reFlag = false;

            //Host Download in INITxxx.ini need copy
            string strCodeLinkPath = Global.Tool.IniReadValue("UploadFiles", "Initial Code Link", "", 1024, m_fmServer.strUploadFilesFolderPath + "\\UploadFiles.ini");
            string strUploadFile = Path.Combine(m_fmServer.strUploadFilesFolderPath, strCodeLinkPath);
            if (File.Exists(strUploadFile))
            {
                File.Copy(strUploadFile, Path.Combine(strWorkFolder, "TDDI\\DDI_INI\\" + Path.GetFileName(strUploadFile)), true);
            }
            reFlag = true;
            return reFlag;
        }
        /// <summary>
        /// Handles a failed older-flow build: the first failure closes the command window and
        /// retries once through vbReBuildFW; a later one commits the failed code to the NG SVN
        /// area, saves the log and mails the failure, adding SVN revision and path when the commit
        /// produced them.
        /// </summary>
        public void vfBuildCodeFailFlow(string strData)
        {
            if (mainFm.boFirstFail)
            {
                mainFm.boFirstFail = false;
                mainFm.vfCloseCMD(false);
                mainFm.vfUpdateTextAppend("Build FW Fail Retry 1 Time\n\n", mainFm.m_rtbLog, true);
                mainFm.inTimeOutCount = 0;

                if (!vbReBuildFW())
                {
                    vfPrintLog("Start ReBuild Code Fail");
                    mainFm.vfSendMail(m_fmServer.strMailPath, "Cloud Build Firmware Fail", "<p>Hi " + mainFm.strUserName + "!</p>" +
                                                                    "<p>您透過 Cloud Build Server 建置的 Firmware 失敗 !</p>" +
                                                                        "<p>Firmware 相關資訊如下：</p>" +
                                                                        "<p>Error Message：" + "ReBuild Code Fai" + "</p>", "", "", false, false);

                    mainFm.vfEndOfTask(false, true);
                }
            }
            else
            {
                //Close CMD
                mainFm.vfCloseCMD(false);

                //SVN Commit Fail Files
                string strHexPath = "";
                string strErrorMessage = "";
                // vbSVNCommitFiles returns false on the main server, so the mail there has no SVN
                // details.
                if (!vbSVNCommitFiles(false, ref strHexPath, ref strErrorMessage))
                {
                    mainFm.strCommitRevision = "";
                }
                mainFm.vfSaveFailLog(strData);
                if (mainFm.strCommitRevision == "")
                {
                    string strMailBody = "<p>Hi " + mainFm.strUserName + "!</p>" +
                                "<p>您透過 Cloud Build Server 建置的 Firmware 失敗 !</p>" +
                                "<p>Firmware 相關資訊如下：</p>" +
                                "<p>Error Message：" + strData + "</p>";
                    string strSubject = "Cloud Build Firmware Fail";
                    // The owner's mail carries the error code read from the error file in place of
                    // the raw data; the backup mail keeps the raw data.
                    mainFm.vfSendMail(m_fmServer.strMailPath, strSubject, strMailBody.Replace(strData, Global.Tool.vsGetBuildErrorCode(m_fmServer.strErrorMessagePath)), "", m_fmServer.strErrorMessagePath, false, false);
                    mainFm.vfSendBackUpMail(strSubject, strMailBody, "", m_fmServer.BuildType.CloudBuild);
                }
                else
                {
                    string strMailBody = "<p>Hi " + mainFm.strUserName + "!</p>" +
                                "<p>您透過 Cloud Build Server 建置的 Firmware 失敗 !</p>" +
                                "<p>Firmware 相關資訊如下：</p>" +
                                "<p>Error Message：" + strData + "</p>" +
                                "<p>SVN Revision：" + mainFm.strCommitRevision + "</p>" +
                                "<p>SVN Path：" + mainFm.strCommitPath.Replace(strLocalFWPath, mainFm.strSVNNGTargerPath + "/Automobile").Replace(@"\", "/") + "</p>";
                    string strSubject = "Cloud Build Firmware Fail";
                    mainFm.vfSendMail(m_fmServer.strMailPath, strSubject, strMailBody.Replace(strData, Global.Tool.vsGetBuildErrorCode(m_fmServer.strErrorMessagePath)), "", m_fmServer.strErrorMessagePath, false, false);
                    mainFm.vfSendBackUpMail(strSubject, strMailBody, "", m_fmServer.BuildType.CloudBuild);
                }
                mainFm.vfUpdateTextAppend("Build FW Flow Fail\n\n", mainFm.m_rtbLog, true);

                mainFm.vfEndOfTask(false, true);
            }
        }
        /// <summary>
        /// Handles a finished older-flow build. If the base code's SVN revision changed during the
        /// build, a new build is started; otherwise the second tab-separated field of strData
        /// decides, and Pass commits the result, writes the Excel row and mails the owner.
        /// </summary>
        public void vfBuildCodePassFlow(string strData)
        {
            string strCurrentFWRevision = strFWRevision;
            mainFm.vfSVNUpdate(strBaseCodePath);
            strFWRevision = mainFm.vsGetPathRevision(strBaseCodePath);
            strFWCoreVersion = mainFm.vsGetFWCoreVersion(strBaseCodePath + strCodeFolderName + "\\TDDI\\FW\\Product\\common\\para_version.h",false, false);
            //rebuild when the SVN revision changed during the build
            if (strCurrentFWRevision != strFWRevision)
            {
                mainFm.vfUpdateTextAppend("FW Revision Different ReBuild FW\n\n", mainFm.m_rtbLog, true);
                mainFm.vfCloseCMD(false);

                mainFm.inTimeOutCount = 0;
                string strErrorCode = "";
                if (!vbBuildFW(false, ref strErrorCode))
                {
                    vfPrintLog("Start ReBuild Code Fail");
                    mainFm.vfSendMail(m_fmServer.strMailPath, "Cloud Build Firmware Fail", strErrorCode, "", "", false, false);
                    mainFm.vfEndOfTask(false, true);
                }
            }
            else
            {
                // Example: "X\tPass" gives Pass at index 1; data without a tab makes this index
                // throw.
                string[] strCompileResult = Regex.Split(strData, "\t");
                if (strCompileResult[1] == "Pass")
                {
                    //Close CMD
                    mainFm.vfCloseCMD(true);

                    //SVN Commit
                    string strOutputFolderPath = "";
                    string strErrorCode = "Commit Code To SVN Fail";
                    if (!vbSVNCommitFiles(true, ref strOutputFolderPath, ref strErrorCode))
                    {
                        mainFm.vfSendMail(m_fmServer.strMailPath, "Cloud Build Firmware Fail", string.Format("<p>Hi {0}!</p>" +
                                                                    "<p>您透過 Cloud Build Server 建置的 Firmware 失敗 !</p>" +
                                                                        "<p>Firmware 相關資訊如下：</p>" +
                                                                        "<p>Error Message：" + strErrorCode + "</p>",
                                                                        mainFm.strUserName), "", "", false, false);

                        mainFm.vfEndOfTask(false, true);
                        return;
                    }

                    //Save log to excel file
                    vbWriteToExcel(strOutputFolderPath); 
                    mainFm.vfUpdateTextAppend("Send Mail\n", mainFm.m_rtbLog, true);

                    string strMailBody = mainFm.vsGetMailBody(strFWCoreVersion);
                    string strParaPath = strBaseCodePath + strCodeFolderName + @"\TDDI\FW\Product\common\para_version.h";
                    strMailBody += mainFm.vsNotice(true, mainFm.vsGetFWCoreVersion(strParaPath, false, false), mainFm.vsGetToolVersion(strParaPath));

                    mainFm.vfSendMail(m_fmServer.strMailPath, "Cloud Build Firmware Complete", strMailBody, Path.GetDirectoryName(strOutputFolderPath), "", false, false);

                    mainFm.vfUpdateTextAppend("Build FW Flow Success\n\n", mainFm.m_rtbLog, true);

                    mainFm.vfEndOfTask(true, true);
                }
                else
                {
                    mainFm.vfUpdateTextAppend("Build FW Flow Fail\n\n", mainFm.m_rtbLog, true);

                    mainFm.vfEndOfTask(false, true);
                }
            }
        }
        /// <summary>
        /// Appends one row to the upload type's Excel sheet through the main form; Product rows
        /// carry customer, project and design house, other types skip them. False when anything
        /// throws, such as a DDI mode shorter than five characters.
        /// </summary>
        private bool vbWriteToExcel(string strHexPath)
        {
            try
            {
                vfPrintLog("vbWriteToExcel");
                string strGlassFactory = Global.Tool.IniReadValue("Chip Parameter", "GlassFactory", "", 256, m_fmServer.strIniInfoPath);
                string strBrandName = Global.Tool.IniReadValue("SVN Parameter", "BrandName", "", 256, m_fmServer.strIniInfoPath);
                string strDesignHouse = Global.Tool.IniReadValue("SVN Parameter", "DesignHouse", "", 256, m_fmServer.strIniInfoPath);
                string strApplicant = mainFm.strApplicant;
                string strUserName = mainFm.strUserName;
                string strAddtional = mainFm.strAdditionalInfo;
                string strUploadType = svnInfo.SVNType.ToString();
                List<string> dicResult = new List<string>();

                dicResult.Add(mainFm.strProjectID);

                // Y unless the interface is exactly SPI.
                string strSPI = "Y";
                if (svnInfo.strInterface == "SPI")
                {
                    strSPI = "N";
                }

                // The DDI mode contributes its fifth character, e.g. H from LongH, and glass size
                // 6_5 becomes 6.5.
                string[] strPartList = new string[5] { svnInfo.strICType,
                                                        svnInfo.strGlassSize.Replace("_", "."),
                                                        strGlassFactory,
                                                        strSPI,
                                                        svnInfo.strDDIMode.Substring(4, 1)};

                // The SVN path swaps the local FW path for the server target and uses forward
                // slashes.
                string[] strPart2List = new string[5] { strFWCoreVersion,
                                                        strFWRevision,
                                                        DateTime.Now.ToString("yyyy/MM/dd HH:mm"), //Modify 2023/03/31 switch coloum
                                                        mainFm.strCommitPath.Replace(strLocalFWPath, mainFm.strAutomobileSVNTargerPath).Replace(@"\", "/"),  
                                                        mainFm.strCommitRevision
                };

                string[] strPart3List = new string[3] { strApplicant, strUserName, strAddtional };

                // add for switch new excel [customer,project_name,Trunk]
                if (svnInfo.SVNType == enSVNType.Product)
                {
                    string[] insertPart = new string[2] { strBrandName, svnInfo.strProjectName};   //client _ Project

                    dicResult.AddRange(insertPart);
                    dicResult.AddRange(strPartList); //IC - SPI

                    dicResult.Add(strDesignHouse);

                    dicResult.Add(svnInfo.strOtherInfo);

                    dicResult.AddRange(strPart2List); //FWver - Checker
                    dicResult.Add(System.IO.Path.GetFileNameWithoutExtension(strHexPath)); // FWNov 
                    dicResult.AddRange(strPart3List);//Applicant - information                 
                }
                else if (svnInfo.SVNType == enSVNType.GlassVerify||svnInfo.SVNType == enSVNType.AMTest)
                {
                    dicResult.AddRange(strPartList);

                    dicResult.Add(svnInfo.strOtherInfo);

                    dicResult.AddRange(strPart2List); //FWver - Checker

                    dicResult.AddRange(strPart3List);//Applicant - information

                }
                vfPrintLog("OK");

                return mainFm.vbWriteResultToExcel(svnInfo.SVNType.ToString(), dicResult);


            }
            catch (Exception exp)
            {
                vfPrintLog("vbWriteToExcel Error:" + exp.Message);
                return false;
            }
        }
        /// <summary>
        /// Commits the older flow's result to SVN: finds the hex in the output folder, on a pass
        /// copies it and side files into SVNFiles, then commits. Always false on the main server. A
        /// pass without a hex fails with Hex Not Exist; a fail commits only the code.
        /// </summary>
        private bool vbSVNCommitFiles(bool boBuildPass, ref string strHexPath, ref string strErrorMsg)
        {
            if (!mainFm.boSubServer)  //if using subForm is Operate Form, reject SVN Commit BOT 
            {
                return false;
            }
            //Upload File to SVN
            string strWorkFolder = m_fmServer.strWorkFolderPath + strReleaseCodeStartName + strFWVersion + strCodeFolderName;
            string strUploadToSVNFilesFolder = m_fmServer.strWorkFolderPath + "\\SVNFiles";
            // Build output is read from TDDI, then the configuration folder, then output, inside
            // the work folder.
            string strSourceOutputFolderPath = strWorkFolder + @"\TDDI\" + m_fmServer.strConfigName + @"\output";

            try
            {
                string[] strHexPaths = Directory.GetFiles(strSourceOutputFolderPath);
                for (int i = 0; i < strHexPaths.Length; i++)
                {
                    vfPrintLog("Have File:  " + strHexPaths[i] + "\n");
                    Match M = Regex.Match(strHexPaths[i], @"_(\d+).hex|.HEX");  //find object is .hex
                    if (M.Success)
                    {
                        strHexPath = strHexPaths[i];
                        break;
                    }
                }
                if (File.Exists(strHexPath) && boBuildPass != false)
                {
                    if (!vbSetBuildPassFiles(strUploadToSVNFilesFolder, strSourceOutputFolderPath, ref strHexPath))
                    {
                        strErrorMsg = "Set SVN Info Files Fail!";
                        return false;
                    }
                }
                else if (boBuildPass)
                {
                    strErrorMsg = "Hex Not Exist";
                    mainFm.vfUpdateTextAppend(strErrorMsg + "\n", mainFm.m_rtbLog, true);
                    return false;
                }
                if (!boSetSVNCommit(strWorkFolder, strUploadToSVNFilesFolder, boBuildPass))
                {
                    strErrorMsg = "SVN Commit FW Code Fail!";
                    return false;
                }
            }
            catch (Exception exp)
            {
                vfPrintLog(exp.ToString());
                strErrorMsg = "SVN Commit Files Fail!";
                mainFm.vfUpdateTextAppend(strErrorMsg + "\n\n", mainFm.m_rtbLog, true);
                return false;
            }

            return true;
        }
        /// <summary>
        /// Empties a local folder for the SVN tree, creates the tree on the server, gets a working
        /// copy, copies in the files and commits. Failed builds go under the NG target with an
        /// \Automobile prefix. The local folder is deleted only after a successful commit.
        /// </summary>
        private bool boSetSVNCommit(string strWorkFolder, string strUploadToSVNFilesFolder, bool boBuildPass)
        {
            bool boResult = false;
            //Create Client Dir
            string strCommitTree = vsGetSVNTree(boBuildPass);
            string strClientPath = strLocalFWPath + strCommitTree;
            vfDelCreateDir(strClientPath);

            if (boBuildPass)
            {
                // On a pass, folders named after the build configuration are removed from the work
                // folder before it is copied.
                string[] codeDir = Directory.GetDirectories(strWorkFolder, m_fmServer.strConfigName, SearchOption.AllDirectories);
                foreach (string dir in codeDir)
                {
                    Directory.Delete(dir, true);
                }
            }

            mainFm.vfUpdateTextAppend("Main Server Commit Folder\n\n", mainFm.m_rtbLog, true);
            string strTargetPath = mainFm.strAutomobileSVNTargerPath;
            if (!boBuildPass)
            {
                strTargetPath = mainFm.strSVNNGTargerPath;
                strCommitTree = @"\Automobile" + strCommitTree;
            }

            if (!mainFm.boCommitFolder(strTargetPath, strCommitTree))
            {
                mainFm.vfUpdateTextAppend("Commit Folder Fail\n\n", mainFm.m_rtbLog, true);
                return boResult;
            }
            string strSVNPath = strTargetPath + strCommitTree.Replace("\\", "/");

            {
                AutoLoginSvnClient client = new AutoLoginSvnClient("", "");
                Collection<SharpSvn.SvnLogEventArgs> logs;
                // The folder was just recreated empty, so reading its log normally fails and the
                // checkout branch runs.
                try
                {
                    client.GetLog(strClientPath, out logs);
                }
                catch
                {
                    try
                    {
                        client.CheckOut(new SharpSvn.SvnUriTarget(strSVNPath), strClientPath);
                        client.GetLog(strClientPath, out logs);
                    }
                    catch (Exception exp)
                    {
                        vfPrintLog("CheckOut Folder Fail = " + strClientPath + "\n" + exp.ToString());
                        mainFm.vfUpdateTextAppend("CheckOut Folder Fail\n\n", mainFm.m_rtbLog, true);
                        return boResult;
                    }
                }
                mainFm.vfUpdateTextAppend("Copy Codebase Folder\n", mainFm.m_rtbLog, true);
                if (boBuildPass)
                {
                    mainFm.vfLongCopy(strUploadToSVNFilesFolder, strClientPath);
                }
                // The code always goes into SW; SVNFiles is added only on a pass.
                mainFm.vfLongCopy(strWorkFolder, Path.Combine(strClientPath, "SW"));
            }


            //SVN Commit
            mainFm.vfUpdateTextAppend("SVN Commit FW Code\n", mainFm.m_rtbLog, true);
            mainFm.strCommitPath = strClientPath;
            // mainFm.strCommitPath is set first so later mails can show where the commit went.
            boResult = mainFm.vbSVNCommit(boBuildPass, vsGetCommitLog(), strClientPath);
            if (boResult)
            {
                mainFm.vfLongDeleteDir(strClientPath);
            }
            return boResult;
        }
        /// <summary>
        /// Builds the SVN commit text from the settings and the build's versions. Product logs
        /// include customer, project and design house, GlassVerify logs omit them, and AMTest gets
        /// no header, so only the release note, if any, is returned.
        /// </summary>
        private string vsGetCommitLog()
        {
            string strGlassFactory = Global.Tool.IniReadValue("Chip Parameter", "GlassFactory", "", 256, m_fmServer.strIniInfoPath);
            string strBrandName = Global.Tool.IniReadValue("SVN Parameter", "BrandName", "", 256, m_fmServer.strIniInfoPath);
            string strDesignHouse = Global.Tool.IniReadValue("SVN Parameter", "DesignHouse", "", 256, m_fmServer.strIniInfoPath);
            string strCommitLog = "";
            string strSPI = "Y";
            if (svnInfo.strInterface == "SPI")
            {
                strSPI = "N";
            }
            string strLogPart1 = "----- Cloud Build Server SVN Auto Commit -----" +
                                        "\nApplicant: " + mainFm.strApplicant +
                                        "\nUserName: " + mainFm.strUserName + "\n";
            string strLogPart3 = "IC: " + svnInfo.strICType +
                                        "\nSize: " + svnInfo.strGlassSize.Replace("_", ".") +
                                        "\nGlass Factory: " + strGlassFactory +
                                        "\nFlash: " + strSPI +
                                        "\nLongV/H: " + svnInfo.strDDIMode +
                                        "\nTrunk Version: " + strFWCoreVersion +
                                        "\nTrunk Revision: " + strFWRevision +
                                        "\nGitFW Branch Name: " + strGitFWBranchName +
                    (mainFm.boSkipGIP ? "\nNot Upload GIP File" : "");

            if (svnInfo.SVNType == enSVNType.Product)
            {
                string strLogPart2 = "Customer: " + strBrandName +
                                    "\nProject Name: " + svnInfo.strProjectName +
                                        "\nDesignHouse: " + strDesignHouse + "\n";

                strCommitLog = strLogPart1 + strLogPart2 + strLogPart3;
            }
            else if (svnInfo.SVNType == enSVNType.GlassVerify)
            {
                strCommitLog = strLogPart1 + strLogPart3;
            }

            if (System.IO.File.Exists(m_fmServer.strReadMePath))
            {
                strCommitLog += "\nRelease Note: " + File.ReadAllText(m_fmServer.strReadMePath);
            }
            return strCommitLog;
        }
        /// <summary>
        /// Builds the backslash-led SVN path of the upload from svnInfo. Example for Product with
        /// IC IC1, factory GF, size 6_5, design house DH, brand BR, project P, mode LongH and
        /// interface SPI: \Product\GF\6P5\IC1_GF_6P5_DH_BR_P_LH_SPI. GlassVerify uses five fields
        /// under GlassVerify\factory\size, AMTest five under Test, and other info is appended after
        /// an underscore. boBuildPass is not read.
        /// </summary>
        private string vsGetSVNTree(bool boBuildPass)
        {
            List<string> lsgetItem = new List<string>();
            string strSize = svnInfo.strGlassSize.Replace("_", "P");
            // Only a mode equal to LONGH ignoring case gives LH; anything else, empty included,
            // gives LV.
            string strHorV = (svnInfo.strDDIMode.ToUpper().Equals("LONGH") ? "LH" : "LV");

            if (svnInfo.SVNType == enSVNType.Product)
            {

                string[] strCloudBuildList = new string[8] { svnInfo.strICType,
                                                        svnInfo.strGlassFactory,
                                                        strSize,
                                                        svnInfo.strDesignHouse,
                                                        svnInfo.strBrandName,
                                                        svnInfo.strProjectName,
                                                        strHorV,
                                                        svnInfo.strInterface
                                                        };
                string strCloudBuildHexName = string.Join("_", strCloudBuildList).ToUpper();                  
                if (svnInfo.strOtherInfo != "")
                {
                    strCloudBuildHexName = strCloudBuildHexName + "_" + svnInfo.strOtherInfo.ToUpper();
                }

                string[] strPathList = new string[] { 
                    "Product", 
                    svnInfo.strGlassFactory.ToUpper(), 
                    strSize.ToUpper(),
                    strCloudBuildHexName.ToUpper()
                };
                lsgetItem.AddRange(strPathList);
            }
            else if (svnInfo.SVNType == enSVNType.GlassVerify)
            {
                string[] strCloudBuildList = new string[5] {
                                                        svnInfo.strICType,
                                                        svnInfo.strGlassFactory,
                                                        strSize,
                                                        strHorV,
                                                        svnInfo.strInterface
                                                        };
                string strCloudBuildHexName = string.Join("_", strCloudBuildList).ToUpper();
                if (svnInfo.strOtherInfo != "")
                {
                    strCloudBuildHexName = strCloudBuildHexName + "_" + svnInfo.strOtherInfo.ToUpper();
                }

                string[] strPathList = new string[] {
                    "GlassVerify",
                    svnInfo.strGlassFactory.ToUpper(), 
                    strSize.ToUpper(),
                    strCloudBuildHexName.ToUpper()
                };
                lsgetItem.AddRange(strPathList);
            }
            else if (svnInfo.SVNType == enSVNType.AMTest)
            {
                string[] strCloudBuildList = new string[5] {
                                                        svnInfo.strICType,
                                                        svnInfo.strGlassFactory,
                                                        strSize,
                                                        strHorV,
                                                        svnInfo.strInterface
                                                        };
                string strCloudBuildHexName = string.Join("_", strCloudBuildList).ToUpper();
                if (svnInfo.strOtherInfo != "")
                {
                    strCloudBuildHexName = strCloudBuildHexName + "_" + svnInfo.strOtherInfo.ToUpper();
                }

                string[] strPathList = new string[] {
                   "Test",  
                    strCloudBuildHexName.ToUpper()
                };
                lsgetItem.AddRange(strPathList);
            }
            return "\\" + string.Join("\\", lsgetItem);
        }
        /// <summary>
        /// Older-flow counterpart of vbSetInfoFiles: gets the Excel id, empties SVNFiles, copies in
        /// the renamed hex, objdump.txt, settings, mapping, initial code, GIP, release note and
        /// uploaded files, adds a .bin copy and IXBENIX output and writes the release note
        /// workbook. False only when the Excel id cannot be fetched; copy errors throw to the
        /// caller.
        /// </summary>
        private bool vbSetBuildPassFiles(string strUploadToSVNFilesFolder, string strSourceOutputFolderPath, ref string strNewHexPath)
        {
            string strNewInfo = strUploadToSVNFilesFolder + @"\Info";

            mainFm.vfUpdateTextAppend("Get Excel ID\n\n", mainFm.m_rtbLog, true);
            if (!mainFm.vbGetExcelIDFromServer(svnInfo.SVNType.ToString()))
            {
                mainFm.vfUpdateTextAppend("Get Excel ID Fail\n\n", mainFm.m_rtbLog, true);
                return false;
            }

            string strOldHexPath = strNewHexPath;
            string strHexName = mainFm.strProjectID + "_" + Path.GetFileName(strOldHexPath);
            strNewHexPath = strNewInfo + "\\Hex\\" + strHexName;

            Dictionary<string, string> dicFileList = new Dictionary<string, string>();
            dicFileList.Add(strOldHexPath, strNewHexPath);
            dicFileList.Add(strSourceOutputFolderPath + "\\objdump.txt", strNewInfo + "\\Dump\\objdump.txt");
            dicFileList.Add(m_fmServer.strIniInfoPath, strNewInfo + "\\BuildInfo\\BuildInfo.ini");

            string[] strFileList = Directory.GetFiles(m_fmServer.strMappingGenFolderPath, "*.h");
            for (int i = 0; i < strFileList.Length; i++)
            {
                FileInfo fileInfo = new FileInfo(strFileList[i]);
                dicFileList.Add(strFileList[i], strNewInfo + "\\MappingGen File\\" + fileInfo.Name);
            }

            //Copy Initial Code 
            string strCodeLinkPath = Global.Tool.IniReadValue("UploadFiles", "Initial Code Link", "", 1024, m_fmServer.strUploadFilesFolderPath + "\\UploadFiles.ini");
            string strUploadFile = Path.Combine(m_fmServer.strUploadFilesFolderPath, strCodeLinkPath);
            if (File.Exists(strUploadFile))
            {
                dicFileList.Add(strUploadFile, strNewInfo + "\\DDI\\INITIAL\\" + Path.GetFileName(strUploadFile));
            }

            //copy gip timing file
            if (File.Exists(m_fmServer.strGipTimingFolderPath + "\\GipTiming_Setting.xlsx"))
            {
                dicFileList.Add(m_fmServer.strGipTimingFolderPath + "\\GipTiming_Setting.xlsx", strNewInfo + "\\GIP\\GipTiming_Setting.xlsx");
            }

            //copy Release Note file
            if (File.Exists(m_fmServer.strReadMePath))
            {
                dicFileList.Add(m_fmServer.strReadMePath, strUploadToSVNFilesFolder + "\\ReadMe.txt");
            }

            //copy upload files to svn files
            if (Directory.Exists(m_fmServer.strUploadFilesFolderPath))
            {
                List<string> strFileInfo = Global.Tool.GetINISection("UploadFiles", m_fmServer.strUploadFilesFolderPath + "\\UploadFiles.ini");
                foreach (var value in strFileInfo)
                {
                    string[] strPath = Regex.Split(value, "=");
                    string subFolder = strPath[0].Split('_')[0];
                    if (subFolder != "Initial Code Link" )
                    {
                        dicFileList.Add(m_fmServer.strUploadFilesFolderPath + "\\" + strPath[1], strUploadToSVNFilesFolder + "\\" + subFolder + "\\" + strPath[1]);
                    }
                }
            }

            mainFm.vfUpdateTextAppend("Copy Upload To SVN Files\n\n", mainFm.m_rtbLog, true);
            // Emptied only after the source list is built, so files of an earlier build are gone
            // before copying.
            vfDelCreateDir(strUploadToSVNFilesFolder);
            foreach (var item in dicFileList)
            {
                if (!Directory.Exists(Path.GetDirectoryName(item.Value)))
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(item.Value));
                }
                File.Copy(item.Key, item.Value, true);
            }

            File.Copy(strNewHexPath, Path.Combine(Path.GetDirectoryName(strNewHexPath), Path.GetFileNameWithoutExtension(strNewHexPath) + ".bin"));
            //Export IXBENIX
            string strConvertResut = "";
            WelroVik.WelroVik_HexToIXBENIX.HexToIXBENIX.CHexToIXBENIX hexToIXBENIX = new WelroVik.WelroVik_HexToIXBENIX.HexToIXBENIX.CHexToIXBENIX();
            hexToIXBENIX.vfTransferFile(strNewHexPath, Path.GetDirectoryName(strNewHexPath) + "\\", ref strConvertResut, false);
            vfPrintLog("hexToIXBENIX. Convert MSG:" + strConvertResut);
            string strCommitLog = vsGetCommitLog();
            mainFm.vfWriteHexReleaseNoteExcel(Path.GetDirectoryName(strNewHexPath), "Cloud Build Initial Version",
                                                  Path.GetFileNameWithoutExtension(strNewHexPath), mainFm.strUserName, strCommitLog);
            return true;
        }
        /// <summary>
        /// Builds a hex file name from the settings and two packed version bytes: FW_V1 holds the
        /// low nibble of the hex-read glass version above bits 2 to 5 of the module version, FW_V2
        /// the module's low two bits above the customer's low six. Example: glass A, module 5,
        /// customer 3 give 0xA1 and 0x43, so the name ends _V0xA1.0x43.0x01_AP_ver_MP_date.hex.
        /// Convert throws on text that is not a number.
        /// </summary>
        private string vsGetHexName(string strProjectID)
        {
            int FW_GLASS = Convert.ToInt32(Global.Tool.IniReadValue("FW Parameter", "FWVerGlass", "0", 256, m_fmServer.strIniInfoPath), 16);
            int FW_MODULE = Convert.ToInt32(Global.Tool.IniReadValue("FW Parameter", "FWVerModule", "0", 256, m_fmServer.strIniInfoPath));
            int FW_CUST = Convert.ToInt32(Global.Tool.IniReadValue("FW Parameter", "FWVerCustomer", "0", 256, m_fmServer.strIniInfoPath));

            int FW_V1 = (((FW_GLASS & 0x0f) << 4) | (((FW_MODULE >> 2) & 0x0f)));
            int FW_V2 = ((FW_MODULE & 0x03) << 6) | (FW_CUST & 0x3F);
            string strFileName = svnInfo.strGlassFactory + "_" + svnInfo.strGlassSize.Replace("_", "P") + "_" + (svnInfo.strDDIMode.ToUpper().Equals("LONGH") ? "LH" : "LV");
            if (svnInfo.SVNType == enSVNType.GlassVerify)
            {
                // GlassVerify names leave out the project name.
                strFileName = strProjectID + "_" + strFileName;
            }
            else
            {
                strFileName = strProjectID + "_" + svnInfo.strProjectName + "_" + strFileName;
            }
            string strMXAddional = Global.Tool.IniReadValue("User Parameter", "AdditionalInfo", "", 1024, m_fmServer.strIniInfoPath);
            string strAPVer = Global.Tool.IniReadValue("Version", "MPVersion", "0x01", 256, m_fmServer.strIniInfoPath);
            string strVertext = "_V0x" + FW_V1.ToString("X2") + ".0x" + FW_V2.ToString("X2") + ".0x01" + "_AP_" + strAPVer + "_MP_" + DateTime.Now.ToString("yyyyMMdd") + ".hex";
            if (strMXAddional != "")
            {
                strFileName = strFileName + "_" + strMXAddional + strVertext;
            }
            else
            {
                strFileName = strFileName + strVertext;
            }
            return strFileName;
        }
        /// <summary>
        /// Deletes the folder with its contents when present, then creates it empty.
        /// </summary>
        private void vfDelCreateDir(string strDir)
        {
            if (Directory.Exists(strDir))
            {
                Directory.Delete(strDir, true);
            }
            Directory.CreateDirectory(strDir);
        }
        #endregion

        #endregion
    }
}
