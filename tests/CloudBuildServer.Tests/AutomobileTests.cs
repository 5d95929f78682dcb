using System;
using System.Data;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Global;
using Newtonsoft.Json.Linq;
using TCPServer;
using Xunit;

namespace CloudBuildServer.Tests
{
    /// <summary>The started main server with one started sub-server registered on it (111).</summary>
    public class SubServerFixture : IDisposable
    {
        /// <summary>
        /// ServerFixture owns the main server; the sub-server runs from its own copy of the app in
        /// &lt;app&gt;_Sub1.
        /// </summary>
        public readonly ServerFixture server = new ServerFixture();
        public readonly string strSub;
        readonly Process sub;

        public SubServerFixture()
        {
            strSub = server.strApp + "_Sub1";
            server.Up(strSub);
            sub = server.Start(strSub);
            // The main server's net log of the day; the loop waits up to 120 × 500 ms = 60 s for
            // the sub-server's registration line.
            string strNetLog = Path.Combine(server.strApp, "CloudBuildLog", "MultiNetLog", DateTime.Now.ToString("yyyy-MM-dd") + ".txt");
            for (int i = 0; i < 120 && !(File.Exists(strNetLog) && File.ReadAllText(strNetLog).Contains("Rec: IXBENIX,111,02," + strSub)); i++)
                Thread.Sleep(500);
            // Fails the fixture, and with it every test of the class, when the sub-server never
            // registered.
            Assert.Contains("Rec: IXBENIX,111,02," + strSub, File.ReadAllText(strNetLog));
        }

        public void Dispose()
        {
            // Kill throws on a process that has already exited, hence the check.
            if (!sub.HasExited)
                sub.Kill();
            try { Directory.Delete(strSub, true); } catch (IOException) { }
            server.Dispose();
        }
    }

    /// <summary>
    /// The Automobile cloud build (20 folder,Automobile) as a client asks for it, dispatched to the
    /// sub-server, which runs Automobile.vbBuildFWGit against the GitLab stand-in; and the set-project
    /// request 07 (RENAME, DELETE) on such a project.
    /// </summary>
    public class AutomobileTests : IClassFixture<SubServerFixture>
    {
        /// <summary>
        /// CBS_STATE is the folder holding the environment's svn, ftp and mail state, /tmp/cbs-env
        /// when unset.
        /// </summary>
        static readonly string strState = Environment.GetEnvironmentVariable("CBS_STATE") ?? "/tmp/cbs-env";
        static readonly string strSvn = "file://" + strState + "/svn/CloudBuild/Project/AutomobileDebug225/GlassVerify";
        readonly SubServerFixture fx;
        /// <summary>
        /// A new tag per test instance, e.g. "MAB12CD3", keeps the Git and SVN projects apart from
        /// those of other tests and earlier runs.
        /// </summary>
        readonly string strTag = "M" + Guid.NewGuid().ToString("N").Substring(0, 7).ToUpper();

        public AutomobileTests(SubServerFixture fx) { this.fx = fx; }

