using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using TCPServer;
using Xunit;

namespace System.Runtime.CompilerServices
{
    [AttributeUsage(AttributeTargets.Method)]
    sealed class ModuleInitializerAttribute : Attribute { }
}

namespace CloudBuildServer.Tests
{
    static class StandIns
    {
        /// <summary>
        /// Before any test reads the program's settings (the addresses in Default.ini on the share
        /// are read once), the stand-ins of stubs/cloudbuild/up are up, so no test reaches the
        /// company's hosts; as start-cloudbuild.sh, the shell is the cmd.exe stand-in.
        /// </summary>
        [ModuleInitializer]
        internal static void Up()
        {
            Environment.SetEnvironmentVariable("ComSpec", ServerFixture.strRoot + "/stubs/cloudbuild/cmd");
            if (Directory.Exists(ServerFixture.strRoot + "/stubs/toolchain/bin"))
                Environment.SetEnvironmentVariable("PATH", ServerFixture.strRoot + "/stubs/toolchain/bin:" + Environment.GetEnvironmentVariable("PATH"));
            using (Process up = Process.Start(new ProcessStartInfo("bash", "\"" + ServerFixture.strRoot + "/stubs/cloudbuild/up\"") { UseShellExecute = false }))
                up.WaitForExit();
        }
    }

    /// <summary>
    /// The program as start-cloudbuild.sh starts it: its own folder, the stand-ins of
    /// stubs/cloudbuild/up (Setting.ini with AutoRun=1 on a free port), mono CloudBuildServer.exe.
    /// The port answers only once the start has pressed "Setting".
    /// </summary>
    public class ServerFixture : IDisposable
    {
        public static readonly string strRoot = Path.GetFullPath(Path.Combine(Path.GetDirectoryName(SourceFile()), "..", ".."));
        public readonly string strApp = Path.Combine(Path.GetTempPath(), "cbs-app-" + Guid.NewGuid().ToString("N"));
        public readonly int inPort;
        public readonly int inSubPort;
        public readonly Process program;

        public ServerFixture()
        {
            TcpListener free = new TcpListener(IPAddress.Loopback, 0);
            free.Start();
            inPort = ((IPEndPoint)free.LocalEndpoint).Port;
            TcpListener freeSub = new TcpListener(IPAddress.Loopback, 0);
            freeSub.Start();
            inSubPort = ((IPEndPoint)freeSub.LocalEndpoint).Port;
            freeSub.Stop();
            free.Stop();
            Directory.CreateDirectory(strApp);
            // The build output (CodeBase): xunit runs a shadow copy that holds the program's exe only.
            string strBin = Path.GetDirectoryName(new Uri(typeof(m_fmServer).Assembly.CodeBase).LocalPath);
            foreach (string strFile in Directory.GetFiles(strBin).Where(f => f.EndsWith(".exe") || f.EndsWith(".dll") || f.EndsWith(".config")))
                File.Copy(strFile, Path.Combine(strApp, Path.GetFileName(strFile)));
            Up(null);
            program = Start(strApp);
            for (int i = 0; i < 240; i++)
            {
                try { using (new TcpClient("127.0.0.1", inPort)) return; }
                catch (SocketException) { Thread.Sleep(500); }
                Assert.False(program.HasExited, "the program ended");
            }
            throw new TimeoutException("Setting was not pressed: nothing listens on " + inPort);
        }

        public void Up(string strSub)
        {
            ProcessStartInfo psi = new ProcessStartInfo("bash", "\"" + strRoot + "/stubs/cloudbuild/up\" \"" + strApp + "\"") { UseShellExecute = false };
            psi.EnvironmentVariables["CBS_PORT"] = inPort.ToString();
            psi.EnvironmentVariables["CBS_SUB_PORT"] = inSubPort.ToString();
            if (strSub != null)
                psi.EnvironmentVariables["CBS_SUB"] = strSub;
            using (Process up = Process.Start(psi))
            {
                up.WaitForExit();
                Assert.Equal(0, up.ExitCode);
            }
        }

