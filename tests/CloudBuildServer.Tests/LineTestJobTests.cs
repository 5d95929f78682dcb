using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Windows.Forms;
using TCPServer;
using Xunit;
using Client = CloudBuildServer.Tests.ServerTests.Client;

namespace CloudBuildServer.Tests
{
    /// <summary>
    /// The AutoLineTest jobs as the line-test client drives them on the started main server, which
    /// hands 81 and 86 to its sub-server: 81 the whole line test (FTP files, SVN code, DP/MP, line
    /// tuning, CModel build and run, line-test check, FW build, commits, release note, mail), 86
    /// the FW build alone answered by the sub-server's 96 through the main server, 87 the SVN path
    /// check; the projects come from stubs/linetest/seed, the tools from stubs/linetest.
    /// </summary>
    public class LineTestJobTests : IClassFixture<AutoTuningFixture>
    {
        readonly AutoTuningFixture fx;
        readonly string strId = Guid.NewGuid().ToString("N").Substring(0, 8);

        public LineTestJobTests(AutoTuningFixture fx) { this.fx = fx; }

        Client Login(string strAccount)
        {
            Client client = new Client(fx.inPort);
            Assert.Equal("IXBENIX,00,00,T1,END", client.Ask("IXBENIX,00,02," + strAccount + ",2.0.0.0,T1,END"));
            return client;
        }

        string Project(string strName)
        {
            string strUrl = "file://" + fx.strRepo + "/" + strName;
            AutoTuningFixture.Run(ServerFixture.strRoot + "/stubs/linetest/seed", strUrl);
            return strUrl;
        }

        static string Ftp(string strPath) { return Path.Combine(AutoTuningFixture.strState, "ftp", "CloudBuild", strPath); }

        /// <summary>What the client uploads to FTP AutoLineTest\folder before it sends 81.</summary>
        static void Upload(string strFolder, string strMailTo, bool boWithCross)
        {
            string strDir = Ftp("AutoLineTest/" + strFolder);
            Directory.CreateDirectory(strDir);
            File.WriteAllText(strDir + "/AutoLineTestSetting.ini", "[UserInfo]\r\nUserName=Line Tester\r\n[MainUI]\r\nm_txtProjectName=LT Project\r\n" +
                "[ServerNeedRunItem]\r\nLineTuning=1\r\nLineTest=1\r\n[LineTuning]\r\nRadiusOfPhi=2.5\r\n[LineTestEnable]\r\nLinearity=1\r\nJitter=1\r\nNoise=0\r\n");
            File.WriteAllText(strDir + "/Mail.ini", "[Mail]\r\n" + strMailTo + "\r\n");
            File.WriteAllText(strDir + "/FileInfo.ini", "[FileInfo]\r\nLinearity.csv\r\nJitter.csv\r\n");
            File.WriteAllText(strDir + "/Linearity.csv", "100,98\r\n200,203\r\n300,299\r\n");
            File.WriteAllText(strDir + "/Jitter.csv", "50,51\r\n60,59\r\n");
            File.WriteAllText(strDir + "/Other.csv", "1,9\r\n");
            File.WriteAllText(strDir + "/Horizontal_LineTuning.csv", "10,8\r\n20,18\r\n");
            File.WriteAllText(strDir + "/Vertical_LineTuning.csv", "10,11\r\n20,21\r\n");
            if (boWithCross)
                File.WriteAllText(strDir + "/Cross_LineTuning.csv", "5,5\r\n");
            File.WriteAllText(strDir + "/LineTestConfig.ini", "[Limit]\r\nLinearity=3\r\nJitter=1\r\n");
            File.WriteAllText(strDir + "/SVNCommitLog.txt", "Line test of LT Project\r\n");
        }

        /// <summary>The HTML body of the stored mail to strTo with the subject that has no attachments (one base64 part).</summary>
        static string MailBody(string strTo, string strSubject)
        {
            for (int i = 0; i < 600; i++)
            {
                foreach (string strFile in Directory.GetFiles(Path.Combine(AutoTuningFixture.strState, "mail")))
                {
                    string strMail = File.ReadAllText(strFile);
                    if (strMail.Contains("\nTo: " + strTo + "\r") && strMail.Contains("\nSubject: " + strSubject + "\r"))
                        return System.Text.Encoding.UTF8.GetString(Convert.FromBase64String(strMail.Substring(strMail.IndexOf("\r\n\r\n")).Trim()));
                }
                System.Threading.Thread.Sleep(500);
            }
            throw new TimeoutException("no mail " + strSubject + " to " + strTo);
        }