        /// <summary>
        /// A glass-verify request's Queue folder on FTP (its mails go to &lt;folder&gt;@company.example);
        /// strOther names the project (6600A_GCO_6P5_LH_SPI_&lt;strOther&gt;).
        /// </summary>
        static string Queue(string strOther, string strFolder, string strModuleConfig = null)
        {
            // Tag "MAB12CD3" with "pass" gives folder "mab12cd3_pass", which is also the user part
            // of the mail address the result goes to.
            strFolder = strOther.ToLower() + "_" + strFolder;
            string strQueue = Path.Combine(strState, "ftp", "CloudBuild", "Queue", strFolder);
            Directory.CreateDirectory(strQueue + "/BuildInfo");
            Directory.CreateDirectory(strQueue + "/Mail");
            Directory.CreateDirectory(strQueue + "/MappingGen");
            // The chip, glass and mode fields are what the later paths are built from: GCO, 6P5
            // and LH in the project name and TEMPLATE_6600A_LONGH_GCO_6_5 as the template folder.
            File.WriteAllText(strQueue + "/BuildInfo/BuildInfo.ini", "[SVN Parameter]\r\nSVNType=GlassVerify\r\nOtherInfo=" + strOther +
                "\r\n\r\n[Chip Parameter]\r\nChip=6600A\r\nGlassFactory=Glass Co\r\nGlassFactoryASCII=GCO\r\nGlassSize=6_5\r\nDDIMode=LONGH\r\nInterface=SPI\r\n\r\n" +
                "[User Parameter]\r\nApplicant=ADMIN01\r\nUserName=Tester\r\n\r\n[FW Parameter]\r\nFWVerCustomer=3\r\n");
            File.WriteAllText(strQueue + "/Mail/Mail.ini", "[Mail]\r\n" + strFolder + "@company.example\r\n");
            File.WriteAllText(strQueue + "/MappingGen/mapping_a.h", "#define MAPPING_ROWS (40)\n");
            // Given only where a request's mapping files must replace the template's
            // module_config_common.h.
            if (strModuleConfig != null)
                File.WriteAllText(strQueue + "/MappingGen/module_config_common.h", strModuleConfig);
            return strFolder;
        }

        /// <summary>The subject, the decoded html body and the attachment names of the mail to strFolder.</summary>
        static (string, string, string[]) Mail(string strFolder, int inSeconds = 120)
        {
            // Polls every 500 ms, so inSeconds × 2 rounds; no mail by then throws
            // TimeoutException.
            for (int i = 0; i < inSeconds * 2; i++)
            {
                // Only the mail whose To header is the folder's own address is taken, so mails of
                // other requests are not mixed in.
                string strMail = Directory.GetFiles(Path.Combine(strState, "mail"), "*.eml").Select(File.ReadAllText)
                    .FirstOrDefault(m => m.Contains("\nTo: " + strFolder + "@company.example"));
                if (strMail != null)
                {
                    // The regex skips the html part's headers up to the blank line and takes the
                    // base64 lines after it; Convert.FromBase64String ignores the line breaks in
                    // them.
                    string strBody = Regex.Match(strMail, "content-type: text/html[^\n]*\r?\n(?:[^\r\n]+\r?\n)*\r?\n([A-Za-z0-9+/=\r\n]+)", RegexOptions.IgnoreCase).Groups[1].Value;
                    // Attachment names are taken from every filename= value, quoted or not.
                    return (Regex.Match(strMail, "\nSubject: ([^\r\n]*)").Groups[1].Value, Encoding.UTF8.GetString(Convert.FromBase64String(strBody)),
                        Regex.Matches(strMail, "filename=\"?([^\"\r\n;]+)").Cast<Match>().Select(m => m.Groups[1].Value).ToArray());
                }
                Thread.Sleep(500);
            }
            throw new TimeoutException("no mail to " + strFolder);
        }

        static string Run(string strDir, string strFile, params string[] args)
        {
            // Each argument is quoted on its own so paths with spaces stay one argument.
            ProcessStartInfo psi = new ProcessStartInfo(strFile, string.Join(" ", args.Select(a => "\"" + a + "\""))) { UseShellExecute = false, RedirectStandardOutput = true, WorkingDirectory = strDir ?? "." };
            using (Process process = Process.Start(psi))
            {
                // Standard output is read to the end before WaitForExit, so a full pipe cannot
                // stall the child.
                string strOut = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                // A non-zero exit gives null, which the tests use to check that a Git or SVN path
                // is gone.
                return process.ExitCode == 0 ? strOut : null;
            }
        }

        static string Git(string strPath) { return "http://" + m_fmServer.strGitLabHost + "/" + strPath + ".git"; }