        public Process Start(string strFolder)
        {
            ProcessStartInfo psi = new ProcessStartInfo("mono", "CloudBuildServer.exe") { UseShellExecute = false, WorkingDirectory = strFolder };
            psi.EnvironmentVariables["MONO_IOMAP"] = "all";
            return Process.Start(psi);
        }

        public void Dispose()
        {
            if (!program.HasExited)
                program.Kill();
            try { Directory.Delete(strApp, true); } catch (IOException) { }
        }

        static string SourceFile([CallerFilePath] string strPath = "") { return strPath; }
    }

    /// <summary>
    /// A client of the started server: the line protocol (UTF-16 lines "IXBENIX,cmd,n,args...,
    /// timetick,END"), login with the version check, keep-alive, queries, framing errors and close;
    /// Clear same-dic through the window; a sub-server registering on 11223.
    /// </summary>
    public class ServerTests : IClassFixture<ServerFixture>
    {
        readonly ServerFixture server;

        public ServerTests(ServerFixture server) { this.server = server; }

        internal class Client : IDisposable
        {
            readonly TcpClient tcp;
            readonly StreamReader reader;
            readonly StreamWriter writer;

            public Client(int inPort)
            {
                tcp = new TcpClient("127.0.0.1", inPort) { ReceiveTimeout = 30000 };
                reader = new StreamReader(tcp.GetStream(), Encoding.Unicode);
                writer = new StreamWriter(tcp.GetStream(), new UnicodeEncoding(false, false)) { NewLine = "\r\n" };
            }

            public void Send(string strLine) { writer.WriteLine(strLine); writer.Flush(); }

            /// <summary>The next reply, passing over the 01 queue broadcasts and keep-alives.</summary>
            public string Ask(string strLine)
            {
                Send(strLine);
                return Read(l => !l.StartsWith("IXBENIX,01,") && l != "IXBENIX,AA,00,END");
            }

            public string Read(Func<string, bool> wanted)
            {
                for (string strLine = reader.ReadLine(); ; strLine = reader.ReadLine())
                {
                    Assert.NotNull(strLine);
                    if (wanted(strLine))
                        return strLine;
                }
            }

            public string ReadRaw() { return reader.ReadLine(); }

            public void Dispose() { tcp.Close(); }
        }

        [Fact]
        public void LoginChecksTheClientVersionAndTheSessionKeepsTheFraming()
        {
            // Below Setting.ini's [Client] SupportVer: refused.
            using (Client old = new Client(server.inPort))
            {
                Assert.Equal("IXBENIX,00,01,当前版本过旧.请更新Tool后再使用,T1,END", old.Ask("IXBENIX,00,02,tester,1.9.9.9,T1,END"));
                // Its other commands are passed over; it can still log in with a current tool.
                old.Send("IXBENIX,06,00,T2,END");
                Assert.Equal("IXBENIX,00,00,T3,END", old.Ask("IXBENIX,00,02,tester,2.0.0.1,T3,END"));
            }
            using (Client client = new Client(server.inPort))
            {
                Assert.Equal("IXBENIX,00,00,T1,END", client.Ask("IXBENIX,00,02,tester,2.0.0.1,T1,END"));
                // A line without the IXBENIX head or the END tail is passed over.
                client.Send("IXBENIX,06,00,T2,EN");
                client.Send("XBENIX,06,00,T3,END");
                Assert.StartsWith("IXBENIX,06,02,", client.Ask("IXBENIX,06,00,T4,END"));
                // A command that is no number, or a length beyond the fields, is answered FF.
                Assert.Matches("^IXBENIX,FF,00,\\d+,END$", client.Ask("IXBENIX,0X,00,T5,END"));
                Assert.Matches("^IXBENIX,FF,00,\\d+,END$", client.Ask("IXBENIX,06,05,T6,END"));
                // The last command that was worked off, not the refused ones.
                Assert.Equal("GetLastStatusIXBENIX,06,00,T4,END", client.Ask("GetLastStatus"));
                client.Send("IXBENIX,10,00,END");
                string strLine;
                do strLine = client.ReadRaw(); while (strLine != null && (strLine.StartsWith("IXBENIX,01,") || strLine == "IXBENIX,AA,00,END"));
                Assert.Null(strLine);
            }
        }

