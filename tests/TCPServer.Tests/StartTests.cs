using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Xunit;

namespace TCPServer.Tests
{
    /// <summary>
    /// TCPServer.exe started as its own process, as the start command runs it: its own Mono
    /// registry (HOME) seeded with the fixed IP 127.0.0.1, its own data folder, a tray (trayer)
    /// for its icon, driven with xdotool as a user does.
    /// </summary>
    public class StartTests : IDisposable
    {
        readonly string home = Path.Combine(Path.GetTempPath(), "tcpserver-start-" + Guid.NewGuid().ToString("N"));
        readonly int port = TcpServerFixture.FreePort();
        readonly Process p;

        public StartTests()
        {
            int nothing = TcpServerFixture.FreePort();
            Directory.CreateDirectory(Path.Combine(home, "ZENTEMEX", "TCP"));
            // Ip 5 lies past the adapter list: only the fixed IP lets the program listen.
            File.WriteAllText(Path.Combine(home, "ZENTEMEX", "TCP", "settings.json"),
                "{\"Ip\":5,\"Port\":" + port + ",\"Timeout\":1,\"ManualSettings\":true,\"Printers\":[null,null,null,null,null,null,null]}");
            // Fiscal link and certificate download on loopback ports where nothing listens.
            Run("csharp", "-e \"var k = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(@\\\"SOFTWARE\\RI.POS_MAT\\xprog\\Form\\\");"
                + " k.SetValue(\\\"FixIPAdrress\\\", \\\"127.0.0.1\\\"); k.SetValue(\\\"sbFixIP\\\", \\\"1\\\");"
                + " k.SetValue(\\\"Targetlink\\\", \\\"http://127.0.0.1:" + nothing + "/FiskalizacijaServiceTest\\\");"
                + " k.SetValue(\\\"URLTxt\\\", \\\"http://127.0.0.1:" + nothing + "/\\\"); k.Close();\"").WaitForExit();
            Run("trayer", "--edge top --align right --widthtype pixel --width 120 --height 24 --transparent false");
            Window("panel");
            p = Run("mono", ExePath);
        }

        // The build output, not xunit's shadow copy of the assembly.
        static readonly string ExePath = "\"" + Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "TCPServer.exe") + "\"";

        static string Xdo(params string[] args)
        {
            var psi = new ProcessStartInfo("timeout", "20 xdotool " + string.Join(" ", args.Select(a => "\"" + a + "\""))) { UseShellExecute = false, RedirectStandardOutput = true };
            using (Process x = Process.Start(psi))
            {
                string o = x.StandardOutput.ReadToEnd();
                x.WaitForExit();
                Assert.True(x.ExitCode == 0 || args[0] == "search", "xdotool " + string.Join(" ", args));
                return x.ExitCode == 0 ? o.Trim() : null;
            }
        }

        static string Window(string name)
        {
            string w = Xdo("search", "--sync", "--onlyvisible", "--name", "^" + name + "$");
            Assert.True(w != null, "no window " + name);
            return w.Split('\n')[0];
        }

        static void Click(string name) { Xdo("mousemove", "--window", Window(name), "5", "5", "click", "1"); }

        /// <summary>Tray icon (right end of the panel), menu "Postavke" (its first entry), the
        /// default password (none stored: empty).</summary>
        static void Postavke()
        {
            var g = Xdo("getwindowgeometry", "--shell", Window("panel")).Split('\n').Select(l => l.Split('=')).ToDictionary(kv => kv[0], kv => int.Parse(kv[1]));
            int x = g["X"] + g["WIDTH"] - 12, y = g["Y"] + 12;
            // The icon docks a moment after the listener starts.
            for (int i = 0; i < 10 && Xdo("search", "--onlyvisible", "--name", "^demo-pwd$") == null; i++)
            {
                Xdo("mousemove", x.ToString(), y.ToString(), "click", "3");
                Thread.Sleep(1000);
                Xdo("mousemove", (x - 60).ToString(), (y + 13).ToString(), "click", "1");
                Thread.Sleep(1000);
            }
            Click("demo-pwd");
            Xdo("key", "End", "BackSpace", "BackSpace", "BackSpace", "BackSpace", "BackSpace", "BackSpace", "BackSpace", "BackSpace");
            Click("Potvrdi ");
        }