        /// <summary>A clone of the GitLab project strPath in a new folder, or null when there is none.</summary>
        static string Clone(string strPath)
        {
            string strDir = Path.Combine(Path.GetTempPath(), "cbs-am-" + Guid.NewGuid().ToString("N"));
            return Run(null, "git", "clone", "-q", Git(strPath), strDir) == null ? null : strDir;
        }

        static void DeleteGitProject(string strPath)
        {
            WebClient web = new WebClient();
            web.Headers["PRIVATE-TOKEN"] = "<GITLAB_TOKEN>";
            // Only the first 100 projects are searched.
            JToken project = JArray.Parse(web.DownloadString("http://" + m_fmServer.strGitLabHost + "/api/v4/projects?per_page=100"))
                .FirstOrDefault(p => (string)p["path_with_namespace"] == strPath);
            // A project that is not found is left alone, so cleanup can run for projects a failed
            // test never made.
            if (project != null)
                web.UploadString("http://" + m_fmServer.strGitLabHost + "/api/v4/projects/" + project["id"], "DELETE", "");
        }

        static DataTable History()
        {
            string strFile = Path.Combine(Path.GetTempPath(), "cbs-am-" + Guid.NewGuid().ToString("N") + ".xlsx");
            Run(null, "svn", "export", "-q", strSvn + "/0_HistoryBuildInfo/GlassVerifyBuildInfo.xlsx", strFile);
            DataTable history = Tool.ExcelToDataTable(strFile, "Sheet1", true);
            File.Delete(strFile);
            return history;
        }

        /// <summary>Sends a request and reads its reply, passing over the broadcasts (01, AA, F0).</summary>
        static string Ask(ServerTests.Client client, string strLine)
        {
            client.Send(strLine);
            // Matched on the first 11 characters, the command: "IXBENIX,20,02,..." waits for a
            // line starting "IXBENIX,20,".
            return client.Read(l => l.StartsWith(strLine.Substring(0, 11)));
        }

        /// <summary>
        /// Waits until the sub-server has ended the task (its task log's "Task Finish!!"), which for
        /// a pass comes after the Info pipeline, later than the result (112) and the mail.
        /// </summary>
        void Done(string strFolder)
        {
            // The sub-server's task log is named <folder>-<date>.txt; the wait is up to 120 × 500
            // ms = 60 s.
            string strLog = Path.Combine(fx.strSub, "CloudBuildLog", strFolder + "-" + DateTime.Now.ToString("yyyy-MM-dd") + ".txt");
            for (int i = 0; i < 120 && !(File.Exists(strLog) && File.ReadAllText(strLog).Contains("Task Finish!!")); i++)
                Thread.Sleep(500);
            Assert.Contains("Task Finish!!", File.ReadAllText(strLog));
        }

        static string Project(string strOther) { return "6600A_GCO_6P5_LH_SPI_" + strOther; }

