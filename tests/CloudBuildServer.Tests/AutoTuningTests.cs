using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Xunit;
using Client = CloudBuildServer.Tests.ServerTests.Client;

namespace CloudBuildServer.Tests
{
    /// <summary>
    /// The started main server with a sub-server of its own (a 31 task runs on a sub-server), and
    /// a repository of the test's own for the tuning projects (stubs/autotuning/seed).
    /// </summary>
    public class AutoTuningFixture : ServerFixture, IDisposable
    {
        public static readonly string strState = Environment.GetEnvironmentVariable("CBS_STATE") ?? "/tmp/cbs-env";
        public readonly string strRepo = Path.Combine(Path.GetTempPath(), "cbs-at-" + Guid.NewGuid().ToString("N"));
        public readonly string strSub;
        readonly Process sub;

        public AutoTuningFixture()
        {
            Run("svnadmin", "create", strRepo);
            strSub = strApp + "_Sub1";
            Up(strSub);
            sub = Start(strSub);
            string strLog = Path.Combine(strApp, "CloudBuildLog", "MultiNetLog", DateTime.Now.ToString("yyyy-MM-dd") + ".txt");
            for (int i = 0; i < 120 && !(File.Exists(strLog) && File.ReadAllText(strLog).Contains("Rec: IXBENIX,111,02," + strSub + "/")); i++)
                Thread.Sleep(500);
        }

        /// <summary>A tuning project of the seed at URL &lt;repository&gt;/strName.</summary>
        public string Project(string strName)
        {
            string strUrl = "file://" + strRepo + "/" + strName;
            Run(strRoot + "/stubs/autotuning/seed", strUrl);
            return strUrl;
        }

        public static string Run(string strFile, params string[] args)
        {
            ProcessStartInfo psi = new ProcessStartInfo(strFile, string.Join(" ", args.Select(a => "\"" + a + "\""))) { UseShellExecute = false, RedirectStandardOutput = true };
            using (Process process = Process.Start(psi))
            {
                string strOutput = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                Assert.True(process.ExitCode == 0, strFile + " " + string.Join(" ", args));
                return strOutput;
            }
        }

        public new void Dispose()
        {
            if (!sub.HasExited)
                sub.Kill();
            base.Dispose();
            foreach (string strFolder in new[] { strSub, strRepo })
                try { Directory.Delete(strFolder, true); } catch (IOException) { }
        }
    }

    /// <summary>
    /// The AutoTuning jobs as the tuning client drives them on the started server: 34 support
    /// check, 30 sources to FTP, 31 the one-dragon task (handed to the sub-server: FTP job, SVN
    /// checkout, AutoTuning.exe, the local firmware build with its fail and rebuild path, commit,
    /// mails), 36 XML part, 40 tuned parameter mail and backup. Mails are read from the SMTP
    /// stand-in's folder.
    /// </summary>
    public class AutoTuningTests : IClassFixture<AutoTuningFixture>
    {
        readonly AutoTuningFixture fx;
        readonly string strId = Guid.NewGuid().ToString("N").Substring(0, 8);

        public AutoTuningTests(AutoTuningFixture fx) { this.fx = fx; }

        Client Login()
        {
            Client client = new Client(fx.inPort);
            Assert.Equal("IXBENIX,00,00,T1,END", client.Ask("IXBENIX,00,02,tuner,2.0.0.0,T1,END"));
            return client;
        }

        static string Ftp(string strPath) { return Path.Combine(AutoTuningFixture.strState, "ftp", "CloudBuild", strPath); }