        Process Run(string exe, string args)
        {
            var psi = new ProcessStartInfo(exe, args) { UseShellExecute = false, RedirectStandardError = true, WorkingDirectory = home };
            psi.EnvironmentVariables["HOME"] = home;
            psi.EnvironmentVariables["ZENTEMEX_DIR"] = Path.Combine(home, "ZENTEMEX");
            psi.EnvironmentVariables["MONO_IOMAP"] = "all";
            return Process.Start(psi);
        }

        /// <summary>Pings until a reply comes (or the started process ends, or 30 s pass).</summary>
        PosReply Ping(Func<bool> gone)
        {
            for (int i = 0; i < 60 && !gone(); i++)
            {
                try { return TcpServerFixture.SendTo(port, AppUtilities.EncriptRpl("{\"request\":\"server_ping\"}")); }
                catch (SocketException) { Thread.Sleep(500); }
            }
            return null;
        }

        [Fact]
        public void Start_listens_on_the_fixed_IP_of_the_registry_and_answers_ping()
        {
            PosReply r = Ping(() => p.HasExited);
            Assert.True(r != null, p.HasExited ? "TCPServer ended: " + p.ExitCode + " " + p.StandardError.ReadToEnd() : "no reply");
            Assert.Equal("{\"Msg\":\"OK\",\"Status\":\"1\"}", r.Body);
        }

        [Fact]
        public void A_fault_on_the_listener_restarts_the_program_once()
        {
            Assert.NotNull(Ping(() => p.HasExited));
            // A client that resets its connection in the middle of a request.
            using (var c = new TcpClient())
            {
                c.Connect(IPAddress.Loopback, port);
                c.LingerState = new LingerOption(true, 0);
                c.GetStream().Write(new byte[] { 0x7d }, 0, 1);
            }
            Assert.True(p.WaitForExit(20000), "TCPServer did not end");
            Assert.Equal("{\"Msg\":\"OK\",\"Status\":\"1\"}", Ping(() => false)?.Body);
            Thread.Sleep(4000);
            string log = File.ReadAllText(Directory.GetFiles(Path.Combine(home, "ZENTEMEX", "TCP"), "*-Error.log").Single());
            Assert.Single(log.Split('\n'), l => l.Contains("Restarted by Exception"));
        }

        [Fact]
        public void A_second_start_shows_the_duplicate_message_and_ends_while_the_first_serves()
        {
            Assert.NotNull(Ping(() => p.HasExited));
            using (Process second = Run("mono", ExePath))
            {
                // "Can't duplicate run this program.."
                Click("OK");
                Assert.True(second.WaitForExit(20000), "the second start runs on");
                Assert.Equal(0, second.ExitCode);
            }
            Assert.Equal("{\"Msg\":\"OK\",\"Status\":\"1\"}", Ping(() => p.HasExited)?.Body);
        }

        [Fact]
        public void Postavke_opens_again_after_Fix_IP_was_unticked_and_saved()
        {
            Assert.NotNull(Ping(() => p.HasExited));
            Postavke();
            Window("Android TCP Server configuration");
            Click("Fix IP");
            Click("Spremi");
            Click("Odustani");
            // The adapter list the dialog fills now that no fixed IP is set.
            Postavke();
            Window("Android TCP Server configuration");
            Click("Odustani");
            Assert.Equal("{\"Msg\":\"OK\",\"Status\":\"1\"}", Ping(() => p.HasExited)?.Body);
        }

        public void Dispose()
        {
            if (!p.HasExited) p.Kill();
            // The restarted program (started through sh, not by this test) ends here as well.
            foreach (string dir in Directory.GetDirectories("/proc"))
            {
                int pid;
                if (!int.TryParse(Path.GetFileName(dir), out pid)) continue;
                try
                {
                    if (File.ReadAllText(Path.Combine(dir, "environ")).Contains("ZENTEMEX_DIR=" + Path.Combine(home, "ZENTEMEX") + "\0"))
                        Process.GetProcessById(pid).Kill();
                }
                catch (Exception) { }
            }
            try { Directory.Delete(home, true); } catch (IOException) { }
        }
    }
}