        [Fact]
        public void LineTestTunesTestsBuildsCommitsAndMailsTheHexWithItsReport()
        {
            // Another project of the same account ran first (up to its tuning), so its checkout lies
            // beside this one's; it is the one the file system lists first (ext4: by name hash), as
            // a search for the hex folder from the account's folder meets it first.
            string strProbe = Path.Combine(Path.GetTempPath(), "lt81-" + strId);
            foreach (string strName in new[] { "LT81_" + strId, "LT81B_" + strId })
                Directory.CreateDirectory(Path.Combine(strProbe, strName));
            string[] astrNames = Directory.GetDirectories(strProbe).Select(Path.GetFileName).ToArray();
            Directory.Delete(strProbe, true);
            string strOther = Project(astrNames[0]);
            Upload(astrNames[0], "lt81b" + strId + "@company.example", false);
            using (Client client = Login("lt81" + strId))
                Assert.Equal("IXBENIX,81,00,END", client.Ask("IXBENIX,81,06," + astrNames[0] + ",130,60," + strOther + "/Trunk_9881H,2.4,636000000000000080,END"));
            MailBody("lt81b" + strId + "@company.example", "AutoLineTest  Fail_Debug");
            string strOtherHex = AutoTuningFixture.Run("svn", "log", "-q", strOther + "/Trunk_9881H/Hex");

            string strUrl = Project(astrNames[1]);
            string strMail = "lt81" + strId + "@company.example";
            Upload(astrNames[1], strMail, true);
            using (Client client = Login("lt81" + strId))
                Assert.Equal("IXBENIX,81,00,END", client.Ask("IXBENIX,81,06," + astrNames[1] + ",130,60," + strUrl + "/Trunk_9881H,2.4,636000000000000081,END"));

            var mail = AutoTuningTests.WaitMail(strMail, "AutoLineTest Complete_Debug");
            Assert.Contains("LT Project", mail.strBody);
            // The check ran the enabled items on the CModel's errors of the listed inputs.
            Assert.Equal("Item,MaxError,Limit,Result\nLinearity,3,3,PASS\nJitter,1,1,PASS\n", mail.attachments["LineTestReport.csv"].Single());
            Assert.Equal("[Limit]\r\nLinearity=3\r\nJitter=1\r\n", mail.attachments["LineTestConfig.ini"].Single());
            string strHex = mail.attachments.Select(a => a.Key).Single(k => k.EndsWith(".hex"));
            Assert.Matches("^Proj_MP_AutoLineTest_\\d{12}_SVN\\d+\\.hex$", strHex);
            Assert.StartsWith(":", mail.attachments[strHex].Single());
            Assert.Contains("Hex_Release_Note.xlsx", mail.attachments.Select(a => a.Key));

            // Committed: the DP/MP asked for, the tuned offsets, MP mode off; the edge palm switch is back.
            string strTemplate = strUrl + "/Trunk_9881H/TDDI/FW/Product/9881H/TEMPLATE_9881H_LO/";
            string strTuning = AutoTuningFixture.Run("svn", "cat", strTemplate + "parameter_tuning.h");
            Assert.Contains("FRAMEDATA_DP             ( 130 )", strTuning);
            Assert.Contains("FRAMEDATA_MP             ( 60 )", strTuning);
            Assert.Matches("LINE_TUNING_HORIZONTAL_OFFSET\\s+\\( 2 \\)", strTuning);
            Assert.Matches("LINE_TUNING_VERTICAL_OFFSET\\s+\\( -1 \\)", strTuning);
            Assert.Matches("LINE_TUNING_RADIUS_OF_PHI\\s+\\( 5 \\)", strTuning);
            Assert.Contains("ENABLE_EDGE_PALM_LIGHT    (ON)", AutoTuningFixture.Run("svn", "cat", strTemplate + "module_config.h"));
            Assert.Contains("MP_MODE             (OFF)", AutoTuningFixture.Run("svn", "cat", strUrl + "/Trunk_9881H/TDDI/FW/Product/common/common_config.h"));
            string strHexList = AutoTuningFixture.Run("svn", "ls", strUrl + "/Trunk_9881H/Hex");
            Assert.Contains(strHex.Substring(0, strHex.IndexOf("_SVN")) + ".hex", strHexList);
            Assert.Contains("Hex_Release_Note.xlsx", strHexList);
            Assert.Equal(strOtherHex, AutoTuningFixture.Run("svn", "log", "-q", strOther + "/Trunk_9881H/Hex"));
        }