        [Fact]
        public void QueriesAnswerWhatTheStartLoaded()
        {
            using (Client client = new Client(server.inPort))
            {
                client.Ask("IXBENIX,00,02,tester,2.0.0.0,T1,END");
                Assert.Equal("IXBENIX,05,01,NN,T2,END", client.Ask("IXBENIX,05,01,Query/none,T2,END"));
                // Versions from the base code's para_version.h (SVN) and the Automobile code (Git).
                Assert.Matches("^IXBENIX,06,02,TDDI:1\\.5\\.2\\.5,Automobile:\\d+(\\.\\d+){3},T3,END$", client.Ask("IXBENIX,06,00,T3,END"));
                // The IC/FW table from the client setting's IC list and the base code's Product folders.
                Assert.Equal("IXBENIX,08,4,9881H:1.0.2.5:LONGHLONGV,7806S:1.0.2.5:LONGV,9882Q_KA:NoSup:NoSup,6600A:1.0.3:LONGHLONGV,T4,END",
                    client.Ask("IXBENIX,08,00,T4,END"));
                Assert.Equal("IXBENIX,09,01,ADMIN01,T5,END", client.Ask("IXBENIX,09,00,T5,END"));
            }
        }

        [Fact]
        public void LoggedInClientGetsQueueBroadcastsAndKeepAlives()
        {
            using (Client client = new Client(server.inPort))
            {
                client.Ask("IXBENIX,00,02,tester,2.0.0.0,T1,END");
                Assert.Matches("^IXBENIX,01,01,00,\\d+,END$", client.Read(l => l.StartsWith("IXBENIX,01,")));
                client.Read(l => l == "IXBENIX,AA,00,END");
                // Answered, the session stays open.
                client.Send("IXBENIX,AA,00,END");
                Assert.Equal("IXBENIX,09,01,ADMIN01,T2,END", client.Ask("IXBENIX,09,00,T2,END"));
            }
        }

        [Fact]
        public void ClearSameDicClearsItsBackupOnlyAfterYes()
        {
            string strBackup = Path.Combine(server.strApp, "SameDicBackup.ini");
            File.WriteAllText(strBackup, "[dicCheckSame]\nsvn://x/P1=Agent\n");
            // xdotool matches no non-Latin name: the button is found by the names of the windows.
            string strButton = Xdotool("search", "--onlyvisible", "--name", ".").Split('\n').First(w => Xdotool("getwindowname", w) == "清除重复检查");
            Answer(strButton, "No");
            Thread.Sleep(1000);
            Assert.Contains("dicCheckSame", File.ReadAllText(strBackup));
            Answer(strButton, "Yes");
            for (int i = 0; i < 20 && File.ReadAllText(strBackup).Contains("dicCheckSame"); i++)
                Thread.Sleep(500);
            Assert.DoesNotContain("dicCheckSame", File.ReadAllText(strBackup));
        }

