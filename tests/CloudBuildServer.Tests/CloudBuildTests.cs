using System;
using System.Data;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Global;
using Xunit;

namespace CloudBuildServer.Tests
{
    /// <summary>
    /// The cloud build (20) as a client asks for it: an FTP Queue folder (BuildInfo, Mail,
    /// MappingGen), the main server's duplicate check, queue and backups, its dispatch to a started
    /// sub-server, the sub-server's build through the GitLab stand-in's pipeline, the SVN commit and
    /// Excel history through the main server, and the result mails; then the sub-server gone and one
    /// that stops answering.
    /// </summary>
    public class CloudBuildTests : IClassFixture<ServerFixture>
    {
        readonly ServerFixture server;
        static readonly string strState = Environment.GetEnvironmentVariable("CBS_STATE") ?? "/tmp/cbs-env";
        readonly string strTag = "L" + Guid.NewGuid().ToString("N").Substring(0, 8);

        public CloudBuildTests(ServerFixture server) { this.server = server; }

        /// <summary>A Queue folder as the client uploads it; the mails go to &lt;name&gt;@company.example.</summary>
        string Queue(string strName, string strAdditionalInfo, string strMapping, string strChip = "9881H", string strGlassFactory = "BOE")
        {
            string strFolder = strTag + "_" + strName;
            string strQueue = Path.Combine(strState, "ftp", "CloudBuild", "Queue", strFolder);
            Directory.CreateDirectory(strQueue + "/BuildInfo");
            Directory.CreateDirectory(strQueue + "/Mail");
            Directory.CreateDirectory(strQueue + "/MappingGen");
            File.WriteAllText(strQueue + "/BuildInfo/BuildInfo.ini", "[User Parameter]\r\nApplicant=ADMIN01\r\nUserName=Tester\r\nAdditionalInfo=" + strAdditionalInfo +
                "\r\n\r\n[SVN Parameter]\r\nSVNType=Agent\r\nProjectName=PRJ1\r\nGlassModel=GM1\r\n\r\n[Chip Parameter]\r\nChip=" + strChip + "\r\nInterface=SPI\r\nDDIMode=LONGH\r\n" +
                "GlassFactory=" + strGlassFactory + "\r\nGlassFactoryASCII=BOE\r\nGlassSize=6_5\r\nNotchType=NONE\r\n\r\n[FW Parameter]\r\nFileType=hex\r\nFWVerRelease=07\r\n");
            File.WriteAllText(strQueue + "/Mail/Mail.ini", "[Mail]\r\n" + strFolder + "@company.example\r\n");
            File.WriteAllText(strQueue + "/MappingGen/panel_mapping.h", strMapping + "\n");
            return strFolder;
        }

        static string Mail(Func<string, bool> wanted, int inSeconds)
        {
            for (int i = 0; i < inSeconds * 2; i++)
            {
                string strMail = Directory.GetFiles(Path.Combine(strState, "mail"), "*.eml").Select(File.ReadAllText).FirstOrDefault(wanted);
                if (strMail != null)
                    return strMail;
                Thread.Sleep(500);
            }
            throw new TimeoutException("no such mail");
        }

        /// <summary>The 20 reply, passing over the broadcasts (F0 history update) between.</summary>
        static string Ask20(ServerTests.Client client, string strFolder, string strTick)
        {
            client.Send("IXBENIX,20,01," + strFolder + "," + strTick + ",END");
            return client.Read(l => l.StartsWith("IXBENIX,20,"));
        }

        static string To(string strFolder) { return "To: " + strFolder + "@company.example"; }

        /// <summary>The html body and the attachments (name, bytes) of a stored mail.</summary>
        static (string, (string, byte[])[]) Parts(string strMail)
        {
            MatchCollection parts = Regex.Matches(strMail, "content-type: ([^;\r\n]+)[^\r\n]*\r\n(?:[^\r\n]+\r\n)*?\r\n([A-Za-z0-9+/=\r\n]+)", RegexOptions.IgnoreCase);
            string strBody = Encoding.UTF8.GetString(Convert.FromBase64String(parts[0].Groups[2].Value));
            var files = parts.Cast<Match>().Skip(1).Select(m => (Regex.Match(m.Value, "filename=([^\r\n;]+)").Groups[1].Value.Trim('"'), Convert.FromBase64String(m.Groups[2].Value))).ToArray();
            return (strBody, files);
        }