        [Fact]
        public void AutomobileBuildMakesTheGitProjectOrIsRefusedOrMovesTheFailedProject()
        {
            string strPass = Queue(strTag, "pass");
            // A mapping header that takes the product's module_config_common.h place and stops the build.
            string strFail = Queue(strTag + "F", "fail", string.Concat(new[] { "PRODUCT_NAME", "MODULE_ASCII", "TERMINAL_ASCII", "USE_FOR_ASCII", "RESERVE_ASCII" }
                .Select(d => "#define " + d + " (\"\")\n")) + string.Concat(new[] { "FW_VER_CUSTMOER", "FW_VER_MODULE", "FW_VER_RELEASE", "FW_VER_TEST",
                "MP_VER_RELEASE", "MP_VER_TEST", "DDI_VER_RELEASE", "DDI_VER_VENDER" }.Select(d => "#define " + d + " (0)\n")) +
                "#define ENABLE_HOST_DOWNLOAD (OFF)\n#error \"mapping table does not fit\"\n");
            string strGitProject = "CloudBuild_Debug/Z_" + Project(strTag);
            string strFailProject = "CloudBuildFail/CloudBuild_Debug_Fail_" + Project(strTag + "F");
            string strList = null, strClone = null;
            try
            {
                using (ServerTests.Client client = new ServerTests.Client(fx.server.inPort))
                {
                    client.Ask("IXBENIX,00,02,tester,2.0.0.0,T1,END");
                    Assert.Equal("IXBENIX,20,00,T2,END", Ask(client, "IXBENIX,20,02," + strPass + ",Automobile,T2,END"));
                    Assert.Equal("IXBENIX,20,00,T3,END", Ask(client, "IXBENIX,20,02," + strFail + ",Automobile,T3,END"));

                    // Pass: the firmware, its .bin/.ixbenix and the release note mailed.
                    var (strSubject, strBody, files) = Mail(strPass, 180);
                    Done(strPass);
                    Assert.Equal("Cloud Build Firmware Complete", strSubject);
                    string strHex = files.Single(f => f.EndsWith(".hex"));
                    Assert.Matches("^\\d+_Z_" + Project(strTag) + "_\\d+\\.hex$", strHex);
                    string strName = Path.GetFileNameWithoutExtension(strHex);
                    // Exactly these four attachments, no more.
                    Assert.Equal(new[] { "Hex_Release_Note.xlsx", strName + ".bin", strName + ".hex", strName + ".ixbenix" }.OrderBy(f => f), files.OrderBy(f => f));

                    // The GitLab project: the FW at its highest tag with the request's edits, then
                    // the Info commit (firmware, release note, link, read-me).
                    strClone = Clone(strGitProject);
                    Assert.NotNull(strClone);
                    Assert.Matches("USE_FOR_ASCII +\\(\"VERIFY\"\\)", File.ReadAllText(strClone + "/Trunk/TDDI/FW/Product/6600A/TEMPLATE_6600A_LONGH_GCO_6_5/module_config_common.h"));
                    Assert.Contains("#define MAPPING_ROWS (40)", File.ReadAllText(strClone + "/Trunk/TDDI/FW/Product/6600A/TEMPLATE_6600A_LONGH_GCO_6_5/mapping_a.h"));
                    Assert.Contains("SVN_PATH: '" + strSvn + "/GCO/6P5/" + Project(strTag) + "'", File.ReadAllText(strClone + "/.gitlab-ci.yml"));
                    foreach (string strExt in new[] { ".hex", ".bin", ".ixbenix" })
                        Assert.True(File.Exists(strClone + "/Info/Hex/" + strName + strExt), strName + strExt);
                    Assert.Equal(strName, Tool.ExcelToDataTable(strClone + "/Info/Hex/Hex_Release_Note.xlsx", "Sheet1", true).Rows[0]["Hex Name"]);
                    Assert.Contains("URL= http://" + m_fmServer.strGitLabHost + "/" + strGitProject, File.ReadAllText(strClone + "/ProjectGitURL.url"));
                    // Tags are ordered by Version, not by text, so "v1.10" comes after "v1.9"; a
                    // line "<sha>\trefs/tags/v1.2.3" gives tags[1].Substring(10) = "v1.2.3" and
                    // Substring(11) = "1.2.3".
                    string[] tags = Run(null, "git", "ls-remote", "--tags", Git("fw_owner/IC_6600A")).Split('\n').Where(l => l != "")
                        .OrderBy(l => new Version(l.Substring(l.LastIndexOf("/v") + 2))).Last().Split('\t');
                    Assert.Contains("GitFW Branch Name: tags/" + tags[1].Substring(10), File.ReadAllText(strClone + "/ReadMe.txt"));

                    // The SVN project (108 on the main server, then the pipelines' Sync_to_SVN) and
                    // its history row (110).
                    string strProject = strSvn + "/GCO/6P5/" + Project(strTag);
                    string strTree = Run(null, "svn", "ls", "-R", strProject);
                    foreach (string strItem in new[] { "ProjectGitURL.url", "SW/TDDI/FW/App/main.c", "Info/Hex/" + strHex })
                        Assert.Contains(strItem + "\n", strTree);
                    // Single: the build must add exactly one history row for the project.
                    DataRow row = History().Rows.Cast<DataRow>().Single(r => (string)r["SVN Address"] == strProject);
                    Assert.Equal(tags[1].Substring(11), row["FWCoreVersion"]);
                    Assert.Equal(tags[0], row["FWRevision"]);
                    Assert.Equal(strTag, row["ProjectName"]);
                    // The ID is the part of the hex name before its first '_'.
                    Assert.Equal(strHex.Split('_')[0], row["ID"]);

                    // The project list through 114: a README linking the project.
                    strList = Clone("cloudbuild_debug/cloudbuildproject_debug");
                    Assert.Equal("[点击访问项目: " + Project(strTag) + "](http://" + m_fmServer.strGitLabHost + "/" + strGitProject + ")",
                        File.ReadAllText(strList + "/Automobile/GlassVerify/GCO/6P5/" + Project(strTag) + "/README.md"));

                    // A failed pipeline: the project moved to CloudBuildFail, its SVN folder deleted.
                    (strSubject, strBody, files) = Mail(strFail);
                    Assert.Equal("Cloud Build Firmware Fail", strSubject);
                    Assert.Contains("Error Message：Git Pipelines Fail", strBody);
                    Assert.Contains("Git URL：http://" + m_fmServer.strGitLabHost + "/" + strFailProject + ".git", strBody);
                    // The failed project must exist only under CloudBuildFail: not under
                    // CloudBuild_Debug, and with no SVN folder.
                    Assert.NotNull(Run(null, "git", "ls-remote", Git(strFailProject)));
                    Assert.Null(Run(null, "git", "ls-remote", Git("CloudBuild_Debug/Z_" + Project(strTag + "F"))));
                    Assert.Null(Run(null, "svn", "info", strSvn + "/GCO/6P5/" + Project(strTag + "F")));

                    // The same project again: refused, the Git project exists.
                    string strAgain = Queue(strTag, "again");
                    Assert.Equal("IXBENIX,20,00,T4,END", Ask(client, "IXBENIX,20,02," + strAgain + ",Automobile,T4,END"));
                    (strSubject, strBody, files) = Mail(strAgain);
                    Assert.Equal("Cloud Build Firmware Fail", strSubject);
                    Assert.Contains("Error Message：Git上已存在此项目", strBody);
                    Done(strAgain);
                }
            }
            finally
            {
                // Runs even when an assertion failed, so the Git projects of this tag never
                // outlive the test.
                foreach (string strDir in new[] { strList, strClone }.Where(d => d != null))
                    try { Directory.Delete(strDir, true); } catch (IOException) { }
                DeleteGitProject(strGitProject);
                DeleteGitProject(strFailProject);
            }
        }