        [Fact]
        public void SubServerRegistersWithTheMainServerAndClosingItsWindowEndsIt()
        {
            string strSub = server.strApp + "_Sub1";
            server.Up(strSub);
            Process sub = server.Start(strSub);
            try
            {
                string strLog = Path.Combine(server.strApp, "CloudBuildLog", "MultiNetLog", DateTime.Now.ToString("yyyy-MM-dd") + ".txt");
                string strRegister = "Rec: IXBENIX,111,02," + strSub + "/CloudBuildServer.exe,";
                for (int i = 0; i < 120 && !(File.Exists(strLog) && File.ReadAllText(strLog).Contains(strRegister) && File.ReadAllText(strLog).Contains("Send: IXBENIX,111,")); i++)
                {
                    Assert.False(sub.HasExited, "the sub-server ended");
                    Thread.Sleep(500);
                }
                Assert.Contains(strRegister, File.ReadAllText(strLog));
                // The reply names the main server's FW code, which the sub-server takes (it answers FF to what it can't).
                Assert.Matches("Send: IXBENIX,111,01,file://[^,]+/Trunk_9881H,END", File.ReadAllText(strLog));
                Thread.Sleep(2000);
                Assert.DoesNotContain("Rec: IXBENIX,FF,", File.ReadAllText(strLog));

                // A sub-server that goes (reset) while the first one stays listed, then another
                // one connecting: it registers and the main server keeps running.
                using (Socket gone = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp))
                {
                    gone.Connect(IPAddress.Loopback, server.inSubPort);
                    Thread.Sleep(1500);
                    gone.LingerState = new LingerOption(true, 0);
                }
                Thread.Sleep(3000);
                using (Client next = new Client(server.inSubPort))
                {
                    next.Send("IXBENIX,111,02," + strSub + "_2/CloudBuildServer.exe,1.0.0,END");
                    Assert.Matches("^IXBENIX,111,01,file://[^,]+/Trunk_9881H,END$", next.Read(l => l.StartsWith("IXBENIX,111,")));
                    Thread.Sleep(2000);
                    Assert.False(server.program.HasExited, "the main server ended");
                }

                // As a window manager's close button: WM_DELETE_WINDOW.
                CloseWindow(ulong.Parse(Xdotool("search", "--name", "^SubServer_V.*Path=" + strSub + "_").Split('\n')[0]));
                Assert.True(sub.WaitForExit(20000), "closing the window left the program running");
            }
            finally
            {
                if (!sub.HasExited)
                    sub.Kill();
                try { Directory.Delete(strSub, true); } catch (IOException) { }
            }
        }

        [Fact]
        public void StoppingASubServerConnectionClosesItWhileItWaitsForALine()
        {
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            using (TcpClient peer = new TcpClient("127.0.0.1", ((IPEndPoint)listener.LocalEndpoint).Port) { ReceiveTimeout = 10000 })
            {
                MultiBuildTCP connection = new MultiBuildTCP(listener.AcceptSocket());
                listener.Stop();
                connection.vfStartRecive();
                Thread.Sleep(1000);
                connection.vfStopConnect();
                Assert.True(connection.th_protocol.Join(10000), "the receive thread still runs");
                Assert.Equal(0, peer.GetStream().Read(new byte[1], 0, 1));
            }
        }

        static void Answer(string strButton, string strAnswer)
        {
            Xdotool("mousemove", "--window", strButton, "5", "5", "click", "1");
            Xdotool("mousemove", "--window", Xdotool("search", "--sync", "--onlyvisible", "--name", "^" + strAnswer + "$").Split('\n')[0], "5", "5", "click", "1");
        }

        static string Xdotool(params string[] args)
        {
            ProcessStartInfo psi = new ProcessStartInfo("timeout", "20 xdotool " + string.Join(" ", args.Select(a => "\"" + a + "\"")))
            {
                UseShellExecute = false,
                RedirectStandardOutput = true
            };
            using (Process process = Process.Start(psi))
            {
                string strOutput = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                Assert.True(process.ExitCode == 0, "xdotool " + string.Join(" ", args));
                return strOutput.Trim();
            }
        }

        [DllImport("libX11.so.6")] static extern IntPtr XOpenDisplay(IntPtr name);
        [DllImport("libX11.so.6")] static extern ulong XInternAtom(IntPtr display, string name, bool onlyIfExists);
        [DllImport("libX11.so.6")] static extern int XSendEvent(IntPtr display, ulong window, bool propagate, long mask, long[] e);
        [DllImport("libX11.so.6")] static extern int XCloseDisplay(IntPtr display);

        static void CloseWindow(ulong window)
        {
            IntPtr display = XOpenDisplay(IntPtr.Zero);
            // XClientMessageEvent (type 33) as the 24 longs of an XEvent: serial, send_event,
            // display, window, message_type, format, data.
            long[] e = new long[24];
            e[0] = 33; e[2] = 1; e[3] = (long)display; e[4] = (long)window;
            e[5] = (long)XInternAtom(display, "WM_PROTOCOLS", false); e[6] = 32;
            e[7] = (long)XInternAtom(display, "WM_DELETE_WINDOW", false);
            XSendEvent(display, window, false, 0, e);
            XCloseDisplay(display);
        }
    }
}