        static void Put(string strFile, string strText)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(strFile));
            File.WriteAllText(strFile, strText);
        }

        /// <summary>The stored mail to strTo with the subject: its HTML body and its attachments by name.</summary>
        internal static (string strBody, ILookup<string, string> attachments) WaitMail(string strTo, string strSubject)
        {
            for (int i = 0; i < 480; i++)
            {
                foreach (string strFile in Directory.GetFiles(Path.Combine(AutoTuningFixture.strState, "mail")))
                {
                    string strMail = File.ReadAllText(strFile);
                    if (!strMail.Contains("<" + strTo + ">") || !strMail.Contains("\nSubject: " + strSubject + "\r"))
                        continue;
                    // The parts: headers, a blank line, base64 lines.
                    var parts = Regex.Matches(strMail, "content-type: ([^;\r]+)(?:; name=([^\r]+)|[^\r]*)\r\n(?:[^\r]+\r\n)*\r\n([A-Za-z0-9+/=\r\n]+)").Cast<Match>()
                        .Select(m => new { strName = m.Groups[2].Value, strText = Encoding.UTF8.GetString(Convert.FromBase64String(m.Groups[3].Value)) }).ToList();
                    return (parts.First(p => p.strName == "").strText, parts.Where(p => p.strName != "").ToLookup(p => p.strName, p => p.strText));
                }
                Thread.Sleep(500);
            }
            throw new TimeoutException("no mail " + strSubject + " to " + strTo);
        }

        [Fact]
        public void SupportCheckPassesATuningProjectAndNamesWhatAnotherPathLacks()
        {
            string strProject = fx.Project("P34_" + strId);
            // A project whose para_version.h names no core version.
            string strNoVersion = fx.Project("P34n_" + strId);
            string strParaVersion = Path.Combine(Path.GetTempPath(), "para_version_" + strId + ".h");
            File.WriteAllText(strParaVersion, "#define OFFICIAL_RELEASE    (ON)\n");
            AutoTuningFixture.Run("svnmucc", "-m", "no core version", "put", strParaVersion, strNoVersion + "/Trunk_9881H/TDDI/FW/Product/common/para_version.h");
            File.Delete(strParaVersion);
            using (Client client = Login())
            {
                // The XML version folder for its FW core 1.5.2.5: the client setting's AutoTuningXML/1.5.0.0.
                Assert.Equal("IXBENIX,34,02,PASS,1.5.0.0,T2,END", client.Ask("IXBENIX,34,01," + strProject + ",T2,END"));
                // A path without Trunk_9881H (with Cmodel, TDDI and Tool): FAIL with what it lacks.
                Assert.Equal("IXBENIX,34,02,FAIL,所选SVN路径需包含Trunk_9881H$并且Trunk_9881H需包含Cmodel TDDI Tool这3个资料夹$你当下不符合的内容有：$1.SVN路径不包含Trunk_9881H$,END",
                    client.Ask("IXBENIX,34,01," + strProject + "/Trunk_9881H,T3,END"));
                // No core version: FAIL with the reason.
                Assert.Equal("IXBENIX,34,02,FAIL,This FWCoreVersion doesn't support AutoTuning,END", client.Ask("IXBENIX,34,01," + strNoVersion + ",T4,END"));
            }
        }

        [Fact]
        public void SourceFetchPutsTheTuningSourcesOnFtpAndAnswersTheirFtpPathAndFwVersion()
        {
            string strProject = fx.Project("P30_" + strId);
            string strAccount = "at30" + strId;
            using (Client client = Login())
            {
                Assert.Equal("IXBENIX,35,00,T2,END", client.Ask("IXBENIX,30,02," + strProject + "," + strAccount + ",T2,END"));
                // The FW version from the template's module_config_common.h, panel_setting.h and common_sys_define.h.
                Assert.Matches("^IXBENIX,30,02,AutoTuning\\\\" + strAccount + ",143\\.69\\.1\\.0,\\d+,END$", client.Read(l => l.StartsWith("IXBENIX,30,")));
            }
            Assert.Equal(File.ReadAllText(ServerFixture.strRoot + "/stubs/autotuning/AutoTuning.xml"), File.ReadAllText(Ftp("AutoTuning/" + strAccount + "/SourceCode/AutoTuning/AutoTuning.xml")));
            Assert.Contains("PRODUCT_TEMPLATE_9881H_LO", File.ReadAllText(Ftp("AutoTuning/" + strAccount + "/Temp/product_sel.h")));
        }

        /// <summary>A tuning job on FTP as the client uploads it: Info and the Cmodel captures.</summary>
        string PutJob(string strAccount, string strProject, string strCaptures)
        {
            string strJob = Ftp("AutoTuning/" + strAccount);
            Put(strJob + "/Info/BuildInfo.ini", "[User Parameter]\r\nApplicant=ADMIN01\r\nUserName=Tia Tuner\r\nSVNPath=" + strProject + "\r\n\r\n[ICType]\r\nChipID=9881H\r\n");
            Put(strJob + "/Info/Mail.ini", "[Mail]\r\n" + strAccount + "@company.example\r\n");
            Put(strJob + "/Info/TuningItem.ini", "[TuningItem]\r\nNOISE_THRESHOLD=1\r\nFRAME_FILTER_LEVEL=1\r\n");
            Put(strJob + "/SourceCode/AutoTuning/capture.csv", strCaptures);
            return strAccount + "@company.example";
        }

        [Fact]
        public void OneDragonTaskTunesBuildsCommitsAndMailsTheFirmwareOrTheFailure()
        {
            string strPass = fx.Project("P31_" + strId), strBad = fx.Project("P31bad_" + strId);
            string strMailPass = PutJob("at31" + strId, strPass, "NOISE_THRESHOLD,40,71.5\nNOISE_THRESHOLD,55,93\nFRAME_FILTER_LEVEL,2,79\nFRAME_FILTER_LEVEL,3,85.5\n");
            string strMailLow = PutJob("at31low" + strId, fx.Project("P31low_" + strId), "NOISE_THRESHOLD,55,93\nFRAME_FILTER_LEVEL,2,79\n");
            // A tuned value the firmware refuses (#error above 100): the build fails, is rebuilt once, fails again.
            string strMailBad = PutJob("at31bad" + strId, strBad, "NOISE_THRESHOLD,120,99\nFRAME_FILTER_LEVEL,3,85.5\n");
            using (Client client = Login())
            {
                Assert.Equal("IXBENIX,31,00,T2,END", client.Ask("IXBENIX,31,03,AutoTuning\\at31" + strId + ",at31" + strId + ",2.3,T2,END"));
                Assert.Equal("IXBENIX,31,00,T3,END", client.Ask("IXBENIX,31,03,AutoTuning\\at31low" + strId + ",at31low" + strId + ",2.3,T3,END"));
                Assert.Equal("IXBENIX,31,00,T4,END", client.Ask("IXBENIX,31,03,AutoTuning\\at31bad" + strId + ",at31bad" + strId + ",2.3,T4,END"));
            }

            // Tuned (result 32): the tuned values and FW version 2.3 committed with AUTO_BUILD OFF,
            // the firmware built from them, its hex committed under Info/Hex and mailed.
            var complete = WaitMail(strMailPass, "Auto Tuning Firmware Complete");
            Assert.Contains("您透過 Auto Tuning Tool 建置的 Firmware 已經完成 !", complete.strBody);
            string strTemplate = strPass + "/Trunk_9881H/TDDI/FW/Product/9881H/TEMPLATE_9881H_LO/";
            Assert.Matches("NOISE_THRESHOLD +\\(55\\)\\s+#define FRAME_FILTER_LEVEL +\\(3\\)", AutoTuningFixture.Run("svn", "cat", strTemplate + "parameter_tuning.h"));
            Assert.Matches("#define FW_VER_TEST \\( 0x03 \\)\n#define FW_VER_RELEASE \\( 0x02 \\)", AutoTuningFixture.Run("svn", "cat", strTemplate + "module_config_common.h"));
            Assert.Contains("AUTO_BUILD          (OFF)", AutoTuningFixture.Run("svn", "cat", strPass + "/Trunk_9881H/TDDI/FW/Product/common/common_config.h"));
            string strHexName = AutoTuningFixture.Run("svn", "ls", strPass + "/Info/Hex").Split('\n').Single(f => f.EndsWith(".hex"));
            Assert.Matches("^FW_TDDI_AutoTuning_\\d{12}\\.hex$", strHexName);
            string strHex = AutoTuningFixture.Run("svn", "cat", strPass + "/Info/Hex/" + strHexName);
            Assert.Equal(strHex, complete.attachments[strHexName].Single());
            string strImage = Encoding.ASCII.GetString(strHex.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries)
                .Where(l => l.Substring(7, 2) == "00").SelectMany(l => Enumerable.Range(0, Convert.ToInt32(l.Substring(1, 2), 16)).Select(i => Convert.ToByte(l.Substring(9 + 2 * i, 2), 16))).ToArray());
            Assert.Matches("NOISE_THRESHOLD +\\(55\\)", strImage);
            Assert.Contains("(55)   // pass rate 93.0%", AutoTuningFixture.Run("svn", "cat", strPass + "/Info/Hex/BestTunningPara.h"));

            // Below a pass rate (result 33): the failure mail with the tool's message and log.
            var low = WaitMail(strMailLow, "AutoTuning Fail");
            Assert.Contains("Error Message：FRAME_FILTER_LEVEL pass rate 79.0% below 80.0%", low.strBody);
            Assert.Contains("FRAME_FILTER_LEVEL = 2 -> 79.0%", low.attachments[DateTime.Now.ToString("yyyy-MM-dd") + "_at31low" + strId + ".txt"].Single());

            // The build fails, is rebuilt once and fails again: the fail log and its error code mailed.
            var bad = WaitMail(strMailBad, "AutoTuning Build Firmware Fail");
            Assert.Contains("product_config.h:6:1: error: #error \"NOISE_THRESHOLD above 100\"</p>", bad.strBody);
            string strFailLog = bad.attachments["at31bad" + strId + "_FailLog.txt"].Single();
            // The shell output of the build and of its rebuild, then the line that failed the rebuild.
            Assert.Equal(3, Regex.Matches(strFailLog, "at31bad" + strId + "/SourceCode/Trunk_9881H/TDDI/FW/Product/9881H/TEMPLATE_9881H_LO/product_config.h:6:1: error").Count);
            Assert.DoesNotContain("Info/", AutoTuningFixture.Run("svn", "ls", strBad).Split('\n'));
        }

        [Fact]
        public void XmlPartIsRebuiltFromSvnAndUploaded()
        {
            // The project tree XML as the content timer left it, and a new project in the Test part.
            Put(fx.strApp + "/AutoTuningXml/CloudBuildDebug225.xml", "<?xml version=\"1.0\" encoding=\"utf-8\"?><TreeContents><Var Name=\"Project\" File=\"true\"><Var Name=\"Test\" File=\"false\" /></Var></TreeContents>");
            string strNew = "file://" + AutoTuningFixture.strState + "/svn/CloudBuild/Project/CloudBuildDebug225/Test/9881H/Sample_" + strId;
            AutoTuningFixture.Run("svn", "mkdir", "-q", "--parents", "-m", "test project", strNew);
            try
            {
                using (Client client = Login())
                {
                    Assert.Equal("IXBENIX,36,00,T2,END", client.Ask("IXBENIX,36,00,T2,END"));
                    Assert.Equal("IXBENIX,36,01,00,END", client.Read(l => l.StartsWith("IXBENIX,36,")));
                }
                Assert.Matches("<Var Name=\"Test\" File=\"false\">\\s*<Var Name=\"9881H\" File=\"false\">(\\s*<Var[^>]*/>)*\\s*<Var Name=\"Sample_" + strId + "\"",
                    File.ReadAllText(Ftp("AutoTuningXml/CloudBuildDebug225.xml")));
            }
            finally
            {
                AutoTuningFixture.Run("svn", "rm", "-q", "-m", "test project", strNew);
            }
        }

        [Fact]
        public void TunedParameterFileIsMailedAndTheTuningFolderBackedUp()
        {
            string strFolder = fx.strApp + "/AutoTuningWork/at40" + strId;
            Put(strFolder + "/Info/BuildInfo.ini", "[User Parameter]\r\nApplicant=ADMIN01\r\nUserName=Tia Tuner\r\n");
            Put(strFolder + "/Info/Mail.ini", "[Mail]\r\nat40" + strId + "@company.example\r\n");
            Put(strFolder + "/TuningResult/BestTunningPara.h", "#define NOISE_THRESHOLD (55)\n");
            Put(strFolder + "_parameter_tuning.h", "#define NOISE_THRESHOLD             (55)\n");
            using (Client client = Login())
                Assert.Equal("IXBENIX,40,00,T2,END", client.Ask("IXBENIX,40,02," + strFolder + "," + strFolder + "_parameter_tuning.h,T2,END"));

            var mail = WaitMail("at40" + strId + "@company.example", "Auto Tuning Tuned Parameter_tuning.h Pass");
            Assert.Contains("<p>Hi Tia Tuner!</p>", mail.strBody);
            Assert.Equal("#define NOISE_THRESHOLD             (55)\n", mail.attachments["at40" + strId + "_parameter_tuning.h"].Single());
            Assert.Equal("#define NOISE_THRESHOLD (55)\n", mail.attachments["BestTunningPara.h"].Single());
            Assert.False(Directory.Exists(strFolder));
            Assert.Equal("#define NOISE_THRESHOLD (55)\n", File.ReadAllText(fx.strApp + "/AutoTuningWorkBackup/at40" + strId + "/TuningResult/BestTunningPara.h"));

            // A folder outside AutoTuningWork is backed up as well, but stays where it is.
            string strOther = fx.strApp + "/AutoTuningKeep/at40k" + strId;
            Put(strOther + "/Info/Mail.ini", "[Mail]\r\nat40k" + strId + "@company.example\r\n");
            using (Client client = Login())
                Assert.Equal("IXBENIX,40,00,T3,END", client.Ask("IXBENIX,40,02," + strOther + ",,T3,END"));
            Assert.True(File.Exists(strOther + "/Info/Mail.ini"));
            Assert.True(File.Exists(fx.strApp + "/AutoTuningWorkBackup/at40k" + strId + "/Info/Mail.ini"));
        }
    }
}