        [Fact]
        public void CloudBuildRunsOnTheSubServerAndMailsTheFirmwareOrTheFailure()
        {
            string strSub = server.strApp + "_Sub1";
            string strNetLog = Path.Combine(server.strApp, "CloudBuildLog", "MultiNetLog", DateTime.Now.ToString("yyyy-MM-dd") + ".txt");
            Func<string> netLog = () => File.Exists(strNetLog) ? File.ReadAllText(strNetLog) : "";
            server.Up(strSub);
            Process sub = server.Start(strSub);
            try
            {
                for (int i = 0; i < 120 && !netLog().Contains("Rec: IXBENIX,111,02," + strSub); i++)
                    Thread.Sleep(500);
                Assert.Contains("Rec: IXBENIX,111,02," + strSub, netLog());

                string strGood = Queue("good", strTag, "#define MAPPING_ROWS (18)");
                string strSame = Queue("same", strTag, "#define MAPPING_ROWS (18)");
                string strFail = Queue("fail", strTag + "F", "#include \"panel_gamma_table.h\"");
                using (ServerTests.Client client = new ServerTests.Client(server.inPort))
                {
                    client.Ask("IXBENIX,00,02,tester,2.0.0.0,T1,END");
                    Assert.Equal("IXBENIX,20,00,T2,END", Ask20(client, strGood, "T2"));
                    // Queued with its fingerprint kept for a restart.
                    Assert.Contains(strGood + "=" + strTag.ToUpper() + "PRJ1GM1", File.ReadAllText(Path.Combine(server.strApp, "SameDicBackup.ini")));
                    // The same settings while the first is queued or building: refused by mail.
                    Assert.Equal("IXBENIX,20,00,T3,END", Ask20(client, strSame, "T3"));
                    Assert.Contains("Server正在Build: " + strGood + " 的任务", Parts(Mail(m => m.Contains(To(strSame)), 30)).Item1);

                    // A refused chip and glass combination.
                    string strPanel = Queue("panel", strTag + "P", "#define MAPPING_ROWS (18)", "9882Q", "BOE-PANDA熊猫");
                    Assert.Equal("IXBENIX,20,00,T6,END", Ask20(client, strPanel, "T6"));
                    Assert.Contains("Server不支援 9882Q+BOE-PANDA熊猫 的編譯組合", WebUtility.HtmlDecode(Parts(Mail(m => m.Contains(To(strPanel)), 30)).Item1));

                    var (strBody, files) = Parts(Mail(m => m.Contains(To(strGood)) && m.Contains("Subject: Cloud Build Firmware Complete"), 180));
                    Assert.Contains("Hi Admin One!", strBody);
                    files = files.Where(f => f.Item1 != "Hex_Release_Note.xlsx").ToArray();
                    Assert.Equal(new[] { ".bin", ".hex", ".ixbenix" }, files.Select(f => Path.GetExtension(f.Item1)).OrderBy(x => x));
                    string strId = Regex.Match(files[0].Item1, "^\\d+").Value;
                    Assert.All(files, f => Assert.Matches("^" + strId + "_BOE_65_LONGH_" + strTag + "_V0x80\\.0x00\\.0x01_AP_0x01_MP_\\d{8}\\.", f.Item1));
                    // The hex the pipeline built from the pushed sources, with the request's edits.
                    string strHex = Encoding.ASCII.GetString(files.First(f => f.Item1.EndsWith(".hex")).Item2);
                    Assert.Matches("^(:[0-9A-F]+\r?\n)+$", strHex);
                    Assert.EndsWith(":00000001FF", strHex.TrimEnd());
                    string strImage = string.Concat(Regex.Matches(strHex, ":([0-9A-F]{2})[0-9A-F]{4}00([0-9A-F]*)[0-9A-F]{2}\r?\n").Cast<Match>()
                        .Select(m => Encoding.ASCII.GetString(Enumerable.Range(0, m.Groups[2].Length / 2).Select(k => Convert.ToByte(m.Groups[2].Value.Substring(k * 2, 2), 16)).ToArray())));
                    Assert.Contains("#define MAPPING_ROWS (18)", strImage);
                    Assert.Matches("#define FW_VER_RELEASE +\\( 07 \\)", strImage);

                    // Committed through the main server (108) under the project tree, the Excel
                    // history row written there (110) and copied to FTP.
                    string strProject = "file://" + strState + "/svn/CloudBuild/Project/CloudBuildDebug225/Agent/GlassTrunk/Trunk_1.0.2.5/Trunk_9881H_LONGH_BOE_6_5_GM1_NONE_SPI_" + strTag.ToUpper();
                    Assert.Contains(files.First(f => f.Item1.EndsWith(".hex")).Item1, Svn("ls", strProject + "/Info/Hex"));
                    DataTable history = Tool.ExcelToDataTable(Path.Combine(strState, "ftp", "CloudBuild", "HistoryBuildInfoDebug_225", "GlassBuildInfo.xlsx"), "Sheet1", true);
                    DataRow row = history.Rows.Cast<DataRow>().Single(r => (string)r["SVN Address"] == strProject);
                    Assert.Equal(strTag, row["AdditionalInfo"]);
                    Assert.Equal(strId, row["ID"]);
                    Assert.Equal("9881H", row["Chip"]);

                    // A pipeline that fails on the request's header: the fail mail with the
                    // pipeline's artifacts and the backup mail naming the task.
                    Assert.Equal("IXBENIX,20,00,T4,END", Ask20(client, strFail, "T4"));
                    var (strFailBody, failFiles) = Parts(Mail(m => m.Contains(To(strFail)), 180));
                    Assert.Contains("Subject: Cloud Build Firmware Fail", Mail(m => m.Contains(To(strFail)), 1));
                    Assert.Contains("Error Message：Git Pipelines Fail", strFailBody);
                    Assert.Equal("GitBuildFail.zip", failFiles.Single().Item1);
                    Assert.Contains("FailTask : " + strFail, Parts(Mail(m => m.Contains("To: backup@company.example") && m.Contains("Subject: Cloud Build Firmware Fail") && Parts(m).Item1.Contains("FailTask : " + strFail), 30)).Item1);

                    // The sub-server gone: the main server drops it, and a new request waits in the
                    // queue and its backup.
                    sub.Kill();
                    Thread.Sleep(5000);
                    string strWait = Queue("wait", strTag + "W", "#define MAPPING_ROWS (18)");
                    Assert.Equal("IXBENIX,20,00,T5,END", Ask20(client, strWait, "T5"));
                    Thread.Sleep(5000);
                    Assert.Contains("[" + strWait + "]\r\nstrPath=" + strWait, File.ReadAllText(Path.Combine(server.strApp, "TaskBackup.ini")).Replace("\n", "\r\n").Replace("\r\r", "\r"));
                    Assert.DoesNotContain("Send: IXBENIX,20,02," + strWait, netLog());

                    // A sub-server that stops answering: after more than five unanswered turns the
                    // crash mail, and it is dropped; the request is not given to it.
                    string strHung = "/hung/" + strTag + "/CloudBuildServer.exe";
                    using (TcpClient hung = new TcpClient("127.0.0.1", server.inSubPort))
                    {
                        byte[] register = Encoding.Unicode.GetBytes("IXBENIX,111,02," + strHung + ",1.0.0.0,END\r\n");
                        hung.GetStream().Write(register, 0, register.Length);
                        Mail(m => m.Contains("Subject: From Cloud Build Main Server, Sub-Server Crash") && m.Contains("<p>Path: " + strHung + "</p>"), 120);
                    }
                    Assert.DoesNotContain("Send: IXBENIX,20,02," + strWait, netLog());
                }
            }
            finally
            {
                if (!sub.HasExited)
                    sub.Kill();
                try { Directory.Delete(strSub, true); } catch (IOException) { }
                // The requests that were refused or never built leave their Queue folders.
                foreach (string strLeft in Directory.GetDirectories(Path.Combine(strState, "ftp", "CloudBuild", "Queue"), strTag + "_*"))
                    Directory.Delete(strLeft, true);
            }
        }

        static string Svn(params string[] args)
        {
            ProcessStartInfo psi = new ProcessStartInfo("svn", string.Join(" ", args.Select(a => "\"" + a + "\""))) { UseShellExecute = false, RedirectStandardOutput = true };
            using (Process svn = Process.Start(psi))
            {
                string strOut = svn.StandardOutput.ReadToEnd();
                svn.WaitForExit();
                return strOut;
            }
        }
    }
}
