using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using ClosedXML.Excel;
using TCPServer;
using Xunit;

namespace CloudBuildServer.Tests
{
    /// <summary>
    /// Hex by SVN path (11), the manual hex request (12) and the firmware query (04) on the started
    /// server: timerQuery takes Query\&lt;account&gt; from the FTP stand-in and mails the result
    /// through the SMTP stand-in.
    /// </summary>
    public class FirmwareQueryTests : IClassFixture<ServerFixture>
    {
        readonly ServerFixture server;
        static readonly string strState = Environment.GetEnvironmentVariable("CBS_STATE") ?? "/tmp/cbs-env";

        public FirmwareQueryTests(ServerFixture server) { this.server = server; }

        /// <summary>Query\account on the FTP root as a client uploads it: BuildInfo and Mail ini.</summary>
        static string PutQuery(string strAccount, string strApplicant, string strMailTo)
        {
            string strFolder = Path.Combine(strState, "ftp", "CloudBuild", "Query", strAccount);
            Directory.CreateDirectory(Path.Combine(strFolder, "BuildInfo"));
            Directory.CreateDirectory(Path.Combine(strFolder, "Mail"));
            File.WriteAllText(Path.Combine(strFolder, "BuildInfo", "BuildInfo.ini"), "[User Parameter]\r\nApplicant=" + strApplicant + "\r\nUserName=Kay Tester\r\n\r\n[FW Parameter]\r\nFileType=hex\r\n");
            File.WriteAllText(Path.Combine(strFolder, "Mail", "Mail.ini"), "[Mail]\r\n" + strMailTo + "\r\n");
            return strFolder;
        }

        /// <summary>The stored mail to strTo with the subject (and the body text when given).</summary>
        static string WaitMail(string strTo, string strSubject, Func<string, bool> body = null)
        {
            for (int i = 0; i < 180; i++)
            {
                foreach (string strFile in Directory.GetFiles(Path.Combine(strState, "mail")))
                {
                    string strMail = File.ReadAllText(strFile);
                    if (strMail.Contains("<" + strTo + ">") && strMail.Contains("\nSubject: " + strSubject + "\r") && (body == null || body(Part(strMail, "text/html"))))
                        return strMail;
                }
                Thread.Sleep(500);
            }
            throw new TimeoutException("no mail " + strSubject + " to " + strTo);
        }

        /// <summary>The base64 content of the first part whose headers hold strHead.</summary>
        static string Base64(string strMail, string strHead)
        {
            string strRest = strMail.Substring(strMail.IndexOf(strHead, StringComparison.OrdinalIgnoreCase));
            strRest = strRest.Substring(strRest.IndexOf("\r\n\r\n") + 4) + "\r\n\r\n";
            return strRest.Substring(0, strRest.IndexOf("\r\n\r\n"));
        }

        static string Part(string strMail, string strHead) { return Encoding.UTF8.GetString(Convert.FromBase64String(Base64(strMail, strHead))); }

        static void Svn(string strArgs)
        {
            using (Process svn = Process.Start(new ProcessStartInfo("svn", strArgs) { UseShellExecute = false }))
            {
                svn.WaitForExit();
                Assert.Equal(0, svn.ExitCode);
            }
        }