        [Fact]
        public void LineTestStopsWithAFailureMailWhenTheTuningToolRefusesItsInput()
        {
            string strUrl = Project("LTF_" + strId);
            string strMail = "ltf" + strId + "@company.example";
            Upload("LTF_" + strId, strMail, false);
            using (Client client = Login("ltf" + strId))
                Assert.Equal("IXBENIX,81,00,END", client.Ask("IXBENIX,81,06,LTF_" + strId + ",130,60," + strUrl + "/Trunk_9881H,2.4,636000000000000082,END"));

            Assert.Contains("CModel file not found: Cross_LineTuning.csv", MailBody(strMail, "AutoLineTest  Fail_Debug"));
        }

        [Fact]
        public void FwOnlyBuildIsAnsweredThroughTheMainServerAndSvnPathsAreChecked()
        {
            string strUrl = Project("LT86_" + strId);
            string strAccount = "lt86" + strId;
            using (Client client = Login(strAccount))
            {
                Assert.Equal("IXBENIX,87,01,00,END", client.Ask("IXBENIX,87,01," + strUrl + ",T2,END"));
                Assert.Equal("IXBENIX,87,01,所选SVN路径需包含Trunk_9881H$并且Trunk_9881H需包含Cmodel TDDI Tool这3个资料夹$你当下不符合的内容有：$1.SVN路径不包含Trunk_9881H$,END",
                    client.Ask("IXBENIX,87,01," + strUrl + "/Trunk_9881H,T3,END"));

                // Built on the sub-server with the FW version asked for; its 96 comes through the main server.
                Assert.Equal("IXBENIX,86,00,END", client.Ask("IXBENIX,86,04," + strUrl + "/Trunk_9881H,636000000000000086,LT86_" + strId + ",2.3,T4,END"));
                Assert.Equal("IXBENIX,96,01,FW_TDDI_TRUNK_FB.hex,END", client.Read(l => l.StartsWith("IXBENIX,96,")));
                Assert.StartsWith(":", File.ReadAllText(Ftp("AutoLineTest/" + strAccount + "/Hex/FW_TDDI_TRUNK_FB.hex")));

                // Code that can't be checked out: the failure 96.
                Assert.Equal("IXBENIX,86,00,END", client.Ask("IXBENIX,86,04," + strUrl + "/None/Trunk_9881H,636000000000000087,LT86B_" + strId + ",2.3,T5,END"));
                Assert.Equal("IXBENIX,96,00,,END", client.Read(l => l.StartsWith("IXBENIX,96,")));
            }
        }

        [Fact]
        public void BuildTimeOutAnswersTheWaitingClientAndMailsTheStep()
        {
            m_fmServer form = new m_fmServer();
            object alt = typeof(m_fmServer).GetField("autoLineTest", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(form);
            Action<string, object> set = (strName, value) => alt.GetType().GetField(strName, BindingFlags.Instance | BindingFlags.NonPublic).SetValue(alt, value);
            string strMail = "lttimeout" + strId + "@company.example";
            string strMailIni = Application.StartupPath + "/Data/Mail.ini";
            Directory.CreateDirectory(Path.GetDirectoryName(strMailIni));
            File.WriteAllText(strMailIni, "[Mail]\r\n" + strMail + "\r\n");
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            using (TcpClient client = new TcpClient())
            {
                client.Connect(IPAddress.Loopback, ((IPEndPoint)listener.LocalEndpoint).Port);
                Socket server = listener.AcceptSocket();
                NetworkStream netStr = new NetworkStream(server);
                form.lsSocketInfo.Add(new m_fmServer.SocketInfo { strAccount = "lttimeout", strEndPoint = server.RemoteEndPoint.ToString(), netStr = netStr, sw = new StreamWriter(netStr) });
                // A FW build (step 3) for a client waiting on 96, one tick before its limit.
                set("inLineTestStep", 3);
                set("boBuildNewFWStart", true);
                set("strBuildNewFWEndPoint", server.RemoteEndPoint.ToString());
                set("inTimeOutMax", 800);
                set("inTimeOutCount", 799);

                alt.GetType().GetMethod("timerTimeOut_Tick", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(alt, new object[] { null, null });

                client.ReceiveTimeout = 30000;
                Assert.Equal("IXBENIX,96,00,,END", new StreamReader(client.GetStream()).ReadLine().TrimStart('\uFEFF'));
                Assert.Contains("Build FW TimeOut Fail!", MailBody(strMail, "AutoLineTest  Fail_Debug"));
                server.Close();
            }
            listener.Stop();
            File.Delete(strMailIni);
        }
    }
}