        [Fact]
        public void GitLabLookupsTakeTheWholeNameOnEveryPageAndAnErrorStatusIsNoDownload()
        {
            // A project whose pipeline holds ProductBuild and, in a later stage, 20 jobs named after
            // it, then 21 newer projects named after it: each sits on the second page of its list.
            string strPath = "CloudBuild_Debug/Z_" + Project(strTag);
            // Names strPath_0 to strPath_20 all begin with strPath, so a lookup matching a prefix,
            // or reading the first page only, would find one of them instead.
            string[] astrOthers = Enumerable.Range(0, 21).Select(i => strPath + "_" + i).ToArray();
            string strDir = Path.Combine(Path.GetTempPath(), "cbs-am-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(strDir);
            // An empty first commit, so the other projects can be pushed from HEAD~1 without the
            // pipeline file; only strPath gets a pipeline.
            Run(strDir, "git", "init", "-q", "-b", "main");
            Run(strDir, "git", "-c", "user.name=t", "-c", "user.email=t@company.example", "commit", "-q", "--allow-empty", "-m", "empty");
            File.WriteAllText(strDir + "/.gitlab-ci.yml", "stages: [build, pack]\nProductBuild: {stage: build, when: manual, script: [\"true\"]}\n" +
                string.Concat(Enumerable.Range(0, 20).Select(i => "ProductBuild_Pack" + i + ": {stage: pack, when: manual, script: [\"true\"]}\n")));
            Run(strDir, "git", "add", ".");
            Run(strDir, "git", "-c", "user.name=t", "-c", "user.email=t@company.example", "commit", "-q", "-m", "ci");
            // gitLabApi is a static field of Automobile.
            object api = typeof(m_fmServer).Assembly.GetType("TCPServer.Automobile").GetField("gitLabApi").GetValue(null);
            Func<string, object[], object> call = (strMethod, args) => api.GetType().GetMethod(strMethod).Invoke(api, args);
            WebClient web = new WebClient();
            web.Headers["PRIVATE-TOKEN"] = "<GITLAB_TOKEN>";
            string strApi = "http://" + m_fmServer.strGitLabHost + "/api/v4/projects";
            try
            {
                Assert.NotNull(Run(strDir, "git", "push", "-q", Git(strPath), "main"));
                foreach (string strOther in astrOthers)
                    Assert.NotNull(Run(strDir, "git", "push", "-q", Git(strOther), "HEAD~1:refs/heads/main"));
                string strId = (string)JArray.Parse(web.DownloadString(strApi + "?per_page=100")).Single(p => (string)p["path_with_namespace"] == strPath)["id"];
                string strPipeline = (string)JArray.Parse(web.DownloadString(strApi + "/" + strId + "/pipelines"))[0]["id"];
                // Picked by exact name: the 20 ProductBuild_Pack jobs share the prefix.
                string strJob = (string)JArray.Parse(web.DownloadString(strApi + "/" + strId + "/pipelines/" + strPipeline + "/jobs?per_page=100")).Single(j => (string)j["name"] == "ProductBuild")["id"];

                Assert.Equal(strId, call("GetProjectId", new object[] { strPath }));
                Assert.Equal(strJob, call("GetJobId", new object[] { strId, strPipeline, "ProductBuild" }));
                // A manual job has no artifacts: GitLab answers 404.
                Assert.False((bool)call("vbDownloadFile", new object[] { "projects/" + strId + "/jobs/" + strJob + "/artifacts", strDir + "/PBR.zip" }));
            }
            finally
            {
                foreach (string strGit in astrOthers.Concat(new[] { strPath }))
                    DeleteGitProject(strGit);
                Directory.Delete(strDir, true);
            }
        }

        [Fact]
        public void SetProjectRenamesAndDeletesTheSvnAndGitProjectAndItsExcelRow()
        {
            // The new name keeps the tag's length, with N in place of M.
            string strNew = "N" + strTag.Substring(1);
            string strOld = strSvn + "/GCO/6P5/" + Project(strTag), strRenamed = strSvn + "/GCO/6P5/" + Project(strNew);
            string strGitRenamed = "CloudBuild_Debug/Z_" + Project(strNew);
            string strClone = null;
            try
            {
                using (ServerTests.Client client = new ServerTests.Client(fx.server.inPort))
                {
                    client.Ask("IXBENIX,00,02,tester,2.0.0.0,T1,END");
                    string strBuild = Queue(strTag, "set");
                    Ask(client, "IXBENIX,20,02," + strBuild + ",Automobile,T2,END");
                    Assert.Equal("Cloud Build Firmware Complete", Mail(strBuild, 180).Item1);
                    Done(strBuild);
                    Func<string, string> setProject = strArgs =>
                    {
                        // The queue count's answer and the result: a quick result may come first.
                        client.Send("IXBENIX,07,06," + strArgs + ",T3,END");
                        string[] replies = { client.Read(l => l.StartsWith("IXBENIX,07,")), client.Read(l => l.StartsWith("IXBENIX,07,")) };
                        // Exactly one of the two lines is the queue count; the other, without the
                        // T3 token, is the result returned.
                        Assert.Single(replies, r => Regex.IsMatch(r, "^IXBENIX,07,01,[01],T3,END$"));
                        return replies.Single(r => !r.EndsWith(",T3,END"));
                    };

                    // A new name whose SVN folder exists: refused, nothing renamed.
                    Assert.NotNull(Run(null, "svn", "mkdir", "-q", "-m", "taken", strOld + "X"));
                    Assert.Equal("IXBENIX,07,01,Rename SVN Address Is Exist!,END", setProject("RENAME,asked,Automobile,External," + strOld + ",CAR2;" + strTag + ";" + strTag + "X"));
                    // The blocking folder goes again so the next rename can pass.
                    Run(null, "svn", "rm", "-q", "-m", "taken", strOld + "X");

                    // The old name is given in lower case and the rename must still pass.
                    Assert.Equal("IXBENIX,07,01,PASS,END", setProject("RENAME,asked,Automobile,External," + strOld + ",CAR2;" + strTag.ToLower() + ";" + strNew));
                    Assert.Null(Run(null, "svn", "info", strOld));
                    Assert.Contains("URL= http://" + m_fmServer.strGitLabHost + "/" + strGitRenamed, Run(null, "svn", "cat", strRenamed + "/ProjectGitURL.url"));
                    strClone = Clone(strGitRenamed);
                    // The new product name CAR2 reaches module_config_common.h and the history
                    // row.
                    Assert.Matches("PRODUCT_NAME +\\(\"CAR2\"\\)", File.ReadAllText(strClone + "/Trunk/TDDI/FW/Product/6600A/TEMPLATE_6600A_LONGH_GCO_6_5/module_config_common.h"));
                    Assert.Contains("SVN_PATH: '" + strRenamed + "'", File.ReadAllText(strClone + "/.gitlab-ci.yml"));
                    Assert.Contains("SVNPath:" + strRenamed, File.ReadAllText(strClone + "/ReadMe.txt"));
                    string strList = Clone("cloudbuild_debug/cloudbuildproject_debug");
                    Assert.False(Directory.Exists(strList + "/Automobile/GlassVerify/GCO/6P5/" + Project(strTag)));
                    Assert.Equal("[点击访问项目: " + Project(strNew) + "](http://" + m_fmServer.strGitLabHost + "/" + strGitRenamed + ")",
                        File.ReadAllText(strList + "/Automobile/GlassVerify/GCO/6P5/" + Project(strNew) + "/README.md"));
                    Directory.Delete(strList, true);
                    DataRow row = History().Rows.Cast<DataRow>().Single(r => (string)r["SVN Address"] == strRenamed);
                    Assert.Equal("CAR2", row["ProjectName"]);

                    Assert.Equal("IXBENIX,07,01,PASS,END", setProject("DELETE,not needed,Automobile,External," + strRenamed + ",-"));
                    Assert.Null(Run(null, "svn", "info", strRenamed));
                    Assert.Null(Run(null, "git", "ls-remote", Git(strGitRenamed)));
                    Assert.DoesNotContain(History().Rows.Cast<DataRow>(), r => (string)r["SVN Address"] == strRenamed);
                    strList = Clone("cloudbuild_debug/cloudbuildproject_debug");
                    Assert.False(Directory.Exists(strList + "/Automobile/GlassVerify/GCO/6P5/" + Project(strNew)));
                    Directory.Delete(strList, true);
                }
            }
            finally
            {
                if (strClone != null)
                    try { Directory.Delete(strClone, true); } catch (IOException) { }
                // Deleted too in case the test stopped before the rename moved it.
                DeleteGitProject("CloudBuild_Debug/Z_" + Project(strTag));
                DeleteGitProject(strGitRenamed);
            }
        }
    }
}