        [Fact]
        public void HexBySvnPathIsFetchedAndMailedWithBinIxbenixAndReleaseNote()
        {
            string strId = Guid.NewGuid().ToString("N").Substring(0, 8);
            string strHexName = "FW_" + strId;
            string[] astrHex = { strHexName + "_v1", strHexName + "_v2" };
            // A built project as a cloud build commits it: two hex files and the release note (written by
            // the program from the share's template) in Info/Hex, the code's para_version.h.
            string strProject = Path.Combine(Path.GetTempPath(), "cbs-project-" + strId);
            string strHex = Path.Combine(strProject, "Info", "Hex");
            string strCommon = Path.Combine(strProject, "Trunk_9881H", "TDDI", "FW", "Product", "common");
            Directory.CreateDirectory(strHex);
            Directory.CreateDirectory(strCommon);
            File.WriteAllText(Path.Combine(strHex, astrHex[0] + ".hex"), ":10000000000102030405060708090A0B0C0D0E0F78\n:00000001FF\n");
            File.WriteAllText(Path.Combine(strHex, astrHex[1] + ".hex"), ":040000003132333432\n:00000001FF\n");
            File.WriteAllText(Path.Combine(strCommon, "para_version.h"), "#define CORE_VER_MAJOR      (1)\n#define CORE_VER_MINOR      (5)\n#define CORE_VER_BUILD      (2)\n#define CORE_VER_REVISION   (7)\n");
            new m_fmServer().vfWriteHexReleaseNoteExcel(strHex, "Cloud Build Initial Version", strHexName, "Kay Tester", "r1");
            string strUrl = "file://" + strState + "/svn/CloudBuild/Project/CloudBuildDebug225/Agent/9881H/Sample_6p5/P_" + strId;
            Svn("import -q -m P_" + strId + " \"" + strProject + "\" " + strUrl);
            Directory.Delete(strProject, true);

            string strAccount = "kq" + strId;
            string strTo = strAccount + "@company.example";
            string strQuery = PutQuery(strAccount, "ADMIN01", strTo);
            using (ServerTests.Client client = new ServerTests.Client(server.inPort))
            {
                client.Ask("IXBENIX,00,02,tester,2.0.0.0,T1,END");
                Assert.Equal("IXBENIX,11,01,01,END", client.Ask("IXBENIX,11,01," + strUrl + "_none,T2,END"));
                // The Hex folder checked out with para_version.h beside it; the reply names the hex files.
                string[] reply = client.Ask("IXBENIX,11,01," + strUrl + ",T3,END").Split(',');
                Assert.Equal(new[] { "IXBENIX", "11", "3", "00" }, reply.Take(4));
                Assert.Equal(astrHex.Select(h => h + ".hex"), reply.Skip(4).Take(2).Select(Path.GetFileName).OrderBy(x => x));
                string strLocal = Path.GetDirectoryName(reply[4]);
                Assert.Contains("(7)", File.ReadAllText(Path.Combine(strLocal, "para_version.h")));
                // The .ixbenix each hex converts to, for the mail's attachments.
                string strExpected = Path.Combine(Path.GetTempPath(), "cbs-ixbenix-" + strId);
                Directory.CreateDirectory(strExpected);
                string strMsg = "";
                foreach (string strHexPath in reply.Skip(4).Take(2))
                    new WelroVik.WelroVik_HexToIXBENIX.HexToIXBENIX.CHexToIXBENIX().vfTransferFile(strHexPath, strExpected, ref strMsg, false);

                Assert.Equal("IXBENIX,12,00,T4,END", client.Ask("IXBENIX,12,04,00," + strAccount + "," + reply[4] + "," + reply[5] + ",T4,END"));
                string strMail = WaitMail(strTo, "Cloud Get Firmware Complete");
                // Greeted by the applicant's name in MailUserName.ini, the version from para_version.h.
                Assert.Contains("Hi Admin One!", Part(strMail, "text/html"));
                Assert.Contains("1.5.2.7", Part(strMail, "text/html"));
                Assert.Contains("<cc@company.example>", strMail.Split('\n')[1]);
                foreach (string strName in astrHex)
                {
                    foreach (string strExt in new[] { ".hex", ".bin", ".ixbenix" })
                        Assert.Contains("filename=" + strName + strExt + "\r", strMail);
                    Assert.Equal(File.ReadAllBytes(Path.Combine(strExpected, strName + ".ixbenix")), Convert.FromBase64String(Base64(strMail, "filename=" + strName + ".ixbenix")));
                }
                Directory.Delete(strExpected, true);
                using (XLWorkbook note = new XLWorkbook(new MemoryStream(Convert.FromBase64String(Base64(strMail, "filename=Hex_Release_Note.xlsx")))))
                    Assert.Equal(strHexName, note.Worksheet(1).Cell(2, 9).GetString());
                // The request's FTP folder and the local download are gone.
                Assert.False(Directory.Exists(strQuery));
                Assert.False(Directory.Exists(strLocal));
                client.Send("IXBENIX,10,00,END");
            }
        }

        [Fact]
        public void UnsupportedAndMissingQueriesGetTheFailureMail()
        {
            string strId = Guid.NewGuid().ToString("N").Substring(0, 8);
            string strTo = "fq" + strId + "@company.example";
            string strQuery = PutQuery("fq" + strId, "K" + strId, strTo);
            // A client gone before its answers (login, then 10, closed unread) leaves the server serving.
            using (ServerTests.Client gone = new ServerTests.Client(server.inPort))
            {
                gone.Send("IXBENIX,00,02,tester,2.0.0.0,T0,END");
                gone.Send("IXBENIX,10,00,END");
            }
            using (ServerTests.Client client = new ServerTests.Client(server.inPort))
            {
                client.Ask("IXBENIX,00,02,tester,2.0.0.0,T1,END");
                // A firmware query is not supported: the failure mail, the FTP folder removed.
                Assert.Equal("IXBENIX,04,00,T2,END", client.Ask("IXBENIX,04,02,Query,fq" + strId + ",T2,END"));
                Assert.Contains("Hi Kay Tester!", Part(WaitMail(strTo, "Cloud Get Firmware Fail", b => b.Contains("Not Support")), "text/html"));
                Assert.False(Directory.Exists(strQuery));
                // An applicant not in MailUserName.ini is added there and announced to its list.
                WaitMail("admin@company.example", "MailUserAdded", b => b.Contains("K" + strId.ToUpper()));
                // Without its FTP folder: the failure mail goes to the last downloaded Mail.ini.
                Assert.Equal("IXBENIX,04,00,T3,END", client.Ask("IXBENIX,04,02,Query,none" + strId + ",T3,END"));
                WaitMail(strTo, "Cloud Get Firmware Fail", b => !b.Contains("Not Support"));
                client.Send("IXBENIX,10,00,END");
            }
        }
    }
}
