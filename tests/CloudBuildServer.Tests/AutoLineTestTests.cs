using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Windows.Forms;
using TCPServer;
using Xunit;

namespace CloudBuildServer.Tests
{
    /// <summary>
    /// AutoLineTest's SVN jobs as the server's client loop hands them over (a logged-in client's
    /// command to vfProtocolForAutoLineTest, the answer on that client's socket), against a local
    /// repository made with svnadmin and reached by a file:// URL.
    /// </summary>
    public class AutoLineTestTests : IDisposable
    {
        /// <summary>
        /// A fresh temp root and a random account name per test, so per-account folders beside the
        /// test host never meet those of another test.
        /// </summary>
        readonly string strRoot = Path.Combine(Path.GetTempPath(), "cbs-alt-" + Guid.NewGuid().ToString("N"));
        readonly string strAccount = "alt" + Guid.NewGuid().ToString("N").Substring(0, 8);
        readonly string strUrl;
        readonly m_fmServer form = new m_fmServer();
        readonly object autoLineTest;
        TcpListener listener;
        TcpClient client;
        Socket server;
        StreamReader reader;

        public AutoLineTestTests()
        {
            // autoLineTest is a private field of the form; reaching it by reflection lets these
            // tests call the protocol entry and private helpers directly, with no listener
            // running.
            autoLineTest = typeof(m_fmServer).GetField("autoLineTest", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(form);
            Directory.CreateDirectory(strRoot + "/imp/Proj/Trunk_9881H/TDDI/FW/Product/common");
            Directory.CreateDirectory(strRoot + "/imp/Proj/Trunk_9881H/TDDI/FW/Product/9881H/TEMPLATE_9881H_LO");
            // The _LO_B branch comes before _LO in the #if chain, so a lookup that matched the
            // selection by prefix would pick the wrong template; the second PRODUCT_SEL line is
            // commented out and must be passed over.
            File.WriteAllText(strRoot + "/imp/Proj/Trunk_9881H/TDDI/FW/Product/common/product_sel.h",
                "#define PRODUCT_SEL                     (PRODUCT_TEMPLATE_9881H_LO)\r\n//#define PRODUCT_SEL                   (PRODUCT_TEMPLATE_9882N_LO)\r\n\r\n" +
                "#if (PRODUCT_SEL == PRODUCT_TEMPLATE_9881H_LO_B)\r\n    #include \"9881H/TEMPLATE_9881H_LO_B/product_config.h\"\r\n" +
                "#elif (PRODUCT_SEL == PRODUCT_TEMPLATE_9881H_LO)\r\n    #include \"9881H/TEMPLATE_9881H_LO/product_config.h\"\r\n#endif\r\n");
            // The DP and MP values 123 and 45 are what the 84 request is expected to send back.
            File.WriteAllText(strRoot + "/imp/Proj/Trunk_9881H/TDDI/FW/Product/9881H/TEMPLATE_9881H_LO/parameter_tuning.h",
                "#define FRAMEDATA_DP             ( 123 )\r\n#define FRAMEDATA_MP             ( 45 )\r\n");
            // A code folder with no product_sel.h, for the failing DP/MP request.
            Directory.CreateDirectory(strRoot + "/imp/Empty/Trunk_9881H");
            SvnCommitTests.Run("svnadmin", "create", strRoot + "/repo");
            strUrl = "file://" + strRoot + "/repo";
            // svn import puts the content of imp at the repository root, so strUrl +
            // "/Proj/Trunk_9881H" is the code folder.
            SvnCommitTests.Run("svn", "import", "-q", "-m", "init", strRoot + "/imp", strUrl);
        }

        public void Dispose()
        {
            reader?.Dispose();
            client?.Close();
            server?.Close();
            listener?.Stop();
            // A missing folder throws DirectoryNotFoundException, which is an IOException, so
            // cleanup goes on past folders a test never made.
            foreach (string strFolder in new[] { strRoot, Application.StartupPath + "/SVNFWDPMPCode/" + strAccount, Application.StartupPath + "/SVNFWCode/" + strAccount, Application.StartupPath + "/BackupModuleConfigFile" })
            {
                try { Directory.Delete(strFolder, true); } catch (IOException) { }
            }
            // The work folders beside the test host go too once no other test uses them.
            foreach (string strFolder in new[] { Application.StartupPath + "/SVNFWDPMPCode", Application.StartupPath + "/SVNFWCode" })
            {
                // A non-recursive Delete throws IOException while the folder still holds anything,
                // and that is swallowed.
                try { Directory.Delete(strFolder); } catch (IOException) { }
            }
        }

        /// <summary>Connects a client as the server's listener does after its login (00).</summary>
        void vfLogin()
        {
            // Port 0 lets the system pick a free port; the accepted socket is the server side the
            // answers are written to.
            listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            client = new TcpClient();
            client.Connect(IPAddress.Loopback, ((IPEndPoint)listener.LocalEndpoint).Port);
            server = listener.AcceptSocket();
            NetworkStream netStr = new NetworkStream(server);
            // Adds the entry a login would add, with the account name and a writer on the server
            // socket.
            form.lsSocketInfo.Add(new m_fmServer.SocketInfo { strAccount = strAccount, strEndPoint = server.RemoteEndPoint.ToString(), netStr = netStr, sw = new StreamWriter(netStr) });
            // Answers after the first come from a timer; the 60 s timeout makes a missing line
            // fail ReadLine instead of hanging the run.
            client.ReceiveTimeout = 60000;
            reader = new StreamReader(client.GetStream());
        }

        void vfSend(string strCommand, params string[] astrParameter)
        {
            // Invoke wraps whatever the method throws in a TargetInvocationException.
            autoLineTest.GetType().GetMethod("vfProtocolForAutoLineTest").Invoke(autoLineTest, new object[] { server, strCommand, astrParameter, "MAC" });
        }

        [Fact]
        public void DpMpRequestIsAnsweredWithTheValuesOfTheSelectedTemplate()
        {
            vfLogin();

            vfSend("84", strUrl + "/Proj/Trunk_9881H", "636000000000000000");

            // 84,00 only acknowledges; the values follow in a second line.
            Assert.Equal("IXBENIX,84,00,END", reader.ReadLine());
            // timerGetSvnDpMp takes the request, exports product_sel.h and the template's
            // parameter_tuning.h it names.
            Assert.Equal("IXBENIX,97,01,123,45,END", reader.ReadLine());
        }

        [Fact]
        public void MalformedLineTestRequestLeavesTheServerMutexFree()
        {
            vfLogin();
            // An SVN path without a slash, then too few fields.
            foreach (string[] astrParameter in new[] { new[] { "F", "130", "60", "Trunk_9881H", "2.4", "T" }, new[] { "F", "130", "60", strUrl + "/Proj/Trunk_9881H" } })
            {
                Assert.Throws<TargetInvocationException>(() => vfSend("81", astrParameter));
                // WaitOne runs on a pool thread because a Mutex is re-entrant for its owner: on
                // the test's own thread it would succeed even if the throw had left the mutex held
                // there.
                Assert.True(System.Threading.Tasks.Task.Run(() =>
                {
                    bool boFree = m_fmServer.mutex.WaitOne(5000);
                    // Released only when taken, so the next round and later tests find it free.
                    if (boFree)
                        m_fmServer.mutex.ReleaseMutex();
                    return boFree;
                }).Result);
            }
        }

        [Fact]
        public void LineTestEditsFindTheActiveTemplateAndItsDefines()
        {
            string strCode = strRoot + "/imp/Proj/Trunk_9881H";
            string strTemplate = strCode + "\\TDDI\\FW\\Product\\9881H\\TEMPLATE_9881H_LO";
            // The call helper reaches non-public instance methods; ref parameters come back in the
            // args array, which is how template[1] gets the IC name.
            Func<string, object[], object> call = (strMethod, args) => autoLineTest.GetType().GetMethod(strMethod, BindingFlags.Instance | BindingFlags.NonPublic).Invoke(autoLineTest, args);
            // The selection commented out below the active one is passed over.
            object[] template = { strCode, "" };
            Assert.Equal(strTemplate, call("vsGetTEMPLATEPath", template));
            Assert.Equal("9881H", template[1]);
            string strIC = "";
            // The form's own vsGetTEMPLATEPath must give the same path as the AutoLineTest one.
            Assert.Equal(strTemplate, form.vsGetTEMPLATEPath(strCode, ref strIC));

            // No module_config.h in the template: no edit; then a define with one space before its value.
            Assert.False((bool)call("vbModifyModuleConfigFile", new object[] { strTemplate }));
            File.WriteAllText(strTemplate + "/module_config.h", "#define ENABLE_EDGE_PALM_LIGHT (ON)\r\n");
            Assert.True((bool)call("vbModifyModuleConfigFile", new object[] { strTemplate }));
            Assert.Equal("#define ENABLE_EDGE_PALM_LIGHT (OFF)\r\n", File.ReadAllText(strTemplate + "/module_config.h"));

            // A CModel main without the "Number of file" line stays as it is.
            string strMain = "int main(int argc, char *argv[])\r\n{\r\n    return 0;\r\n}\r\n";
            File.WriteAllText(strRoot + "/cml_main.c", strMain);
            call("vfSetCmodelMainForPrintfBuf", new object[] { strRoot + "/cml_main.c" });
            Assert.Equal(strMain, File.ReadAllText(strRoot + "/cml_main.c"));
        }

        [Fact]
        public void MakeFileListsTheObjectsOfAFolderOfAssemblyFilesOnly()
        {
            Directory.CreateDirectory(strRoot + "/mk/TDDI/FW/Boot");
            File.WriteAllText(strRoot + "/mk/TDDI/FW/Boot/start.s", "");
            object makeFile = Activator.CreateInstance(typeof(m_fmServer).Assembly.GetType("TCPServer.MakeFile"));

            makeFile.GetType().GetMethod("vbAdjustMakeFileInfo").Invoke(makeFile, new object[] { strRoot + "/mk", "", "Debug", "" });

            // The make file uses "\n" line ends and a space after each object; a folder with only
            // .s files must still list its .o.
            Assert.Contains("OBJS += \\\n./FW/Boot/start.o ", File.ReadAllText(strRoot + "/mk/TDDI/Debug/FW/Boot/subdir.mk"));
        }

        [Fact]
        public void DpMpRequestFailsForCodeWithoutProductSelAndForAnAccountOutsideItsFolder()
        {
            vfLogin();

            vfSend("84", strUrl + "/Empty/Trunk_9881H", "1");
            Assert.Equal("IXBENIX,84,00,END", reader.ReadLine());
            Assert.Equal("IXBENIX,97,00,00,END", reader.ReadLine());

            // An account name leaving SVNFWDPMPCode is refused before anything is exported.
            m_fmServer.SocketInfo info = form.lsSocketInfo[0];
            // The changed entry is stored back at index 0 so the next request is handled under the
            // account "..".
            info.strAccount = "..";
            form.lsSocketInfo[0] = info;
            vfSend("84", strUrl + "/Proj/Trunk_9881H", "2");
            Assert.Equal("IXBENIX,84,00,END", reader.ReadLine());
            Assert.Equal("IXBENIX,97,00,00,END", reader.ReadLine());
        }

        [Fact]
        public void FwHexRequestExportsTheHexFilesAndUploadsThemToTheAccountsFtpFolder()
        {
            // A local FTP server (Debian's python3-pyftpdlib) in place of the company one.
            TcpListener freePort = new TcpListener(IPAddress.Loopback, 0);
            // Binding port 0 and stopping again gives a port that was free a moment ago, for the
            // FTP server to bind.
            freePort.Start();
            int inPort = ((IPEndPoint)freePort.LocalEndpoint).Port;
            freePort.Stop();
            // The account has no folder on FTP yet.
            Directory.CreateDirectory(strRoot + "/ftp/AutoLineTest");
            Directory.CreateDirectory(strRoot + "/imp2/Proj/Hex");
            File.WriteAllText(strRoot + "/imp2/Proj/Hex/Proj_V1.hex", ":00000001FF\r\n");
            // ReleaseNote.txt must stay off FTP: the reply and the uploaded folder list only the
            // two .hex files.
            File.WriteAllText(strRoot + "/imp2/Proj/Hex/ReleaseNote.txt", "x");
            File.WriteAllText(strRoot + "/imp2/Proj/Other_V2.hex", ":00000001FF\r\n");
            SvnCommitTests.Run("svn", "import", "-q", "-m", "hex", strRoot + "/imp2", strUrl + "/Out");
            // m_fmServer.ftp is static, so the runner in place before is put back in finally for
            // the other tests.
            FTPTest.FTP_Runner ftpBefore = m_fmServer.ftp;
            // -w allows uploads and -d sets the served folder, so uploads land under strRoot/ftp.
            Process ftpServer = Process.Start(new ProcessStartInfo("/usr/bin/python3", "-m pyftpdlib -i 127.0.0.1 -p " + inPort + " -w -d \"" + strRoot + "/ftp\"")
            {
                UseShellExecute = false,
                RedirectStandardError = true
            });
            try
            {
                // Waits up to 100 × 100 ms = 10 s for the FTP server to accept connections.
                for (int i = 0; i < 100 && !vbCanConnect(inPort); i++)
                {
                    System.Threading.Thread.Sleep(100);
                }
                m_fmServer.ftp = new FTPTest.FTP_Runner("ftp://127.0.0.1:" + inPort + "/", "anonymous", "cbs@localhost");
                vfLogin();

                // Path 1 holds two SVN paths split by ';' (a folder, none), path 2 one file.
                vfSend("83", strUrl + "/Out/Proj", strUrl + "/Out/Proj/Hex;", strUrl + "/Out/Proj/Other_V2.hex");

                Assert.Equal("IXBENIX,83,00,END", reader.ReadLine());
                string[] astrReply = reader.ReadLine().Split(',');
                // The reply is IXBENIX,98,3,<name>,<name>,END; the names come in no fixed order,
                // so they are compared sorted and the other fields as they are.
                Assert.Equal(new[] { "IXBENIX", "98", "3", "END" }, astrReply.Take(3).Concat(astrReply.Skip(5)));
                Assert.Equal(new[] { "Other_V2.hex", "Proj_V1.hex" }, astrReply.Skip(3).Take(2).OrderBy(x => x));
                Assert.Equal(new[] { "Other_V2.hex", "Proj_V1.hex" },
                    Directory.GetFiles(strRoot + "/ftp/AutoLineTest/" + strAccount + "/Hex").Select(Path.GetFileName).OrderBy(x => x));
            }
            finally
            {
                m_fmServer.ftp = ftpBefore;
                ftpServer.Kill();
                ftpServer.WaitForExit();
                // The hex export folder beside the test host is removed whether the test passed or
                // not.
                try { Directory.Delete(Application.StartupPath + "/SVNFWHex", true); } catch (IOException) { }
            }
        }

        static bool vbCanConnect(int inPort)
        {
            try
            {
                using (TcpClient probe = new TcpClient())
                {
                    probe.Connect(IPAddress.Loopback, inPort);
                    return true;
                }
            }
            catch (SocketException)
            {
                return false;
            }
        }

        [Fact]
        public void VersionQueryAnswersTheInstalledToolVersionAndNothingForUnknownTools()
        {
            string strTool = Application.StartupPath + "/TPTestStudio/LineTest/LineTuning.dll";
            // The xunit assembly carries a file version, so a copy of it serves as the installed
            // tool and the expected version is read from the same file.
            string strSource = typeof(FactAttribute).Assembly.Location;
            Directory.CreateDirectory(Path.GetDirectoryName(strTool));
            File.Copy(strSource, strTool, true);
            try
            {
                // The versions are read when the server starts.
                m_fmServer formWithTool = new m_fmServer();
                object altWithTool = typeof(m_fmServer).GetField("autoLineTest", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(formWithTool);
                vfLogin();
                // Reuses the login entry of the first form, so the new form answers on the same
                // socket.
                formWithTool.lsSocketInfo.Add(form.lsSocketInfo[0]);
                MethodInfo protocol = altWithTool.GetType().GetMethod("vfProtocolForAutoLineTest");

                protocol.Invoke(altWithTool, new object[] { server, "85", new[] { "LineTuning.dll" }, "MAC" });
                Assert.Equal("IXBENIX,85,00," + FileVersionInfo.GetVersionInfo(strSource).FileVersion + ",END", reader.ReadLine());
                protocol.Invoke(altWithTool, new object[] { server, "85", new[] { "Other.exe" }, "MAC" });
                // An unknown tool still gets status 00, with an empty version field.
                Assert.Equal("IXBENIX,85,00,,END", reader.ReadLine());
            }
            finally
            {
                // Removed so a server made by a later test does not find the copied tool.
                Directory.Delete(Application.StartupPath + "/TPTestStudio", true);
            }
        }

        [Fact]
        public void LineTestCodeIsCheckedOutAndKeptForItsAccountAndTicksOnce()
        {
            MethodInfo getCode = autoLineTest.GetType().GetMethod("vbGetSVNCode", BindingFlags.Instance | BindingFlags.NonPublic);
            MethodInfo takeResult = autoLineTest.GetType().GetMethod("vfGetAndRemoveGetCodeResult", BindingFlags.Instance | BindingFlags.NonPublic);
            // The client names a file of the project; the folder above it is checked out.
            object[] args = { strUrl + "/Proj/Trunk_9881H/readme.txt", 0, strAccount, "-1,-1", "99", "" };

            // args[5] comes back as the error text, shown when the call fails.
            Assert.True((bool)getCode.Invoke(autoLineTest, args), (string)args[5]);

            // The result is kept under both the account and the "99" given to vbGetSVNCode:
            // another key under the same account finds nothing.
            object[] other = { strAccount, "98", "", "" };
            takeResult.Invoke(autoLineTest, other);
            Assert.Equal("", other[2]);
            object[] result = { strAccount, "99", "", "" };
            takeResult.Invoke(autoLineTest, result);
            string strCode = (string)result[2];
            Assert.True(File.Exists(strCode + "\\TDDI\\FW\\Product\\common\\product_sel.h"), strCode);
            Assert.Equal(Path.GetFullPath(Application.StartupPath + "/SVNFWCode/" + strAccount + "/Proj/Trunk_9881H"), Path.GetFullPath(strCode));
            // result[3] is the SVNVer.ini path in the account's folder.
            Assert.Equal(Application.StartupPath + "\\SVNFWCode\\" + strAccount + "\\SVNVer.ini", result[3]);
            // Taken once: a second look finds nothing.
            object[] again = { strAccount, "99", "", "" };
            takeResult.Invoke(autoLineTest, again);
            Assert.Equal("", again[2]);
        }
    }
}
